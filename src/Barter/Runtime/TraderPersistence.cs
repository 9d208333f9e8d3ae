/*
 * Keeps server control over trader objects recorded in the world. On world load the server records
 * each persistent trader's prefab and position as an anchor, and claims ownership of those whose
 * normalised prefab name has a purse. Traders the server session creates itself are anchored the
 * same way. Harmony patches route incoming replication, remote spawn requests and ownership
 * changes through TraderAuthority: anchored data is written back over peer updates, unanchored
 * traders with a purse are destroyed, remote peers cannot spawn such traders, and owned traders
 * cannot pass to another owner. The anchor table belongs to one ZDOMan and is ignored once that
 * instance changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Barter.Runtime;

/// <summary>
/// Keeps a merchant saved in an older barter world without re-enabling likely
/// duplicate native merchants.
/// </summary>
internal static class TraderAuthority
{
    /// <summary>
    /// Prefab hash and position as first seen; later sightings of the same id never overwrite them.
    /// </summary>
    private sealed class Anchor { internal int Prefab; internal Vector3 Position; }

    /// <summary>
    /// Keyed by object id and valid only while manager is the current ZDOMan.
    /// </summary>
    private static readonly Dictionary<ZDOID, Anchor> anchors = new();
    private static ZDOMan manager;

    /// <summary>
    /// Only persistent objects whose prefab carries a Trader component count.
    /// </summary>
    private static bool HasTrader(ZDO zdo)
    {
        GameObject prefab = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return zdo != null && zdo.Persistent && prefab != null && prefab.GetComponent<Trader>() != null;
    }

    /// <summary>
    /// A trader qualifies only if its normalised prefab name has a purse.
    /// </summary>
    private static bool Allowed(ZDO zdo)
    {
        if (!HasTrader(zdo) || zdo == null) return false;
        GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return prefab != null && Purses.HasPurse(ZalraRia.Barter.Lists.TraderNames.Normalize(prefab.name));
    }

    internal static void CaptureWorld()
    {
        anchors.Clear();
        manager = ZDOMan.instance;
        // On clients, or without a manager, the table stays empty, so Owns returns false for every
        // object.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || manager == null || manager.m_objectsByID == null) return;
        foreach (ZDO zdo in manager.m_objectsByID.Values) if (HasTrader(zdo)) Remember(zdo);
        Plugin.Log?.Verbose("Trader authority captured " + anchors.Count +
            " saved-world instances. Remote distance checks follow the peer's character ZDO, not independently verified player movement.");
    }

    internal static void ServerCreated(ZDO zdo)
    {
        // Only objects created and owned by this server session are anchored here, so peer-created
        // traders never become anchors.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || zdo == null || !HasTrader(zdo)
            || zdo.m_uid.UserID != ZDOMan.GetSessionID() || zdo.GetOwner() != ZDOMan.GetSessionID()) return;
        // Tests and quit/restart can leave old entries in this static registry.
        // Under one ZDOMan a new id is ours; after quit, a new session capture replaces them.
        if (!ReferenceEquals(manager, ZDOMan.instance)) { anchors.Clear(); manager = ZDOMan.instance; }
        Remember(zdo);
    }

    private static void Remember(ZDO zdo)
    {
        if (zdo == null) return;
        // The first anchor for an id is kept; a repeat sighting can still reclaim ownership.
        if (!anchors.ContainsKey(zdo.m_uid)) anchors.Add(zdo.m_uid, new Anchor { Prefab = zdo.GetPrefab(), Position = zdo.GetPosition() });
        if (Allowed(zdo)) zdo.SetOwner(ZDOMan.GetSessionID());
    }

    internal static bool Owns(ZDO zdo)
    {
        return ReferenceEquals(manager, ZDOMan.instance) && zdo != null && anchors.ContainsKey(zdo.m_uid) && Allowed(zdo);
    }

    /// <summary>
    /// Vanilla RPC_SpawnObject receives a bare prefab hash, so it must use prefab
    /// lookup. Remote peers may not spawn traders that have a purse on the server.
    /// </summary>
    internal static bool CanSpawn(long sender, int prefab)
    {
        // The server's own spawns, and every spawn on a client, are left to the game.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || sender == ZDOMan.GetSessionID()) return true;
        GameObject obj = ZNetScene.instance?.GetPrefab(prefab);
        // Unknown and non-trader prefabs pass; trader prefabs with a purse are refused for remote
        // senders.
        return obj == null || obj.GetComponent<Trader>() == null || !Purses.HasPurse(ZalraRia.Barter.Lists.TraderNames.Normalize(obj.name));
    }

    /// <summary>Restores anchored merchants after replication and removes unanchored ones that have a purse.</summary>
    internal static void Received(ZDO zdo)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || zdo == null) return;
        // Deserialize has just applied peer data, so anchored fields are written back over it.
        if (ReferenceEquals(manager, ZDOMan.instance) && anchors.TryGetValue(zdo.m_uid, out Anchor anchor))
        {
            GameObject anchoredPrefab = ZNetScene.instance?.GetPrefab(anchor.Prefab);
            bool hasPurse = anchoredPrefab != null && Purses.HasPurse(ZalraRia.Barter.Lists.TraderNames.Normalize(anchoredPrefab.name));
            if (hasPurse || Allowed(zdo))
            {
                // Prefab, position and persistence are reset to the anchor; ownership is reclaimed
                // only when the anchored prefab has a purse.
                zdo.SetPrefab(anchor.Prefab); zdo.SetPosition(anchor.Position); zdo.Persistent = true;
                if (hasPurse) zdo.SetOwner(ZDOMan.GetSessionID());
                return;
            }
        }
        // An unanchored trader with a purse is taken over and destroyed; other objects are left
        // alone.
        if (!Allowed(zdo)) return;
        zdo.Persistent = false; zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Succeeds only on the server for an owned trader with a purse that still has its anchored
    /// prefab, is owned by this session and lies within 0.1 units of its anchor; position then
    /// returns the saved anchor, not the current one.
    /// </summary>
    internal static bool TryValidate(ZDO zdo, out Vector3 position)
    {
        position = default;
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !Owns(zdo) || !Allowed(zdo)
            || !anchors.TryGetValue(zdo.m_uid, out Anchor saved) || saved.Prefab != zdo.GetPrefab() || zdo.GetOwner() != ZDOMan.GetSessionID()
            || !(Vector3.Distance(saved.Position, zdo.GetPosition()) <= 0.1f)) return false;
        position = saved.Position; return true;
    }
}

[HarmonyPatch(typeof(ZDO), "Deserialize")]
internal static class ZDO_Deserialize_BarterTrader
{
    private static void Postfix(ZDO __instance) { TraderAuthority.Received(__instance); }
}

[HarmonyPatch(typeof(ZNetScene), "RPC_SpawnObject")]
internal static class ZNetScene_RPC_SpawnObject_BarterTrader
{
    private static bool Prefix(long spawner, int prefabHash) { return TraderAuthority.CanSpawn(spawner, prefabHash); }
}

[HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
internal static class ZNet_ServerLoadWorld_BarterTraders
{
    /// <summary>
    /// World load first captures anchors, then notifies the authority state.
    /// </summary>
    private static void Postfix() { TraderAuthority.CaptureWorld(); AuthorityState.WorldLoaded(); }
}

[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class ZNetView_Awake_BarterTrader
{
    /// <summary>
    /// Records before Awake whether no existing object was supplied, so the postfix reports only
    /// objects the view created.
    /// </summary>
    private static void Prefix(out bool __state) { __state = ZNetView.m_initZDO == null; }
    private static void Postfix(ZNetView __instance, bool __state)
    {
        if (__state && __instance.IsValid()) TraderAuthority.ServerCreated(__instance.GetZDO());
    }
}

[HarmonyPatch(typeof(ZDO), "SetOwner")]
internal static class ZDO_SetOwner_BarterTrader
{
    /// <summary>
    /// Returning false skips the game's method, blocking an owner change on an owned trader to
    /// anyone but this server session.
    /// </summary>
    private static bool Prefix(ZDO __instance, long __0)
    {
        return ZNet.instance == null || !ZNet.instance.IsServer() || !TraderAuthority.Owns(__instance)
            || __0 == ZDOMan.GetSessionID();
    }
}

[HarmonyPatch(typeof(ZDO), "SetOwnerInternal")]
internal static class ZDO_SetOwnerInternal_BarterTrader
{
    /// <summary>
    /// Applies the same guard to the internal setter, so both ownership paths are covered.
    /// </summary>
    private static bool Prefix(ZDO __instance, long __0)
    {
        return ZNet.instance == null || !ZNet.instance.IsServer() || !TraderAuthority.Owns(__instance)
            || __0 == ZDOMan.GetSessionID();
    }
}
