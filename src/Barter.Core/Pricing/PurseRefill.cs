using System;

namespace ZalraRia.Barter.Pricing;

/// <summary>When and by how much a purse is refilled.</summary>
public static class PurseRefill
{
    /// <summary>A new purse starts full.</summary>
    public static int Initial(PurseRules rules) => Math.Max(0, Math.Max(rules.Maximum, rules.Minimum));

    /// <summary>
    /// The balance after a refill on <paramref name="day"/>: moved toward <see cref="Initial"/> by
    /// DailyIncrease or DailyDecrease, never below Minimum. False when not due
    /// (fewer than ReplenishDays since <paramref name="lastDay"/>; 0 = never) or nothing changes.
    /// </summary>
    public static bool TryReplenish(int balance, int lastDay, int day, PurseRules rules, out int target)
    {
        target = balance;
        // lastDay 0 means never refilled, so the first call is always due. long keeps day -
        // lastDay from overflowing.
        if (rules is null || (lastDay != 0 && (long)day - lastDay < Math.Max(1, rules.ReplenishDays))) return false;
        // long so that balance + DailyIncrease cannot overflow. E.g. with Maximum 4000, 3800 + 500
        // stops at 4000, and 5000 - 250 gives 4750.
        long initial = Initial(rules), next = balance;
        if (next < initial) next = Math.Min(initial, next + Math.Max(0, rules.DailyIncrease));
        else if (next > initial) next = Math.Max(initial, next - Math.Max(0, rules.DailyDecrease));
        // Minimum is applied last, so a purse below it jumps straight to it: Min 1000, balance
        // 200, increase 500 gives 1000.
        target = (int)Math.Max(next, Math.Max(0, rules.Minimum));
        return target != balance;
    }
}
