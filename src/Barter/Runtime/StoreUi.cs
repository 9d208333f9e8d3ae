/*
 * Builds and drives two panels inside the open StoreGui's root: a ledger of up to ten SellService
 * offers with a filter field, and a purse panel with the balance, recovery status and buttons for
 * services, the list editor and recovery. The store's hooks call Shown, Opened and Closed, which
 * create the panels lazily and show, hide or dispose them. Tick, run for the current store,
 * redraws the rows when SellService's revision changes, reacts to the inventory and rule flags,
 * refreshes the purse at most once a second and moves the selection by gamepad. All state is
 * static and belongs to one store at a time.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Barter.Lists;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>
    /// The store's own panels beside the open store: the sell ledger (Barter_sell) and the purse
    /// (Barter_purse), which also holds the services, list editor and recovery buttons.
    /// </summary>
    internal static class StoreUi
    {
        private const int Rows = 10;
        /// <summary>
        /// The store the panels are parented to; Tick ignores any other.
        /// </summary>
        private static StoreGui store;
        private static RectTransform sell;
        private static RectTransform purse;
        private static KitTextField filter;
        private static TMP_Text ledger;
        private static TMP_Text balance;
        private static TMP_Text recovery;
        private static Button lists;
        private static Button recover;
        private static readonly Button[] rows = new Button[Rows];
        /// <summary>
        /// Parallel to rows: the offer each visible row selects, null for a hidden row.
        /// </summary>
        private static readonly SellOffer[] shown = new SellOffer[Rows];
        /// <summary>
        /// Reset to minus one to make the next Tick redraw the rows.
        /// </summary>
        private static long shownRevision = -1;
        private static float nextPurse;
        /// <summary>
        /// Set by InventoryChanged and RulesChanged and consumed by Tick.
        /// </summary>
        private static bool dirty;
        private static bool rulesDirty;

        /// <summary>The ledger takes over selling unless another mod owns the store.</summary>
        internal static bool SellPanelAllowed => Plugin.AllowsUi && !OptionalTradeIntegrations.EpicLootAdventure;

        internal static void Shown(StoreGui opened)
        {
            // The panels belong to the old store's root panel, so a different store tears them
            // down first.
            if (store != opened) Dispose();
            store = opened;
            if (!Plugin.Active && sell != null) SetActive(false);
        }

        internal static void Opened(StoreGui opened, bool newTrader)
        {
            if (opened == null || opened.m_rootPanel == null) return;
            if (sell == null) Create();
            // A new trader starts with a clear filter and no offers from the previous one before
            // its own are read.
            if (newTrader)
            {
                SellService.Clear();
                filter.Text = string.Empty;
                SellService.Refresh(opened);
            }
            SetActive(true);
            // Makes the next Tick redraw both the ledger and the purse.
            shownRevision = -1;
            nextPurse = 0f;
        }

        internal static void Closed(StoreGui closed)
        {
            TraderServicesWindow.Close();
            ListEditorWindow.Close();
            SellService.Clear();
            if (sell != null) SetActive(false);
        }

        /// <summary>True while a Barter modal owns the input, so the store skips its own update.</summary>
        internal static bool BeforeNativeUpdate(StoreGui current) => ListEditorWindow.IsOpen || TraderServicesWindow.IsOpen;

        internal static void InventoryChanged() => dirty = true;

        internal static void RulesChanged() => rulesDirty = true;

        internal static void ModalOpened()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        internal static void Tick(StoreGui current)
        {
            if (current == null || current != store || sell == null || !StoreGui.IsVisible() || !Plugin.Active) return;
            // A rules change refills the native store list and also absorbs a pending inventory
            // change in the same pass.
            if (rulesDirty)
            {
                rulesDirty = dirty = false;
                current.FillList();
                TraderServicesWindow.Refresh();
                nextPurse = 0f;
            }
            else if (dirty)
            {
                dirty = false;
                SellService.Refresh(current);
                TraderServicesWindow.Refresh();
                nextPurse = 0f;
            }
            if (filter.Text != SellService.Filter)
            {
                SellService.Filter = filter.Text;
                SellService.Refresh(current);
            }
            // The gamepad moves the ledger only while no Barter window or text field has the
            // input.
            if (!ListEditorWindow.IsOpen && !TraderServicesWindow.IsOpen && !KitTextField.Typing && CyribexInput.GamepadActive)
            {
                if (CyribexInput.PadDown(PadButton.Up)) Step(PadButton.Up, -1);
                if (CyribexInput.PadDown(PadButton.Down)) Step(PadButton.Down, 1);
            }
            if (SellService.Revision != shownRevision) ShowOffers();
            if (Time.unscaledTime >= nextPurse) ShowPurse();
            // The recover button shows only while recovery is blocked, and is disabled while a
            // request is in flight.
            bool blocked = TradeAuthority.RecoveryBlocked;
            recovery.text = TradeAuthority.RecoveryStatus + Held();
            recover.gameObject.SetActive(blocked);
            recover.interactable = !TradeAuthority.RecoveryInFlight;
            lists.gameObject.SetActive(ListEditor.CanEdit);
            // Placement follows the sell panel when it is shown, otherwise the purse.
            PanelPlacement.Apply(sell.gameObject.activeSelf ? sell : purse);
            TraderServicesWindow.HandleInput();
        }

        private static void Step(PadButton button, int direction)
        {
            // The press is consumed so it is not handled a second time.
            CyribexInput.PadConsume(button);
            IReadOnlyList<SellOffer> offers = SellService.Offers;
            // With nothing selected the current index is minus one; a negative result leaves the
            // selection as it is.
            int index = SellCursor.Move(IndexOf(SellService.Selected), offers.Count, direction);
            if (index >= 0) SellService.Select(offers[index]);
        }

        private static int IndexOf(SellOffer offer)
        {
            IReadOnlyList<SellOffer> offers = SellService.Offers;
            for (int index = 0; index < offers.Count; index++)
                if (ReferenceEquals(offers[index], offer)) return index;
            return -1;
        }

        private static void ShowOffers()
        {
            shownRevision = SellService.Revision;
            IReadOnlyList<SellOffer> offers = SellService.Offers;
            // Centers the selection in the window, clamped to the list: with 25 offers and index
            // 20 selected, 20 - 5 = 15 and 25 - 10 = 15, so the rows show indexes 15 to 24; with
            // nothing selected or fewer than ten offers the window starts at 0.
            int first = Math.Max(0, Math.Min(IndexOf(SellService.Selected) - Rows / 2, offers.Count - Rows));
            ledger.text = BarterText.Text(offers.Count == 0 ? "sell_empty" : "sell_title");
            for (int row = 0; row < Rows; row++)
            {
                SellOffer offer = first + row < offers.Count ? offers[first + row] : null;
                shown[row] = offer;
                rows[row].gameObject.SetActive(offer != null);
                if (offer == null) continue;
                ItemDrop item = TradeWorld.Item(offer.Prefab);
                string name = item == null ? offer.Prefab : Localization.instance.Localize(item.m_itemData.m_shared.m_name);
                // Quality 1 and below get no suffix.
                if (offer.Quality > 1) name += " (" + offer.Quality + ")";
                // The selected offer is marked with a leading "> ".
                rows[row].GetComponentInChildren<TMP_Text>(true).text = (ReferenceEquals(offer, SellService.Selected) ? "> " : "")
                    + BarterText.Format("sell_row", offer.Amount, name, offer.Price, Currencies.Name(TradeWorld.Item(offer.Currency)));
            }
        }

        /// <summary>What an exchange that could not be rolled back took from the inventory.</summary>
        private static string Held()
        {
            IReadOnlyList<SafeTradeInventory.Take> held = SafeTradeInventory.RecoveryItems(Player.m_localPlayer.GetInventory());
            // Empty text when nothing is held, so the status gets no extra line.
            if (held.Count == 0) return string.Empty;
            var names = new List<string>();
            foreach (SafeTradeInventory.Take take in held)
                names.Add(take.Amount + "x " + Localization.instance.Localize(take.Item.m_shared.m_name));
            return "\n" + BarterText.Format("trade_recovery_items", string.Join(", ", names));
        }

        private static void ShowPurse()
        {
            // The next purse refresh is one second away unless a flag or Opened resets it to zero.
            nextPurse = Time.unscaledTime + 1f;
            Trader trader = store.m_trader;
            // Blank when there is no trader or purses do not apply to it.
            balance.text = trader != null && Purses.Applies(trader)
                ? BarterText.Format("purse_balance", trader.GetHoverName(), Purses.Balance(trader), Currencies.Name(store.m_coinPrefab))
                : string.Empty;
        }

        private static void Create()
        {
            // Rows start 80 units down and repeat every 42, so the tenth 36-unit row ends at 494,
            // inside the 520-unit panel.
            sell = Panel("Barter_sell", new Vector2(380, 520));
            ledger = KitCanvas.Text(sell, "ledger", "", 18f, Color.white, TextAlignmentOptions.TopLeft, false);
            Place(ledger.transform as RectTransform, 12, 10, 356, 26);
            filter = KitTextField.Create(sell, "barter_filter", KitFieldMode.Line, new Vector2(12, 40), new Vector2(356, 32),
                BarterText.Text("sell_filter"), BarterText.Text("sell_filter"));
            for (int row = 0; row < Rows; row++)
            {
                // A copy per pass, because the for loop shares one variable and every lambda would
                // otherwise see its final value.
                int index = row;
                rows[row] = KitButton.Create(sell, "barter_sell_" + row, "", () => Select(index),
                    new Vector2(12, 80 + row * 42), new Vector2(356, 36));
            }

            purse = Panel("Barter_purse", new Vector2(300, 260));
            balance = KitCanvas.Text(purse, "balance", "", 16f, Color.white, TextAlignmentOptions.TopLeft, true);
            Place(balance.transform as RectTransform, 12, 10, 276, 44);
            KitButton.Create(purse, "barter_services", BarterText.Text("store_services"),
                () => TraderServicesWindow.Open(store), new Vector2(12, 60), new Vector2(276, 34));
            lists = KitButton.Create(purse, "barter_lists", BarterText.Text("store_lists"),
                ListEditorWindow.Open, new Vector2(12, 100), new Vector2(276, 34));
            recovery = KitCanvas.Text(purse, "recovery", "", 14f, Color.yellow, TextAlignmentOptions.TopLeft, true);
            Place(recovery.transform as RectTransform, 12, 140, 276, 70);
            recover = KitButton.Create(purse, "barter_recover", BarterText.Text("trade_recover"),
                TradeAuthority.RequestRecovery, new Vector2(12, 216), new Vector2(276, 34));
        }

        private static void Select(int row)
        {
            // A click on a row whose offer has been cleared does nothing.
            if (shown[row] != null) SellService.Select(shown[row]);
        }

        private static RectTransform Panel(string name, Vector2 size)
        {
            GameObject panel = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)panel.transform;
            // Parented without keeping its world position and centered on the store's root panel.
            rect.SetParent(store.m_rootPanel.transform, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = size;
            panel.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            return rect;
        }

        internal static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchored at the top-left, and y is negated so positive values go down from the top.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        private static void SetActive(bool active)
        {
            // The purse always follows the store; the ledger shows only when SellPanelAllowed.
            sell.gameObject.SetActive(active && SellPanelAllowed);
            purse.gameObject.SetActive(active);
        }

        internal static void Dispose()
        {
            // Closes the windows, destroys both panels and resets the per-store state, so the next
            // Opened creates the panels again.
            TraderServicesWindow.Dispose();
            ListEditorWindow.Dispose();
            filter?.Destroy();
            if (sell != null) UnityEngine.Object.Destroy(sell.gameObject);
            if (purse != null) UnityEngine.Object.Destroy(purse.gameObject);
            sell = purse = null;
            filter = null;
            store = null;
            Array.Clear(shown, 0, Rows);
            shownRevision = -1;
            dirty = rulesDirty = false;
        }
    }
}
