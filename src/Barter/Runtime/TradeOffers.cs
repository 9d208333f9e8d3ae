/*
 * Builds the list of offers a trader shows the local player. It can strip the trader's native
 * rows, appends buy entries from the configured trade book that pass the availability rules, and
 * rescales prices by the trader's buy factor. Apply drives the flow. Offer and Rescale create new
 * TradeItem objects rather than editing the trader's own rows, and record an OfferInfo for each in
 * a weak table, so later code can map a shown row back to its entry or native origin and its
 * currency. Both builders cache by price percent, so repeated calls at an unchanged factor return
 * the same instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ZalraRia.Barter.Availability;
using ZalraRia.Barter.Config;
using ZalraRia.Barter.Currency;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using EntryAvailability = ZalraRia.Barter.Availability.EntryAvailability;

namespace ZalraRia.Barter.Runtime
{
    internal static class TradeOffers
    {
        /// <summary>
        /// Filter the trader's native wares per settings, append our availability-filtered buy entries
        /// and scale prices by the active buy factor.
        /// </summary>
        internal static void Apply(Trader trader, ref List<Trader.TradeItem> result)
        {
            // Without a trader, a local player or settings, the list is left exactly as it was
            // passed in.
            if (trader == null || Player.m_localPlayer == null || Plugin.Settings == null)
            {
                return;
            }

            result ??= new List<Trader.TradeItem>();
            string traderName = TradeWorld.TraderName(trader);
            bool disableVanilla = Plugin.Settings.GetFor(BarterSettings.Lists.DisableVanillaItems, traderName);

            // Rebuilds the list from trader.m_items alone and discards anything already in result.
            // Key-reward rows survive even when vanilla items are disabled. Rows whose global key
            // is missing, or whose buy key the player already holds, are dropped.
            if (Plugin.Settings.GetFor(BarterSettings.Lists.DisableOtherModsItems, traderName))
            {
                result.Clear();
                foreach (var item in trader.m_items ?? new List<Trader.TradeItem>())
                {
                    if (item == null || (disableVanilla && !HasKeyReward(item)) || !IsAvailable(item))
                    {
                        continue;
                    }

                    result.Add(item);
                }
            }
            else if (disableVanilla)
            {
                // Removes only those rows of result that also appear among the trader's native
                // rows without a key reward. Rows added by other code stay.
                HashSet<Trader.TradeItem> vanilla = new(
                    (trader.m_items ?? new List<Trader.TradeItem>()).Where(item => item != null && !HasKeyReward(item)));
                result.RemoveAll(item => item == null || vanilla.Contains(item));
            }

            float buyFactor = Purses.BuyFactor(trader);
            // The factor is compared as a whole percent: 1.25 gives 125, while 1.004 rounds to 100
            // and skips rescaling. Book entries are added first and are already priced at this
            // factor.
            int buyPercent = (int)Math.Round(buyFactor * 100d);
            AddEntries(trader, traderName, buyFactor, buyPercent, result);
            if (buyPercent == 100)
            {
                return; // prices untouched, identical to vanilla
            }

            // Walks backwards so RemoveAt does not shift rows not yet visited. A row whose price
            // cannot be computed is removed. Rows built by Offer carry an OfferInfo, so Rescale
            // returns them unchanged.
            for (int i = result.Count - 1; i >= 0; i--)
            {
                var scaled = Rescale(result[i], buyFactor, buyPercent);
                if (scaled == null)
                {
                    result.RemoveAt(i);
                }
                else
                {
                    result[i] = scaled;
                }
            }
        }

        /// <summary>
        /// Append our availability-filtered Buy entries to the trader's list, with prices scaled by the
        /// active factor. Built offers are reused per entry, trader and price percent.
        /// </summary>
        private static void AddEntries(Trader trader, string name, float factor, int percent, List<Trader.TradeItem> result)
        {
            TradeBook book = TradeLists.Effective;
            // If the lists are not ready, no entries are added and the native rows stay as they
            // are.
            if (!TradeLists.Ready)
            {
                return;
            }

            // Case-insensitive set of names passed to the discovery rule: the configured names
            // plus the prefab names of the trader's native rows.
            HashSet<string> alwaysOffered = new(
                TraderNames.SplitList(Plugin.Settings.GetFor(BarterSettings.Lists.AlwaysOffered, name)), StringComparer.OrdinalIgnoreCase);
            foreach (var item in trader.m_items ?? new List<Trader.TradeItem>())
            {
                if (item != null && item.m_prefab != null)
                {
                    alwaysOffered.Add(item.m_prefab.name); // the trader's native wares are always offered
                }
            }

            DiscoveryRule discovery = new(Plugin.Settings.GetFor(BarterSettings.Lists.SellOnlyDiscovered, name),
                alwaysOffered);
            string traderCurrency = Currencies.NameFor(name);
            foreach (var entry in book.Buy(name))
            {
                if (EntryAvailability.CanOffer(entry, TradeWorld.Instance, discovery))
                {
                    var offer = Offer(entry, name, traderCurrency, factor, percent);
                    if (offer != null)
                    {
                        result.Add(offer);
                    }
                }
            }
        }

        // Offer metadata is keyed by item instance; built offers are cached per entry and trader.
        private static readonly ConditionalWeakTable<Trader.TradeItem, OfferInfo> infos = new();
        /// <summary>
        /// Strong cache keyed by entry, then by trader name compared ordinally. Reset empties only
        /// this cache; the weak tables drop their entries once the items are collected.
        /// </summary>
        private static readonly Dictionary<TradeEntry, Dictionary<string, Built>> built = new();

        private sealed class Built
        {
            internal int Percent;
            internal Trader.TradeItem Item;
        }

        internal static void Reset()
        {
            built.Clear();
        }

        internal static OfferInfo InfoOf(Trader.TradeItem item)
        {
            // Returns null for a null item and for any native row that was never rescaled.
            return item != null && infos.TryGetValue(item, out OfferInfo info) ? info : null;
        }

        internal static object OriginOf(Trader.TradeItem item)
        {
            // Gives the TradeEntry for a book offer, the native row for a rescaled copy, and the
            // item itself otherwise.
            return InfoOf(item)?.Origin ?? item;
        }

        internal static ItemDrop CurrencyOf(OfferInfo info, StoreGui store)
        {
            // The store's coin prefab is the default. A named offer currency is resolved with that
            // coin as the fallback.
            ItemDrop trader = (store != null && store.m_coinPrefab != null) ? store.m_coinPrefab : Currencies.Vanilla();
            return info != null && !string.IsNullOrEmpty(info.CurrencyName)
                ? Currencies.Resolve(info.CurrencyName, trader)
                : trader;
        }

        internal static bool PaysTraderCurrency(OfferInfo info, StoreGui store)
        {
            // A row without info counts as paying the trader's coin. Otherwise currencies are
            // compared by shared item name, and an unresolved currency on either side also counts
            // as a match.
            if (info == null)
            {
                return true;
            }

            ItemDrop offer = CurrencyOf(info, store);
            ItemDrop trader = (store != null && store.m_coinPrefab != null) ? store.m_coinPrefab : Currencies.Vanilla();
            return offer == null || trader == null || offer.m_itemData.m_shared.m_name == trader.m_itemData.m_shared.m_name;
        }

        private static Trader.TradeItem Offer(TradeEntry entry, string trader, string traderCurrency, float factor, int percent)
        {
            if (!built.TryGetValue(entry, out Dictionary<string, Built> byTrader))
            {
                built.Add(entry, byTrader = new Dictionary<string, Built>(StringComparer.Ordinal));
            }

            // A cached offer is reused only at the same percent and only while its prefab
            // reference does not compare null. Otherwise a fresh row is built and replaces it.
            if (byTrader.TryGetValue(trader, out Built previous) && previous.Percent == percent
                && previous.Item.m_prefab != null)
            {
                return previous.Item;
            }

            ItemDrop prefab = TradeWorld.Item(entry.Prefab);
            // An entry with an unknown prefab, or a price that TryGetPrice rejects at this factor,
            // yields no offer, and nothing is cached for it.
            if (prefab == null || prefab.m_itemData?.m_shared == null
                || !TradeAmounts.TryGetPrice(entry.Price, 1, factor, out int price))
            {
                return null;
            }

            Trader.TradeItem offered = new()
            {
                m_prefab = prefab,
                m_stack = entry.Stack,
                m_price = price,
                m_requiredGlobalKey = entry.RequiredGlobalKey ?? string.Empty,
                m_icon = prefab.m_itemData.m_shared.m_icons?.FirstOrDefault(),
                m_name = prefab.m_itemData.m_shared.m_name ?? string.Empty,
                m_tooltip = string.Empty,
                m_buyKey = string.Empty,
                m_incrementKey = string.Empty,
                m_buyPlayerEffects = new EffectList(),
            };
            // ConditionalWeakTable.Add throws on an existing key, so any existing entry is removed
            // first.
            infos.Remove(offered);
            infos.Add(offered, new OfferInfo
            {
                Entry = entry,
                Origin = entry,
                Trader = trader,
                Quality = entry.Quality,
                CurrencyName = CurrencyRules.Effective(entry.Currency, traderCurrency),
            });
            byTrader[trader] = new Built { Percent = percent, Item = offered };
            return offered;
        }

        private static readonly ConditionalWeakTable<Trader.TradeItem, Scaled> scaled = new();

        private sealed class Scaled
        {
            internal int Percent;
            internal Trader.TradeItem Item;
        }

        private static Trader.TradeItem Rescale(Trader.TradeItem item, float factor, int percent)
        {
            if (item == null)
            {
                return null;
            }
            // Free rows are never scaled. Rows that already carry info, including earlier scaled
            // copies, are never scaled again.
            if (InfoOf(item) != null || item.m_price <= 0)
            {
                return item; // our entry, or a free lot
            }

            // The cache is keyed by the native row, so the same copy comes back for as long as the
            // percent stays the same.
            if (scaled.TryGetValue(item, out Scaled hit) && hit.Percent == percent)
            {
                return hit.Item; // copy already scaled at this percent
            }

            if (!TradeAmounts.TryGetPrice(item.m_price, 1, factor, out int price))
            {
                return null;
            }

            var copy = Clone(item);
            copy.m_price = price;
            infos.Add(copy, new OfferInfo { Origin = item });
            // Replaces a copy made at another percent; Add would throw if the key were still
            // present.
            scaled.Remove(item); // drop a copy scaled at another percent
            scaled.Add(item, new Scaled { Percent = percent, Item = copy });
            return copy;
        }

        /// <summary>Field-for-field copy, new reference; the source instance must stay untouched.</summary>
        private static Trader.TradeItem Clone(Trader.TradeItem item)
        {
            // Reference fields such as the prefab and the effect lists are shared with the source,
            // not duplicated.
            return new Trader.TradeItem
            {
                m_prefab = item.m_prefab,
                m_stack = item.m_stack,
                m_price = item.m_price,
                m_requiredGlobalKey = item.m_requiredGlobalKey,
                m_icon = item.m_icon,
                m_name = item.m_name,
                m_tooltip = item.m_tooltip,
                m_buyKey = item.m_buyKey,
                m_incrementKey = item.m_incrementKey,
                m_incrementAmount = item.m_incrementAmount,
                m_buyPlayerEffects = item.m_buyPlayerEffects,
                m_levelUpEffect = item.m_levelUpEffect,
            };
        }

        /// <summary>Native trade rows carrying a buy key are key rewards.</summary>
        private static bool HasKeyReward(Trader.TradeItem item)
        {
            // A null item counts as having no key reward.
            return !string.IsNullOrEmpty(item?.m_buyKey);
        }

        private static bool IsAvailable(Trader.TradeItem item)
        {
            // A row is available when its required global key is empty or set in the world, and
            // its buy key is empty or not yet held by the local player. Apply has already made
            // sure the local player exists.
            return (string.IsNullOrEmpty(item.m_requiredGlobalKey)
                    || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                && (string.IsNullOrEmpty(item.m_buyKey)
                    || !Player.m_localPlayer.HaveUniqueKey(item.m_buyKey));
        }
    }
}
