/*
 * Declares every Barter setting as a static typed field, grouped by cfg section, and gathers them
 * all in All, which TraderPolicyBook searches when it resolves a per-trader key. Each constructor
 * call normalizes its default into the given bounds and builds the Id from section and key, so
 * "Maximum Balance" in Purse becomes "Purse.MaximumBalance". Bounds only matter for int and float
 * settings. Bool and string settings keep the 0..0 bounds, which Normalize never applies to them.
 */
using System.Collections.Generic;

namespace ZalraRia.Barter.Config;

/// <summary>The registry of every Barter setting, as bound to the cfg file.</summary>
public static class BarterSettings
{
    public static class Purse
    {
        public static readonly BarterSetting<bool> Enabled = new("Purse", "Enabled", true,
            "Traders have a purse: they can only pay for what they buy with what they hold.");
        public static readonly BarterSetting<bool> FlexiblePricing = new("Purse", "Flexible Pricing", true,
            "Prices follow the purse: a rich trader sells cheaper, a poor one pays less.");
        /// <summary>
        /// Minimum and maximum balance have separate bounds, so nothing here keeps Minimum Balance
        /// below Maximum Balance. When it is not below, PriceCurve gives a factor of 1 and
        /// PurseRefill starts the purse at the larger of the two.
        /// </summary>
        public static readonly BarterSetting<int> MinimumBalance = new("Purse", "Minimum Balance", 0,
            "The least a purse holds after a refill.", minimum: 0, maximum: 1_000_000_000);
        public static readonly BarterSetting<int> MaximumBalance = new("Purse", "Maximum Balance", 4000,
            "A new purse starts here, and refills move a purse back toward it.", minimum: 0, maximum: 1_000_000_000);
        public static readonly BarterSetting<int> DailyIncrease = new("Purse", "Daily Increase", 500,
            "How much a refill adds to a purse below its maximum.", minimum: 0, maximum: 1_000_000_000);
        public static readonly BarterSetting<int> DailyDecrease = new("Purse", "Daily Decrease", 250,
            "How much a refill takes from a purse above its maximum.", minimum: 0, maximum: 1_000_000_000);
        /// <summary>
        /// Capped at 0.9, so at the extremes a full trader sells at 1 - 0.9 = 0.1 of the price and
        /// an empty one pays 0.1, both above PriceCurve's 0.05 floor.
        /// </summary>
        public static readonly BarterSetting<float> Discount = new("Purse", "Discount", 0.2f,
            "Fraction off a full trader's prices, and off what an empty trader pays.", minimum: 0d, maximum: 0.9d);
        public static readonly BarterSetting<float> Markup = new("Purse", "Markup", 0.5f,
            "Fraction added to an empty trader's prices.", minimum: 0d, maximum: 2d);
        /// <summary>
        /// The minimum of 1 means Normalize turns a configured 0 into 1.
        /// </summary>
        public static readonly BarterSetting<int> ReplenishDays = new("Purse", "Replenish Days", 1,
            "Days between purse refills.", minimum: 1, maximum: 1000);
        public static readonly BarterSetting<bool> ReplenishMessage = new("Purse", "Replenish Message", true,
            "Announce a purse refill.");
    }

    public static class Lists
    {
        public static readonly BarterSetting<bool> DisableVanillaItems = new("Lists", "Disable Vanilla Items", false,
            "Hide the trader's own wares (key rewards stay).");
        public static readonly BarterSetting<bool> DisableOtherModsItems = new("Lists", "Disable Other Mods Items", false,
            "Hide wares other mods added to the trader.");
        /// <summary>
        /// The whole list is one string, and Normalize only trims its ends, so spaces around inner
        /// commas stay until the list is split.
        /// </summary>
        public static readonly BarterSetting<string> AlwaysOffered = new("Lists", "Always Offered", "",
            "Item prefabs offered even when Sell Only Discovered hides undiscovered items (comma separated).");
        public static readonly BarterSetting<bool> SellOnlyDiscovered = new("Lists", "Sell Only Discovered", false,
            "Traders only sell items the player has discovered.");
        public static readonly BarterSetting<bool> CommonValuables = new("Lists", "Common Valuables", true,
            "Every trader buys the common valuables of Barter.Sell.json.");
        public static readonly BarterSetting<float> QualityPriceMultiplier = new("Lists", "Quality Price Multiplier", 0.5f,
            "Extra sell price per quality level above 1, as a fraction.", minimum: 0d, maximum: 10d);
        public static readonly BarterSetting<string> CustomTraders = new("Lists", "Custom Traders", "",
            "Other traders' prefab names that get a purse (comma separated).");
        /// <summary>
        /// CurrencyRules.ForTrader reads a string of this form: items split on commas or
        /// semicolons, trader names normalized, the first pair for a trader wins, and a malformed
        /// pair is skipped with a warning.
        /// </summary>
        public static readonly BarterSetting<string> TraderCurrencies = new("Lists", "Trader Currencies", "",
            "trader:CurrencyPrefab pairs (comma separated); unlisted traders use Coins.");
    }

    public static class Services
    {
        public static readonly BarterSetting<bool> BuybackEnabled = new("Services", "Buyback Enabled", true,
            "Traders sell back what a player sold them.");
        public static readonly BarterSetting<bool> RepairEnabled = new("Services", "Repair Enabled", true,
            "Traders repair worn items for a price.");
        public static readonly BarterSetting<int> RepairBasePrice = new("Services", "Repair Base Price", 10,
            "Price to repair a fully worn quality 1 item.", minimum: 1, maximum: 100_000);
    }

    public static class Interface
    {
        /// <summary>
        /// The only setting with Local scope; every other one takes the constructor's
        /// ServerAuthoritative default.
        /// </summary>
        public static readonly BarterSetting<bool> HideEquipped = new("Interface", "Hide Equipped", true,
            "Leave equipped and hotbar items out of the sell list.", SettingScope.Local);
    }

    /// <summary>
    /// TraderPolicyBook takes the first entry here whose Id or Key matches; the keys are all
    /// distinct. A setting left out of this list cannot be overridden per trader, and one keyed
    /// "Currency" would hide the book's currency entry.
    /// </summary>
    public static IReadOnlyList<BarterSetting> All { get; } = new BarterSetting[]
    {
        Purse.Enabled, Purse.FlexiblePricing, Purse.MinimumBalance, Purse.MaximumBalance, Purse.DailyIncrease,
        Purse.DailyDecrease, Purse.Discount, Purse.Markup, Purse.ReplenishDays, Purse.ReplenishMessage,
        Lists.DisableVanillaItems, Lists.DisableOtherModsItems, Lists.AlwaysOffered, Lists.SellOnlyDiscovered,
        Lists.CommonValuables, Lists.QualityPriceMultiplier, Lists.CustomTraders, Lists.TraderCurrencies,
        Services.BuybackEnabled, Services.RepairEnabled, Services.RepairBasePrice, Interface.HideEquipped,
    };
}
