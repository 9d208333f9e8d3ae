using System;

namespace ZalraRia.Barter
{
    /// <summary>
    /// An axis-aligned panel in screen space: <see cref="X"/> on the left,
    /// <see cref="Y"/> on the bottom.
    /// </summary>
    public readonly struct PanelBox
    {
        public PanelBox(float x, float y, float width, float height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public float X { get; }
        public float Y { get; }
        public float Width { get; }
        public float Height { get; }
        public float Right => X + Width;
        public float Top => Y + Height;
        /// <summary>
        /// A zero-sized or non-finite box is not usable. Hits and OverlapArea treat such a box as
        /// absent, so it never blocks anything.
        /// </summary>
        public bool Usable =>
            Finite(X) && Finite(Y) && Finite(Width) && Finite(Height) &&
            Width > 0f && Height > 0f;

        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    public readonly struct SidePlace
    {
        public SidePlace(SidePanelSide side, PanelBox box) { Side = side; Box = box; }
        public SidePanelSide Side { get; }
        public PanelBox Box { get; }
    }

    /// <summary>
    /// Both side panels at once: the sell ledger preferred, then the purse
    /// beside what the ledger took, with re-checks - so two panels opening the
    /// same frame do not land on top of each other.
    /// </summary>
    public readonly struct OpenPlace
    {
        public OpenPlace(bool hasSell, SidePlace sell, bool hasPurse, SidePlace purse)
        {
            HasSell = hasSell; Sell = sell; HasPurse = hasPurse; Purse = purse;
        }

        public bool HasSell { get; }
        public SidePlace Sell { get; }
        public bool HasPurse { get; }
        public SidePlace Purse { get; }
    }

    /// <summary>
    /// Where the side panels should stand: beside the store that opened them,
    /// on the canvas, clear of the store and of each other.
    ///
    /// Order: beside the store, then below it, clamped onto the canvas,
    /// never pushed off it.
    ///
    /// Pure, so the no-overlap contract is testable without a running game.
    /// </summary>
    public static class SidePanelFit
    {
        /// <param name="canvas">the play area the panels must stay inside</param>
        /// <param name="store">the store frame the panel stands beside</param>
        /// <param name="beside">another panel the placed one must not overlap</param>
        public static SidePlace Place(
            PanelBox canvas, PanelBox store, PanelBox? beside,
            float width, float height, float gap, float frame)
        {
            width = NonNegative(width);
            height = NonNegative(height);
            gap = NonNegative(gap);
            frame = NonNegative(frame);

            // Without a usable canvas no fitting is attempted. The panel sits at the origin with
            // its normalized size.
            if (!canvas.Usable)
                return new SidePlace(SidePanelSide.Left, new PanelBox(0f, 0f, width, height));

            // Without a usable store, the canvas itself is the anchor, so the side spots fall
            // outside it and the fit usually ends below, clamped.
            PanelBox home = store.Usable ? store : canvas;
            // For example, a home Top of 600 and a height of 300 give Y = 300, so the two tops are
            // level.
            float topY = home.Top - height; // panel top meets the frame's top edge

            // Left first: the purse layout long treated this as the safe side.
            PanelBox left = NudgeY(canvas, Box(home.X - gap - width, topY, width, height), frame);
            // Worked example: home X 100, gap 8, width 150 gives left X = -58. That fails Inside
            // on a canvas starting at 0, so the right side is tried next.
            if (Inside(canvas, left, frame) && !Hits(left, home) && !Hits(left, beside))
                return new SidePlace(SidePanelSide.Left, left);

            float rightX = home.Right;
            // A usable beside panel pushes the right spot past its right edge as well, so the
            // panel clears both the store and that panel.
            if (beside is { } b && b.Usable)
                rightX = Math.Max(rightX, b.Right);
            PanelBox right = NudgeY(canvas, Box(rightX + gap, topY, width, height), frame);
            if (Inside(canvas, right, frame) && !Hits(right, home) && !Hits(right, beside))
                return new SidePlace(SidePanelSide.Right, right);

            // Below goes under whichever is lower, the home or the beside panel.
            float bottom = home.Y;
            if (beside is { } c && c.Usable)
                bottom = Math.Min(bottom, c.Y);
            PanelBox below = NudgeX(canvas, Box(home.X, bottom - gap - height, width, height), frame);
            // Below is the last resort and is always returned. It is clamped rather than checked,
            // so it may still overlap.
            return new SidePlace(SidePanelSide.Below, Clamp(canvas, below, frame));
        }

        /// <summary>
        /// Where the sell panel should stand: beside the store frame. Right first
        /// (mirroring the purse's left), then left, then below the store, clamped
        /// onto the canvas.
        /// </summary>
        public static SidePlace PlaceSell(
            PanelBox canvas, PanelBox store,
            float width, float height, float gap, float frame)
        {
            width = NonNegative(width);
            height = NonNegative(height);
            gap = NonNegative(gap);
            frame = NonNegative(frame);

            if (!canvas.Usable)
                return new SidePlace(SidePanelSide.Right, new PanelBox(0f, 0f, width, height));

            PanelBox home = store.Usable ? store : canvas;
            float topY = home.Top - height; // panel top meets the frame's top edge

            PanelBox right = NudgeY(canvas, Box(home.Right + gap, topY, width, height), frame);
            // PlaceSell sees no other panel. Any clash with the purse is settled in PlaceBoth.
            if (Inside(canvas, right, frame) && !Hits(right, home))
                return new SidePlace(SidePanelSide.Right, right);
            PanelBox left = NudgeY(canvas, Box(home.X - gap - width, topY, width, height), frame);
            if (Inside(canvas, left, frame) && !Hits(left, home))
                return new SidePlace(SidePanelSide.Left, left);
            PanelBox below = NudgeX(canvas, Box(home.X, home.Y - gap - height, width, height), frame);
            return new SidePlace(SidePanelSide.Below, Clamp(canvas, below, frame));
        }

        /// <summary>
        /// Sell and purse together: the sell ledger keeps the first claim, and
        /// the purse is fitted around it. Where the two still overlap, one panel
        /// gives way to a spot that fits, and when none does both stay where the
        /// per-panel fits put them.
        /// </summary>
        public static OpenPlace PlaceBoth(
            PanelBox canvas, PanelBox store,
            bool sell, float sellWidth, float sellHeight,
            bool purse, float purseWidth, float purseHeight,
            float gap, float frame)
        {
            gap = NonNegative(gap);
            frame = NonNegative(frame);

            // A requested panel with zero, negative or non-finite size counts as not shown, and
            // its Has flag comes back false.
            sell = sell && sellWidth > 0f && sellHeight > 0f &&
                   PanelBox.Finite(sellWidth) && PanelBox.Finite(sellHeight);
            purse = purse && purseWidth > 0f && purseHeight > 0f &&
                    PanelBox.Finite(purseWidth) && PanelBox.Finite(purseHeight);

            SidePlace sellPlace = default;
            bool sellBeside = false;
            if (sell)
            {
                sellPlace = PlaceSell(canvas, store, sellWidth, sellHeight, gap, frame);
                // A side placement stands beside the store; only a Below one is
                // placed under it.
                sellBeside = sellPlace.Side != SidePanelSide.Below;
            }

            SidePlace pursePlace = default;
            if (purse)
            {
                // Only a sell panel placed beside the store is passed as an obstacle. A Below sell
                // is left to the Yield passes.
                PanelBox? avoid = sell && sellBeside ? sellPlace.Box : (PanelBox?)null;
                pursePlace = Place(canvas, store, avoid, purseWidth, purseHeight, gap, frame);
            }

            // First pass: if the sell panel stands beside the store, it keeps its claim and the
            // purse moves; otherwise the sell panel moves.
            if (sell && purse && Hits(sellPlace.Box, pursePlace.Box))
            {
                if (sellBeside)
                    pursePlace = Yield(canvas, store, pursePlace, sellPlace.Box, gap, frame);
                else
                    sellPlace = Yield(canvas, store, sellPlace, pursePlace.Box, gap, frame);
            }

            // Second pass now that either panel may have moved: the other panel
            // yields. Still overlapping after that, the pair is left where it is.
            if (sell && purse && Hits(sellPlace.Box, pursePlace.Box))
            {
                if (sellBeside)
                    sellPlace = Yield(canvas, store, sellPlace, pursePlace.Box, gap, frame);
                else
                    pursePlace = Yield(canvas, store, pursePlace, sellPlace.Box, gap, frame);
            }

            return new OpenPlace(sell, sellPlace, purse, pursePlace);
        }

        /// <summary>
        /// The pair fit's one adjustment, shared by every branch that runs one:
        /// take the moved panel's better spot if it has one, keep exactly where
        /// the per-panel fit put it if it does not.
        /// </summary>
        private static SidePlace Yield(
            PanelBox canvas, PanelBox store, SidePlace panel, PanelBox obstacle,
            float gap, float frame)
        {
            PanelBox place = Separate(canvas, store, panel.Box, obstacle, gap, frame);
            // The moved panel keeps its original Side even when Separate put it elsewhere.
            return Hits(place, obstacle)
                ? panel
                : new SidePlace(panel.Side, place);
        }

        /// <summary>
        /// A panel that overlaps the obstacle moves to the spot that fits on the
        /// canvas clear of the obstacle, overlapping the store least and, among
        /// equals, moving least - and STAYS WHERE IT WAS when nothing fits.
        /// </summary>
        private static PanelBox Separate(
            PanelBox canvas, PanelBox store, PanelBox panel, PanelBox obstacle,
            float gap, float frame)
        {
            if (!Hits(panel, obstacle) || !canvas.Usable || !obstacle.Usable)
                return panel;

            bool found = false;
            // Stays put when no spot fits.
            PanelBox best = panel;
            // bestArea and bestDist are only read once found is true.
            float bestArea = 0f;
            float bestDist = 0f;
            void Consider(float x, float y)
            {
                PanelBox candidate =
                    Clamp(canvas, new PanelBox(x, y, panel.Width, panel.Height), frame);
                if (!Inside(canvas, candidate, frame) || Hits(candidate, obstacle))
                    return;
                float area = OverlapArea(candidate, store);
                float dx = candidate.X - panel.X;
                float dy = candidate.Y - panel.Y;
                float dist = dx * dx + dy * dy;
                // Store overlaps within half a square unit count as equal. Among equals the
                // smaller squared move wins, and on exact ties the earlier candidate stays.
                if (!found || area < bestArea - 0.5f ||
                    (Math.Abs(area - bestArea) <= 0.5f && dist < bestDist))
                {
                    found = true; best = candidate; bestArea = area; bestDist = dist;
                }
            }

            // Candidates: beside the obstacle, above or below it in its own
            // column, the canvas corners, and beside the store (each clamped
            // onto the canvas).
            Consider(obstacle.X - gap - panel.Width, panel.Y);
            Consider(obstacle.Right + gap, panel.Y);
            Consider(panel.X, obstacle.Top + gap);
            Consider(panel.X, obstacle.Y - gap - panel.Height);
            Consider(canvas.X + frame, canvas.Y + frame);
            Consider(canvas.Right - frame - panel.Width, canvas.Y + frame);
            Consider(canvas.X + frame, canvas.Top - frame - panel.Height);
            Consider(canvas.Right - frame - panel.Width, canvas.Top - frame - panel.Height);
            if (store.Usable)
            {
                Consider(store.X - gap - panel.Width, store.Top - panel.Height);
                Consider(store.Right + gap, store.Top - panel.Height);
            }

            return found ? best : panel;
        }

        private static float OverlapArea(PanelBox panel, PanelBox other)
        {
            if (!panel.Usable || !other.Usable) return 0f;
            float w = Math.Min(panel.Right, other.Right) - Math.Max(panel.X, other.X);
            float h = Math.Min(panel.Top, other.Top) - Math.Max(panel.Y, other.Y);
            // Strips of 0.5 or less count as no overlap, matching Hits.
            return w <= 0.5f || h <= 0.5f ? 0f : w * h;
        }

        private static PanelBox Box(float x, float y, float width, float height) =>
            new PanelBox(x, y, width, height);

        /// <summary>
        /// A width or height of "none" is exactly zero. NaN and infinite values,
        /// and nonsense like a width that comes out negative, have no place on a
        /// screen - they are not panels.
        /// </summary>
        private static float NonNegative(float value) =>
            !PanelBox.Finite(value) || value <= 0f ? 0f : value;

        /// <summary>
        /// Moves a panel vertically into the canvas, inside the frame, when it
        /// fits there at all.
        /// </summary>
        private static PanelBox NudgeY(PanelBox canvas, PanelBox panel, float frame)
        {
            float low = canvas.Y + frame;
            float high = canvas.Top - frame;
            // Left unmoved here, the panel then fails Inside in the caller.
            if (high - low < panel.Height) return panel; // cannot fit; no nudge is the real answer
            float y = panel.Y;
            if (y < low) y = low;
            if (y + panel.Height > high) y = high - panel.Height;
            return new PanelBox(panel.X, y, panel.Width, panel.Height);
        }

        private static PanelBox NudgeX(PanelBox canvas, PanelBox panel, float frame)
        {
            float low = canvas.X + frame;
            float high = canvas.Right - frame;
            if (high - low < panel.Width) return panel;
            float x = panel.X;
            if (x < low) x = low;
            if (x + panel.Width > high) x = high - panel.Width;
            return new PanelBox(x, panel.Y, panel.Width, panel.Height);
        }

        private static bool Inside(PanelBox canvas, PanelBox panel, float frame) =>
            panel.X >= canvas.X + frame - 0.51f && panel.Y >= canvas.Y + frame - 0.51f &&
            panel.Right <= canvas.Right - frame + 0.51f && panel.Top <= canvas.Top - frame + 0.51f;

        /// <summary>
        /// Overlap with a real (nonzero, positive-area) strip of it - a sliver or
        /// a touching edge asks nothing of the panel.
        /// </summary>
        private static bool Hits(PanelBox panel, PanelBox? other)
        {
            if (!(other is { } o) || !o.Usable) return false;
            float w = Math.Min(panel.Right, o.Right) - Math.Max(panel.X, o.X);
            float h = Math.Min(panel.Top, o.Top) - Math.Max(panel.Y, o.Y);
            // Example: boxes sharing an edge give w = 0, and a 0.4-wide overlap is below 0.5, so
            // neither counts as a hit.
            return w > 0.5f && h > 0.5f;
        }

        private static PanelBox Clamp(PanelBox canvas, PanelBox panel, float frame)
        {
            float ix = frame, iy = frame;
            // The frame margin on an axis is dropped when the panel plus two frames does not
            // strictly fit on that axis.
            if (canvas.Width <= panel.Width + frame * 2f) ix = 0f;
            if (canvas.Height <= panel.Height + frame * 2f) iy = 0f;

            float low = canvas.X + ix;
            float bottom = canvas.Y + iy;
            float high = canvas.Right - ix;
            float top = canvas.Top - iy;

            float x = panel.X;
            float y = panel.Y;
            // A panel wider than the usable span is pinned to the left edge. One that is too tall
            // is pinned top-aligned and overhangs at the bottom.
            if (high - low >= panel.Width) x = Math.Max(low, Math.Min(x, high - panel.Width));
            else x = low;
            if (top - bottom >= panel.Height) y = Math.Max(bottom, Math.Min(y, top - panel.Height));
            else y = top - panel.Height;

            return new PanelBox(x, y, panel.Width, panel.Height);
        }
    }
}
