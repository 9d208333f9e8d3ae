// Stand-in for the game's networking layer on one host: ZPackage, ZDOID, ZDO (values kept per object),
// ZDOMan, ZNetView, ZNetScene, ZNet (always the server), ZNetPeer, ZRpc, ZRoutedRpc, ZDOVars, GetStableHashCode.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The game's deterministic string hash.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZPackage
{
    readonly MemoryStream stream;
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }
    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Vector2i v) { writer.Write(v.x); writer.Write(v.y); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

/// <summary>One networked object's data: prefab, position, owner and typed values keyed by hash.</summary>
public class ZDO
{
    public ZDOID m_uid;
    int prefab;
    Vector3 position;
    long owner;
    internal bool destroyed;
    readonly SortedDictionary<int, int> ints = new SortedDictionary<int, int>();
    readonly SortedDictionary<int, long> longs = new SortedDictionary<int, long>();
    readonly SortedDictionary<int, float> floats = new SortedDictionary<int, float>();
    readonly SortedDictionary<int, string> strings = new SortedDictionary<int, string>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }
    public bool Persistent { get; set; }
    public bool IsValid() => !destroyed;

    /// <summary>
    /// Values and the owner change in this stub without any revision count, unlike the game, where
    /// these setters raise the object's revision so that the change is sent to peers.
    /// </summary>
    public void Set(int hash, int value, bool okForNotOwner = false) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value ?? "";
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;
    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) { if (owner != uid) SetOwnerInternal(uid); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) => owner = uid;

    /// <summary>Writes prefab, position, owner, persistence and all values.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(prefab); pkg.Write(position); pkg.Write(owner); pkg.Write(Persistent);
        pkg.Write(ints.Count); foreach (var p in ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(longs.Count); foreach (var p in longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(floats.Count); foreach (var p in floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(strings.Count); foreach (var p in strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    /// <summary>Applies a replicated update written by Serialize (the owner through SetOwnerInternal).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg) => Read(pkg, true);

    internal void Read(ZPackage pkg, bool replicated)
    {
        SetPrefab(pkg.ReadInt()); SetPosition(pkg.ReadVector3());
        long newOwner = pkg.ReadLong();
        if (replicated) SetOwnerInternal(newOwner); else owner = newOwner;
        Persistent = pkg.ReadBool();
        ints.Clear(); longs.Clear(); floats.Clear(); strings.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) strings[pkg.ReadInt()] = pkg.ReadString();
    }
}

public class ZDOMan
{
    static long s_sessionID;
    uint nextUid = 1;
    public static ZDOMan instance { get; internal set; }
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var id = new ZDOID(s_sessionID, nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, nextUid++);
        var zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwnerInternal(s_sessionID);
        m_objectsByID[id] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Removes an owned object and its instance.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        zdo.destroyed = true;
        GameObject go = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (go) UnityEngine.Object.Destroy(go);
    }

    internal void Save(BinaryWriter w)
    {
        ZDO[] saved = m_objectsByID.Values.Where(z => z.Persistent).ToArray();
        w.Write(saved.Length);
        foreach (ZDO zdo in saved)
        {
            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            w.Write(zdo.m_uid.UserID); w.Write(zdo.m_uid.ID);
            byte[] data = pkg.GetArray();
            w.Write(data.Length); w.Write(data);
        }
    }
    internal void Load(BinaryReader r)
    {
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            var zdo = new ZDO(new ZDOID(r.ReadInt64(), r.ReadUInt32()), Vector3.zero);
            zdo.Read(new ZPackage(r.ReadBytes(r.ReadInt32())), false);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public bool m_persistent;
    internal ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
        }
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void AddPrefab(GameObject prefab) { m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;

    /// <summary>Instantiates the object a ZDO describes, handing it the ZDO through ZNetView.m_initZDO.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null || FindInstance(zdo)) return FindInstance(zdo);
        ZNetView.m_initZDO = zdo;
        try { return Instantiate(prefab, zdo.GetPosition(), Quaternion.identity); }
        finally { ZNetView.m_initZDO = null; }
    }

    /// <summary>A peer's request to spawn a prefab: it gets a new ZDO owned by this host.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SpawnObject(long spawner, Vector3 pos, int prefabHash)
    {
        GameObject prefab = GetPrefab(prefabHash);
        if (prefab != null) Instantiate(prefab, pos, Quaternion.identity);
    }
}

public interface ISocket { string GetHostName(); bool IsConnected(); }

public class ZRpc
{
    public ISocket m_socket;
    public ZRpc(ISocket socket) => m_socket = socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public ZDOID m_characterID;
    public string m_playerName = "";
    public bool IsReady() => m_uid != 0;
}

public class ZNet : MonoBehaviour
{
    static ZNet s_instance;
    public static ZNet instance => s_instance;
    public static World World { get; internal set; }
    internal bool m_isServer = true;
    internal double m_netTime;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();

    void Awake()
    {
        s_instance = this;
        new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
    }
    void OnDestroy()
    {
        if (s_instance != this) return;
        s_instance = null;
        World = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }
    void Update() { if (m_isServer) m_netTime += Time.deltaTime; }

    public bool IsServer() => m_isServer;
    public ZRpc GetServerRPC() => null;
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public bool LocalPlayerIsAdminOrHost() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;

    /// <summary>Loads the world's saved objects, time and global keys (nothing on a new world).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        string path = World.GetDBPath();
        if (!File.Exists(path)) return;
        using var r = new BinaryReader(File.OpenRead(path));
        r.ReadInt32();
        m_netTime = r.ReadDouble();
        ZoneSystem.instance?.m_globalKeys.Clear();
        for (int n = r.ReadInt32(); n > 0; n--) ZoneSystem.instance?.m_globalKeys.Add(r.ReadString());
        ZDOMan.instance.Load(r);
    }

    /// <summary>Writes the world's metadata and database (persistent objects, time, global keys).</summary>
    public void SaveWorld()
    {
        World.SaveMeta();
        string path = World.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (var w = new BinaryWriter(File.Create(path + ".new")))
        {
            w.Write(1);
            w.Write(m_netTime);
            string[] keys = ZoneSystem.instance?.m_globalKeys.OrderBy(k => k, StringComparer.Ordinal).ToArray() ?? Array.Empty<string>();
            w.Write(keys.Length);
            foreach (string key in keys) w.Write(key);
            ZDOMan.instance.Save(w);
        }
        File.Move(path + ".new", path, true);
    }
}

/// <summary>Routed calls; on the host, calls to everybody or to this session run the registered handler here.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance { get; internal set; }
    readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();
    public void Register<T, U>(string name, Action<long, T, U> f) => handlers[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    /// <summary>
    /// No packet leaves this host in this stub: only the handler registered here runs, when the
    /// target is Everybody or this session. The game also routes the call over the network to the
    /// other peers.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long self = ZDOMan.GetSessionID();
        if ((targetPeerID == Everybody || targetPeerID == self) && handlers.TryGetValue(methodName, out var handler))
            handler(self, parameters);
    }
}
