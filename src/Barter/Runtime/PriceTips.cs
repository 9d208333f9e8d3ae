/*
 * Adds a price line to an item tooltip while a store is open, taken from the first current sell
 * offer that lists this item as a source, with the trader's name and currency.
 */
using System.Linq;
using HarmonyLib;
using ZalraRia.Barter.Trading;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>While a store is open, an item's tooltip adds what this trader pays for it.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip))]
    internal static class PriceTips
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (!Plugin.Active || !StoreGui.IsVisible() || StoreGui.instance == null || StoreGui.instance.m_trader == null) return;
            SellOffer offer = SellService.Offers.FirstOrDefault(candidate => candidate.Sources.Contains(__instance));
            if (offer == null) return;
            string trader = StoreGui.instance.m_trader.GetHoverName(), currency = Currencies.Name(TradeWorld.Item(offer.Currency));
            // A lot offer shows one lot's price and the lot size, so a Price of 30 over 3 lots
            // shows 10; other offers show the per-item price.
            __result += "\n" + (offer.Stack > 1
                ? BarterText.Format("tip_price_lot", trader, offer.Price / offer.Lots, currency, offer.Stack)
                : BarterText.Format("tip_price", trader, offer.PricePerItem, currency));
        }
    }
}
