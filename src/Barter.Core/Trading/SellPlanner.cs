using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Barter.Trading;

/// <summary>
/// The sell offers for what a player holds. Entry lot size 1: one <see cref="SellKind.Item"/> per
/// unstackable item, one <see cref="SellKind.Combined"/> per stackable prefab and quality (each sale
/// sells one). Lot size n: a <see cref="SellKind.Lot"/> of all whole lots, plus a
/// <see cref="SellKind.SingleLot"/> when there are two or more.
/// </summary>
public static class SellPlanner
{
    /// <param name="currencyOf">an entry's raw currency -> the currency prefab paid; null skips the offer</param>
    public static IReadOnlyList<SellOffer> Plan(IEnumerable<HeldItem> held, SellPriceTable prices,
        SellSettings settings, Func<string, string> currencyOf)
    {
        // Missing tables or callbacks give no offers instead of throwing.
        if (prices is null || settings is null || currencyOf is null) return Array.Empty<SellOffer>();
        var offers = new List<SellOffer>();
        foreach (var group in (held ?? Array.Empty<HeldItem>()).Where(h => h != null && h.Stack > 0)
                     .GroupBy(h => (h.Prefab, h.Quality)))
        {
            var (prefab, quality) = group.Key;
            // An entry whose currency resolves to the item's own prefab is skipped.
            if (!prices.TryGet(prefab, quality, out var entry) || currencyOf(entry.Currency) is not string currency || currency == prefab ||
                !TryLotPrice(entry.Price, quality, settings.PriceFactor, settings.QualityMultiplier, out int lot)) continue;
            int n = entry.Stack;
            // Capped so the int casts below cannot overflow.
            long total = Math.Min(int.MaxValue, group.Sum(h => (long)h.Stack));
            // The group's first item decides whether the prefab is unstackable.
            if (n == 1 && group.First().MaxStack <= 1)
            {
                foreach (HeldItem item in group)
                    offers.Add(Offer(SellKind.Item, prefab, 1, 1, quality, lot, lot, currency, new[] { item }));
            }
            else if (n == 1)
                offers.Add(Offer(SellKind.Combined, prefab, 1, (int)total, quality, lot, lot, currency, group));
            else
            {
                // Lots are capped so lots * lot and lots * n both fit an int. Example: n 10, 25
                // held and lot price 7 give 2 lots, 20 items for 14.
                long lots = Math.Min(total / n, Math.Min(int.MaxValue / lot, int.MaxValue / n));
                if (lots < 1) continue;
                // Per-item display price: lot / n rounded half away from zero, at least 1. Lot 7
                // with n 10 gives 1.
                int each = Math.Max(1, (int)Math.Round((double)lot / n, MidpointRounding.AwayFromZero));
                offers.Add(Offer(SellKind.Lot, prefab, n, (int)(lots * n), quality, each, (int)(lots * lot), currency, group));
                if (lots >= 2) offers.Add(Offer(SellKind.SingleLot, prefab, n, n, quality, each, lot, currency, group));
            }
        }
        // Sorting with an ordinal comparer keeps the order the same across cultures.
        return offers.OrderBy(o => o.Prefab, StringComparer.Ordinal).ThenBy(o => o.Quality).ThenBy(o => o.Kind).ToList();
    }

    /// <summary>One lot's price at that quality: the sell factor raised by the quality multiplier per level above 1.</summary>
    internal static bool TryLotPrice(int entryPrice, int quality, float priceFactor, float qualityMultiplier, out int price) =>
        TradeAmounts.TryGetPrice(entryPrice, 1, priceFactor * (1f + qualityMultiplier * (Math.Max(1, quality) - 1)), out price);

    /// <summary>An offer whose sources are the held items, in order, that cover its amount.</summary>
    private static SellOffer Offer(SellKind kind, string prefab, int stack, int amount, int quality,
        int perItem, int price, string currency, IEnumerable<HeldItem> items)
    {
        var offer = new SellOffer(kind, prefab, stack, amount, quality, perItem, price, currency);
        long covered = 0;
        foreach (HeldItem item in items)
        {
            // Sources stop once the amount is covered, so the last one may hold more than the
            // offer sells.
            if (covered >= amount) break;
            offer.AddSource(item.Id);
            covered += item.Stack;
        }
        return offer;
    }
}
