// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>A mod that a product replaces, by its BepInEx GUID.</summary>
public sealed class SourceMod
{
    public SourceMod(string guid, string name)
    {
        if (string.IsNullOrWhiteSpace(guid)) throw new ArgumentException("A source mod needs a GUID.", nameof(guid));
        Guid = guid;
        Name = string.IsNullOrEmpty(name) ? guid : name;
    }

    public string Guid { get; }
    public string Name { get; }
}

public sealed class StepAsideDecision
{
    internal StepAsideDecision(IReadOnlyList<SourceMod> present) => Present = present;

    /// <summary>The declared source mods loaded now.</summary>
    public IReadOnlyList<SourceMod> Present { get; }
    public bool Yield => Present.Count > 0;
}

/// <summary>A product steps aside while a mod it replaces is loaded, so the two never run together.</summary>
public static class CyribexStepAside
{
    private static readonly Dictionary<string, SourceMod[]> declared = new Dictionary<string, SourceMod[]>();

    public static void Declare(string guid, string name, IEnumerable<SourceMod> sources)
    {
        if (string.IsNullOrWhiteSpace(guid)) throw new ArgumentException("A product needs a GUID.", nameof(guid));
        declared[guid] = (sources ?? Enumerable.Empty<SourceMod>()).Where(source => source != null).ToArray();
    }

    internal static IReadOnlyList<SourceMod> Declared(string guid)
        => guid != null && declared.TryGetValue(guid, out SourceMod[] sources) ? sources : Array.Empty<SourceMod>();

    public static StepAsideDecision Decide(string guid)
        => new StepAsideDecision(Declared(guid).Where(source => Chainloader.PluginInfos.ContainsKey(source.Guid)).ToArray());

    public static bool ShouldYield(string guid) => Decide(guid).Yield;
}
