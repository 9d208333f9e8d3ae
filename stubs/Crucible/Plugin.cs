// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using BepInEx;

namespace ZalraRia.Cyribex.Crucible;

/// <summary>Crucible's entry points: readiness, the current session, services and the request client.</summary>
public static class Plugin
{
    public const string Guid = "com.cyribex.crucible";
    public const string UiGuid = "com.cyribex.crucible.ui";
    public const string Version = "0.3.28";
    public const string UiVersion = "0.3.20";

    /// <summary>True from the Crucible plug-in's Awake until it is destroyed.</summary>
    public static bool IsReady { get; internal set; }

    /// <summary>The current session, computed from the game's network and world on demand.</summary>
    public static SessionSnapshot Session => SessionTracker.Current;

    public static CrucibleServices Services { get; } = new CrucibleServices();

    public static RequestClient RequestClient { get; } = new RequestClient(Services.Operations);
}

/// <summary>The BepInEx plug-in that makes Crucible ready; products depend on its GUID.</summary>
[BepInPlugin(Plugin.Guid, "Crucible", Plugin.Version)]
public sealed class CrucibleHost : BaseUnityPlugin
{
    private void Awake()
    {
        CrucibleLog.Source = Logger;
        CyribexLog.MinimumSeverity = Config.Bind("Logging", "Minimum Severity", LogSeverity.Info,
            "The lowest severity written to the log, for every product: Verbose, Debug, Info, Warning or Error.").Value;
        SessionTracker.Refresh();
        Plugin.IsReady = true;
    }

    private void Update() => SessionTracker.Refresh();

    private void OnDestroy() => Plugin.IsReady = false;
}

/// <summary>The UI kit's plug-in: products that build windows depend on its GUID.</summary>
[BepInPlugin(Plugin.UiGuid, "Crucible UI", Plugin.UiVersion)]
[BepInDependency(Plugin.Guid)]
public sealed class CrucibleUiHost : BaseUnityPlugin
{
}
