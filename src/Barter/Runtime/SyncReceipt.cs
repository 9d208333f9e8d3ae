/*
 * Records the server connection and Crucible session at the moment Observe runs. CurrentGeneration
 * reports the session generation only while that same connection, session id and world remain in
 * place; otherwise it returns -1.
 */
using ZalraRia.Cyribex.Crucible;
using Jotunn.Extensions;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Barter.Runtime;

internal sealed class SyncReceipt
{
    internal void Observe()
    {
        network = ZNet.instance;
        // A server RPC is captured only on a client; on the server it stays null.
        server = network != null && !network.IsServer() ? network.GetServerRPC() : null;
        epoch = "";
        world = 0;

        if (server is not null && server.IsConnected() && CruciblePlugin.IsReady)
        {
            SessionSnapshot session = CruciblePlugin.Session;
            if (session.Role == SessionRole.Client && !string.IsNullOrEmpty(session.SessionId))
            {
                epoch = session.SessionId;
                world = session.WorldId;
            }
        }
    }

    internal long CurrentGeneration
    {
        get
        {
            // A replaced ZNet instance or server RPC since Observe returns -1.
            if (!CruciblePlugin.IsReady || network == null || server is null || !server.IsConnected() ||
                !ReferenceEquals(network, ZNet.instance) || network.IsServer() ||
                !ReferenceEquals(server, network.GetServerRPC())) return -1;

            SessionSnapshot session = CruciblePlugin.Session;
            if (session.Role != SessionRole.Client || !session.AuthorityReady || session.WorldId == 0 ||
                string.IsNullOrEmpty(session.SessionId)) return -1;
            // If Observe found no session, the first valid read fixes the session id and world
            // from then on.
            if (epoch.Length == 0)
            {
                epoch = session.SessionId;
                world = session.WorldId;
            }

            // Example: a session id fixed at "a" with world 7 returns the generation only while
            // the session is still "a" and world 7.
            return epoch == session.SessionId && world == session.WorldId ? session.Generation : -1;
        }
    }

    ZNet? network;
    ZRpc? server;
    string epoch = "";
    long world;
}
