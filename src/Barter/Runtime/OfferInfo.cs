/*
 * Holds one offer's details: its list entry when it has one, origin, trader, quality and currency
 * name.
 */
namespace ZalraRia.Barter.Runtime;

internal sealed class OfferInfo
{
    internal ZalraRia.Barter.Lists.TradeEntry? Entry;
    internal object? Origin;
    internal string Trader;
    internal int Quality;
    internal bool FromList => Entry != null;
    internal string CurrencyName = string.Empty;
}
