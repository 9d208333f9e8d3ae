/*
 * Picks the currency item each trader uses and shows it in the store window. A trader's currency
 * name comes from the TraderCurrencies setting and trader policies. That name resolves to an item
 * prefab, falling back to the vanilla Coins item. Apply swaps the window's coin prefab and icons
 * to it, and Restore puts Coins back.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using ZalraRia.Barter.Currency;
using ZalraRia.Barter.Trading;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace ZalraRia.Barter.Runtime;
internal static class Currencies
{
    /// <summary>
    /// Coins item cached on first lookup; the warned set logs each distinct warning text only once.
    /// </summary>
    private static ItemDrop? vanilla;
    private static readonly HashSet<string> warned = new(StringComparer.OrdinalIgnoreCase);
    internal static ItemDrop Vanilla(StoreGui? store = null)
    {
        // The store's own coin prefab is used only when it is named Coins, so a window already
        // switched to another currency is not cached as vanilla.
        return vanilla != null ? vanilla : (vanilla = store != null && store.m_coinPrefab != null && store.m_coinPrefab.name == "Coins" ? store.m_coinPrefab : TradeWorld.Item("Coins"));
    }
    internal static string NameFor(string trader)
    {
        string value = CurrencyRules.ForTrader(Plugin.Settings.Get(Config.BarterSettings.Lists.TraderCurrencies), trader, out string? warning);
        if (warning != null && warned.Add(warning)) Plugin.Log?.Warning(warning);
        return TraderPolicies.Currency(trader, value);
    }
    internal static ItemDrop? Resolve(string prefab, ItemDrop? fallback)
    {
        if (CurrencyRules.IsVanilla(prefab)) return Vanilla();
        ItemDrop? drop = TradeWorld.Item(prefab);
        if (drop != null) return drop;
        if (warned.Add("missing:" + prefab)) Plugin.Log?.Warning("Currency item prefab '" + prefab + "' was not found. The trader's default currency will be used.");
        return fallback ?? Vanilla();
    }
    internal static ItemDrop? OfTrader(string trader) => Resolve(NameFor(trader), Vanilla());
    internal static ItemDrop? Apply(StoreGui? store, Trader? trader)
    {
        if (store == null) return null;
        Vanilla(store);
        // Without a trader the vanilla item is used, and a null result from either branch also
        // falls back to it.
        ItemDrop? currency = trader == null ? Vanilla() : OfTrader(TradeWorld.TraderName(trader));
        if (currency == null) currency = Vanilla();
        if (currency != null)
        {
            store.m_coinPrefab = currency;
            SetIcons(store.m_rootPanel, currency);
        }
        return currency;
    }
    internal static void Restore(StoreGui? store)
    {
        if (store == null) return;
        ItemDrop? coins = vanilla ?? TradeWorld.Item("Coins");
        if (coins != null) { store.m_coinPrefab = coins; SetIcons(store.m_rootPanel, coins); }
    }
    /// <summary>
    /// Counts by the currency's shared name token; a null inventory or currency counts as zero.
    /// </summary>
    internal static int Count(Inventory? inventory, ItemDrop? currency) => inventory != null && currency != null ? inventory.CountItems(currency.m_itemData.m_shared.m_name) : 0;
    internal static void SetIcons(GameObject? root, ItemDrop currency)
    {
        if (root == null || currency == null) return;
        Sprite icon = currency.m_itemData.GetIcon();
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
        {
            // Any image whose object name contains coin, ignoring case, gets the currency icon.
            string name = image.gameObject.name;
            // Do not replace the rotating background around the icon.
            if (name.IndexOf("coin", StringComparison.OrdinalIgnoreCase) >= 0 && name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) < 0) image.sprite = icon;
        }
    }
    internal static string Name(ItemDrop? currency) => currency == null ? string.Empty : Localization.instance.Localize(currency.m_itemData.m_shared.m_name);
}
