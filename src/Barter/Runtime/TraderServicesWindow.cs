/*
 * Shows a store's buyback and repair offers as one button per offer, in a paged modal window. Open
 * builds the window once, binds it to the given store, resets to the first page and calls Refresh.
 * Refresh numbers buyback offers first and repair offers after them. Row shows only the offers on
 * the current page, taking a button from a shared pool that it grows as needed. The page buttons
 * change page and call Refresh again. Dispose drops the window and the pool, so the next Open
 * builds them again.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>
    /// The trader's services: buying back what was sold to this trader today, and repairs. One
    /// button a row, a page at a time; the rows are rebuilt whenever the inventory or the trade lists change.
    /// </summary>
    internal static class TraderServicesWindow
    {
        /// <summary>
        /// Rows per page. The three footer buttons are added to the input with MaxRows as their
        /// third argument, one past the last row index.
        /// </summary>
        private const int MaxRows = 11;
        private static KitWindow window;
        private static BarterModalInput input;
        private static TMP_Text status;
        private static Button close, previous, next;
        private static int page;
        private static StoreGui store;
        private static readonly List<Button> rows = new List<Button>();

        internal static bool IsOpen => window != null && window.IsOpen;

        internal static void Open(StoreGui opened)
        {
            // Returns without doing anything for a null store, or while this window or the list
            // editor is open.
            if (opened == null || IsOpen || ListEditorWindow.IsOpen) return;
            if (window == null) Create();
            // Create returns early when KitWindow.Create gives null, so the window must be checked
            // again here.
            if (window == null) return;
            store = opened;
            page = 0;
            StoreUi.ModalOpened();
            window.Open();
            Refresh();
        }

        internal static void Close() => window?.Close();

        internal static void HandleInput() => input?.Tick();

        internal static void Refresh()
        {
            if (!IsOpen) return;
            // Hides every pooled button first, so rows from a longer list or another page do not
            // stay visible. Row turns back on only the buttons it uses.
            foreach (Button row in rows) row.gameObject.SetActive(false);
            // Refresh makes a new input on each call, so the input holds only the buttons added in
            // this pass.
            input = new BarterModalInput(window);
            int used = 0, buyback = 0, repair = 0;
            foreach (BuybackOffer offer in BuybackService.Offers(store))
            {
                BuybackOffer chosen = offer;
                // used numbers rows across both lists, so repairs continue after buybacks. The
                // buyback and repair counters only name the objects.
                Row(used++, "buyback_" + buyback++, BarterText.Format("buyback_row", offer.Label, offer.Amount, offer.Price,
                    Currencies.Name(TradeWorld.Item(offer.Currency))), () => BuybackService.Redeem(store, chosen));
            }
            foreach (RepairOffer offer in RepairService.Offers(store))
            {
                RepairOffer chosen = offer;
                Row(used++, "repair_" + repair++, BarterText.Format("repair_row", Localization.instance.Localize(offer.Item.m_shared.m_name),
                    Mathf.RoundToInt(offer.Item.m_durability), Mathf.RoundToInt(offer.Item.GetMaxDurability()), offer.Price,
                    Currencies.Name(TradeWorld.Item(offer.Currency))), () => RepairService.Repair(store, chosen));
            }
            // Pulls back a page that is now past the end. For example, on page 2 with 15 rows
            // left, 22 >= 15, so page becomes 14/11 = 1 and Refresh runs again. The return stops
            // this pass from setting the footer as well.
            if (page > 0 && page * MaxRows >= used) { page = Math.Max(0, used - 1) / MaxRows; Refresh(); return; }
            status.text = used == 0 ? BarterText.Text("services_empty") : string.Empty;
            previous.interactable = page > 0;
            // Next is enabled only when rows remain past this page. With 12 rows on page 0, 12 >
            // 11, so Next is enabled.
            next.interactable = used > (page + 1) * MaxRows;
            input.Add(close, 0, MaxRows);
            input.Add(previous, 1, MaxRows);
            input.Add(next, 2, MaxRows);
        }

        private static void Row(int index, string name, string label, Action action)
        {
            // Skips rows on other pages. Row 13 is shown only on page 1 (13/11 = 1), in slot 2.
            if (index / MaxRows != page) return;
            index %= MaxRows;
            // New buttons are spaced 40 units apart. The first slot shares y = 56 with the status
            // text, which is non-empty only when there are no rows.
            while (rows.Count <= index)
                rows.Add(KitButton.Create(window.Panel, "service_" + rows.Count, "", null,
                    new Vector2(16, 56 + rows.Count * 40), new Vector2(488, 34)));
            Button button = rows[index];
            button.gameObject.name = name;
            button.GetComponentInChildren<TMP_Text>(true).text = label;
            // A reused button would otherwise also run the action of the offer it showed before.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => action());
            button.gameObject.SetActive(true);
            input.Add(button, 0, index);
        }

        private static void Create()
        {
            window = KitWindow.Create("barter_services", new Vector2(520, 560), null, true, false);
            if (window == null) return;
            TMP_Text heading = KitCanvas.Text(window.Panel, "title", BarterText.Text("services_title"),
                20f, Color.white, TextAlignmentOptions.TopLeft, false);
            StoreUi.Place(heading.transform as RectTransform, 16, 16, 488, 30);
            status = KitCanvas.Text(window.Panel, "status", "", 15f, Color.white, TextAlignmentOptions.TopLeft, true);
            StoreUi.Place(status.transform as RectTransform, 16, 56, 488, 30);
            close = KitButton.Create(window.Panel, "services_close", BarterText.Text("services_close"),
                () => window.Close(), new Vector2(16, 512), new Vector2(130, 34));
            previous = KitButton.Create(window.Panel, "services_previous", BarterText.Text("previous"),
                () => { page--; Refresh(); }, new Vector2(236, 512), new Vector2(130, 34));
            next = KitButton.Create(window.Panel, "services_next", BarterText.Text("next"),
                () => { page++; Refresh(); }, new Vector2(374, 512), new Vector2(130, 34));
        }

        internal static void Dispose()
        {
            window?.Destroy();
            window = null;
            input = null;
            store = null;
            // Clearing the pool makes the next Create build new row buttons on the new panel.
            rows.Clear();
        }
    }
}
