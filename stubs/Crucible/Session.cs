// Stand-in replacement for Crucible (the maker's library, not served): written only from Barter's calls.
using System;

namespace ZalraRia.Cyribex.Crucible;

public enum SessionRole { None, Server, Client }

/// <summary>What Crucible knows of the current network session.</summary>
public sealed class SessionSnapshot
{
    internal SessionSnapshot(SessionRole role, string sessionId, long worldId, long generation, bool authorityReady)
    {
        Role = role;
        SessionId = sessionId;
        WorldId = worldId;
        Generation = generation;
        AuthorityReady = authorityReady;
    }

    public SessionRole Role { get; }
    /// <summary>A new id each time a session starts; empty while there is none.</summary>
    public string SessionId { get; }
    public long WorldId { get; }
    /// <summary>Grows each time the session changes: a new network, a new world, or none.</summary>
    public long Generation { get; }
    /// <summary>A world is loaded and this process is its server.</summary>
    public bool AuthorityReady { get; }
    /// <summary>This process decides for the session (it is the server).</summary>
    public bool IsAuthority => Role == SessionRole.Server;

    public override string ToString() => Role + " " + SessionId + " world " + WorldId + " #" + Generation;
}

/// <summary>Derives the snapshot from ZNet.instance and ZNet.World, cached per network and world.</summary>
internal static class SessionTracker
{
    private static object network;
    private static object world;
    private static bool server;
    private static long generation;
    private static SessionSnapshot current = new SessionSnapshot(SessionRole.None, "", 0L, 0L, false);

    internal static SessionSnapshot Current => Refresh();

    internal static SessionSnapshot Refresh()
    {
        ZNet net = ZNet.instance;
        if (net == null) net = null; // a destroyed instance counts as none
        World loaded = net == null ? null : ZNet.World;
        bool isServer = net != null && net.IsServer();
        if (ReferenceEquals(net, network) && ReferenceEquals(loaded, world) && isServer == server) return current;
        network = net;
        world = loaded;
        server = isServer;
        generation++;
        SessionRole role = net == null ? SessionRole.None : isServer ? SessionRole.Server : SessionRole.Client;
        string id = role == SessionRole.None ? "" : Guid.NewGuid().ToString("N");
        return current = new SessionSnapshot(role, id, loaded == null ? 0L : loaded.m_uid, generation, isServer && loaded != null);
    }
}
