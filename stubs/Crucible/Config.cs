// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Local: each process keeps its own value. Server: the authority's value rules the session.</summary>
public enum ConfigScope { Local, Server }

/// <summary>Where a value in force comes from: this process, the server's copy applied here, or nowhere.</summary>
public enum ConfigValueSource { Local, Applied, Blocked }

public static class CyribexConfig
{
    public static ConfigEntry<T> Bind<T>(ConfigFile file, string section, string key, T defaultValue,
        string description, ConfigScope scope, AcceptableValueBase acceptable)
    {
        if (file == null) throw new ArgumentNullException(nameof(file));
        return file.Bind(section, key, defaultValue, new ConfigDescription(description ?? "", acceptable));
    }

    /// <summary>The entry's value where the product may use the scope (its own or the server's applied copy); else fallback.</summary>
    public static T Effective<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T fallback, bool synchronized)
        => entry == null || CyribexAuthority.Decide(product, scope, synchronized).Source == ConfigValueSource.Blocked
            ? fallback : entry.Value;

    /// <summary>Sets the value where this process decides it; false, unchanged, elsewhere.</summary>
    public static bool Amend<T>(ConfigEntry<T> entry, string product, ConfigScope scope, T value, string reason,
        bool synchronized)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (CyribexAuthority.Decide(product, scope, synchronized).Source != ConfigValueSource.Local) return false;
        if (!EqualityComparer<T>.Default.Equals(entry.Value, value)) entry.Value = value;
        return true;
    }
}

public sealed class AuthorityDecision
{
    internal AuthorityDecision(ConfigValueSource source, string reason) { Source = source; Reason = reason; }

    public ConfigValueSource Source { get; }
    public string Reason { get; }
}

public static class CyribexAuthority
{
    /// <summary>Who decides the product's values of the scope in the current session.</summary>
    public static AuthorityDecision Decide(string product, ConfigScope scope, bool synchronized)
    {
        if (!ProductActive(product, out string reason)) return new AuthorityDecision(ConfigValueSource.Blocked, reason);
        return scope == ConfigScope.Server && Plugin.Session.Role == SessionRole.Client
            ? new AuthorityDecision(ConfigValueSource.Applied, "ServerValues")
            : new AuthorityDecision(ConfigValueSource.Local, "");
    }

    /// <summary>True while the product is registered and has not stepped aside for a source mod.</summary>
    public static bool ProductActive(string guid, out string reason)
    {
        reason = !ProductRegistration.IsRegistered(guid) ? "NotRegistered"
            : CyribexStepAside.ShouldYield(guid) ? "SteppedAside" : "";
        return reason.Length == 0;
    }
}

/// <summary>Bookkeeping of the server options each product tracks.</summary>
public static class CyribexBlockedOptions
{
    private static readonly Dictionary<ConfigEntryBase, string> tracked = new Dictionary<ConfigEntryBase, string>();

    public static void Track(string product, ConfigEntryBase entry, ConfigScope scope, bool synchronized)
        => tracked[entry ?? throw new ArgumentNullException(nameof(entry))] = product ?? "";

    public static void Untrack(ConfigEntryBase entry)
    {
        if (entry != null) tracked.Remove(entry);
    }

}
