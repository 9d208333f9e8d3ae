/*
 * Offers and performs two trader services, buyback and repair, for the local player at an open
 * store. Offers are built only when the plugin is active, this session is the authority, and the
 * trader's setting enables the service. Redeeming re-reads the current offers, builds a
 * TradeRequest and hands it to TraderServiceExchange.Run. Run checks payment and blocking
 * conditions and asks TradeAuthority for a permit. Its callback re-checks that nothing changed
 * before it runs the exchange and finishes the permit. A static busy flag and a generation counter
 * limit it to one exchange in flight and let ResetPending invalidate stale callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Barter.Runtime;

internal static class BuybackService
{
    /// <summary>
    /// Any failure is logged by exception type and yields an empty list, so the store still opens.
    /// </summary>
    internal static IReadOnlyList<BuybackOffer> Offers(StoreGui store)
    {
        try
        {
            Trader trader = store?.m_trader;
            if (!Plugin.Active || !ZalraRia.Cyribex.Crucible.Plugin.Session.IsAuthority || trader == null || Player.m_localPlayer == null
                || !Plugin.Settings.GetFor(BarterSettings.Services.BuybackEnabled,
                    TradeWorld.TraderName(trader))) return Array.Empty<BuybackOffer>();
            var view = trader.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return Array.Empty<BuybackOffer>();
            // Rows must belong to the local player's invariant-culture id, be unexpired and be
            // unreserved.
            string actor = Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            BuybackOffer[] rows = TradeFeatures.Read(view.GetZDO()).Where(r => r.Actor == actor
                && r.Expires > TradeFeatures.Day && r.ReservedBy.Length == 0).ToArray();
            foreach (BuybackOffer offer in rows)
            {
                IReadOnlyList<SafeTradeInventory.Take> takes = TradeItemSnapshot.Decode(offer.Snapshot);
                // An empty snapshot makes takes[0] throw, which the catch turns into no offers at
                // all.
                offer.Label = Localization.instance.Localize(takes[0].Item.m_shared.m_name);
            }
            return rows;
        }
        catch (Exception ex) { Plugin.Log?.Warning("Buyback offers unavailable: " + ex.GetType().Name); return Array.Empty<BuybackOffer>(); }
    }

    internal static void Redeem(StoreGui store, BuybackOffer offer)
    {
        if (offer == null) return;
        // Only the id of the passed offer is used; amount, price and snapshot come from the
        // freshly read row, so a stale or expired offer does nothing.
        BuybackOffer current = Offers(store).FirstOrDefault(o => o.Id == offer.Id);
        if (current == null) return;
        IReadOnlyList<SafeTradeInventory.Take> items = TradeItemSnapshot.Decode(current.Snapshot);
        TradeRequest request = new()
        {
            Buy = true, Service = TradeService.Buyback, Receipt = current.Id, Snapshot = current.Snapshot,
            Prefab = TradeWorld.PrefabName(items[0].Item), Quality = items[0].Item.m_quality,
            Amount = current.Amount, LotSize = current.Amount, Price = current.Price, Currency = current.Currency
        };
        // Pays the currency and returns every snapshot item in one exchange.
        TraderServiceExchange.Run(store, request, inv =>
            SafeTradeInventory.ExchangeMany(inv, TraderServiceExchange.Payment(inv, request), items, null),
            "buyback_redeemed");
    }
}

/// <summary>
/// Price is counted in Currency, a prefab name; Snapshot encodes the single item to be repaired.
/// </summary>
internal sealed class RepairOffer
{
    internal ItemDrop.ItemData Item;
    internal int Price;
    internal string Currency = "";
    internal string Snapshot = "";
}

internal static class RepairService
{
    internal static IReadOnlyList<RepairOffer> Offers(StoreGui store)
    {
        var rows = new List<RepairOffer>();
        Trader trader = store?.m_trader;
        if (!Plugin.Active || !ZalraRia.Cyribex.Crucible.Plugin.Session.IsAuthority || trader == null || Player.m_localPlayer == null
            || !Plugin.Settings.GetFor(BarterSettings.Services.RepairEnabled, TradeWorld.TraderName(trader)))
            return rows;
        string traderName = TradeWorld.TraderName(trader); ItemDrop currency = Currencies.OfTrader(traderName);
        if (currency == null) return rows;
        foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().GetAllItems())
        {
            // Only single, durable, repairable items that have a drop prefab and are at least the
            // current world level qualify.
            if (item.m_dropPrefab == null || item.m_stack != 1 || !item.m_shared.m_useDurability || !item.m_shared.m_canBeReparied
                || item.m_worldLevel < Game.m_worldLevel)
                continue;
            // ServiceRules decides both whether repair applies and its price, from base price,
            // quality, durability and the trader's buy factor.
            if (!ServiceRules.RepairPrice(Plugin.Settings.GetFor(BarterSettings.Services.RepairBasePrice, traderName),
                    item.m_quality, item.m_durability, item.GetMaxDurability(), Purses.BuyFactor(trader), out int price)) continue;
            // An item whose snapshot cannot be encoded is logged and skipped without losing the
            // other offers.
            try
            {
                rows.Add(new RepairOffer { Item = item, Price = price, Currency = Utils.GetPrefabName(currency.gameObject),
                    Snapshot = TradeItemSnapshot.Encode(new[] { new SafeTradeInventory.Take(item, 1) }) });
            }
            catch (Exception ex) { Plugin.Log?.Warning("Repair item refused: " + ex.GetType().Name); }
        }
        return rows;
    }

    internal static void Repair(StoreGui store, RepairOffer offer)
    {
        if (offer == null) return;
        // The offer is matched by item identity and must keep the same price and snapshot, so a
        // changed item or price cancels the repair.
        RepairOffer current = Offers(store).FirstOrDefault(o => ReferenceEquals(o.Item, offer.Item));
        if (current == null || current.Price != offer.Price || current.Snapshot != offer.Snapshot) return;
        TradeRequest request = new() { Buy = true, Service = TradeService.Repair, Snapshot = current.Snapshot,
            Prefab = TradeWorld.PrefabName(current.Item), Quality = current.Item.m_quality, Amount = 1, LotSize = 1,
            Price = current.Price, Currency = current.Currency };
        // Inside the permit the item must still be held and encode to the same snapshot; otherwise
        // the exchange rolls back.
        TraderServiceExchange.Run(store, request, inv =>
            inv.ContainsItem(current.Item) && TradeItemSnapshot.Encode(new[] { new SafeTradeInventory.Take(current.Item, 1) })
                == request.Snapshot ? SafeTradeInventory.Repair(inv, TraderServiceExchange.Payment(inv, request), current.Item)
                : ExchangeResult.RolledBack, "repair_repaired");
    }
}

internal static class TraderServiceExchange
{
    /// <summary>
    /// busy blocks a second exchange, and generation marks which callback is still current.
    /// </summary>
    private static bool busy; private static int generation;
    /// <summary>
    /// Bumping generation makes any pending callback fail its attempt check and finish its permit
    /// as not completed.
    /// </summary>
    internal static void ResetPending() { busy = false; generation++; }
    /// <summary>
    /// Picks currency items from the inventory up to request.Price; callers compare the summed
    /// amount with the price to detect a shortfall.
    /// </summary>
    internal static IReadOnlyList<SafeTradeInventory.Take> Payment(Inventory inventory, TradeRequest request)
    { return SafeTradeInventory.Currency(inventory, TradeWorld.Item(request.Currency), request.Price); }
    internal static void Run(StoreGui store, TradeRequest request, Func<Inventory, ExchangeResult> exchange, string message)
    {
        Player player = Player.m_localPlayer; Trader trader = store?.m_trader; Inventory inventory = player?.GetInventory();
        if (busy || trader == null || inventory == null || !StoreGui.IsVisible()) return;
        if (TradeAuthority.RecoveryBlocked || SafeTradeInventory.IsBlocked(inventory))
        {
            player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
            return;
        }
        if (OptionalTradeIntegrations.InventoryHeld(inventory))
        {
            player.Message(MessageHud.MessageType.Center, BarterText.Text("trade_inventory_held"));
            return;
        }
        // Early check so the player learns of missing currency before a permit is requested; e.g.
        // a price of 50 with only 30 coins shows buy_need.
        if (Payment(inventory, request).Sum(p => p.Amount) != request.Price)
        {
            player.Message(MessageHud.MessageType.Center, BarterText.Format("buy_need", request.Price,
                Currencies.Name(TradeWorld.Item(request.Currency))));
            return;
        }
        // attempt captures this run's generation so later checks can tell whether ResetPending
        // intervened.
        busy = true; int attempt = ++generation;
        // If TryBegin refuses, busy is released here; otherwise the callback's finally clears it
        // only when no reset happened, then refreshes the list while the same trader is still
        // shown.
        if (!TradeAuthority.TryBegin(store, request, permit =>
        {
            try
            {
                // A null permit means authority refused; busy is still handled in finally.
                if (permit == null) { player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason); return; }
                // Every earlier check is repeated because the player, inventory, store or payment
                // may have changed while waiting for the permit.
                if (attempt != generation || !permit.IsCurrent || player != Player.m_localPlayer
                    || player.GetInventory() != inventory
                    || store == null || store.m_trader != trader || !StoreGui.IsVisible()
                    || Payment(inventory, request).Sum(p => p.Amount) != request.Price) { permit.Finish(false); return; }
                ExchangeResult result = exchange(inventory);
                // Unresolved leaves the permit unfinished and only reports unavailability.
                if (result == ExchangeResult.Unresolved)
                {
                    player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
                    return;
                }
                // Any result other than Completed finishes the permit as failed and shows an
                // inventory-held or no-room message.
                permit.Finish(result == ExchangeResult.Completed);
                player.Message(MessageHud.MessageType.Center, BarterText.Text(result == ExchangeResult.Completed ? message
                    : result == ExchangeResult.InventoryHeld ? "trade_inventory_held" : "buy_no_room"));
            }
            finally { if (attempt == generation) busy = false; if (store != null && store.m_trader == trader && StoreGui.IsVisible()) store.FillList(); }
        })) { busy = false; player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason); }
    }
}
