using System;

namespace ZalraRia.Barter.Lists;

/// <summary>
/// One row of a trade list: a lot of <see cref="Stack"/> items for <see cref="Price"/>.
/// Compared by reference (callers cache offers per entry).
/// </summary>
public sealed class TradeEntry
{
    /// <summary>
    /// Compared by reference: two rows with equal fields are different offers.
    /// </summary>
    public TradeEntry(string prefab, int price, int stack = 1, int quality = 0, string currency = "",
        string requiredGlobalKey = "", string requiredPlayerKey = "")
    {
        if (string.IsNullOrWhiteSpace(prefab)) throw new ArgumentException("An item prefab is required.", nameof(prefab));
        // e.g. Stack 20 with Price 100 sells 20 items for 100. A free or empty lot is rejected.
        if (price < 1 || stack < 1 || quality < 0) throw new ArgumentOutOfRangeException(nameof(price), "Price and stack must be at least 1, quality at least 0.");
        Prefab = prefab.Trim(); Price = price; Stack = stack; Quality = quality;
        // Null texts become "", so consumers test Length rather than null.
        Currency = currency?.Trim() ?? "";
        RequiredGlobalKey = requiredGlobalKey?.Trim() ?? "";
        RequiredPlayerKey = requiredPlayerKey?.Trim() ?? "";
    }

    public string Prefab { get; }
    /// <summary>Items per lot, at least 1.</summary>
    public int Stack { get; }
    /// <summary>Price of one lot, at least 1.</summary>
    public int Price { get; }
    /// <summary>0: the item's own quality (buy) or any quality (sell).</summary>
    public int Quality { get; }
    /// <summary>Currency prefab; "" = the trader's.</summary>
    public string Currency { get; }
    public string RequiredGlobalKey { get; }
    public string RequiredPlayerKey { get; }
}
