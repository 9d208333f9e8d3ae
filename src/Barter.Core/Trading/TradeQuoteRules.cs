using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Lists;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// The authority's recomputation of a list quote: it accepts exactly what the store offers
/// (buys) and what <see cref="SellPlanner"/> plans (sells), and refuses any changed field.
/// </summary>
public static class TradeQuoteRules
{
    /// <param name="currencyOf">an entry's raw currency -> the currency prefab; null = unavailable</param>
    public static bool BuyMatches(IEnumerable<TradeEntry> buyEntries, ITradeContext context, DiscoveryRule rule,
        bool hasPlayer, string prefab, int amount, int quality, int price, string currency, int prefabQuality,
        float buyFactor, Func<string, string> currencyOf)
    {
        // Any missing argument, or a non-positive amount or price, never matches, so a malformed
        // quote is refused instead of throwing.
        if (buyEntries is null || context is null || currencyOf is null || currency is null || amount <= 0 || price <= 0)
            return false;
        // Without a player, only entries with no player key that need no discovery count. The
        // entry must also be offerable and match stack, quality, unit price and currency exactly.
        // An entry quality of 0 falls back to the prefab's quality.
        return buyEntries.Any(entry => entry != null && entry.Prefab == prefab &&
            (hasPlayer || (entry.RequiredPlayerKey.Length == 0 && rule?.NeedsDiscovery(entry.Prefab) != true)) &&
            EntryAvailability.CanOffer(entry, context, rule) && entry.Stack == amount &&
            (entry.Quality > 0 ? entry.Quality : prefabQuality) == quality &&
            TradeAmounts.TryGetPrice(entry.Price, 1, buyFactor, out int quoted) && quoted == price &&
            currencyOf(entry.Currency) == currency);
    }

    /// <summary>
    /// True when some holding makes <see cref="SellPlanner"/> offer this sale: lot size 1 sells one
    /// item at a time; lot size n sells k whole lots for k times the lot price.
    /// </summary>
    public static bool SellMatches(IEnumerable<TradeEntry> sellEntries, ITradeContext context, bool hasPlayer,
        string prefab, int amount, int quality, int lotSize, int maxStack, int price, string currency,
        float sellFactor, float qualityMultiplier, Func<string, string> currencyOf)
    {
        if (sellEntries is null || context is null || currencyOf is null || currency is null || amount <= 0 ||
            quality <= 0 || lotSize <= 0 || maxStack <= 0 || price <= 0) return false;
        // Without a player, entries that require a player key are dropped before the price table
        // is built.
        var entries = hasPlayer ? sellEntries : sellEntries.Where(e => e != null && e.RequiredPlayerKey.Length == 0);
        if (!SellPriceTable.Build(entries, context).TryGet(prefab, quality, out TradeEntry entry) ||
            currencyOf(entry.Currency) != currency || currency == prefab ||
            !SellPlanner.TryLotPrice(entry.Price, quality, sellFactor, qualityMultiplier, out int lot)) return false;
        // For example, lot size 5 with amount 15 sells 3 lots for 3 times the lot price, while lot
        // size 1 accepts only amount 1.
        if (lotSize != entry.Stack || amount % lotSize != 0 || (lotSize == 1 && amount != 1)) return false;
        // The long product keeps a large lot count from overflowing int before the comparison.
        return (long)lot * (amount / lotSize) == price;
    }
}
