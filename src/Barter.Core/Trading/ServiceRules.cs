using System;

namespace ZalraRia.Barter.Trading;

/// <summary>Prices of the trader services.</summary>
public static class ServiceRules
{
    /// <summary>
    /// basePrice * quality * worn fraction at the factor's percent, rounded up, at least 1.
    /// False for an unworn item, non-finite values or no price.
    /// </summary>
    public static bool RepairPrice(int basePrice, int quality, float durability, float maxDurability,
        float buyFactor, out int price)
    {
        price = 0;
        if (basePrice <= 0 || !float.IsFinite(durability) || !float.IsFinite(maxDurability) || maxDurability <= 0f ||
            durability >= maxDurability || !TradeAmounts.TryPercent(buyFactor, out int percent)) return false;
        // A negative durability would exceed fully worn, so the fraction is capped at 1.
        double worn = Math.Min(1d, 1d - (double)durability / maxDurability);
        // Example: base 10, quality 2, durability 25 of 100 and factor 1.2 (120%) give 10 * 2 *
        // 0.75 * 1.2 = 18.
        double total = Math.Ceiling((double)basePrice * Math.Max(1, quality) * worn * percent / 100d);
        if (total > int.MaxValue) return false;
        price = Math.Max(1, (int)total);
        return true;
    }
}
