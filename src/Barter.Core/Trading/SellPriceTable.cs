using System;
using System.Collections.Generic;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Lists;

namespace ZalraRia.Barter.Trading;

/// <summary>What a trader pays for, in one context: sell entries by prefab and quality.</summary>
public sealed class SellPriceTable
{
    /// <summary>
    /// Quality 0 acts as the fallback for any quality without its own entry.
    /// </summary>
    private readonly Dictionary<(string Prefab, int Quality), TradeEntry> entries = new();

    private SellPriceTable() { }

    /// <summary>The available entries: unknown items and missing global or player keys are left out.</summary>
    public static SellPriceTable Build(IEnumerable<TradeEntry> sellEntries, ITradeContext context)
    {
        if (context is null) throw new ArgumentNullException(nameof(context));
        var table = new SellPriceTable();
        foreach (TradeEntry entry in sellEntries ?? Array.Empty<TradeEntry>())
        {
            // The first available entry for a prefab and quality wins. Later duplicates are
            // ignored.
            if (EntryAvailability.CanOffer(entry, context, null))
                table.entries.TryAdd((entry.Prefab, entry.Quality), entry);
        }
        return table;
    }

    /// <summary>The entry for the item at that quality: an exact-quality entry, else a quality-0 one.</summary>
    public bool TryGet(string prefab, int quality, out TradeEntry entry) =>
        entries.TryGetValue((prefab ?? "", quality), out entry) || entries.TryGetValue((prefab ?? "", 0), out entry);
}
