/*
 * Tests that the sell planner and the authority's quote rules agree, and how buy quotes and prices
 * are worked out. World is a fixed trade context: a max stack per prefab, a set of known prefabs
 * and a single player key "hunter". SellPlanner.Plan groups held stacks into offers. Each offer is
 * then replayed through TradeQuoteRules.SellMatches and must be accepted. Copies with one field
 * changed (amount, lot, quality, price, currency or player) must be refused. A buy quote must
 * match one list row exactly. Prices use a whole percent and refuse overflow or NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using Xunit;

namespace ZalraRia.Barter.Tests.Core;

public class QuoteTests
{
    sealed class World : ITradeContext
    {
        public readonly Dictionary<string, int> Stacks = new() { ["Amber"] = 20, ["Sword"] = 1, ["Wood"] = 50, ["Ruby"] = 20, ["Ghost"] = 10, ["Trophy"] = 10, ["Coins"] = 999 };
        public readonly HashSet<string> Known = new();
        public bool HasGlobalKey(string key) => false;
        public bool HasPlayerKey(string key) => key == "hunter";
        public bool IsKnown(string prefab) => Known.Contains(prefab);
        public int? MaxStack(string prefab) => Stacks.TryGetValue(prefab, out int stack) ? stack : null;
    }

    /// <summary>
    /// Empty means Coins, Silver stays Silver, and anything else is unknown. So the Ghost entry
    /// priced in "Missing" never becomes an offer.
    /// </summary>
    static string CurrencyOf(string raw) => raw switch { "" => "Coins", "Silver" => "Silver", _ => null };

    /// <summary>
    /// Each entry covers one case: a base price and a quality-3 Sword price, a Wood lot of 10, a
    /// Silver price, an unknown currency, a player-key gate, a prefab the world lacks, and Coins
    /// itself.
    /// </summary>
    static readonly TradeEntry[] SellList =
    {
        new("Amber", 10), new("Sword", 100), new("Sword", 300, quality: 3), new("Wood", 5, stack: 10), new("Ruby", 20, currency: "Silver"),
        new("Ghost", 7, currency: "Missing"), new("Trophy", 40, requiredPlayerKey: "hunter"), new("Unknown", 1), new("Coins", 1),
    };

    /// <summary>
    /// Lot offers are quoted for their whole amount and SingleLot for one stack. Combined and Item
    /// offers are checked per single item.
    /// </summary>
    static int ItemsPerSale(SellOffer o) => o.Kind switch { SellKind.Lot => o.Amount, SellKind.SingleLot => o.Stack, _ => 1 };

    /// <summary>
    /// Replays an offer through SellMatches with the planner's 0.8 and 0.5 settings. Any override
    /// changes just that one field.
    /// </summary>
    static bool Sells(SellOffer o, World world, bool hasPlayer = true, int? amount = null, int? quality = null, int? lot = null,
        int? price = null, string currency = null) =>
        TradeQuoteRules.SellMatches(SellList, world, hasPlayer, o.Prefab, amount ?? ItemsPerSale(o), quality ?? o.Quality,
            lot ?? o.Stack, world.Stacks[o.Prefab], price ?? o.Price, currency ?? o.Currency, 0.8f, 0.5f, CurrencyOf);

    [Fact]
    public void Planned_sell_offers_are_exactly_what_the_authority_accepts()
    {
        var world = new World();
        var held = new List<HeldItem>
        {
            new(1, "Amber", 7, 1, 20), new(2, "Sword", 1, 2, 1), new(3, "Amber", 5, 1, 20), new(4, "Sword", 1, 2, 1),
            new(5, "Wood", 25, 1, 50), new(6, "Wood", 8, 1, 50), new(7, "Ruby", 1, 1, 20), new(8, "Ghost", 3, 1, 10),
            new(9, "Trophy", 1, 1, 10), new(10, "Wood", 12, 2, 50), new(11, "Sword", 1, 3, 1), new(12, "Coins", 50, 1, 999),
        };
        IReadOnlyList<SellOffer> offers = SellPlanner.Plan(held, SellPriceTable.Build(SellList, world),
            new SellSettings(0.8f, 0.5f), CurrencyOf);

        // The expected prices fit list price × 0.8 × (1 + 0.5 per quality level above 1). Sword at
        // quality 2 gives 100 × 0.8 × 1.5 = 120. The quality-3 entry gives 300 × 0.8 × 2 = 480. A
        // Wood lot gives 5 × 0.8 = 4 per 10, so three lots cost 12.
        Assert.Equal(new[]
        {
            ("Amber", SellKind.Combined, 12, 1, 8), ("Ruby", SellKind.Combined, 1, 1, 16),
            ("Sword", SellKind.Item, 1, 1, 120), ("Sword", SellKind.Item, 1, 1, 120),
            ("Sword", SellKind.Item, 1, 1, 480), // the exact-quality entry wins
            ("Trophy", SellKind.Combined, 1, 1, 32), ("Wood", SellKind.Lot, 30, 10, 12), ("Wood", SellKind.SingleLot, 10, 10, 4),
            ("Wood", SellKind.Lot, 10, 10, 6), // one lot at quality 2: no single-lot twin
        }, offers.Select(o => (o.Prefab, o.Kind, o.Amount, o.Stack, o.Price)));
        // Sources are the held-item ids an offer draws from; the first quality-2 Sword takes item
        // 2 alone.
        Assert.Equal(new object[] { 2 }, offers[2].Sources);
        // The 3 items left over from 25 + 8 are too few for a lot and stay unsold.
        Assert.Equal(new object[] { 5, 6 }, offers[6].Sources); // 30 of 33 need both stacks
        Assert.Equal("Silver", offers[1].Currency);

        foreach (SellOffer offer in offers) Assert.True(Sells(offer, world), offer.Prefab + " " + offer.Kind);
        SellOffer wood = offers[6], sword = offers[2];
        Assert.True(Sells(wood, world, amount: 20, price: 8));  // two lots: a smaller holding plans this
        Assert.False(Sells(wood, world, price: 13));
        Assert.False(Sells(wood, world, amount: 25));           // not whole lots
        // The list's Wood lot is 10, so a claimed lot of 5 is refused even at a proportional
        // price.
        Assert.False(Sells(wood, world, amount: 10, lot: 5, price: 4));
        Assert.False(Sells(sword, world, quality: 3));          // another quality has another price
        // Item offers sell one at a time, so two Swords in one quote fail even at double the
        // price.
        Assert.False(Sells(sword, world, amount: 2, price: 240));
        Assert.False(Sells(offers[1], world, currency: "Coins"));
        Assert.False(Sells(offers[5], world, hasPlayer: false)); // needs the player's key
        // Coins is on the sell list at price 1, yet selling Coins for Coins is refused.
        Assert.False(TradeQuoteRules.SellMatches(SellList, world, true, "Coins", 1, 1, 1, 999, 1, "Coins", 0.8f, 0.5f, CurrencyOf)); // not for itself
    }

    [Fact]
    public void Buy_quote_matches_the_offered_row_only()
    {
        var world = new World();
        var list = new[] { new TradeEntry("Amber", 50, stack: 2), new TradeEntry("Ruby", 30, quality: 3, currency: "Silver") };
        var open = new DiscoveryRule(false, Array.Empty<string>());
        // 1.3 is the buy factor the Buys helper uses: 50 × 1.3 = 65 for the two-Amber row.
        Assert.True(TradeAmounts.TryGetPrice(50, 1, 1.3f, out int price));
        Assert.Equal(65, price);
        // Every default is the accepted Amber quote, so each call below changes just one field.
        bool Buys(string prefab = "Amber", int amount = 2, int quality = 1, int quoted = 65, string currency = "Coins",
            DiscoveryRule rule = null, bool hasPlayer = true) =>
            TradeQuoteRules.BuyMatches(list, world, rule ?? open, hasPlayer, prefab, amount, quality, quoted, currency, 1, 1.3f, CurrencyOf);

        Assert.True(Buys());
        // The Ruby row needs quality 3 and Silver, and 30 × 1.3 = 39.
        Assert.True(Buys("Ruby", 1, 3, 39, "Silver"));
        Assert.False(Buys(quoted: 66));
        // Amber's row comes in stacks of 2, so an amount of 1 does not match.
        Assert.False(Buys(amount: 1));
        Assert.False(Buys(quality: 2));
        Assert.False(Buys(currency: "Silver"));
        var hidden = new DiscoveryRule(true, new[] { "Ruby" });
        // With discovery required, Amber matches only once the world marks it known, and not at
        // all without a player.
        Assert.False(Buys(rule: hidden));                    // Amber undiscovered
        world.Known.Add("Amber");
        Assert.True(Buys(rule: hidden));
        Assert.False(Buys(rule: hidden, hasPlayer: false));  // discovery needs a player
    }

    [Fact]
    public void Prices_depend_on_the_whole_percent_and_refuse_overflow()
    {
        // The factor is taken as a whole percent before multiplying: 0.8349 and 0.8251 both become
        // 83%, and 300 × 0.83 = 249.
        Assert.True(TradeAmounts.TryGetPrice(300, 1, 0.8349f, out int a));
        Assert.True(TradeAmounts.TryGetPrice(300, 1, 0.8251f, out int b));
        Assert.Equal((249, 249), (a, b));                     // both 83%
        Assert.True(TradeAmounts.TryGetPrice(50, 1, 0.85f, out int half));
        Assert.Equal(43, half);                               // 42.5 rounds away from zero
        // A price of 1 at 10% still costs 1 rather than 0.
        Assert.True(TradeAmounts.TryGetPrice(1, 1, 0.1f, out int least));
        Assert.Equal(1, least);
        // int.MaxValue × 2 does not fit in an int, so the call reports failure; a NaN factor fails
        // as well.
        Assert.False(TradeAmounts.TryGetPrice(int.MaxValue, 2, 1f, out _));
        Assert.False(TradeAmounts.TryGetPrice(10, 1, float.NaN, out _));
        // The expected 15 fits 10 × 2 × (1 - 25/100). When the third value equals the fourth the
        // call fails.
        Assert.True(ServiceRules.RepairPrice(10, 2, 25f, 100f, 1f, out int repair));
        Assert.Equal(15, repair);
        Assert.False(ServiceRules.RepairPrice(10, 2, 100f, 100f, 1f, out _));
    }
}
