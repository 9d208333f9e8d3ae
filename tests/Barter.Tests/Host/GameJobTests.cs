/*
 * Runs Barter inside a hosted game through HostTest, driving it with text actions such as talk,
 * select, buy, leave and restart. The first case checks that a trader's own currency swaps the
 * store's coin prefab and icons, and that Coins returns on leaving. The second checks that a trade
 * whose character save fails stays pending and is later settled through a recover button. The
 * others check that Barter yields when Traders Extended is loaded, and that a remote spawn of
 * Haldor is refused while a saved trader keeps its anchored position.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ZalraRia.Barter.Runtime;

namespace ZalraRia.Barter.Tests.Host;

public sealed class CurrencyTests : HostTest
{
    [Fact]
    public void ATradersCurrencyShowsItsIconsAndPricesAndIsRestoredOnClose()
    {
        Config("Barter.Traders.json", "{\"version\":1,\"traders\":{\"Haldor\":{\"Currency\":\"Amber\"}}}");
        Host.Start();
        Do("give Amber 40", "talk");
        StoreGui store = StoreGui.instance;
        Assert.Equal("Amber", store.m_coinPrefab.name);
        Assert.Equal("Amber", store.m_itemList[2].transform.Find("coin icon").GetComponent<Image>().sprite.name);
        // The price comes out of Amber: 40 given, 18 left after the purchase.
        Do("select 2", "buy");
        Assert.Equal(18, Count("Amber"));
        Assert.Equal(200, Count("Coins"));

        Do("leave");
        // Leaving restores Coins both as the coin prefab and as the root panel's icon.
        Assert.Equal("Coins", store.m_coinPrefab.name);
        Assert.Equal("Coins", store.m_rootPanel.transform.Find("coin icon").GetComponent<Image>().sprite.name);
    }
}

public sealed class RecoveryTests : HostTest
{
    [Fact]
    public void ATradeInterruptedAfterTheReservationIsSettledByTheRecoveryButtonAfterARestart()
    {
        Host.Start();
        // While this flag is set the purchase cannot finish, so the ledger read below must still
        // be pending.
        SaveSystem.SessionFlags = SaveSystemSessionFlags.JoinCodeMismatch; // the character receipt cannot be saved
        try { Do("talk", "select 2", "buy"); }
        finally { SaveSystem.SessionFlags = SaveSystemSessionFlags.None; }
        Assert.Equal(20, Count("Wood"));
        Assert.True(Purses.ReadLedger(Haldor.GetComponent<ZNetView>().GetZDO(), 0).Pending);

        // After the restart the store opens blocked, showing the recover button instead of
        // trading.
        string blocked = Do("restart", "talk", "screen");
        Assert.Contains("A trade awaits recovery", blocked);
        Assert.Contains("button barter_recover: Recover trade", blocked);

        Assert.Contains("The trade was settled.", Do("click barter_recover"));
        Assert.DoesNotContain("barter_recover", Do("screen"));
        Assert.Equal(4032, Balance);
        Assert.Equal(20, Count("Wood"));

        // The inventory changed, so only the authority can settle it, once the reservation's 120 s have passed.
        SaveSystem.SessionFlags = SaveSystemSessionFlags.JoinCodeMismatch;
        try { Do("select 2", "buy"); }
        finally { SaveSystem.SessionFlags = SaveSystemSessionFlags.None; }
        Do("give Resin 3", "restart", "talk");
        ZDO zdo = Haldor.GetComponent<ZNetView>().GetZDO();
        // Calling QuarantineExpired with a time 120 s ahead closes the reservation window on this
        // copy, and writing it back lets the settle go through.
        Trading.PurseLedger ledger = Purses.ReadLedger(zdo, 0);
        Assert.True(ledger.QuarantineExpired(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 120));
        Purses.WriteLedger(zdo, ledger);
        Assert.Contains("The trade was settled.", Do("click barter_recover"));
        Assert.DoesNotContain("barter_recover", Do("screen"));
    }
}

public sealed class StepAsideTests : HostTest
{
    /// <summary>
    /// TradersExtended is passed as an extra plug-in, so the host loads it alongside Barter.
    /// </summary>
    public StepAsideTests() : base(typeof(TradersExtended)) { }

    [Fact]
    public void BarterYieldsToTradersExtendedAndSaysSo()
    {
        Host.Start();
        Assert.True(Plugin.SteppedAside);
        Assert.Contains("Barter steps aside for Traders Extended.", MessageHud.instance.m_shown);
        string store = Do("talk", "screen");
        // The Resin row still shows, while no barter_ control and no Wood row appear.
        Assert.Contains("Resin x10 for 20", store);
        Assert.DoesNotContain("barter_", store);
        Assert.DoesNotContain("Wood", store);
    }
}

public sealed class ServerGuardTests : HostTest
{
    [Fact]
    public void ARemoteSpawnOfHaldorIsRefusedAndASavedTraderIsRestoredAfterReplication()
    {
        Host.Start();
        int haldor = "Haldor".GetStableHashCode();
        // The spawn comes from a session id one above the host's own, so it counts as remote, and
        // only a single Haldor may remain.
        ZNetScene.instance.RPC_SpawnObject(ZDOMan.GetSessionID() + 1, new Vector3(30, 0, 0), haldor);
        Assert.Single(ZDOMan.instance.m_objectsByID.Values, zdo => zdo.GetPrefab() == haldor);

        Do("restart");
        ZDO saved = Haldor.GetComponent<ZNetView>().GetZDO();
        Vector3 anchored = saved.GetPosition();
        // The ZDO is serialized at a moved position, put back at its anchor, then given the moved
        // copy. The anchored position must prevail and the object must stay persistent.
        saved.SetPosition(new Vector3(50, 0, 0));
        var moved = new ZPackage();
        saved.Serialize(moved);
        saved.SetPosition(anchored);
        saved.Deserialize(new ZPackage(moved.GetArray()));
        Assert.Equal(anchored, saved.GetPosition());
        Assert.True(saved.Persistent);
    }
}
