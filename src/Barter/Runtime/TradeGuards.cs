/*
 * Harmony patches route the store's buy, sell, sell-button state and selected-index lookup to the
 * Barter services while the plugin is active, and let the game's own code run when it is not.
 * While rules are still awaited, buying and selling are blocked outright. TradePermit binds one
 * trade request to the session generation it started in and reports that trade's outcome once.
 * Inventory changes are observed before the game handles them, and afterwards the store UI is told
 * when the changed inventory is the local player's.
 */
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Barter.Lists;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Barter.Runtime;

/// <summary>
/// Lets an in-flight trade check whether it may still complete and report its result.
/// </summary>
internal sealed class TradePermit
{
    private readonly TradeRequest request;
    private readonly long generation;
    private bool finished;

    internal TradePermit(TradeRequest request, long generation)
    {
        this.request = request;
        this.generation = generation;
    }

    /// <summary>
    /// A permit goes stale when the session generation moves on, e.g. one created at generation 3
    /// is no longer current once the session reaches 4.
    /// </summary>
    internal bool IsCurrent => !finished && Plugin.Active && Cyribex.Crucible.Plugin.IsReady &&
        Cyribex.Crucible.Plugin.Session.AuthorityReady && Cyribex.Crucible.Plugin.Session.Generation == generation;
    /// <summary>
    /// The finished flag makes TradeAuthority.Finish run at most once per permit, even if Finish is
    /// called repeatedly.
    /// </summary>
    internal void Finish(bool success) { if (!finished) { finished = true; TradeAuthority.Finish(request, success); } }
}

[HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
internal static class StoreGui_BuySelectedItem_Barter
{
    /// <summary>
    /// This prefix only shows a message and never skips the original.
    /// </summary>
    [HarmonyPrefix]
    private static void NotifyHeld(StoreGui __instance)
    {
        var local = Player.m_localPlayer;
        if (Plugin.Active && __instance.m_selectedItem != null && local != null &&
            OptionalTradeIntegrations.InventoryHeld(local.GetInventory()))
            local.Message(MessageHud.MessageType.Center, BarterText.Text("trade_inventory_held"));
    }

    private static bool Prefix(StoreGui __instance)
    {
        var item = __instance.m_selectedItem;
        // Returning false skips the game's purchase, so nothing can be bought until rules arrive.
        if (Plugin.AwaitingRules) return false;
        if (!Plugin.Active) return true;
        if (item == null) return false;
        OfferInfo info = TradeOffers.InfoOf(item);
        // Returns false even when the item is unaffordable, so the game's own purchase never runs
        // while active.
        if (__instance.CanAfford(item)) BuyService.Buy(__instance, item, info);
        return false;
    }
}

[HarmonyPatch(typeof(StoreGui), "GetSelectedItemIndex")]
internal static class StoreGui_GetSelectedItemIndex_Barter
{
    private static void Postfix(StoreGui __instance, ref int __result)
    {
        Trader.TradeItem item = __instance.m_selectedItem;
        if (!Plugin.Active || item == null || __instance.m_trader == null) return;
        var available = __instance.m_trader.GetAvailableItems();
        // If the index still points at the selected item, it is kept. Otherwise the matching offer
        // is found by its origin, and if none matches, the game's result stands.
        if (__result >= 0 && __result < available.Count && available[__result] == item) return;
        object origin = TradeOffers.OriginOf(item);
        for (int i = 0; i < available.Count; i++)
            if (TradeOffers.OriginOf(available[i]) == origin) { __result = i; return; }
    }
}

[HarmonyPatch(typeof(StoreGui), "UpdateSellButton")]
internal static class StoreGui_UpdateSellButton_Barter
{
    // One visibility rule keeps the button and the sell path in agreement.
    internal static bool Takeover => Plugin.Active && TradeLists.Ready && StoreUi.SellPanelAllowed;

    private static bool Prefix(StoreGui __instance)
    {
        if (!Takeover)
        {
            if (!Plugin.Active) return true;
            // Active but not taking over: the button reflects only whether valuables can be sold.
            __instance.m_sellButton.interactable = SellService.CanSellValuables(__instance, out _);
            return false;
        }
        __instance.m_sellButton.interactable = SellService.CanSell(__instance, out _);
        return false;
    }
}

[HarmonyPatch(typeof(StoreGui), "SellItem")]
internal static class StoreGui_SellItem_Barter
{
    private static bool Prefix(StoreGui __instance)
    {
        if (Plugin.AwaitingRules) return false;
        if (!Plugin.Active) return true;
        // The same Takeover rule as the button decides the path, so a sale matches what the
        // enabled button offered.
        if (StoreGui_UpdateSellButton_Barter.Takeover) SellService.Sell(__instance);
        else SellService.SellValuables(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(Inventory), "Changed")]
internal static class Inventory_Changed_Barter
{
    /// <summary>
    /// Runs first so the inventory is observed before other prefixes act on it.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Inventory __instance) => SafeTradeInventory.ObserveBeforeChanged(__instance);

    private static void Postfix(Inventory __instance)
    {
        if (__instance != null && !__instance.m_temoraryInventory && Player.m_localPlayer != null &&
            __instance == Player.m_localPlayer.GetInventory()) StoreUi.InventoryChanged();
    }
}
