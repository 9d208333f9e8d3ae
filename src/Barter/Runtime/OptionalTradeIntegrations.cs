/*
 * Checks optional plugins that can hold or protect inventory items. InventoryHeld asks a Crucible
 * capability for the hold contract. Initialize records the instances of three plugins by guid, and
 * the other members call into them by reflection. Any failure along the way is logged once per
 * plugin and answered as held, protected or enabled. Shutdown clears the recorded plugins and
 * warnings, and Initialize calls it first.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;
namespace ZalraRia.Barter.Runtime;
internal static class OptionalTradeIntegrations
{
    internal const string EpicLootGuid = "randyknapp.mods.epicloot", ExtraSlotsGuid = "shudnal.ExtraSlots", AzuSlotsGuid = "Azumatt.AzuExtendedPlayerInventory";
    private const string BurrowHoldId = "meadworks.burrow.inventory_hold", BurrowOwner = "com.meadworks.burrow";
    internal static bool InventoryHeld(Inventory? inventory)
    {
        if (inventory == null || !CruciblePlugin.IsReady) return false;
        try
        {
            var capabilities = CruciblePlugin.Services.Capabilities;
            var candidates = capabilities.Providers(BurrowHoldId);
            // No provider means nothing holds the inventory. Only a single provider from the
            // expected owner that resolves at version 1.0 is accepted; anything else throws into
            // the catch and reports held.
            if (candidates.Count == 0) return false;
            if (candidates.Count != 1 || candidates[0].Owner != BurrowOwner || !capabilities.TryResolve(BurrowHoldId, new Version(1, 0), out Func<object, bool>? held) || held == null) throw new InvalidOperationException("Burrow inventory hold contract unavailable.");
            return held(inventory);
        }
        catch (Exception error) { Warn(BurrowOwner, error); return true; }
    }
    private static readonly Dictionary<string, object> plugins = new();
    private static readonly HashSet<string> warned = new();
    /// <summary>
    /// Only plugins the BepInEx chainloader has loaded at this call are recorded; one loaded later
    /// is not seen until Initialize runs again.
    /// </summary>
    internal static void Initialize() { Shutdown(); foreach (string guid in new[] { EpicLootGuid, ExtraSlotsGuid, AzuSlotsGuid }) if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out BepInEx.PluginInfo info)) plugins[guid] = info.Instance; }
    /// <summary>
    /// Looks up IsAdventureModeEnabled, static or instance, taking no arguments and returning bool;
    /// when it is missing or throws, the answer is true.
    /// </summary>
    internal static bool EpicLootAdventure { get { if (!plugins.TryGetValue(EpicLootGuid, out object? plugin)) return false; try { MethodInfo? method = plugin.GetType().GetMethod("IsAdventureModeEnabled", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); if (method == null || method.ReturnType != typeof(bool)) throw new MissingMethodException("IsAdventureModeEnabled"); return (bool)method.Invoke(method.IsStatic ? null : plugin, null)!; } catch (Exception e) { Warn(EpicLootGuid, e); return true; } } }
    internal static bool ProtectedItem(ItemDrop.ItemData? item, Player? player)
    {
        // A null item counts as protected.
        if (item == null) return true;
        foreach (string guid in new[] { ExtraSlotsGuid, AzuSlotsGuid })
        {
            if (!plugins.TryGetValue(guid, out object? plugin)) continue;
            try
            {
                if (guid == ExtraSlotsGuid)
                {
                    // The item is protected when the very same object appears among the items the
                    // slot API lists.
                    MethodInfo? method = (plugin.GetType().Assembly.GetType("ExtraSlots.API") ?? throw new TypeLoadException("ExtraSlots.API")).GetMethod("GetAllExtraSlotsItems", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (method?.Invoke(null, null) is not System.Collections.IEnumerable items) throw new MissingMethodException("GetAllExtraSlotsItems");
                    foreach (object? current in items) if (ReferenceEquals(item, current)) return true;
                }
                else
                {
                    object slots = (plugin.GetType().Assembly.GetType("AzuExtendedPlayerInventory.API") ?? throw new TypeLoadException("AzuExtendedPlayerInventory.API")).GetMethod("GetSlots", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null) ?? throw new MissingMethodException("GetSlots");
                    // GetItemFuncs may be a field or a property; each entry is called with the
                    // player, and the item is protected when one returns this exact object.
                    object? value = slots.GetType().GetField("GetItemFuncs")?.GetValue(slots) ?? slots.GetType().GetProperty("GetItemFuncs")?.GetValue(slots);
                    if (value is not System.Collections.IEnumerable functions) throw new MissingMemberException("GetItemFuncs");
                    foreach (object? function in functions)
                    {
                        if (function is null)
                            continue;

                        if (!(function is Delegate callback))
                            throw new InvalidOperationException("Unexpected slot callback type.");

                        if (ReferenceEquals(item, callback.DynamicInvoke(player)))
                            return true;
                    }
                }
            }
            catch (Exception e) { Warn(guid, e); return true; } // Conservative fail-closed policy.
        }
        // Reached when no recorded plugin claims the item, including when none are installed.
        return false;
    }
    /// <summary>
    /// Warns only on the first failure per guid until Shutdown clears the set.
    /// </summary>
    private static void Warn(string guid, Exception error) { if (warned.Add(guid)) Plugin.Log?.Warning($"Optional trader integration unavailable for {guid}: {error.GetType().Name}. Barter keeps protected items and foreign panels safe."); }
    internal static void Shutdown() { plugins.Clear(); warned.Clear(); }
}
