/*
 * Fixes the numbers for price factors taken from a trader's purse, purse refills, per-trader
 * policy overrides and each trader's currency setting. Rules() gives a flexible purse from 0 to
 * 1000 with a 0.2 discount and a 0.5 markup. The purse rises 300 or falls 100 per refill, due
 * every 2 days. Every expected value below is read straight off these settings.
 */
using System.Collections.Generic;
using System.IO;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Currency;
using ZalraRia.Barter.Pricing;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class PricingAndPolicyTests
{
    static PurseRules Rules() => new()
    {
        Enabled = true, Flexible = true, Minimum = 0, Maximum = 1000,
        DailyIncrease = 300, DailyDecrease = 100, Discount = 0.2f, Markup = 0.5f, ReplenishDays = 2
    };

    [Fact]
    public void Factors_follow_the_purse()
    {
        PurseRules rules = Rules();
        // The buy factor runs from 1 + Markup (1.5) at an empty purse to 1 - Discount (0.8) at a
        // full one. The sell factor runs from 0.8 when empty to 1 when full. A balance below
        // Minimum, such as -50, gives the same 0.8 as empty.
        Assert.Equal(1.5f, PriceCurve.BuyFactor(0, rules), 3);     // empty: dearer
        Assert.Equal(0.8f, PriceCurve.BuyFactor(1000, rules), 3);  // full: cheaper
        Assert.InRange(PriceCurve.BuyFactor(500, rules), 0.81f, 1.49f);
        Assert.Equal(0.8f, PriceCurve.SellFactor(-50, rules), 3);  // empty: pays less
        Assert.Equal(1f, PriceCurve.SellFactor(1000, rules), 3);   // full: pays full price
        // With Flexible off, both factors are fixed at 1 whatever the balance.
        rules.Flexible = false;
        Assert.Equal((1f, 1f), (PriceCurve.BuyFactor(0, rules), PriceCurve.SellFactor(0, rules)));
    }

    [Fact]
    public void Refill_moves_toward_a_full_purse_when_due()
    {
        PurseRules rules = Rules();
        Assert.Equal(1000, PurseRefill.Initial(rules));
        // Day 5 to day 6 is one day, short of ReplenishDays 2. Day 7 is due, and 200 rises by
        // DailyIncrease 300 to 500.
        Assert.False(PurseRefill.TryReplenish(200, 5, 6, rules, out _));      // one day: not due
        Assert.True(PurseRefill.TryReplenish(200, 5, 7, rules, out int up));
        Assert.Equal(500, up);
        // A last-refill day of 0 makes any day due. Then 900 + 300 stops at Maximum 1000.
        Assert.True(PurseRefill.TryReplenish(900, 0, 1, rules, out int top)); // never refilled: due
        Assert.Equal(1000, top);                                               // no overshoot
        Assert.True(PurseRefill.TryReplenish(1500, 5, 7, rules, out int down));
        Assert.Equal(1400, down);                                              // above it: down by the daily decrease
        Assert.False(PurseRefill.TryReplenish(1000, 5, 9, rules, out _));     // nothing to change
    }

    [Fact]
    public void Policies_convert_clamp_and_refuse_unknown_or_malformed_values()
    {
        // Both spaced and dotted keys are accepted ("Maximum Balance", "Purse.Discount"). Trader
        // names match ignoring case and a (Clone) suffix. The 5.0 discount is clamped to 0.9.
        var book = new TraderPolicyBook(new Dictionary<string, IDictionary<string, object>>
        {
            ["Haldor"] = new Dictionary<string, object> { ["Maximum Balance"] = 9000L, ["Purse.Discount"] = 5.0, ["Currency"] = "Amber" }
        });
        Assert.Equal(9000, book.Get("haldor(Clone)", BarterSettings.Purse.MaximumBalance, 1));
        Assert.Equal(0.9f, book.Get("Haldor", BarterSettings.Purse.Discount, 0f));   // clamped
        Assert.Equal(7, book.Get("Hildir", BarterSettings.Purse.MaximumBalance, 7)); // fallback
        Assert.Equal("Amber", book.Currency("Haldor", "Coins"));
        Assert.True(book.Traders.ContainsKey("haldor"));

        // Each bad setting alone must make construction fail: an unknown key, text where a number
        // belongs, and a fraction for a whole-day count.
        foreach (var bad in new Dictionary<string, object> { ["Nonsense"] = 1L, ["Markup"] = "lots", ["Replenish Days"] = 1.5 })
        {
            var traders = new Dictionary<string, IDictionary<string, object>> { ["Haldor"] = new Dictionary<string, object> { [bad.Key] = bad.Value } };
            Assert.Throws<InvalidDataException>(() => new TraderPolicyBook(traders));
        }
    }

    [Fact]
    public void Trader_currency_comes_from_its_pair_and_malformed_pairs_warn()
    {
        // Pairs are comma-separated trader:currency with spaces trimmed and names compared
        // ignoring case. With haldor absent the default Coins comes back, and the malformed pair
        // "broken" is named in the warning.
        Assert.Equal("Amber", CurrencyRules.ForTrader("hildir:Silver, Haldor : Amber", "haldor", out string none));
        Assert.Null(none);
        Assert.Equal("Coins", CurrencyRules.ForTrader("broken, hildir:", "haldor", out string warning));
        Assert.Contains("broken", warning);
    }
}
