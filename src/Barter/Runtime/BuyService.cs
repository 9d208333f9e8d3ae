/*
 * Runs a purchase from the trader window as a reserved trade: local checks first, then
 * TradeAuthority.TryBegin with a callback that receives the permit. The callback takes the
 * currency and hands over the item through SafeTradeInventory.Exchange, then reports the outcome
 * with permit.Finish. It plays the vanilla purchase effects only when the exchange completes. The
 * busy flag and a generation counter shared with ResetPending allow one trade at a time, and a
 * reset makes any pending callback finish its permit as failed.
 */
using System;
using System.Linq;
using ZalraRia.Barter.Trading;
using UnityEngine;
namespace ZalraRia.Barter.Runtime;
internal static class BuyService
{
    private static bool busy;
    private static int pendingGeneration;
    /// <summary>
    /// Bumping the generation makes the attempt number captured by any outstanding callback stale.
    /// </summary>
    internal static void ResetPending() { busy = false; pendingGeneration++; }
    internal static void Buy(StoreGui store, Trader.TradeItem item, OfferInfo? info)
    {
        if (busy || store == null || store.m_trader == null || item == null || Player.m_localPlayer == null) return;
        Player player = Player.m_localPlayer;
        // Vanilla BuyItem knows how to apply the item's keys and building
        // upgrades. The atomic transaction layer below intentionally does not
        // guess how to roll those back, so this fail-safe trade refuses them
        // until a qualified undo path exists.
        if (item.m_prefab == null || !string.IsNullOrEmpty(item.m_buyKey) || !string.IsNullOrEmpty(item.m_incrementKey))
        {
            Plugin.Log?.Warning("Barter refused a native key or inventory-upgrade reward; atomic reward rollback is not qualified.");
            player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
            return;
        }
        Inventory inventory = player.GetInventory();
        if (OptionalTradeIntegrations.InventoryHeld(inventory))
            {
                player.Message(MessageHud.MessageType.Center, BarterText.Text("trade_inventory_held"));
                return;
            }
        if (TradeAuthority.RecoveryBlocked || SafeTradeInventory.IsBlocked(inventory))
        {
            player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
            return;
        }
        Trader trader = store.m_trader;
        ItemDrop currency = TradeOffers.CurrencyOf(info, store);
        int price = item.m_price;
        bool fromList = info != null && info.FromList;
        // Vanilla offers are capped at the item's max stack size, so a stack of 50 of an item that
        // stacks to 20 buys 20; list offers keep their full stack.
        int stack = fromList ? item.m_stack : Math.Min(item.m_stack, item.m_prefab.m_itemData.m_shared.m_maxStackSize);
        // An offer quality above zero overrides the prefab's own quality.
        int quality = info != null && info.Quality > 0 ? info.Quality : item.m_prefab.m_itemData.m_quality;
        if (currency == null || price < 0 || stack <= 0) return;
        if (Currencies.Count(inventory, currency) < price)
        {
            player.Message(MessageHud.MessageType.Center, BarterText.Format("buy_need", price, Currencies.Name(currency)));
            return;
        }
        var request = new TradeRequest { Buy = true, Vanilla = !fromList, Prefab = Utils.GetPrefabName(item.m_prefab.gameObject), Currency = Utils.GetPrefabName(currency.gameObject), Amount = stack, Quality = quality, LotSize = stack, Price = price };
        busy = true;
        int attempt = ++pendingGeneration;
        if (!TradeAuthority.TryBegin(store, request, permit => {
            try
            {
                if (attempt != pendingGeneration) { permit?.Finish(false); return; }
                if (permit == null) { player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason); return; }
                // The player, trader window, inventory and permit must all be unchanged since the
                // request; otherwise the reservation is released as failed.
                if (!permit.IsCurrent || Player.m_localPlayer != player || store == null || store.m_trader != trader || player.GetInventory() != inventory || !StoreGui.IsVisible()) { permit.Finish(false); return; }
                var takes = SafeTradeInventory.Currency(inventory, currency, price);
                // If the collected currency does not add up to exactly the price, the permit
                // finishes as failed before the exchange.
                if (takes.Sum(t => t.Amount) != price) { permit.Finish(false); return; }
                // The received item is marked cheated when any currency stack used to pay was.
                bool cheated = takes.Any(t => t.Item.m_cheated);
                ItemDrop.ItemData receipt = SafeTradeInventory.Template(item.m_prefab, quality, cheated);
                    ExchangeResult delivered = SafeTradeInventory.Exchange(inventory, takes, receipt, stack);
                    // The server may only confirm after it has itself seen the
                    // completed method-backed exchange or qualified rollback.
                    // Never hint success from a display prediction; if no durable
                    // witness is available, the reservation remains locked.
                    if (delivered == ExchangeResult.Unresolved)
                    {
                        Plugin.Log?.Warning("Trade inventory rollback could not be proven; the server reservation remains locked for recovery.");
                        return;
                    }
                    permit.Finish(delivered == ExchangeResult.Completed);
                // The permit is finished before the player sees the outcome; a held inventory and
                // any other failure get different messages.
                if (delivered != ExchangeResult.Completed) { player.Message(MessageHud.MessageType.Center, BarterText.Text(delivered == ExchangeResult.InventoryHeld ? "trade_inventory_held" : "buy_no_room")); return; }
                    trader.OnBought(item);
                    store.m_buyEffects.Create(store.transform.position, Quaternion.identity, null, 1f, -1, default);
                    item.m_buyPlayerEffects?.Create(player.transform.position, Quaternion.identity, null, 1f, -1, default);
                    if (item.m_levelUpEffect) player.OnSkillLevelup(Skills.SkillType.None, 0f);
                    player.ShowPickupMessage(receipt, stack);
                    Gogan.LogEvent("Game", "BoughtItem", item.m_prefab.name, 0L);
            }
            finally
            {
                // Only the newest attempt clears busy, so a stale callback cannot unlock a trade
                // started after a reset.
                if (attempt == pendingGeneration) busy = false;
                // The list is refilled after every outcome while the same trader window stays
                // open.
                if (store != null && store.m_trader == trader && StoreGui.IsVisible()) store.FillList();
            }
        })) { busy = false; player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason); }
    }
}
