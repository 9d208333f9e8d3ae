/*
 * These tests drive a started host against Haldor's store to check selling, the trader's purse
 * limit, buybacks, repairs, price tips and the layout of the added panels. Each test scripts
 * player input through Do and then checks the screen text, the inventory counts and the purse. The
 * layout check reads the world corners of the sell and purse panels and of the store frame. It
 * then requires that none of the three overlap and that both panels lie within the screen.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ZalraRia.Barter.Tests.Host;

public sealed class StoreUiTests : HostTest
{
    [Fact]
    public void LedgerSaleChosenByPadPaysItsPriceRemovesTheItemsAndThePurseShowsIt()
    {
        Host.Start();
        Do("give Wood 30", "talk");
        string filtered = Do("type barter_filter wood", "screen");
        // The filter leaves only Wood rows, so the 30-Wood lot takes index 0.
        Assert.Contains("button barter_sell_0: > 30x Wood: 15 Coins", filtered);
        Assert.DoesNotContain("x Amber:", filtered);
        // Offers: Amber (one a sale), all Wood lots, one Wood lot.
        string chosen = Do("type barter_filter", "pad down", "pad down", "screen");
        // Clearing the filter and pressing down twice selects the third offer, the single 10-Wood
        // lot at index 2.
        Assert.Contains("button barter_sell_2: > 10x Wood: 5 Coins", chosen);
        string sold = Do("sell", "screen");
        Assert.Contains("Sold 10x Wood for 5 Coins.", sold);
        // Selling the 10 from 30 leaves 20 Wood, and the 5 Coins paid lift the player from 200 to
        // 205.
        Assert.Equal(20, Count("Wood"));
        Assert.Equal(205, Count("Coins"));
        Assert.Contains("Haldor's purse: 3995 Coins", sold);

        RectTransform frame = StoreGui.instance.m_rootPanel.GetComponent<RectTransform>();
        Vector3[] sell = Box(frame.Find("Barter_sell")), purse = Box(frame.Find("Barter_purse")), store = Box(frame);
        Assert.False(Overlap(sell, purse) || Overlap(sell, store) || Overlap(purse, store));
        Assert.All(new[] { sell, purse }, box => Assert.True(box[0].x >= 0 && box[0].y >= 0 && box[2].x <= Screen.width && box[2].y <= Screen.height));
    }

    [Fact]
    public void ATraderTooPoorRefusesTheSale()
    {
        // A purse capped at 3 Coins cannot pay the 5 Coins an Amber sells for.
        Config("Barter.Traders.json", "{\"version\":1,\"traders\":{\"Haldor\":{\"Purse.MaximumBalance\":3}}}");
        Host.Start();
        Assert.Contains("sell off", Do("talk", "click barter_sell_0", "screen"));
        StoreGui.instance.SellItem(); // as a pad press would, past the button
        Assert.Contains("Haldor cannot afford that.", Do("wait 5"));
        Assert.Equal(10, Count("Amber"));
        // The failed sale leaves the Amber and the purse untouched.
        Assert.Equal(3, Balance);
    }

    [Fact]
    public void ASoldItemIsBoughtBackTheSameDayForItsPrice()
    {
        Host.Start();
        Do("talk", "click barter_sell_0", "sell");
        Assert.Equal(9, Count("Amber"));
        string services = Do("click barter_services", "screen");
        Assert.Contains("button buyback_0: Buy back Amber x1: 5 Coins", services);
        string redeemed = Do("click buyback_0");
        Assert.Contains("Bought back.", redeemed);
        Assert.Equal(10, Count("Amber"));
        Assert.Equal(200, Count("Coins"));
        Assert.DoesNotContain("buyback_0", Do("screen"));

        // Eleven buybacks fill the first page; the repair row is on the next.
        Do(new[] { "click services_close", "give Amber" }.Concat(Enumerable.Repeat("sell", 11)).ToArray());
        // Eleven Amber sales create buyback rows 0 to 10, which fill the first services page.
        string first = Do("click barter_services", "screen");
        Assert.Contains("button buyback_10:", first);
        Assert.DoesNotContain("repair_0", first);
        string second = Do("click services_next", "screen");
        Assert.Contains("button repair_0:", second);
        Assert.DoesNotContain("buyback_0", second);
        Assert.Contains("button buyback_0:", Do("click services_previous", "screen"));
        // Repairing the only item on page two empties that page, so the view falls back to the
        // page with buyback_10.
        Assert.Contains("button buyback_10:", Do("click services_next", "click repair_0", "screen")); // the emptied page gives way
    }

    [Fact]
    public void RepairRestoresDurabilityForTheQuotedPrice()
    {
        Host.Start();
        string services = Do("talk", "click barter_services", "screen");
        // Restoring 100 missing durability costs 4 Coins, so 200 Coins drop to 196.
        Assert.Contains("button repair_0: Repair Iron sword (100/200): 4 Coins", services);
        Assert.Contains("Repaired.", Do("click repair_0"));
        Assert.Equal(196, Count("Coins"));
        Assert.Contains("SwordIron x1 (200/200)", Do("screen"));
    }

    [Fact]
    public void PriceTipShowsWhatTheTraderPays()
    {
        Host.Start();
        Assert.DoesNotContain("pays", Do("hover Amber"));
        Assert.Contains("Haldor pays 5 Coins each", Do("talk", "hover Amber"));
        // Wood trades in lots of 10, so the tip quotes the price per lot rather than per item.
        Assert.Contains("Haldor pays 5 Coins for 10", Do("give Wood 20", "hover Wood")); // one lot of 10
    }

    private static Vector3[] Box(Transform transform)
    {
        var corners = new Vector3[4];
        ((RectTransform)transform).GetWorldCorners(corners);
        return corners;
    }

    /// <summary>
    /// The comparison is strict and allows half a unit of slack, so touching edges do not count as
    /// overlap. For example, spans of 0 to 100 and 99.7 to 200 fail 99.7 &lt; 99.5 and do not
    /// overlap.
    /// </summary>
    private static bool Overlap(Vector3[] a, Vector3[] b)
        => a[0].x < b[2].x - 0.5f && b[0].x < a[2].x - 0.5f && a[0].y < b[2].y - 0.5f && b[0].y < a[2].y - 0.5f;
}
