namespace ZalraRia.Barter.Trading;

/// <summary>Bounded detail selection shared by Sell and its wrapping panel.</summary>
public static class SellCursor
{
    /// <summary>
    /// Clamps without wrapping; a negative current selects 0, and an empty count gives -1.
    /// </summary>
    public static int Move(int current, int count, int direction) => count <= 0
        ? -1 : System.Math.Max(0, System.Math.Min(count - 1,
            current < 0 ? 0 : current + System.Math.Sign(direction)));
}
