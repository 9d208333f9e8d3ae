// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>A cell of a control grid: column from the left, row from the top.</summary>
public readonly struct GridCell : IEquatable<GridCell>
{
    public GridCell(int column, int row) { Column = column; Row = row; }

    public int Column { get; }
    public int Row { get; }

    public bool Equals(GridCell other) => Column == other.Column && Row == other.Row;
    public override bool Equals(object obj) => obj is GridCell other && Equals(other);
    public override int GetHashCode() => (Column * 397) ^ Row;
    public static bool operator ==(GridCell a, GridCell b) => a.Equals(b);
    public static bool operator !=(GridCell a, GridCell b) => !a.Equals(b);
    public override string ToString() => "(" + Column + ", " + Row + ")";
}

/// <summary>A width by height grid of controls, which of them are usable, and whether moves wrap around.</summary>
public sealed class GridNavigator
{
    private readonly Func<GridCell, bool> usable;

    /// <param name="start">The cell to begin on when usable; else the first usable cell, row by row.</param>
    public GridNavigator(int width, int height, Func<GridCell, bool> usable, GridCell? start, bool wrap)
    {
        Width = Math.Max(0, width);
        Height = Math.Max(0, height);
        this.usable = usable ?? (cell => true);
        Start = start;
        Wrap = wrap;
    }

    public int Width { get; }
    public int Height { get; }
    public GridCell? Start { get; }
    public bool Wrap { get; }

    public bool Contains(GridCell cell) => cell.Column >= 0 && cell.Row >= 0 && cell.Column < Width && cell.Row < Height;

    public bool IsUsable(GridCell cell) => Contains(cell) && usable(cell);

    /// <summary>The starting cell, or null when no cell is usable.</summary>
    public GridCell? First()
    {
        if (Start.HasValue && IsUsable(Start.Value)) return Start;
        for (int row = 0; row < Height; row++)
            for (int column = 0; column < Width; column++)
                if (IsUsable(new GridCell(column, row))) return new GridCell(column, row);
        return null;
    }
}
