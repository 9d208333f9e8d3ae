/*
 * Maps gamepad buttons onto a grid of UI controls inside one modal window. Add registers each
 * control at a column and row and widens the grid to fit. Tick runs every frame while the window
 * is open and no text field is being typed in, and it consumes pad presses. B closes the window, A
 * clicks the focused button, and any other polled button moves focus through a GridNavigator that
 * only stops on cells holding a usable control. SyncFocus first re-reads the EventSystem
 * selection, so a selection changed by other means is honoured before each press.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Barter.Runtime
{
    internal sealed class BarterModalInput
    {
        /// <summary>
        /// One control per cell; adding at an occupied cell replaces the earlier control.
        /// </summary>
        private readonly Dictionary<GridCell, Selectable> controls = new Dictionary<GridCell, Selectable>();
        private readonly KitWindow window;
        private GridCell? focus;
        private int width;
        private int height;

        internal BarterModalInput(KitWindow window) => this.window = window;

        internal void Add(Selectable control, int column, int row)
        {
            if (control == null) return;
            controls[new GridCell(column, row)] = control;
            // Width and height only grow: adding at column 4, row 2 to an empty grid gives width 5
            // and height 3.
            width = Math.Max(width, column + 1);
            height = Math.Max(height, row + 1);
        }

        internal void Reset() => focus = null;

        internal void Tick()
        {
            if (!window.IsOpen || !CyribexInput.GamepadActive) return;
            // A focused editor owns every button.
            if (KitTextField.Typing) return;
            // Start is consumed and otherwise ignored while the modal has the pad.
            if (CyribexInput.PadDown(PadButton.Start)) CyribexInput.PadConsume(PadButton.Start);
            // Only the first pressed button in polled order is handled per tick, because every
            // path past the consume returns.
            foreach (PadButton button in KitPad.Polled)
            {
                if (!CyribexInput.PadDown(button)) continue;
                CyribexInput.PadConsume(button);
                if (button == PadButton.B) { window.Close(); return; }
                SyncFocus();
                if (button == PadButton.A)
                {
                    // A acts only on a Button; focusing another Selectable, such as the text
                    // field, makes A do nothing.
                    if (focus.HasValue && controls.TryGetValue(focus.Value, out Selectable selected)
                        && Usable(selected) && selected is Button clicked)
                        clicked.onClick.Invoke();
                    return;
                }
                if (width == 0 || height == 0) return;
                GridNavigator navigator = new GridNavigator(width, height, cell =>
                    controls.TryGetValue(cell, out Selectable candidate) && Usable(candidate), null, false);
                // With no current focus, navigation begins at the navigator's start cell instead
                // of stepping from a cell.
                focus = focus.HasValue ? KitPad.Next(navigator, focus.Value, button) : KitPad.Start(navigator);
                if (focus.HasValue && EventSystem.current != null
                    && controls.TryGetValue(focus.Value, out Selectable target))
                    EventSystem.current.SetSelectedGameObject(target.gameObject);
                return;
            }
        }

        /// <summary>
        /// Sets focus to the cell whose usable control is the EventSystem's current selection, or
        /// clears it when no registered control matches.
        /// </summary>
        private void SyncFocus()
        {
            GameObject current = EventSystem.current == null ? null : EventSystem.current.currentSelectedGameObject;
            foreach (KeyValuePair<GridCell, Selectable> pair in controls)
                if (Usable(pair.Value) && pair.Value.gameObject == current) { focus = pair.Key; return; }
            focus = null;
        }

        /// <summary>
        /// A control counts only if it exists, is active in the hierarchy and is interactable.
        /// </summary>
        private static bool Usable(Selectable control) => control != null
            && control.gameObject.activeInHierarchy && control.IsInteractable();
    }
}
