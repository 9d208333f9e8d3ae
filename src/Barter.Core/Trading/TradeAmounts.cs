using System;

namespace ZalraRia.Barter.Trading;

/// <summary>Prices scaled by a purse factor, exact and overflow-safe.</summary>
public static class TradeAmounts
{
    /// <summary>
    /// basePrice * count at the factor's whole percent, rounded half away from zero, at least 1.
    /// Only the percent matters, so offers can be cached per percent.
    /// </summary>
    public static bool TryGetPrice(int basePrice, int count, float factor, out int price)
    {
        price = 0;
        if (!TryPercent(factor, out int percent) || basePrice <= 0 || count <= 0) return false;
        // Int128 keeps the product exact. Adding 50 before dividing by 100 rounds halves up, for
        // example 7 * 1 * 150 = 1050 gives 11.
        Int128 total = ((Int128)basePrice * count * percent + 50) / 100;
        if (total > int.MaxValue) return false;
        price = Math.Max(1, (int)total);
        return true;
    }

    /// <summary>The factor's whole percent as the offers round it; false when not positive.</summary>
    internal static bool TryPercent(float factor, out int percent)
    {
        percent = 0;
        // Rejects a factor whose percent would not fit an int.
        if (!float.IsFinite(factor) || factor * 100d >= int.MaxValue) return false;
        // Math.Round rounds an exact half percent to the even neighbour.
        percent = (int)Math.Round(factor * 100d);
        return percent > 0;
    }
}
