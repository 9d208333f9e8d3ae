// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using BepInEx.Logging;

namespace ZalraRia.Cyribex.Crucible;

public enum LogSeverity { Verbose, Debug, Info, Warning, Error }

/// <summary>A product's log, written through its BepInEx log source.</summary>
public sealed class CyribexLog
{
    private readonly ManualLogSource source;

    private CyribexLog(ManualLogSource source, string name)
    {
        this.source = source ?? throw new ArgumentNullException(nameof(source));
        Name = string.IsNullOrEmpty(name) ? source.SourceName : name;
    }

    /// <summary>The lowest severity written, for every product; Crucible's cfg sets it (Info by default).</summary>
    public static LogSeverity MinimumSeverity { get; set; } = LogSeverity.Info;

    public string Name { get; }

    public static CyribexLog For(ManualLogSource source, string name) => new CyribexLog(source, name);

    public bool IsEnabled(LogSeverity severity) => severity >= MinimumSeverity;

    public void Verbose(string message) { if (IsEnabled(LogSeverity.Verbose)) source.LogDebug(message); }
    public void Debug(string message) { if (IsEnabled(LogSeverity.Debug)) source.LogDebug(message); }
    public void Info(string message) { if (IsEnabled(LogSeverity.Info)) source.LogInfo(message); }
    public void Warning(string message) { if (IsEnabled(LogSeverity.Warning)) source.LogWarning(message); }
    public void Error(string message) { if (IsEnabled(LogSeverity.Error)) source.LogError(message); }
}

/// <summary>Crucible's own log source, set when its plug-in wakes.</summary>
internal static class CrucibleLog
{
    internal static ManualLogSource Source { get; set; }
}
