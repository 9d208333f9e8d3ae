/*
 * Keeps trader fields for world objects in an AuthenticatedStateStore saved beside the open world,
 * and only the server can read or change them once the Crucible session's authority is ready. The
 * Store property builds the store on first use. It rebuilds it whenever the world, save path or
 * file source changes, importing earlier entries before caching it. Read, Write, Fields and Remove
 * key each entry by the session world id plus an id made from the object's ZDO uid. Read and Write
 * first make this session the object's owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalraRia.Barter.Trading;
using ZalraRia.Cyribex.Crucible;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Runtime;

internal static class AuthorityState
{
    /// <summary>
    /// Cache of the last built store and the world, path and file source it was built for; Store
    /// compares all four to decide on a rebuild.
    /// </summary>
    private static AuthenticatedStateStore? store;
    private static World? storedWorld;
    private static string? storedPath;
    private static FileHelpers.FileSource storedSource;

    internal static bool IsAuthority => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Joins the uid's user part and id with a colon, so user 12 and id 34 give "12:34";
        /// invariant culture keeps the digits the same in every locale.
        /// </summary>
        private static string ObjectId(ZDO zdo) => zdo.m_uid.UserID.ToString(CultureInfo.InvariantCulture) + ":" + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture);
        private static AuthenticatedStateStore Store
    {
        get
        {
            World world = ZNet.World ?? throw new InvalidOperationException("Authority world save is unavailable");
            // Chunked saves keep the state in a Barter.Authority folder inside the save directory;
            // other saves use the world database path plus .Barter.Authority.
            string path = world.IsChunkedSave() ? Path.Combine(world.GetSaveDirectory(world.m_fileSource), "Barter.Authority") : world.GetDBPath() + ".Barter.Authority";
            if (store == null || storedWorld != world || storedPath != path || storedSource != world.m_fileSource)
            {
                // Only cloud saves get a WorldAuthorityStorage backend; the third argument tells
                // whether the world already has a save.
                AuthenticatedStateStore created = new(path, world.m_fileSource == FileHelpers.FileSource.Cloud ? new WorldAuthorityStorage(world.m_fileSource) : null, HasSave(world));
                if (store != null && storedWorld == world)
                {
                    // A CDB or other world directory can intentionally reuse a world name
                    // while its object identifiers are unrelated. Keep the already
                    // qualified state of THIS open world instead of proving ownership
                    // from a mutable display name or an unrelated future save target.
                    created.ImportFrom(CruciblePlugin.Session.WorldId, store, replaceExisting: true);
                }
                else if (world.IsChunkedSave())
                {
                    // For a chunked save, entries at the file path a non-chunked save would use
                    // are brought in without overwriting what the new store holds.
                    created.ImportFrom(CruciblePlugin.Session.WorldId, new AuthenticatedStateStore(world.GetDBPath() + ".Barter.Authority", world.m_fileSource == FileHelpers.FileSource.Cloud ? new WorldAuthorityStorage(world.m_fileSource) : null, false), replaceExisting: false);
                }
                // Entries from a Barter.Authority file in the BepInEx config folder are imported
                // after the world-based sources.
                created.ImportLocal(CruciblePlugin.Session.WorldId, Path.Combine(BepInEx.Paths.ConfigPath, "Barter.Authority"));
                // The cache is updated only after every import has returned, so if one throws, the
                // next access builds the store again.
                store = created;
                storedWorld = world;
                storedPath = path;
                storedSource = world.m_fileSource;
            }
            return store;
        }
    }

    /// <summary>A world the server loads with no save yet gets its authority key at once.</summary>
    internal static void WorldLoaded()
    {
        World? world = ZNet.World;
        // Only a ready server whose world HasSave reports as unsaved gets a new key here.
        if (!IsAuthority || world == null || HasSave(world) || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) return;
        Store.CreateKey(CruciblePlugin.Session.WorldId);
    }

    private static bool HasSave(World world) => world.m_needsDB || FileHelpers.Exists(world.GetDBPath(), world.m_fileSource);

    internal static string Read(ZDO zdo, string field, string displayMirror = "")
    {
        using RefillTiming.Span measured = RefillTiming.Measure(RefillTiming.Operation.AuthorityRead);
        // A non-authority display retains its local presentation value. The
        // transaction and confirmation paths require authority explicitly.
        if (!IsAuthority) return displayMirror;
        if (zdo == null || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) throw new InvalidOperationException("Authority state is unavailable");
        zdo.SetOwner(ZDOMan.GetSessionID());
        return Store.Read(CruciblePlugin.Session.WorldId, ObjectId(zdo), field);
    }

    internal static void Write(ZDO zdo, string field, string value)
    {
        using RefillTiming.Span measured = RefillTiming.Measure(RefillTiming.Operation.AuthorityWrite);
        if (!IsAuthority || zdo == null || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) throw new InvalidOperationException("Only the ready authority writes trader state");
        zdo.SetOwner(ZDOMan.GetSessionID());
        Store.Write(CruciblePlugin.Session.WorldId, ObjectId(zdo), field, value);
    }

    internal static string[]? Fields(ZDO zdo, string prefix)
    {
        if (!IsAuthority || zdo == null || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) throw new InvalidOperationException("Authority state is unavailable");
        return Store.Fields(CruciblePlugin.Session.WorldId, ObjectId(zdo), prefix);
    }

    internal static void Remove(ZDO zdo, string field)
    {
        if (!IsAuthority || zdo == null || !CruciblePlugin.IsReady || !CruciblePlugin.Session.AuthorityReady) throw new InvalidOperationException("Authority state is unavailable");
        Store.Remove(CruciblePlugin.Session.WorldId, ObjectId(zdo), field);
    }
}
