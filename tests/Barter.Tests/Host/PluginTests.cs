using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Runtime;

namespace ZalraRia.Barter.Tests.Host;

public sealed class StartTests : HostTest
{
    [Fact]
    public void LegacySettingsCarryOverSettingsBindEveryPatchAppliesAndShutdownUnpatches()
    {
        // A config under the old GUID must move to the new name with its values kept and a .bak
        // left behind.
        Config("com.zalraria.barter.cfg", "[Purse]\nMaximum Balance = 1234\n");
        Host.Start();

        Assert.Contains(Log, line => line.Contains("Barter registered"));
        Assert.DoesNotContain(Log, line => line.Contains("Barter modules rejected"));
        Assert.True(File.Exists(Config("com.zalraria.barter.cfg.bak")));
        string cfg = File.ReadAllText(Config("com.cyribex.barter.cfg"));
        Assert.Contains("Maximum Balance = 1234", cfg);
        Assert.All(BarterSettings.All, setting => Assert.Contains(setting.Key + " = ", cfg));
        // A maximum of 1234 caps the purse, so the carried-over value shows in Haldor's balance.
        Assert.Equal(1234, Balance);
        bool Barters(System.Reflection.MethodBase method)
            => Harmony.GetPatchInfo(method).Owners.Any(owner => owner.StartsWith(Plugin.Guid));
        // Twenty methods carry a patch owned by the plugin GUID; adding or dropping a patch
        // changes this count.
        Assert.Equal(20, Harmony.GetAllPatchedMethods().Count(Barters));

        Host.Stop();
        // After the stop, no method may keep a patch owned by Barter.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method) is { } info && Barters(method));
    }
}

public sealed class TradeTests : HostTest
{
    [Fact]
    public void StoreListShowsEntriesByAvailabilityWithPricesScaledByThePurse()
    {
        Host.Start();
        string store = Do("talk", "screen");
        Assert.Contains("Wood x20 for 32", store); // 40 at a full purse's 20% discount
        Assert.Contains("Resin x10 for 16", store);
        Assert.DoesNotContain("Iron sword", store);

        string unlocked = Do("key defeated_eikthyr", "leave", "talk", "screen");
        Assert.Contains("Iron sword <color=#add8e6ff>(2)</color> for 240", unlocked);
    }

    [Fact]
    public void BuyTakesThePriceAddsTheItemAndTheLedgerRecordsThePurse()
    {
        Host.Start();
        Do("restart"); // the world is saved before its first trade
        Do("talk", "select 2", "buy");
        // The buy costs 32 Coins, 200 to 168, and the purse grows by the same, 4000 to 4032.
        Assert.Equal(168, Count("Coins"));
        Assert.Equal(20, Count("Wood"));
        ZDO zdo = Haldor.GetComponent<ZNetView>().GetZDO();
        Trading.PurseLedger ledger = Purses.ReadLedger(zdo, 0);
        Assert.False(ledger.Pending);
        Assert.True(ledger.Committed);
        Assert.Equal(4032, ledger.Balance);
    }

    [Fact]
    public void BuyWithTooFewCoinsIsRefused()
    {
        Host.Start();
        // Taking 190 leaves 10 Coins, below the price of 32.
        Inventory.RemoveItem("$item_coins", 190);
        string output = Do("talk", "select 2", "screen", "buy");
        Assert.Contains("buy off", output);
        Assert.Contains("not usable", output);
        // Calling the method directly checks that the refusal holds even without the disabled
        // button.
        StoreGui.instance.BuySelectedItem(); // as a pad press would, past the button
        Do("wait 5");
        Assert.Equal(10, Count("Coins"));
        Assert.Equal(0, Count("Wood"));
    }

    [Fact]
    public void MorningRefillMovesThePurseAndShowsTheMessage()
    {
        // Debug severity is needed for the stall-timing line checked at the end.
        Config("com.cyribex.crucible.cfg", "[Logging]\nMinimum Severity = Debug\n");
        Host.Start();
        Do("talk", "click barter_sell_0", "sell");
        // One Amber sold for 5 takes the purse from 4000 to 3995; the morning refill brings it
        // back to 4000.
        Assert.Equal(3995, Balance);
        string morning = Do("leave", "morning");
        Assert.Contains("The traders' purses were refilled this morning.", morning);
        Assert.Equal(4000, Balance);
        Assert.Contains(Log, line => line.Contains("stall-timing event=morning-refill") && line.Contains(" refilled=1 "));
    }
}

public sealed class ValuableSaleTests : HostTest
{
    public ValuableSaleTests() : base(typeof(EpicLoot)) { }

    [Fact]
    public void ValuablesSellTheVanillaWayWhenTheLedgerDoesNotTakeOver()
    {
        Host.Start();
        string store = Do("talk", "screen");
        Assert.DoesNotContain("barter_sell_0", store);
        Do("sell");
        Assert.Equal(0, Count("Amber"));
        Assert.Equal(250, Count("Coins"));
        // The vanilla sale pays 10 Amber at 5 each, so Coins go 200 to 250 and the purse falls by
        // 50.
        Assert.Equal(3950, Balance);
    }
}

public sealed class TraderPolicyTests : HostTest
{
    [Fact]
    public void PolicyOverridesASettingForOneTraderAndAMalformedFileLeavesTheLastValidOne()
    {
        Config("Barter.Traders.json", "{\"version\":1,\"traders\":{\"Haldor\":{\"Purse.Discount\":0}}}");
        Host.Start();
        // A discount of 0 for Haldor drops the 20% discount: 40 instead of 32.
        Assert.Contains("Wood x20 for 40", Do("talk", "screen"));

        // The file is cut off mid-value, so the reload is refused and the discount of 0 stays.
        Config("Barter.Traders.json", "{\"version\":1,\"traders\":{\"Haldor\":{\"Purse.Discount\":");
        Do("wait 90");
        Assert.Contains(Log, line => line.Contains("Trader policy reload refused"));
        Assert.Contains("Wood x20 for 40", Do("leave", "talk", "screen"));
    }
}
