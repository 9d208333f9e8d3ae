/*
 * A static, lazily built modal that edits one trade list file at a time. Open captures the session
 * generation and an ordinal-sorted snapshot of the file names, then Load fills the field from
 * TradeLists.Files and records the revision and an unchanged-text baseline. Save checks size and
 * validity, then hands the text to ListEditor.Submit and waits for its callback. The generation
 * counter is bumped by Load, Close and Dispose, and a callback captured under an older generation
 * is dropped. The busy flag blocks Load, Move and Save while a submit is pending.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZalraRia.Barter.Lists;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>
    /// List editor. One list occupies the modal at a time; the previous and next buttons move
    /// through the files, and saving submits the edited file.
    /// </summary>
    internal static class ListEditorWindow
    {
        private static KitWindow window;
        private static BarterModalInput input;
        private static KitTextField content;
        private static TMP_Text heading;
        private static TMP_Text status;
        private static Button save;
        private static string[] names;
        private static int index;
        /// <summary>
        /// Revision of all list files taken at Load, sent with the submit.
        /// </summary>
        private static string revision;
        /// <summary>
        /// Text as last loaded or confirmed saved; Move compares against it to detect unsaved
        /// edits.
        /// </summary>
        private static string originalText;
        private static bool busy;
        /// <summary>
        /// Token that invalidates submit callbacks started before a Close, Load or Dispose.
        /// </summary>
        private static long generation;
        /// <summary>
        /// Crucible session generation at Open; Save refuses once it differs.
        /// </summary>
        private static long session;

        internal static bool IsOpen => window != null && window.IsOpen;

        internal static void Close()
        {
            generation++;
            window?.Close();
        }

        internal static void Open()
        {
            // Refuses when editing is not allowed, when this modal is already open, or when the
            // trader services window is open.
            if (!ListEditor.CanEdit || IsOpen || TraderServicesWindow.IsOpen) return;
            if (window == null) Create();
            // Create leaves window null when KitWindow.Create fails, so Open stops here.
            if (window == null) return;

            session = ZalraRia.Cyribex.Crucible.Plugin.Session.Generation;
            names = TradeLists.Files.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray();
            index = 0;
            busy = false;
            Load();
            StoreUi.ModalOpened();
            // Clears pad focus so navigation starts fresh on each open.
            input.Reset();
            window.Open();
        }

        internal static void HandleInput() => input?.Tick();

        private static void Create()
        {
            // Panel is 760 by 600; Place positions children from its top-left corner.
            window = KitWindow.Create("barter_lists", new Vector2(760, 600), null, true, false);
            if (window == null) return;
            input = new BarterModalInput(window);
            heading = KitCanvas.Text(window.Panel, "file", "",
                20f, Color.white, TextAlignmentOptions.TopLeft, false);
            Place(heading.transform as RectTransform, 16, 16, 728, 30);

            content = KitTextField.Create(window.Panel, "content", KitFieldMode.Editor,
                new Vector2(16, 62), new Vector2(728, 420),
                BarterText.Text("editor_title"),
                BarterText.Text("editor_title"));
            if (content?.Input != null)
            {
                content.Input.characterLimit = ListEditCodec.TextLimit;
                content.Input.lineType = TMP_InputField.LineType.MultiLineNewline;
                content.Input.textComponent.alignment = TextAlignmentOptions.TopLeft;
                content.Input.textComponent.textWrappingMode = TextWrappingModes.NoWrap;
                // The text field sits alone on row 1; the buttons fill row 2, columns 0 to 4.
                input.Add(content.Input, 0, 1);
            }
            status = KitCanvas.Text(window.Panel, "status", "", 15f,
                Color.white, TextAlignmentOptions.TopLeft, true);
            Place(status.transform as RectTransform, 16, 492, 728, 52);
            Add("previous", 16, () => Move(-1), 0);
            Add("next", 166, () => Move(1), 1);
            save = Add("editor_save", 316, Save, 2);
            Add("editor_reload", 466, Load, 3);
            Add("editor_close", 606, () => window.Close(), 4);
        }

        /// <summary>
        /// Creates a 130 by 34 button at y 550 and registers it in row 2 for pad navigation.
        /// </summary>
        private static Button Add(string key, float x, Action action, int column)
        {
            Button button = KitButton.Create(window.Panel, key, BarterText.Text(key),
                action, new Vector2(x, 550), new Vector2(130, 34));
            input.Add(button, column, 2);
            return button;
        }

        private static void Move(int direction)
        {
            if (busy || names == null || names.Length == 0) return;
            // Switching would otherwise discard a changed, unsent file with no word.
            if (content.Text != originalText)
            {
                status.text = BarterText.Text("editor_unsaved");
                return;
            }
            // Wraps both ways: with 3 files at index 0, direction -1 gives (0 - 1 + 3) % 3 = 2.
            index = (index + direction + names.Length) % names.Length;
            Load();
        }

        private static void Load()
        {
            if (busy) return;
            // Bumps the generation so that a callback from an earlier submit can no longer change
            // this view.
            generation++;
            revision = ListEditRules.Revision(TradeLists.Files);
            bool available = names != null && names.Length > 0;
            heading.text = BarterText.Text("editor_title") + (available ? ": " + names[index] : "");
            string text = "";
            // The name can be missing if the file set changed since Open; saving is then disabled
            // and the field keeps its previous text.
            if (available && !TradeLists.Files.TryGetValue(names[index], out text))
            {
                save.interactable = false;
                status.text = BarterText.Text("editor_failed");
                return;
            }
            // With no files there is nothing to check, so fits stays true and the field is empty.
            bool fits = !available || ListEditCodec.FitsRequest(names[index], revision, text);
            // An oversized file is shown as empty and made unusable; the baseline is also empty,
            // so Move is not blocked by it.
            content.Text = originalText = fits ? text : "";
            content.SetUsable(fits);
            status.text = BarterText.Text("editor_help");
            save.interactable = available && fits;
            // Replaces the help line with the too-large notice when a present file cannot be
            // submitted.
            if (!save.interactable && available) status.text = BarterText.Text("editor_large");
        }

        private static void Save()
        {
            if (busy || names == null || names.Length == 0) return;
            // A new session since Open invalidates the snapshot; saving stays off until the modal
            // is reopened.
            if (session != ZalraRia.Cyribex.Crucible.Plugin.Session.Generation)
            {
                status.text = BarterText.Text("editor_failed");
                save.interactable = false;
                return;
            }
            string selected = names[index];
            // The size check covers the name and revision together with the text, as they go into
            // one request.
            if (!ListEditCodec.FitsRequest(selected, revision, content.Text))
            {
                status.text = BarterText.Text("editor_large");
                return;
            }
            if (ListEditor.ValidateSnapshot(selected, content.Text).Count > 0)
            {
                status.text = BarterText.Text("editor_invalid");
                return;
            }
            // Captures the generation and text so the callback can tell whether this view is still
            // current.
            long opened = generation;
            string submitted = content.Text;
            busy = true;
            save.interactable = false;
            status.text = BarterText.Text("editor_pending");
            content.SetUsable(false);
            bool sent = ListEditor.Submit(selected, revision, submitted, success =>
            {
                // A dropped callback leaves busy set; Open clears it.
                if (opened != generation || window == null) return;
                content.SetUsable(true);
                busy = false;
                save.interactable = true;
                status.text = BarterText.Text(success ? "editor_saved" : "editor_failed");
                if (success)
                {
                    // Baselines live only after the server-confirmed write finished.
                    originalText = submitted;
                    revision = ListEditRules.Revision(TradeLists.Files);
                }
            });
            // When Submit reports that nothing was sent, the controls are restored at once with a
            // failure status.
            if (!sent)
            {
                content.SetUsable(true);
                busy = false;
                save.interactable = true;
                status.text = BarterText.Text("editor_failed");
            }
        }

        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot at the top-left make x and y offsets from the panel's top-left
            // corner, with y negated because it grows downward.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Bumps the generation so a pending callback is ignored, then destroys the field and
        /// window and drops the input map; a later Open rebuilds everything.
        /// </summary>
        internal static void Dispose()
        {
            generation++;
            content?.Destroy();
            content = null;
            window?.Destroy();
            window = null;
            input = null;
            busy = false;
        }
    }
}
