using System;
using System.Collections.Generic;

namespace ZalraRia.Barter.Availability;

/// <summary>Whether a trader only sells what the player has discovered, and what it offers regardless.</summary>
public sealed class DiscoveryRule
{
    private readonly HashSet<string> alwaysOffered;

    public DiscoveryRule(bool sellOnlyDiscovered, IEnumerable<string> alwaysOffered)
    {
        SellOnlyDiscovered = sellOnlyDiscovered;
        // Matched without regard to case, so "Coins" and "coins" are the same entry; a null list
        // exempts nothing.
        this.alwaysOffered = new HashSet<string>(alwaysOffered ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When false, no prefab needs discovery and the always-offered list has no effect.
    /// </summary>
    public bool SellOnlyDiscovered { get; }

    /// <summary>Whether the prefab has to be discovered before it is offered.</summary>
    public bool NeedsDiscovery(string prefab) => SellOnlyDiscovered && !alwaysOffered.Contains(prefab ?? "");
}
