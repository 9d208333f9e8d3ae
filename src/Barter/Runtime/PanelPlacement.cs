/*
 * Positions the sell and purse panels beside the store overlay, working in screen pixels. Apply
 * measures the root canvas and the overlay as screen-space boxes and measures each side panel's
 * size in pixels. It passes these boxes and sizes to SidePanelFit.PlaceBoth and converts each
 * returned box back into the panel's anchoredPosition. A missing or inactive panel is left out,
 * and a failed measurement of either box stops the whole pass. The corner buffer is a shared
 * static, so the measuring helpers are not reentrant.
 */
using ZalraRia.Cyribex.Crucible.UI;
using UnityEngine;

namespace ZalraRia.Barter.Runtime
{
    /// <summary>Pairs the side panels only after both boxes measure the same screen geometry.</summary>
    internal static class PanelPlacement
    {
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills exactly four entries.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Gap in canvas units, scaled to pixels by the panels' pixels-per-unit.
        /// </summary>
        private const float Gap = 6f;

        internal static void Apply(RectTransform panel)
        {
            if (panel == null || !panel.gameObject.activeInHierarchy ||
                panel.parent is not RectTransform overlay) return;
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            if (canvas == null || canvas.rootCanvas == null ||
                canvas.rootCanvas.transform is not RectTransform root) return;
            // Screen-space overlay canvases convert with a null camera; other render modes use the
            // canvas's world camera.
            Camera camera = canvas.rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.rootCanvas.worldCamera;
            if (!TryBox(root, camera, out PanelBox canvasBox) || !TryBox(overlay, camera, out PanelBox storeBox)) return;
            RectTransform sell = overlay.Find("Barter_sell") as RectTransform;
            RectTransform purse = overlay.Find("Barter_purse") as RectTransform;
            bool hasSell = TrySize(sell, camera, out float sellWidth, out float sellHeight, out float sellUnit);
            bool hasPurse = TrySize(purse, camera, out float purseWidth, out float purseHeight, out float purseUnit);
            // Uses the largest pixels-per-unit of the present panels, with a floor of 1: sellUnit
            // 1.5 and purseUnit 2 give a 12-pixel gap.
            float unitScale = 1f;
            if (hasSell) unitScale = Mathf.Max(unitScale, sellUnit);
            if (hasPurse) unitScale = Mathf.Max(unitScale, purseUnit);
            OpenPlace place = SidePanelFit.PlaceBoth(Visible(canvasBox), storeBox,
                hasSell, sellWidth, sellHeight,
                hasPurse, purseWidth, purseHeight,
                Gap * unitScale, KitSkin.PanelOverhang * unitScale);
            if (hasSell) Move(sell, overlay, camera, place.Sell.Box);
            if (hasPurse) Move(purse, overlay, camera, place.Purse.Box);
        }

        private static bool TrySize(RectTransform rect, Camera camera, out float width, out float height, out float unit)
        {
            width = height = unit = 0f;
            if (rect == null || !rect.gameObject.activeInHierarchy) return false;
            Vector2 pixels = PixelsPerUnit(rect, camera);
            unit = Mathf.Max(pixels.x, pixels.y);
            // Falls back to sizeDelta when the laid-out width is at most 1, for example before
            // layout; a width of 200 at 1.5 pixels per unit measures 300 pixels.
            width = (rect.rect.width > 1f ? rect.rect.width : rect.sizeDelta.x) * pixels.x;
            height = (rect.rect.height > 1f ? rect.rect.height : rect.sizeDelta.y) * pixels.y;
            return width > 1f && height > 1f;
        }

        /// <summary>Intersects the canvas box with the screen.</summary>
        private static PanelBox Visible(PanelBox canvas)
        {
            float screenWidth = Screen.width, screenHeight = Screen.height;
            // With an unknown screen size, or an intersection under one pixel, the unclipped
            // canvas box is used instead.
            if (screenWidth < 1f || screenHeight < 1f) return canvas;
            float left = Mathf.Max(canvas.X, 0f), bottom = Mathf.Max(canvas.Y, 0f);
            float right = Mathf.Min(canvas.Right, screenWidth), top = Mathf.Min(canvas.Top, screenHeight);
            if (right - left < 1f || top - bottom < 1f) return canvas;
            return new PanelBox(left, bottom, right - left, top - bottom);
        }

        private static bool TryBox(RectTransform rect, Camera camera, out PanelBox box)
        {
            box = default;
            if (rect == null) return false;
            rect.GetWorldCorners(corners);
            // Takes the axis-aligned screen bounds of all four corners, so a rotated or scaled
            // rect yields its enclosing box.
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue), max = new Vector2(float.MinValue, float.MinValue);
            for (int index = 0; index < 4; index++)
            {
                Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corners[index]);
                // Any corner that fails PanelBox.Finite rejects the whole box.
                if (!PanelBox.Finite(point.x) || !PanelBox.Finite(point.y)) return false;
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            // Boxes under one pixel on either axis count as unmeasurable.
            if (max.x - min.x < 1f || max.y - min.y < 1f) return false;
            box = new PanelBox(min.x, min.y, max.x - min.x, max.y - min.y);
            return true;
        }

        private static Vector2 PixelsPerUnit(RectTransform rect, Camera camera)
        {
            Vector2 origin = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(Vector3.zero));
            Vector2 right = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(Vector3.right));
            Vector2 up = RectTransformUtility.WorldToScreenPoint(camera, rect.TransformPoint(Vector3.up));
            float x = Vector2.Distance(origin, right), y = Vector2.Distance(origin, up);
            // Measures how many screen pixels one local unit spans on each axis; spans of 0.05 or
            // less become 1 so sizes do not collapse to zero.
            return new Vector2(x > .05f ? x : 1f, y > .05f ? y : 1f);
        }

        private static void Move(RectTransform panel, RectTransform parent, Camera camera, PanelBox place)
        {
            // Target is the point inside the placed box at the panel's pivot: X 100, width 200 and
            // pivot 0.5 give 200.
            Vector2 target = new Vector2(
                place.X + place.Width * panel.pivot.x,
                place.Y + place.Height * panel.pivot.y);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, target, camera, out Vector2 local))
                return;
            Rect parentRect = parent.rect;
            // The reference point is the midpoint of the panel's anchors within the parent rect,
            // and anchoredPosition is set relative to it.
            float anchorX = Mathf.Lerp(parentRect.xMin, parentRect.xMax, (panel.anchorMin.x + panel.anchorMax.x) * .5f);
            float anchorY = Mathf.Lerp(parentRect.yMin, parentRect.yMax, (panel.anchorMin.y + panel.anchorMax.y) * .5f);
            Vector2 next = local - new Vector2(anchorX, anchorY);
            // Writes only when the change exceeds half a unit, since sqrMagnitude 0.25 is 0.5
            // squared, so sub-pixel jitter causes no layout churn.
            if ((panel.anchoredPosition - next).sqrMagnitude > .25f) panel.anchoredPosition = next;
        }
    }
}
