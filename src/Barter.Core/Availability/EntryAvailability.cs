using ZalraRia.Barter.Lists;

namespace ZalraRia.Barter.Availability;

/// <summary>Whether a trade-list entry is offered in a context.</summary>
public static class EntryAvailability
{
    /// <summary>False for an unknown item, a missing global or player key, or an undiscovered item the rule hides.</summary>
    public static bool CanOffer(TradeEntry entry, ITradeContext context, DiscoveryRule rule)
    {
        // An item the context does not know (MaxStack null) is never offered, whatever its keys.
        if (entry is null || context is null || context.MaxStack(entry.Prefab) is null) return false;
        // TradeEntry trims key fields to "" and never leaves them null; an empty key means no
        // requirement.
        if (entry.RequiredGlobalKey.Length > 0 && !context.HasGlobalKey(entry.RequiredGlobalKey)) return false;
        if (entry.RequiredPlayerKey.Length > 0 && !context.HasPlayerKey(entry.RequiredPlayerKey)) return false;
        // A null rule applies no discovery restriction.
        return rule is null || !rule.NeedsDiscovery(entry.Prefab) || context.IsKnown(entry.Prefab);
    }
}
