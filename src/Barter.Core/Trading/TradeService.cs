namespace ZalraRia.Barter.Trading;

/// <summary>The request's <c>Service</c> byte: which kind of trade it is.</summary>
public static class TradeService
{
    /// <summary>
    /// These values travel in the request byte, so a zero byte means a store trade.
    /// </summary>
    public const byte Store = 0, Buyback = 1, Repair = 2;
}
