/*
 * Moves items into and out of a player inventory for a trade in a way that a failed step can be
 * undone. ExchangeMany validates the payment, removes it, adds outputs in stack-sized chunks and
 * optionally repairs one item, recording each change as a Delta. On failure, Rollback replays
 * those deltas in reverse. Additions are identified through the shared adding field, which
 * ObserveBeforeChanged fills when it runs while AddItem is in progress. When the code cannot tell
 * what changed, or cannot undo it, the deltas are parked in unresolved, and that inventory, or
 * every inventory once the limit is reached, is refused further exchanges.
 */
namespace ZalraRia.Barter.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;

internal static class SafeTradeInventory
{
    /// <summary>
    /// Once this many inventories hold unresolved deltas, IsBlocked refuses every inventory, not
    /// just the affected ones.
    /// </summary>
    const int RecoveryLimit = 64;
    static readonly Dictionary<global::Inventory, List<Delta>> unresolved = new();
    static PendingAdd adding;

    internal static bool IsBlocked(global::Inventory inventory) =>
        inventory != null && (unresolved.ContainsKey(inventory) || unresolved.Count >= RecoveryLimit);

    /// <summary>
    /// Records the item sitting at the pending slot only if it matches the template's shared data,
    /// quality and drop prefab. Only the first such observation counts, because a set Item makes
    /// later calls return early.
    /// </summary>
    internal static void ObserveBeforeChanged(global::Inventory inventory)
    {
        PendingAdd pending = adding;
        if (pending == null || pending.Inventory != inventory || pending.Item != null) return;
        global::ItemDrop.ItemData item = inventory.GetItemAt(pending.Position.x, pending.Position.y);
        if (item == null || item.m_shared != pending.Template.m_shared || item.m_quality != pending.Template.m_quality ||
            item.m_dropPrefab != pending.Template.m_dropPrefab) return;
        pending.Item = item;
        pending.Amount = item.m_stack;
    }

    /// <summary>
    /// Lists only removals still owed back to the player. Entries whose Amount was zeroed during a
    /// partial rollback are skipped.
    /// </summary>
    internal static IReadOnlyList<Take> RecoveryItems(global::Inventory inventory)
    {
        if (!unresolved.TryGetValue(inventory, out List<Delta> deltas)) return Array.Empty<Take>();
        return deltas.Where(delta => !delta.Added && delta.Amount > 0)
            .Select(delta => new Take(delta.Item, delta.Amount)).ToArray();
    }

    /// <summary>
    /// Walks a snapshot of the inventory in order and takes from each matching, unequipped,
    /// unprotected stack whose world level is at least the current one. For example, 30 coins from
    /// stacks of 20 and 15 gives 20 and 10. If the stacks cannot cover the amount, an empty list is
    /// returned rather than a partial one.
    /// </summary>
    internal static List<Take> Currency(global::Inventory inventory, global::ItemDrop currency, int amount)
    {
        var selected = new List<Take>();
        if (inventory == null || currency == null || amount < 0) return selected;
        foreach (global::ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
        {
            if (item.m_dropPrefab == null || global::Utils.GetPrefabName(item.m_dropPrefab) != global::Utils.GetPrefabName(currency.gameObject) ||
                item.m_shared.m_name != currency.m_itemData.m_shared.m_name || item.m_worldLevel < global::Game.m_worldLevel ||
                item.m_equipped || OptionalTradeIntegrations.ProtectedItem(item, global::Player.m_localPlayer)) continue;
            int take = Math.Min(amount, item.m_stack);
            if (take > 0) selected.Add(new Take(item, take));
            amount -= take;
            if (amount == 0) break;
        }
        return amount == 0 ? selected : new List<Take>();
    }

    internal static global::ItemDrop.ItemData Template(global::ItemDrop prefab, int quality, bool cheated)
    {
        global::ItemDrop.ItemData template = prefab.m_itemData.Clone();
        template.m_dropPrefab = prefab.gameObject;
        // A quality of zero or less keeps the prefab's own quality.
        template.m_quality = quality > 0 ? quality : template.m_quality;
        template.m_durability = template.GetMaxDurability();
        template.m_worldLevel = global::Game.m_worldLevel;
        template.m_cheated = cheated;
        template.m_equipped = false;
        template.m_stack = 1;
        return template;
    }

    internal static bool CanFitExchange(global::Inventory inventory, IReadOnlyList<Take> payment, global::ItemDrop.ItemData output, int amount)
    {
        if (inventory == null || payment == null || output == null || amount < 0) return false;
        // Counts free slots, plus one for each payment that empties a whole stack, since that slot
        // frees up during the exchange.
        long available = inventory.GetEmptySlots();
        var originals = new HashSet<global::ItemDrop.ItemData>();
        foreach (Take take in payment)
        {
            // Uses the same checks as ExchangeMany. Duplicate, missing, short, equipped or
            // protected payment items make the exchange impossible.
            if (take.Item == null || take.Amount <= 0 || !originals.Add(take.Item) ||
                !inventory.ContainsItem(take.Item) || take.Item.m_stack < take.Amount || take.Item.m_equipped ||
                OptionalTradeIntegrations.ProtectedItem(take.Item, global::Player.m_localPlayer)) return false;
            if (take.Amount == take.Item.m_stack) available++;
        }
        // Ceiling division in long, with a stack size of at least 1. For example, 120 items with a
        // max stack of 50 gives (120+49)/50 = 3 slots.
        long needed = ((long)amount + Math.Max(1, output.m_shared.m_maxStackSize) - 1) / Math.Max(1, output.m_shared.m_maxStackSize);
        return available >= needed;
    }

    /// <summary>
    /// A null output becomes a null outputs list, which ExchangeMany answers with RolledBack.
    /// </summary>
    internal static ExchangeResult Exchange(global::Inventory inventory, IReadOnlyList<Take> payment, global::ItemDrop.ItemData output, int amount) =>
        ExchangeMany(inventory, payment, output == null ? null : new[] { new Take(output, amount) });

    internal static ExchangeResult Repair(global::Inventory inventory, IReadOnlyList<Take> payment, global::ItemDrop.ItemData item) =>
        ExchangeMany(inventory, payment, Array.Empty<Take>(), item);

    internal static ExchangeResult ExchangeMany(global::Inventory inventory, IReadOnlyList<Take> payment,
        IReadOnlyList<Take> outputs, global::ItemDrop.ItemData repair = null)
    {
        if (inventory == null || outputs == null || outputs.Any(output => output.Item == null || output.Amount < 0) || payment == null) return ExchangeResult.RolledBack;
        if (IsBlocked(inventory)) return ExchangeResult.Unresolved;
        if (OptionalTradeIntegrations.InventoryHeld(inventory)) return ExchangeResult.InventoryHeld;
        // The repaired item must be a single item in this inventory and must not also be part of
        // the payment.
        if (repair != null && (!inventory.ContainsItem(repair) || repair.m_stack != 1 || payment.Any(take => take.Item == repair)))
            return ExchangeResult.RolledBack;
        // Remembered so the repair step can detect whether the item's durability changed during
        // the removals and additions.
        float previousDurability = repair?.m_durability ?? 0f;
        var originals = new HashSet<global::ItemDrop.ItemData>();
        foreach (Take take in payment)
        {
            if (take.Item == null || take.Amount <= 0 || !originals.Add(take.Item) || !inventory.ContainsItem(take.Item) ||
                take.Item.m_stack < take.Amount || take.Item.m_equipped ||
                OptionalTradeIntegrations.ProtectedItem(take.Item, global::Player.m_localPlayer)) return ExchangeResult.RolledBack;
        }

        var deltas = new List<Delta>();
        bool unknown = false;
        try
        {
            foreach (Take take in payment)
            {
                // Checked again for each removal, because an earlier removal could change an
                // item's equipped or protected state.
                if (take.Item.m_equipped || OptionalTradeIntegrations.ProtectedItem(take.Item, global::Player.m_localPlayer)) return Rollback(inventory, deltas);
                int before = take.Item.m_stack;
                var delta = new Delta { Item = take.Item, Position = take.Item.m_gridPos };
                try { inventory.RemoveItem(take.Item, take.Amount); }
                finally
                {
                    // Runs even if RemoveItem throws, so the delta holds what actually left the
                    // inventory. A stack that vanished counts as fully removed.
                    delta.Amount = Math.Max(0, before - (inventory.ContainsItem(take.Item) ? take.Item.m_stack : 0));
                    if (delta.Amount > 0) deltas.Add(delta);
                }
                if (delta.Amount != take.Amount) return Refused(inventory, deltas);
            }
            // Each output is added in chunks no larger than its max stack. For example, 120 items
            // with a max stack of 50 arrive as 50, 50 and 20, each into a fresh empty slot.
            foreach (Take output in outputs) for (int remaining = output.Amount; remaining > 0;)
            {
                global::ItemDrop.ItemData source = output.Item;
                global::Vector2i placement = inventory.FindEmptySlot(false);
                if (placement.x < 0) return Rollback(inventory, deltas);
                int request = Math.Min(remaining, Math.Max(1, source.m_shared.m_maxStackSize));
                var candidate = source.Clone(); candidate.m_stack = request;
                // The previous adding value is saved and restored in finally, so a nested add does
                // not lose the outer one.
                int actual = 0; var owner = adding;
                var pending = new PendingAdd { Inventory = inventory, Position = placement, Template = candidate };
                adding = pending; bool vanillaResult = false; bool vanillaFinished = false;
                try { vanillaResult = inventory.AddItem(candidate, request, placement.x, placement.y, false); vanillaFinished = true; }
                finally
                {
                    adding = owner;
                    // When the observer saw the new stack, the credited amount is capped by both
                    // the request and the stack still present, and the delta records what was
                    // placed.
                    if (pending.Item != null)
                    {
                        int placedAmount = Math.Min(request, pending.Amount);
                        actual = inventory.ContainsItem(pending.Item) ? Math.Min(placedAmount, pending.Item.m_stack) : 0;
                        deltas.Add(new Delta { Item = pending.Item, Amount = placedAmount, Added = true });
                    }
                    else if (vanillaResult || !vanillaFinished || inventory.GetItemAt(placement.x, placement.y) != null)
                    {
                        unknown = true;
                    }
                }
                if (unknown) return KeepUnresolved(inventory, deltas);
                // A partial add is undone through Refused rather than kept.
                if (actual != request) return Refused(inventory, deltas);
                remaining -= request;
            }
            if (repair != null)
            {
                // Aborts if another step moved the item or changed its durability since the
                // exchange began.
                if (!inventory.ContainsItem(repair) || repair.m_durability != previousDurability) return Rollback(inventory, deltas);
                var delta = new Delta { Item = repair, Repaired = true, BeforeDurability = repair.m_durability, AfterDurability = repair.GetMaxDurability() };
                deltas.Add(delta);
                repair.m_durability = delta.AfterDurability;
                inventory.Changed(false, false);
                // If the inventory's change handling undid the repair or removed the item, the
                // state is ambiguous and is kept unresolved.
                if (!inventory.ContainsItem(repair) || repair.m_durability != delta.AfterDurability) return KeepUnresolved(inventory, deltas);
            }
            return ExchangeResult.Completed;
        }
        catch (Exception)
        {
            // Once an unattributable add has happened, an exception leaves the deltas unresolved
            // instead of attempting a rollback.
            return unknown ? KeepUnresolved(inventory, deltas) : Rollback(inventory, deltas);
        }
    }

    /// <summary>
    /// Undoes repairs first, then additions, then removals, each newest first. Every step checks
    /// the item is still in the expected state and otherwise parks the deltas. A completed step
    /// zeroes its Amount or clears Repaired, so a later failure keeps only what is still
    /// outstanding.
    /// </summary>
    static ExchangeResult Rollback(global::Inventory inventory, List<Delta> deltas)
    {
        try
        {
            foreach (Delta repair in deltas.Where(d => d.Repaired).Reverse())
            {
                if (!inventory.ContainsItem(repair.Item) || repair.Item.m_durability != repair.AfterDurability)
                    return KeepUnresolved(inventory, deltas);
                repair.Item.m_durability = repair.BeforeDurability;
                repair.Repaired = false;
            }
            foreach (Delta added in deltas.Where(d => d.Added).Reverse())
            {
                if (!inventory.ContainsItem(added.Item) || added.Item.m_stack < added.Amount) return KeepUnresolved(inventory, deltas);
                added.Item.m_stack -= added.Amount;
                // Stacks emptied by the undo are removed directly from the item list.
                if (added.Item.m_stack == 0) inventory.m_inventory.Remove(added.Item);
                added.Amount = 0;
            }
            foreach (Delta removed in deltas.Where(d => !d.Added).Reverse())
            {
                if (inventory.ContainsItem(removed.Item)) removed.Item.m_stack += removed.Amount;
                else
                {
                    // A removed stack that left the inventory goes back to its old grid position
                    // if that slot is free, otherwise to the first empty slot. With no room, it is
                    // kept unresolved.
                    global::Vector2i slot = inventory.GetItemAt(removed.Position.x, removed.Position.y) == null
                        ? removed.Position : inventory.FindEmptySlot(false);
                    if (slot.x < 0) return KeepUnresolved(inventory, deltas);
                    removed.Item.m_stack = removed.Amount; removed.Item.m_gridPos = slot;
                    inventory.m_inventory.Add(removed.Item);
                }
                removed.Amount = 0;
            }
            inventory.Changed(false, false);
            return ExchangeResult.RolledBack;
        }
        catch (Exception) { return KeepUnresolved(inventory, deltas); }
    }

    static ExchangeResult Refused(global::Inventory inventory, List<Delta> deltas)
    {
        // Whether the inventory is held is sampled before rolling back. A clean rollback of a held
        // inventory is then reported as InventoryHeld.
        bool held = OptionalTradeIntegrations.InventoryHeld(inventory);
        ExchangeResult result = Rollback(inventory, deltas);
        return held && result == ExchangeResult.RolledBack ? ExchangeResult.InventoryHeld : result;
    }

    static ExchangeResult KeepUnresolved(global::Inventory inventory, List<Delta> deltas)
    {
        // Replaces any earlier deltas for this inventory, which also makes IsBlocked true for it.
        unresolved[inventory] = deltas;
        return ExchangeResult.Unresolved;
    }

    internal readonly struct Take
    {
        internal Take(global::ItemDrop.ItemData item, int amount) { Item = item; Amount = amount; }
        internal global::ItemDrop.ItemData Item { get; }
        internal int Amount { get; }
    }

    /// <summary>
    /// For removals, Amount is the count taken and Position is the original slot. For additions,
    /// Amount is the count placed. For repairs, it holds the durability before and after.
    /// </summary>
    sealed class Delta
    {
        internal global::ItemDrop.ItemData Item;
        internal int Amount;
        internal global::Vector2i Position;
        internal bool Added;
        internal bool Repaired;
        internal float BeforeDurability;
        internal float AfterDurability;
    }

    /// <summary>
    /// Describes one AddItem call. Template is the requested stack, and Item and Amount are filled
    /// by ObserveBeforeChanged with the stack found at Position.
    /// </summary>
    sealed class PendingAdd
    {
        internal global::Inventory Inventory;
        internal global::ItemDrop.ItemData Template;
        internal global::ItemDrop.ItemData Item;
        internal global::Vector2i Position;
        internal int Amount;
    }
}
