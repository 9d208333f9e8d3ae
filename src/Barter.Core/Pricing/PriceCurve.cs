using System;

namespace ZalraRia.Barter.Pricing;

/// <summary>
/// Price factors from how full a purse is: a rich trader sells cheaper and pays full price,
/// a poor one sells dearer and pays less.
/// </summary>
public static class PriceCurve
{
    /// <summary>
    /// Keeps both factors positive when Discount or Markup lie outside the setting bounds.
    /// </summary>
    private const float Floor = 0.05f;

    /// <summary>Factor on what the trader sells: 1 + Markup when empty, 1 - Discount when full.</summary>
    public static float BuyFactor(int balance, PurseRules rules) =>
        Fullness(balance, rules) is float r ? Math.Max(Floor, 1f + rules.Markup * (1f - r) - rules.Discount * r) : 1f;

    /// <summary>Factor on what the trader pays: 1 - Discount when empty, 1 when full.</summary>
    public static float SellFactor(int balance, PurseRules rules) =>
        Fullness(balance, rules) is float r ? Math.Max(Floor, 1f - rules.Discount * (1f - r)) : 1f;

    /// <summary>0 (empty) .. 1 (full); null when prices do not follow the purse.</summary>
    private static float? Fullness(int balance, PurseRules rules)
    {
        // Maximum <= Minimum gives fixed prices (factor 1), and avoids dividing by zero or by a
        // negative range.
        if (rules is null || !rules.Flexible || rules.Maximum <= rules.Minimum) return null;
        // Computed in double so balance - Minimum cannot overflow. E.g. Min 0, Max 4000, balance
        // 2000 give r = 0.5; with Markup 0.5 and Discount 0.2, buy is 1.15 and sell is 0.9.
        double r = ((double)balance - rules.Minimum) / ((double)rules.Maximum - rules.Minimum);
        return (float)Math.Clamp(r, 0d, 1d);
    }
}
