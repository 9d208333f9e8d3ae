/*
 * Checks that the local player's inventory still holds every item stack a trade request's snapshot
 * describes, claiming each inventory item at most once; any decode or encode failure, including
 * one raised while encoding a candidate, counts as no match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Barter.Runtime;

internal static class TradeEvidence
{
    internal static bool MatchesInventory(TradeRequest request, bool sale)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return false;
        try
        {
            var used = new HashSet<ItemDrop.ItemData>();
            var proof = new List<SafeTradeInventory.Take>();
            var expected = TradeItemSnapshot.Decode(request.Snapshot);
            foreach (var stack in expected)
            {
                var encoded = TradeItemSnapshot.Encode(new[] { stack });
                // Candidates are compared through the encoding with the expected amount
                // substituted, so a stack of 20 can back a snapshot entry of 5; sales also skip
                // equipped and protected items.
                var found = player.GetInventory().GetAllItems().FirstOrDefault(candidate =>
                    !used.Contains(candidate) && candidate.m_stack >= stack.Amount &&
                    (!sale || (!candidate.m_equipped && !OptionalTradeIntegrations.ProtectedItem(candidate, player))) &&
                    TradeItemSnapshot.Encode(new[] { new SafeTradeInventory.Take(candidate, stack.Amount) }) == encoded);
                if (found == null)
                    return false;
                used.Add(found);
                proof.Add(new SafeTradeInventory.Take(found, stack.Amount));
            }
            return TradeItemSnapshot.Encode(proof) == TradeItemSnapshot.Encode(expected);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
