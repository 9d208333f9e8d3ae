/*
 * Builds and runs sell offers for the trader store, and hooks the game's store, trader and
 * day-cycle methods through Harmony. SellService keeps one static list of offers and a selected
 * offer. Refresh rebuilds them after each FillList, and Revision is bumped on every change so UI
 * code can tell when to redraw. A sale goes through CanSell/Sell or CanSellValuables/SellValuables
 * into BeginSale, which asks TradeAuthority for a permit and does the inventory exchange in the
 * permit callback, guarded by the busy flag and a generation counter. The patches swap currencies,
 * tint list rows, post-process trader lists, decide affordability and refill purses each morning.
 */
namespace ZalraRia.Barter.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using HarmonyLib;
using UnityEngine;

internal static class SellService
{
  /// <summary>
  /// The one shared list behind Offers; it is cleared and refilled in place, so a caller holding
  /// Offers sees the new contents rather than a snapshot.
  /// </summary>
  private static readonly List<SellOffer> offers  = new List<SellOffer>();
  /// <summary>
  /// Refresh sets this to an element of offers or to null; Select stores whatever reference it is
  /// given.
  /// </summary>
  private static          SellOffer       selected;
  /// <summary>
  /// Set just before TryBegin. It is cleared by the callback of the current attempt, by a refused
  /// TryBegin, or by ResetPending, and it blocks a second sale while a permit is outstanding.
  /// </summary>
  private static          bool            busy;
  /// <summary>
  /// Numbers sale attempts; a callback whose captured attempt no longer equals this value is stale
  /// and declines its permit.
  /// </summary>
  private static          int             pendingGeneration;
  /// <summary>
  /// Bumping the generation invalidates any outstanding callback. For example, if attempt 3 is
  /// pending, the generation becomes 4, and the callback sees 3 != 4 and finishes its permit as
  /// failed; clearing busy lets a new sale start at once.
  /// </summary>
  internal static void ResetPending() { busy = false; pendingGeneration++; }

  internal static string Filter { get; set; } = string.Empty;
  internal static IReadOnlyList<SellOffer> Offers   => offers;
  internal static SellOffer      Selected => selected;
  /// <summary>
  /// Bumped by Clear, by every Refresh and by Select on a real change; readers compare it with a
  /// stored value to detect updates.
  /// </summary>
  internal static long           Revision { get; private set; }

  /// <summary>
  /// Unlike Refresh, which only reads Filter, this also empties the filter.
  /// </summary>
  internal static void Clear()
  {
    offers.Clear();
    selected = null;
    Filter   = string.Empty;
    Revision++;
  }

  /// <summary>
  /// On any early return the list stays empty and selected stays null; the finally block still
  /// bumps Revision, even on an exception, so the UI sees the emptied state.
  /// </summary>
  internal static void Refresh(StoreGui store)
  {
    // Captured before clearing so the matching rebuilt offer can be selected again.
    SellOffer previous = selected;
    offers.Clear();
    selected = null;
    try
    {
      Trader trader = store != null ? store.m_trader : null;
      Player player = Player.m_localPlayer;
      if (trader == null
       || player == null
       || !Plugin.Active
       || !TradeLists.Ready
       || Plugin.Settings is null)
        return;
      string    name  = TradeWorld.TraderName(trader);
      var    book  = TradeLists.Effective;
      // Settings read with GetFor take the trader name, so each trader can have its own value.
      bool commonValuables = Plugin.Settings.GetFor<bool>(Barter.Config.BarterSettings.Lists.CommonValuables, name);
      Barter.Trading.SellPriceTable prices = Barter.Trading.SellPriceTable.Build(
        book.Sell(name, commonValuables), TradeWorld.Instance);
      // The trader's purse factor and the per-trader quality multiplier are bundled for
      // SellPlanner.
      float  sellFactor    = Purses.SellFactor(trader);
      float  qualityFactor = Plugin.Settings.GetFor<float>(
        Barter.Config.BarterSettings.Lists.QualityPriceMultiplier, name);
      Barter.Trading.SellSettings settings = new Barter.Trading.SellSettings(
        sellFactor, qualityFactor);
      string traderCurrency = Currencies.NameFor(name);
      // Unity's overloaded != treats a destroyed prefab as null, so that case also falls back to
      // the vanilla coin.
      ItemDrop     coins    = store.m_coinPrefab != null ? store.m_coinPrefab : Currencies.Vanilla();
      bool hideEquipped = Plugin.Settings.Get<bool>(Barter.Config.BarterSettings.Interface.HideEquipped);
      string filter = Filter ?? string.Empty;
      var held = new List<Barter.Trading.HeldItem>();
      // Items are fed to the planner in name order.
      foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItemsSortedByName())
      {
        string prefab = TradeWorld.PrefabName(item);
        // Skips items with no prefab name, items from a lower world level than the current game,
        // equipped items and items an integration protects.
        if (prefab.Length == 0
         || item.m_worldLevel < Game.m_worldLevel
         || item.m_equipped
         || OptionalTradeIntegrations.ProtectedItem(item, player))
          continue;
        // && binds tighter than ||, so an equipable item in the first inventory row counts as
        // equipped; such items are dropped only when HideEquipped is set.
        bool equipped = item.m_equipped || item.m_gridPos.y == 0 && item.IsEquipable();
        if (hideEquipped && equipped)
          continue;
        // Matches against the localized display name, ignoring case; an empty filter keeps every
        // item.
        if (filter.Length > 0
         && Localization.instance.Localize(item.m_shared.m_name)
              .IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
          continue;
        held.Add(new Barter.Trading.HeldItem(item, prefab, item.m_stack,
          item.m_quality, item.m_shared.m_maxStackSize));
      }
      // The resolver maps a raw currency string to a prefab name. CurrencyRules.Effective combines
      // it with the trader's currency, Resolve falls back to coins, and a missing result becomes
      // null through Unity's bool conversion.
      offers.AddRange(SellPlanner.Plan(held, prices, settings, raw =>
      {
        ItemDrop currency = Currencies.Resolve(Barter.Currency.CurrencyRules.Effective(raw, traderCurrency), coins);
        return currency ? Utils.GetPrefabName(currency.gameObject) : null;
      }));
      // Rebuilt offers are new objects, so the previous selection is found by value with Same; -1
      // means no previous selection, and then the first offer, or null, is chosen.
      int kept = previous is null
        ? -1
        : offers.FindIndex(offer => Same(offer, previous));
      selected = kept >= 0 ? offers[kept] : offers.Count > 0 ? offers[0] : null;
    }
    finally
    {
      Revision++;
    }
  }

  /// <summary>
  /// Compares references, so selecting the current offer again does not bump Revision.
  /// </summary>
  internal static void Select(SellOffer offer)
  {
    if (!ReferenceEquals(selected, offer))
    {
      selected = offer;
      Revision++;
    }
  }

  /// <summary>
  /// A null offer gives 0, which CanReceivePayment and BeginSale reject because needed must be
  /// positive.
  /// </summary>
  internal static int ItemsPerSale(SellOffer offer)
  {
    return offer is null ? 0 : offer.Kind switch
    {
      SellKind.Lot      => offer.Amount,
      SellKind.SingleLot => offer.Stack,
      _                => 1,
    };
  }

  /// <summary>
  /// Busy, no selection or a missing store, trader or player return false with an empty reason, so
  /// Sell fails silently; later checks set a message.
  /// </summary>
  internal static bool CanSell(StoreGui store, out string reason)
  {
    reason      = string.Empty;
    SellOffer offer = selected;
    if (busy || offer is null || store == null || store.m_trader == null || Player.m_localPlayer == null)
      return false;
    if (TradeAuthority.RecoveryBlocked || SafeTradeInventory.IsBlocked(Player.m_localPlayer.GetInventory()))
    {
      reason = TradeAuthority.UnavailableReason;
      return false;
    }
    if (OptionalTradeIntegrations.InventoryHeld(Player.m_localPlayer.GetInventory()))
    {
      reason = BarterText.Text("trade_inventory_held");
      return false;
    }
    // The trader's purse is checked only when the offer pays in the store's coin;
    // SameCurrencyAsTrader also counts a currency it cannot find as the same.
    if (SameCurrencyAsTrader(offer, store) && !Purses.CanPay(store.m_trader, offer.Price))
    {
      reason = BarterText.Format("sell_trader_poor", store.m_trader.GetHoverName());
      return false;
    }
    // Simulates the whole exchange, removing the sold items and adding price units of currency, to
    // check that the result fits.
    if (!CanReceivePayment(Player.m_localPlayer.GetInventory(),
      offer.Sources.Cast<ItemDrop.ItemData>().ToList(), ItemsPerSale(offer), offer.Price,
      TradeWorld.Item(offer.Currency) ?? Currencies.Vanilla()))
    {
      reason = BarterText.Text("sell_no_room");
      return false;
    }
    return true;
  }

  /// <summary>
  /// Revalidates through CanSell; an empty reason means there is nothing to tell the player.
  /// </summary>
  internal static void Sell(StoreGui store)
  {
    if (busy)
      return;
    if (!CanSell(store, out string reason))
    {
      if (reason.Length > 0)
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, reason);
      return;
    }
    SellOffer offer = selected;
    BeginSale(store, offer.Sources.Cast<ItemDrop.ItemData>().ToList(), ItemsPerSale(offer),
      offer.Price, TradeWorld.Item(offer.Currency) ?? Currencies.Vanilla(), offer.Prefab, offer.Quality, offer.Stack, false);
  }

  /// <summary>
  /// Prices the store's own sellable item at stack times item value, for example 50 × 20 = 1000.
  /// The sum is computed in long, and totals above int.MaxValue are refused because the request
  /// price is an int.
  /// </summary>
  internal static bool CanSellValuables(StoreGui store, out string reason)
  {
    reason = string.Empty;
    Player player = Player.m_localPlayer;
    if (busy || store == null || store.m_trader == null || player == null)
      return false;
    Inventory inventory = player.GetInventory();
    if (TradeAuthority.RecoveryBlocked || SafeTradeInventory.IsBlocked(inventory))
    {
      reason = TradeAuthority.UnavailableReason;
      return false;
    }
    if (OptionalTradeIntegrations.InventoryHeld(inventory))
    {
      reason = BarterText.Text("trade_inventory_held");
      return false;
    }
    ItemDrop.ItemData item = store.GetSellableItem();
    ItemDrop        coins  = store.m_coinPrefab ?? Currencies.Vanilla();
    if (item is null || !coins || item.m_stack <= 0 || item.m_shared.m_value <= 0)
      return false;
    long total = (long)item.m_stack * item.m_shared.m_value;
    if (total > int.MaxValue)
    {
      reason = TradeAuthority.UnavailableReason;
      return false;
    }
    if (!Purses.CanPay(store.m_trader, (int)total))
    {
      reason = BarterText.Format("sell_trader_poor", store.m_trader.GetHoverName());
      return false;
    }
    if (!CanReceivePayment(inventory, new[] { item }, item.m_stack, (int)total, coins))
    {
      reason = BarterText.Text("sell_no_room");
      return false;
    }
    return true;
  }

  /// <summary>
  /// Repeats the CanSellValuables checks without messages, then sells the whole stack as one lot
  /// with vanilla set.
  /// </summary>
  internal static void SellValuables(StoreGui store)
  {
    if (busy || store == null || store.m_trader == null || Player.m_localPlayer == null)
      return;
    ItemDrop.ItemData item  = store.GetSellableItem();
    ItemDrop        coins = store.m_coinPrefab ?? Currencies.Vanilla();
    if (item is null || !coins || item.m_stack <= 0 || item.m_shared.m_value <= 0)
      return;
    long total = (long)item.m_stack * item.m_shared.m_value;
    if (total > int.MaxValue)
      return;
    BeginSale(store, new List<ItemDrop.ItemData> { item }, item.m_stack, (int)total, coins,
      TradeWorld.PrefabName(item), item.m_quality, 1, vanilla: true);
  }

  /// <summary>
  /// Rechecks holds and room, builds the request, adds a buyback snapshot when needed, checks the
  /// request size, then hands off to TradeAuthority. needed is the total count taken across items
  /// in list order.
  /// </summary>
  private static void BeginSale(StoreGui store, List<ItemDrop.ItemData> items,
                                int needed, int price, ItemDrop currency,
                                string prefab, int quality, int lotSize, bool vanilla)
  {
    Player player = Player.m_localPlayer;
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
    // A zero price passes this check; only a negative price is rejected.
    if (currency == null || items.Count == 0 || needed <= 0 || price < 0)
      return;
    if (!CanReceivePayment(inventory, items, needed, price, currency))
    {
      player.Message(MessageHud.MessageType.Center, BarterText.Text("sell_no_room"));
      return;
    }
    var request = new TradeRequest
    {
      Buy       = false,
      Vanilla   = vanilla,
      Prefab    = prefab,
      Amount    = needed,
      Quality   = quality,
      Price     = price,
      Currency  = Utils.GetPrefabName(currency.gameObject),
      LotSize   = lotSize,
    };
    // The snapshot is encoded only when this session is the authority; otherwise the message is
    // shown and the sale continues without a snapshot.
    bool buyback = Plugin.Settings.GetFor<bool>(
      Barter.Config.BarterSettings.Services.BuybackEnabled, TradeWorld.TraderName(trader));
    if (buyback && !Cyribex.Crucible.Plugin.Session.IsAuthority)
      player.Message(MessageHud.MessageType.Center, BarterText.Text("service_authority_only"));
    if (buyback && Cyribex.Crucible.Plugin.Session.IsAuthority)
    {
      // Takes greedily in list order: needed 5 with stacks 3 and 4 gives takes of 3 and 2. A
      // nonzero remainder means the items hold too few, and the sale stops silently.
      var reserved = new List<SafeTradeInventory.Take>();
      int remaining = needed;
      foreach (ItemDrop.ItemData item in items)
      {
        int take = Math.Min(remaining, item.m_stack);
        if (take > 0)
          reserved.Add(new SafeTradeInventory.Take(item, take));
        remaining -= take;
      }
      if (remaining != 0)
        return;
      // An encoding failure logs only the exception type and abandons the sale.
      try { request.Snapshot = TradeItemSnapshot.Encode(reserved); }
      catch (Exception exception) { Plugin.Log?.Warning("Sale snapshot refused: " + exception.GetType().Name); return; }
    }
    // The encoded request must fit the session's reservation, or the sale is refused with the
    // buyback-too-large message.
    if (!TradeCodec.FitsReservation(request, Cyribex.Crucible.Plugin.Session.SessionId))
    {
      player.Message(MessageHud.MessageType.Center, BarterText.Text("sell_buyback_too_large"));
      return;
    }
    // Stack sizes at request time; the callback compares them to detect changes while the permit
    // was pending.
    int[] counts = items.Select(item => item.m_stack).ToArray();
    busy    = true;
    int attempt  = ++pendingGeneration;
    if (!TradeAuthority.TryBegin(store, request, permit =>
    {
      try
      {
        // A newer attempt or ResetPending made this callback stale, so it declines the permit.
        if (attempt != pendingGeneration)
        {
          permit?.Finish(false);
          return;
        }
        // A null permit means the authority refused; the finally block still clears busy for the
        // current attempt.
        if (permit is null)
        {
          player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
          return;
        }
        // Everything captured earlier must still hold: same player, store, trader and inventory,
        // store visible, and each item still present with the same stack, unequipped, unprotected,
        // and with the same quality and prefab.
        if (!permit.IsCurrent || Player.m_localPlayer != player || store == null || store.m_trader != trader
         || player.GetInventory() != inventory || !StoreGui.IsVisible()
         || items.Where((item, index) => !inventory.ContainsItem(item) || item.m_stack != counts[index]
          || item.m_equipped || OptionalTradeIntegrations.ProtectedItem(item, player)
          || item.m_quality != quality || TradeWorld.PrefabName(item) != prefab).Any())
        {
          permit.Finish(false);
          return;
        }
        // Recomputed with the same greedy order, stopping at the first item that contributes
        // nothing.
        var takes = new List<SafeTradeInventory.Take>();
        int remaining = needed;
        foreach (ItemDrop.ItemData item in items)
        {
          int take = Math.Min(remaining, item.m_stack);
          if (take <= 0)
            break;
          takes.Add(new SafeTradeInventory.Take(item, take));
          remaining -= take;
        }
        if (remaining != 0)
        {
          permit.Finish(false);
          return;
        }
        // When a snapshot was sent, the items taken now must encode to exactly the snapshot in the
        // request.
        if (request.Snapshot.Length > 0 && TradeItemSnapshot.Encode(takes) != request.Snapshot)
        {
          permit.Finish(false);
          return;
        }
        // The payment carries the cheated flag if any taken item has it.
        ItemDrop.ItemData payment = SafeTradeInventory.Template(currency,
          currency.m_itemData.m_quality, takes.Any(take => take.Item.m_cheated));
        ExchangeResult result = SafeTradeInventory.Exchange(inventory, takes, payment, price);
        // The permit is left unfinished here; as the log says, the reservation stays locked for
        // recovery.
        if (result == ExchangeResult.Unresolved)
        {
          Plugin.Log?.Warning("Trade inventory rollback could not be proven; the server reservation remains locked for recovery.");
          return;
        }
        // The permit is finished with the outcome before any message, so a failed exchange reports
        // false.
        permit.Finish(result == ExchangeResult.Completed);
        if (result != ExchangeResult.Completed)
        {
          player.Message(MessageHud.MessageType.Center,
            BarterText.Text(result == ExchangeResult.InventoryHeld ? "trade_inventory_held" : "sell_no_room"));
          return;
        }
        // For needed 3 the text is "3x " plus the localized name; for 1 there is no prefix.
        string name = (needed > 1 ? needed + "x " : string.Empty)
                    + Localization.instance.Localize(items[0].m_shared.m_name);
        trader.OnSold();
        store.m_sellEffects.Create(store.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft,
          BarterText.Format("sell_sold", name, price, Currencies.Name(currency)),
          0, items[0].m_shared.m_icons[0]);
        Gogan.LogEvent("Game", "SoldItem", name, 0L);
      }
      finally
      {
        // Only the current attempt clears busy, so a stale callback cannot unlock a newer sale.
        // Refilling the list re-runs Refresh through the FillList postfix.
        if (attempt == pendingGeneration)
          busy = false;
        if (store != null
         && store.m_trader == trader
         && StoreGui.IsVisible())
          store.FillList();
      }
    }))
    {
      // TryBegin refused outright, so busy is released here.
      busy = false;
      player.Message(MessageHud.MessageType.Center, TradeAuthority.UnavailableReason);
    }
  }

  /// <summary>
  /// Uses the same greedy takes as BeginSale; a null item or too few items fails. The payment
  /// template is built uncheated, unlike the real exchange.
  /// </summary>
  private static bool CanReceivePayment(Inventory inventory, IReadOnlyList<ItemDrop.ItemData> items,
                                        int needed, int price, ItemDrop currency)
  {
    if (currency == null || needed <= 0)
      return false;
    var takes = new List<SafeTradeInventory.Take>();
    foreach (ItemDrop.ItemData item in items)
    {
      if (item is null)
        return false;
      int take = Math.Min(needed, item.m_stack);
      if (take > 0)
        takes.Add(new SafeTradeInventory.Take(item, take));
      needed -= take;
      if (needed == 0)
        break;
    }
    return needed == 0 && SafeTradeInventory.CanFitExchange(inventory, takes,
      SafeTradeInventory.Template(currency, currency.m_itemData.m_quality, false), price);
  }

  /// <summary>
  /// Compares shared display-name tokens; if either prefab is missing, the currencies count as the
  /// same.
  /// </summary>
  private static bool SameCurrencyAsTrader(SellOffer offer, StoreGui store)
  {
    ItemDrop requested = TradeWorld.Item(offer.Currency);
    ItemDrop trader    = store.m_coinPrefab != null ? store.m_coinPrefab : Currencies.Vanilla();
    return requested == null || trader == null
        || requested.m_itemData.m_shared.m_name == trader.m_itemData.m_shared.m_name;
  }

  /// <summary>
  /// For single-item offers the first source must be the same instance, so otherwise identical
  /// offers from different stacks stay distinct.
  /// </summary>
  private static bool Same(SellOffer a, SellOffer b)
  {
    return a.Kind == b.Kind && a.Prefab == b.Prefab
        && a.Stack == b.Stack && a.Quality == b.Quality
        && a.Currency == b.Currency
        && (a.Kind != SellKind.Item || ReferenceEquals(a.Sources[0], b.Sources[0]));
  }
}

/// <summary>
/// Refills trader purses on the server when the day turns to morning.
/// </summary>
[HarmonyPatch(typeof(EnvMan), nameof(EnvMan.UpdateTriggers))]
internal static class EnvMan_UpdateTriggers_Refill
{
  /// <summary>
  /// True only when the day fraction crosses 0.25 from (0.2, 0.25) into [0.25, 0.3): 0.24 to 0.26
  /// matches, but 0.25 to 0.26 does not, so the refill fires once per crossing.
  /// </summary>
  private static bool IsMorning(float oldDayFraction, float newDayFraction)
  {
    return oldDayFraction > 0.2f && oldDayFraction < 0.25f
        && newDayFraction >= 0.25f && newDayFraction < 0.3f;
  }

  private static void Postfix(float oldDayFraction, float newDayFraction)
  {
    if (!Plugin.Active || ZNet.instance == null || !ZNet.instance.IsServer()
     || !IsMorning(oldDayFraction, newDayFraction))
      return;
    // Read once so Begin and End stay paired even if the log level changes during the refill.
    bool diagnostic = Plugin.Log?.IsEnabled(Cyribex.Crucible.LogSeverity.Debug) == true;
    int frame = diagnostic ? Time.frameCount : 0;
    bool completed = false;
    if (diagnostic)
      Barter.Trading.RefillTiming.Begin();
    try
    {
      // Announce only when something was actually topped up, so idle
      // mornings stay silent.
      if (Purses.Refill() && ZRoutedRpc.instance is not null)
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, "ShowMessage",
          (int)MessageHud.MessageType.TopLeft, BarterText.Token("purse_refilled"));
      completed = true;
    }
    catch (Exception exception)
    {
      // completed stays false, and that is recorded in the timing line.
      Plugin.Log?.Warning("Purse refill failed: " + exception.GetType().Name + ": "
                        + exception.Message);
    }
    finally
    {
      if (diagnostic)
      {
        // End runs in finally so timing closes after a failed refill too.
        Barter.Trading.RefillTiming.Result timing = Barter.Trading.RefillTiming.End();
        try
        {
          Plugin.Log.Debug(FormattableString.Invariant(
            $"stall-timing event=morning-refill frame={frame} thread={System.Threading.Thread.CurrentThread.ManagedThreadId} old_fraction={oldDayFraction:R} new_fraction={newDayFraction:R} day={timing.Day} backend={ZNet.World?.m_fileSource} completed={completed} world_zdos={ZDOMan.instance?.m_objectsByID.Count ?? 0} scanned={timing.Scanned} traders={timing.Traders} refilled={timing.Refilled} frequency={System.Diagnostics.Stopwatch.Frequency} total_ticks={timing.TotalTicks} scan_and_rules_ticks={timing.TotalTicks - timing.AuthorityRead.Ticks - timing.AuthorityWrite.Ticks} auth_read_count={timing.AuthorityRead.Count} auth_read_ticks={timing.AuthorityRead.Ticks} auth_write_count={timing.AuthorityWrite.Count} auth_write_ticks={timing.AuthorityWrite.Ticks} local_read_count={timing.LocalRead.Count} local_read_ticks={timing.LocalRead.Ticks} local_write_count={timing.LocalWrite.Count} local_write_ticks={timing.LocalWrite.Ticks} cloud_read_count={timing.CloudRead.Count} cloud_read_ticks={timing.CloudRead.Ticks} cloud_write_count={timing.CloudWrite.Count} cloud_write_ticks={timing.CloudWrite.Ticks} promote_count={timing.Promote.Count} promote_ticks={timing.Promote.Ticks} flush_count={timing.Flush.Count} flush_ticks={timing.Flush.Ticks} cloud_finish_count={timing.CloudFinish.Count} cloud_finish_ticks={timing.CloudFinish.Ticks}"));
        }
        catch
        {
          // Timing diagnostics cannot alter purchasing state.
        }
      }
    }
  }
}

/// <summary>
/// Replaces a trader's list after all other patches. An exception from the
/// original or another patch passes through unchanged; a failure while
/// applying the list is logged and swallowed.
/// </summary>
[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
internal static class Trader_GetAvailableItems_Lists
{
  [HarmonyFinalizer]
  [HarmonyPriority(Priority.Last)]
  private static Exception Finalizer(Exception __exception, Trader __instance,
                                     ref List<Trader.TradeItem> __result)
  {
    // When inactive, __exception is null here, so the list built by the original and other patches
    // is kept.
    if (__exception != null || !Plugin.Active)
      return __exception;
    try
    {
      TradeOffers.Apply(__instance, ref __result);
    }
    catch (Exception exception)
    {
      Plugin.Log?.Warning("Trader list failed for "
                        + (__instance != null ? __instance.name : "?")
                        + ": " + exception.GetType().Name + ": " + exception.Message);
    }
    return null;
  }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Show))]
internal static class StoreGui_Show_Barter
{
  /// <summary>
  /// The trader the store showed before this Show, or null if it was hidden; Prefix and Postfix
  /// share it so Opened learns whether the trader changed.
  /// </summary>
  private static Trader before;

  /// <summary>
  /// Currencies.Apply runs before the native Show.
  /// </summary>
  private static void Prefix(StoreGui __instance, Trader trader)
  {
    before = StoreGui.IsVisible() ? __instance.m_trader : null;
    if (Plugin.Active)
      Currencies.Apply(__instance, trader);
  }

  private static void Postfix(StoreGui __instance, Trader trader)
  {
    StoreUi.Shown(__instance);
    if (Plugin.Active)
      StoreUi.Opened(__instance, !ReferenceEquals(before, trader));
  }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Hide))]
internal static class StoreGui_Hide_Barter
{
  /// <summary>
  /// Runs whether or not the plugin is active, unlike Apply in Show.
  /// </summary>
  private static void Postfix(StoreGui __instance)
  {
    Currencies.Restore(__instance);
    StoreUi.Closed(__instance);
  }
}

[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.Update))]
internal static class StoreGui_Update_Barter
{
  /// <summary>
  /// Returning false skips the native Update, but only when active and BeforeNativeUpdate returns
  /// true; Harmony still runs the Postfix.
  /// </summary>
  private static bool Prefix(StoreGui __instance) =>
    !Plugin.Active || !StoreUi.BeforeNativeUpdate(__instance);

  private static void Postfix(StoreGui __instance)
  {
    StoreUi.Tick(__instance);
  }
}

/// <summary>
/// Shows each row's currency, tints rows from the trade lists by whether the
/// player holds enough of that currency, marks their quality, and then
/// refreshes the sell offers.
/// </summary>
[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.FillList))]
internal static class StoreGui_FillList_Barter
{
  private static void Postfix(StoreGui __instance)
  {
    if (!Plugin.Active || __instance.m_trader == null || Player.m_localPlayer == null)
      return;
    var available = __instance.m_trader.GetAvailableItems();
    Inventory playerInventory = Player.m_localPlayer.GetInventory();
    // Rows and available items are paired by index and bounded by both counts.
    for (int index = 0; index < available.Count && index < __instance.m_itemList.Count; index++)
    {
      GameObject row  = __instance.m_itemList[index];
      OfferInfo  info = TradeOffers.InfoOf(available[index]);
      ItemDrop   currency  = TradeOffers.CurrencyOf(info, __instance);
      Currencies.SetIcons(row, currency);
      if (info is null || !info.FromList)
        continue;
      // Compared with the player's count of that row's own currency, not the store coin.
      bool affordable = available[index].m_price <= Currencies.Count(playerInventory, currency);
      var icon = row.transform.Find("icon")?.GetComponent<UnityEngine.UI.Image>();
      if (icon != null)
        icon.color = affordable ? Color.white : new Color(1f, 0f, 1f, 0f);
      var name = row.transform.Find("name")?.GetComponent<TMPro.TMP_Text>();
      if (name != null)
      {
        name.color = affordable ? Color.white : Color.grey;
        // Qualities above 1 are appended in light blue.
        if (info.Quality > 1)
          name.text += " <color=#add8e6ff>(" + info.Quality + ")</color>";
      }
      var price = Utils.FindChild(row.transform, "price")?.GetComponent<TMPro.TMP_Text>();
      if (price != null)
        price.color = affordable ? Color.white : Color.grey;
    }
    SellService.Refresh(__instance);
  }
}

/// <summary>
/// Offers from the trade lists are afforded in their own currency; other
/// rows keep the vanilla result.
/// </summary>
[HarmonyPatch(typeof(StoreGui), nameof(StoreGui.CanAfford))]
internal static class StoreGui_CanAfford_Barter
{
  /// <summary>
  /// For listed offers the result is set here and false skips the vanilla check; other rows return
  /// true and keep vanilla behaviour.
  /// </summary>
  private static bool Prefix(StoreGui __instance, Trader.TradeItem item, ref bool __result)
  {
    OfferInfo info = Plugin.Active ? TradeOffers.InfoOf(item) : null;
    if (info is null || !info.FromList || Player.m_localPlayer == null)
      return true;
    __result = item.m_price <= Currencies.Count(Player.m_localPlayer.GetInventory(),
      TradeOffers.CurrencyOf(info, __instance));
    return false;
  }
}
