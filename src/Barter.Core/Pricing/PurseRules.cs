/*
 * One trader's purse values, read by PriceCurve for price factors and by PurseRefill for refills.
 */
namespace ZalraRia.Barter.Pricing;

/// <summary>One trader's purse settings, after per-trader policies.</summary>
public sealed class PurseRules
{
    public bool Enabled { get; set; }
    public bool Flexible { get; set; }
    public int Minimum { get; set; }
    public int Maximum { get; set; }
    public int DailyIncrease { get; set; }
    public int DailyDecrease { get; set; }
    public float Discount { get; set; }
    public float Markup { get; set; }
    /// <summary>
    /// PurseRefill treats any value below 1 as 1.
    /// </summary>
    public int ReplenishDays { get; set; } = 1;
}
