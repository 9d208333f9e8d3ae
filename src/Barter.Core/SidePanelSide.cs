namespace ZalraRia.Barter
{
    /// <summary>Where a side panel stands relative to the store frame.</summary>
    public enum SidePanelSide { Left, Right, Below }
}
