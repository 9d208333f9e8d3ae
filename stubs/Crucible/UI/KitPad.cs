// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>Moves a focus over a GridNavigator with the pad's directions.</summary>
public static class KitPad
{
    /// <summary>The buttons a kit window polls: the four directions, A (use) and B (back).</summary>
    public static IReadOnlyList<PadButton> Polled { get; } = Array.AsReadOnly(new[]
    {
        PadButton.Up, PadButton.Down, PadButton.Left, PadButton.Right, PadButton.A, PadButton.B
    });

    public static GridCell? Start(GridNavigator navigator) => navigator?.First();

    /// <summary>
    /// The next usable cell in the button's direction: the nearest usable cell of the next row
    /// (or column) that has one, wrapping round when the navigator wraps; from itself otherwise.
    /// </summary>
    public static GridCell? Next(GridNavigator navigator, GridCell from, PadButton button)
    {
        if (navigator == null) return from;
        int step;
        bool vertical;
        switch (button)
        {
            case PadButton.Up: step = -1; vertical = true; break;
            case PadButton.Down: step = 1; vertical = true; break;
            case PadButton.Left: step = -1; vertical = false; break;
            case PadButton.Right: step = 1; vertical = false; break;
            default: return from;
        }
        int lines = vertical ? navigator.Height : navigator.Width;
        int across = vertical ? navigator.Width : navigator.Height;
        int line = vertical ? from.Row : from.Column;
        int origin = vertical ? from.Column : from.Row;
        for (int moved = 1; moved < lines; moved++)
        {
            int target = line + step * moved;
            if (navigator.Wrap) target = ((target % lines) + lines) % lines;
            else if (target < 0 || target >= lines) break;
            for (int distance = 0; distance < across; distance++)
                foreach (int offset in distance == 0 ? new[] { origin } : new[] { origin - distance, origin + distance })
                {
                    var cell = vertical ? new GridCell(offset, target) : new GridCell(target, offset);
                    if (navigator.IsUsable(cell)) return cell;
                }
        }
        return from;
    }
}
