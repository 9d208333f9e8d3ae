/*
 * Recomputes a client's trade quote on the server and accepts it only if price, amount, quality,
 * lot size and currency match what the server itself would offer or pay. TryValidate first checks
 * the server state and the trader object. It then confirms that the acting player is the sender
 * and stands within 10 units of the trader. After that it branches: service requests go to the
 * object that owns the service, native rows are checked against the trader's own list, and book
 * entries go through the shared buy or sell rules with a Context built from the actor's keys and
 * discoveries. On success it reports the purse change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Currency;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>Server-recomputes the trade quote with the actor context known to that authority.</summary>
    internal static class TradeQuoteValidation
    {
        /// <summary>
        /// Answers the quote rules' questions about the actor. With no player, player-key and
        /// discovery checks return false, and an unknown prefab gives no max stack.
        /// </summary>
        private sealed class Context : ITradeContext
        {
            private readonly Player player;
            internal Context(Player player) { this.player = player; }
            public bool HasGlobalKey(string key) { return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key); }
            public bool HasPlayerKey(string key) { return player != null && player.HaveUniqueKey(key); }
            public bool IsKnown(string prefab)
            { return player != null && TradeWorld.Item(prefab) != null && player.IsMaterialKnown(TradeWorld.Item(prefab).m_itemData.m_shared.m_name); }
            public int? MaxStack(string prefab) { return TradeWorld.Item(prefab)?.m_itemData.m_shared.m_maxStackSize; }
        }

       internal static bool TryValidate(AuthorityContext context, TradeRequest request, Trader trader, global::ZDO traderZdo, out long purseDelta, out string reason)
       {
           // Every early false below leaves purseDelta at 0 and reason at TradeUnavailable. Only a
           // failed service quote or a changed store quote sets another reason.
           purseDelta = 0L; reason = "TradeUnavailable";
           if (!Plugin.Active || !TradeLists.Ready || trader == null || traderZdo == null || Plugin.Settings == null || ZNet.instance == null || !ZNet.instance.IsServer()) { return false; }
            if (!TraderAuthority.TryValidate(traderZdo, out UnityEngine.Vector3 _)) { return false; }
           if (!TryActor(context, traderZdo, out Player player)) { return false; }
           if (request.Amount <= 0 || request.Quality <= 0 || request.LotSize <= 0 || request.Price <= 0) { return false; }
           if (request.Service != TradeService.Store)
           {
               // Service quotes are validated against the object that owns the service.
               global::ZDO owner = global::ZDOMan.instance?.GetZDO(new global::ZDOID(request.TraderUser, request.TraderId));
               // The local flag is set only for a local actor. A buyback needs a character
               // receipt, and other services need the request to match the inventory evidence.
               // TradeFeatures.Validate also sets purseDelta on this path.
               bool local = context.IsLocal && (request.Service == TradeService.Buyback
                   ? TradeAuthority.HasCharacterReceipt(request.Receipt)
                   : TradeEvidence.MatchesInventory(request, false));
               bool serviceOk = owner != null && TradeFeatures.Validate(context.ActorId, request, trader, owner, out purseDelta, local);
               reason = serviceOk ? string.Empty : "ServiceQuoteChanged";
               return serviceOk;
           }
           ItemDrop item = TradeWorld.Item(request.Prefab);
           // Refuses items with no stack size, and requested qualities above the item's maximum
           // quality.
           if (item == null || item.m_itemData.m_shared.m_maxStackSize <= 0 || request.Quality > item.m_itemData.m_shared.m_maxQuality) { return false; }
           string name = TradeWorld.TraderName(trader);
           ItemDrop ownCurrency = Currencies.OfTrader(name);
           if (ownCurrency == null) { return false; }
           string ownPrefab = Utils.GetPrefabName(ownCurrency.gameObject);
           bool ok;
           if (request.Vanilla)
           {
               // A vanilla sell is a lot of one, priced at item value times amount in long
               // arithmetic, so value 5 and amount 20 require a price of 100. Selling the trader's
               // own currency is refused.
               ok = request.Currency == ownPrefab && (request.Buy
                   ? request.LotSize == request.Amount && NativeBuyMatches(request, trader, traderZdo, item)
                   : request.LotSize == 1 && request.Amount <= item.m_itemData.m_shared.m_maxStackSize
                       && item.m_itemData.m_shared.m_value > 0 && request.Prefab != ownPrefab
                       && (long)item.m_itemData.m_shared.m_value * request.Amount == request.Price);
           }
           else if (request.Buy)
           {
               // Native prefab names join the configured always-offered names, so native items
               // count as discovered.
               HashSet<string> always = new(TraderNames.SplitList(Plugin.Settings.GetFor(BarterSettings.Lists.AlwaysOffered, name)), StringComparer.OrdinalIgnoreCase);
               foreach (var native in trader.m_items) { if (native?.m_prefab != null) { always.Add(Utils.GetPrefabName(native.m_prefab.gameObject)); } }
               DiscoveryRule rule = new(Plugin.Settings.GetFor(BarterSettings.Lists.SellOnlyDiscovered, name), always);
               // The resolver maps an entry's currency to a prefab name, or to null when it cannot
               // be resolved, so it can be compared with request.Currency.
               ok = request.LotSize == request.Amount && TradeQuoteRules.BuyMatches(TradeLists.Effective.Buy(name), new Context(player), rule, player != null,
                   request.Prefab, request.Amount, request.Quality, request.Price, request.Currency, item.m_itemData.m_quality, Purses.BuyFactor(trader, traderZdo),
                   raw => { ItemDrop currency = Currencies.Resolve(CurrencyRules.Effective(raw, Currencies.NameFor(name)), ownCurrency); return currency == null ? null : Utils.GetPrefabName(currency.gameObject); });
           }
           else
           {
                ok = TradeQuoteRules.SellMatches(TradeLists.Effective.Sell(name, Plugin.Settings.GetFor(BarterSettings.Lists.CommonValuables, name)), new Context(player), player != null, request.Prefab,
                    request.Amount, request.Quality, request.LotSize, item.m_itemData.m_shared.m_maxStackSize, request.Price, request.Currency,
                    Purses.SellFactor(trader, traderZdo), Plugin.Settings.GetFor(BarterSettings.Lists.QualityPriceMultiplier, name),
                    raw => { ItemDrop currency = Currencies.Resolve(CurrencyRules.Effective(raw, Currencies.NameFor(name)), ownCurrency); return currency == null ? null : Utils.GetPrefabName(currency.gameObject); });
           }
           if (!ok) { reason = "QuoteChangedOrUnsupported"; return false; }
           // The purse change is set only when purses apply and the price is in the trader's own
           // currency: a buy at 120 gives +120, and a sell at 80 gives -80.
           if (Purses.Applies(trader) && request.Currency == ownPrefab) { purseDelta = request.Buy ? request.Price : -(long)request.Price; }
           reason = string.Empty; return true;
       }

        /// <summary>Native buy rows are recomputed from the trader's own list.</summary>
        private static bool NativeBuyMatches(TradeRequest request, Trader trader, global::ZDO traderZdo, ItemDrop item)
        {
            // Matches when any native row for this prefab has no buy or increment key and has its
            // global key met. That row must also yield the requested amount, quality and
            // recomputed price; a row with stack 50 and max stack 20 must be requested as 20.
            if (Plugin.Settings.GetFor(BarterSettings.Lists.DisableVanillaItems, TradeWorld.TraderName(trader))) { return false; }
            return trader.m_items.Any(native => native?.m_prefab == item && string.IsNullOrEmpty(native.m_buyKey) && string.IsNullOrEmpty(native.m_incrementKey)
                && (string.IsNullOrEmpty(native.m_requiredGlobalKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(native.m_requiredGlobalKey)))
                && Math.Min(native.m_stack, item.m_itemData.m_shared.m_maxStackSize) == request.Amount && item.m_itemData.m_quality == request.Quality
                && TradeAmounts.TryGetPrice(native.m_price, 1, Purses.BuyFactor(trader, traderZdo), out int price) && request.Price == price);
        }

        private static bool TryActor(AuthorityContext context, global::ZDO traderZdo, out Player localPlayer)
        {
            localPlayer = null;
            // Refuses unless this session is the authority and is ready.
            if (context == null || !context.Session.IsAuthority || !context.Session.AuthorityReady) { return false; }
            UnityEngine.Vector3 position;
            if (context.IsLocal)
            {
                localPlayer = Player.m_localPlayer;
                // The local player's ID, as an invariant-culture string, must equal ActorId.
                if (localPlayer == null || localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture) != context.ActorId) { return false; }
                position = localPlayer.transform.position;
            }
            else if (!(ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid.ToString(CultureInfo.InvariantCulture) == context.SenderId) is { } peer)
                || !peer.IsReady() || !peer.m_rpc.IsConnected()) { return false; }
            else
            {
                // A remote actor is accepted only when its ready, connected peer owns the
                // character ZDO and that ZDO's player ID equals ActorId. The ZDO's position is
                // then used.
                global::ZDO zdo = global::ZDOMan.instance?.GetZDO(peer.m_characterID);
                if (zdo == null || zdo.GetOwner() != peer.m_uid || zdo.GetLong(global::ZDOVars.s_playerID).ToString(CultureInfo.InvariantCulture) != context.ActorId) { return false; }
                position = zdo.GetPosition();
            }
            // The actor must stand within 10 units of the trader's validated position.
            return TraderAuthority.TryValidate(traderZdo, out UnityEngine.Vector3 traderPosition)
                && UnityEngine.Vector3.Distance(position, traderPosition) <= 10f;
        }
    }
}
