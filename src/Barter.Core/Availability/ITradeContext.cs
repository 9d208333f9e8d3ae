namespace ZalraRia.Barter.Availability;

/// <summary>What the world and the trading player know, as the availability rules ask it.</summary>
public interface ITradeContext
{
    /// <summary>
    /// Only asked for non-empty keys; EntryAvailability skips empty ones.
    /// </summary>
    bool HasGlobalKey(string key);
    bool HasPlayerKey(string key);
    /// <summary>Whether the player has discovered the item.</summary>
    bool IsKnown(string prefab);
    /// <summary>The item's stack size; null when no such item exists.</summary>
    int? MaxStack(string prefab);
}
