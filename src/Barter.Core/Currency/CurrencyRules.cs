using System;
using ZalraRia.Barter.Lists;

namespace ZalraRia.Barter.Currency;

/// <summary>Which item a trader trades in.</summary>
public static class CurrencyRules
{
    /// <summary>
    /// Used when no pair names the trader; IsVanilla also treats a null or empty prefab as this.
    /// </summary>
    private const string Vanilla = "Coins";

    /// <summary>
    /// The trader's currency from a "trader:CurrencyPrefab, ..." setting, or Coins. A malformed
    /// pair is skipped; the first one is described in <paramref name="warning"/>.
    /// </summary>
    public static string ForTrader(string setting, string trader, out string warning)
    {
        warning = null;
        string name = TraderNames.Normalize(trader), found = null;
        // Pairs split on commas or semicolons; e.g. "Haldor:Amber; hildir:Ruby" gives "Amber" for
        // "Haldor(Clone)".
        foreach (string pair in TraderNames.SplitList(setting))
        {
            int colon = pair.IndexOf(':');
            string who = colon < 0 ? "" : TraderNames.Normalize(pair.Substring(0, colon));
            string prefab = colon < 0 ? "" : pair.Substring(colon + 1).Trim();
            // A second colon is rejected, e.g. "haldor:Coins:x".
            if (who.Length == 0 || prefab.Length == 0 || prefab.IndexOf(':') >= 0)
            {
                warning ??= "Trader Currencies: '" + pair + "' is not a trader:CurrencyPrefab pair and is ignored.";
                continue;
            }
            // The first pair for the trader wins and later ones are ignored without a warning. The
            // scan still continues, so malformed pairs are reported.
            if (found == null && who == name) found = prefab;
        }
        return found ?? Vanilla;
    }

    public static bool IsVanilla(string prefab) =>
        string.IsNullOrEmpty(prefab) || string.Equals(prefab, Vanilla, StringComparison.OrdinalIgnoreCase);

    /// <summary>An entry's own currency when it names one, else the trader's.</summary>
    public static string Effective(string entryCurrency, string traderCurrency) =>
        string.IsNullOrWhiteSpace(entryCurrency) ? traderCurrency : entryCurrency.Trim();
}
