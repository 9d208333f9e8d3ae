using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Host;
using ZalraRia.Barter.Runtime;
using Xunit;
using ZalraRia.Barter.Tests.Core;

namespace ZalraRia.Barter.Tests.Host;

/// <summary>One stand-in game with Crucible and Barter loaded through the Chainloader, in its own folder.</summary>
public abstract class HostTest : IDisposable
{
    private readonly TempFolder folder = new TempFolder();
    /// <summary>
    /// The log history is shared by all tests; remembering its count makes Log show only this
    /// test's lines.
    /// </summary>
    private readonly int logStart = BepInEx.Logging.Logger.History.Count;

    /// <summary>
    /// Extra types are loaded beside Barter, as other mods would be.
    /// </summary>
    protected HostTest(params Type[] extra) => Host = new BarterHost(folder.Path, extra);

    protected BarterHost Host { get; }

    protected IEnumerable<string> Log => BepInEx.Logging.Logger.History.Skip(logStart);

    protected static Inventory Inventory => Player.m_localPlayer.GetInventory();

    protected static Trader Haldor => GameHost.Trader();

    protected static int Balance => Purses.Balance(Haldor);

    /// <summary>A file in the config folder, written before or during the game.</summary>
    protected string Config(string name, string text = null)
    {
        string path = Path.Combine(folder.Path, "BepInEx", "config", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (text != null) File.WriteAllText(path, text);
        return path;
    }

    protected static int Count(string prefab) => Inventory.GetAllItems()
        .Where(item => Utils.GetPrefabName(item.m_dropPrefab) == prefab).Sum(item => item.m_stack);

    /// <summary>Several actions in a row, their answers joined; none may end in an exception.</summary>
    protected string Do(params string[] actions)
    {
        string output = string.Concat(actions.Select(Host.Do));
        // An exception in any answer fails the test, even when the action itself returned.
        Assert.DoesNotContain("exception: ", output);
        return output;
    }

    public void Dispose()
    {
        // The host stops first, so nothing it holds open keeps the folder from being deleted.
        Host.Stop();
        folder.Dispose();
    }
}
