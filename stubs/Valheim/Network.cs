// Stand-in for Valheim's networking (ZDO, ZNetView, ZNet, ZNetScene, ZRoutedRpc, ZPackage): this process is
// both the server and the only client, so RPCs are serialised into a ZPackage and delivered in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same value in every run (string.GetHashCode is not).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // Valheim's own GetStableHashCode uses a different formula, so the hash this stub
            // gives for a string is not the one the game gives. Hash values that come from the
            // game will not match keys made here.
            uint h = 2166136261u;
            foreach (char c in str) { h ^= c; h *= 16777619u; }
            return (int)h;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Bytes written and read back in order, like the game's wire format.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8, true);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8, true);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage v) => Write(v.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), m_reader.ReadUInt32());
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    // RPC arguments: written by their runtime type, read back by the handler's parameter type.
    internal static void WriteArg(ZPackage p, object o)
    {
        switch (o)
        {
            case int v: p.Write(v); break;
            case long v: p.Write(v); break;
            case float v: p.Write(v); break;
            case bool v: p.Write(v); break;
            case string v: p.Write(v); break;
            case Vector3 v: p.Write(v); break;
            case Quaternion v: p.Write(v); break;
            case ZDOID v: p.Write(v); break;
            case byte[] v: p.Write(v); break;
            case ZPackage v: p.Write(v); break;
            case HitData v: var hp = new ZPackage(); v.Serialize(hp); p.Write(hp); break;
            case null: p.Write(""); break;
            default: throw new ArgumentException("ZPackage cannot write " + o.GetType().Name);
        }
    }

    internal static object ReadArg(ZPackage p, Type t)
    {
        if (t == typeof(int)) return p.ReadInt();
        if (t == typeof(long)) return p.ReadLong();
        if (t == typeof(float)) return p.ReadSingle();
        if (t == typeof(bool)) return p.ReadBool();
        if (t == typeof(string)) return p.ReadString();
        if (t == typeof(Vector3)) return p.ReadVector3();
        if (t == typeof(Quaternion)) return p.ReadQuaternion();
        if (t == typeof(ZDOID)) return p.ReadZDOID();
        if (t == typeof(byte[])) return p.ReadByteArray();
        if (t == typeof(ZPackage)) return p.ReadPackage();
        if (t == typeof(HitData)) { var h = new HitData(); h.Deserialize(p.ReadPackage()); return h; }
        throw new ArgumentException("ZPackage cannot read " + t.Name);
    }
}

/// <summary>A registered RPC handler: the delegate takes the sender id first, then the arguments.</summary>
internal class ZRpcMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public ZRpcMethod(Delegate action)
    {
        m_action = action;
        var ps = action.GetType().GetMethod("Invoke").GetParameters();
        m_types = new Type[ps.Length - 1];
        for (int i = 1; i < ps.Length; i++) m_types[i - 1] = ps[i].ParameterType;
    }

    public static ZPackage Pack(object[] args)
    {
        var p = new ZPackage();
        foreach (object a in args ?? Array.Empty<object>()) ZPackage.WriteArg(p, a);
        return p;
    }

    public void Invoke(long sender, ZPackage p)
    {
        p.SetPos(0);
        var values = new object[m_types.Length + 1];
        values[0] = sender;
        for (int i = 0; i < m_types.Length; i++) values[i + 1] = ZPackage.ReadArg(p, m_types[i]);
        try { m_action.DynamicInvoke(values); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<(Type, int), object> m_values = new Dictionary<(Type, int), object>();

    internal ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public int GetPrefab() => m_prefab;
    internal void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetPosition(Vector3 pos) => m_position = pos;

    private void Put<T>(int key, T v) => m_values[(typeof(T), key)] = v;
    private T Take<T>(int key, T def) => m_values.TryGetValue((typeof(T), key), out object v) ? (T)v : def;

    public void Set(string name, int v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Put(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Put(name.GetStableHashCode(), v);
    public void Set(int hash, int v) => Put(hash, v);
    public void Set(int hash, float v) => Put(hash, v);
    public void Set(int hash, bool v) => Put(hash, v);
    public void Set(int hash, long v) => Put(hash, v);
    public void Set(int hash, Vector3 v) => Put(hash, v);

    public int GetInt(string name, int def = 0) => Take(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0f) => Take(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => Take(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => Take(name.GetStableHashCode(), def);
    public int GetInt(int hash, int def = 0) => Take(hash, def);
    public float GetFloat(int hash, float def = 0f) => Take(hash, def);
    public bool GetBool(int hash, bool def = false) => Take(hash, def);
    public long GetLong(int hash, long def = 0L) => Take(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Take(hash, def);
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static readonly long s_sessionID = 1L + new System.Random().Next(1, int.MaxValue);
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextId++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objects.Remove(zdo.m_uid);
    }

    /// <summary>Scans in chunks of 400 from index; returns true once the scan has reached the end.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objects.Values);
        int end = Math.Min(all.Count, index + 400);
        for (int i = index; i < end; i++)
            if (all[i].GetPrefab() == hash) zdos.Add(all[i]);
        index = end;
        return end >= all.Count;
    }
}

/// <summary>A connected remote peer; there are none in this process.</summary>
public class ZNetPeer
{
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    private readonly long m_worldUID = 20240101L;

    protected virtual void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Fixed to true in this stub: every process counts as the server. In the game, only the
    /// hosting or dedicated server gets true, and a joined client gets false. IsDedicated is
    /// likewise fixed to false.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => false;
    /// <summary>
    /// A fixed value in this stub, the same for every world. The game returns the UID of the world
    /// that is loaded.
    /// </summary>
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Unity's time since the process started. The game's ZNet returns the world's own time, which
    /// carries on from the saved world.
    /// </summary>
    public double GetTimeSeconds() => Time.timeAsDouble;
    /// <summary>
    /// Always null in this stub. The game returns the connected peer with that id.
    /// </summary>
    public ZNetPeer GetPeer(long uid) => null;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    public const long Everybody = 0L;
    private readonly Dictionary<int, ZRpcMethod> m_functions = new Dictionary<int, ZRpcMethod>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new ZRpcMethod(f);

    /// <summary>Everybody, the server (0) and this session are all this process; other peers do not exist.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID()) return;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out ZRpcMethod m)) return;
        m.Invoke(ZDOMan.GetSessionID(), ZRpcMethod.Pack(parameters));
    }
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;
    private readonly Dictionary<int, ZRpcMethod> m_functions = new Dictionary<int, ZRpcMethod>();

    protected virtual void Awake()
    {
        if (ZDOMan.instance == null) return;
        // Each awakened view makes a fresh ZDO here, owned by this session. The game's ZNetView
        // can also take an existing ZDO that ZNetScene hands it when it spawns a saved object.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    protected virtual void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    private void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = new ZRpcMethod(f);

    /// <summary>Sent to the owner, which is always this process.</summary>
    public void InvokeRPC(string method, params object[] parameters) => Deliver(method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (targetID == Everybody || targetID == ZDOMan.GetSessionID()) Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (m_zdo == null) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out ZRpcMethod m))
            m.Invoke(ZDOMan.GetSessionID(), ZRpcMethod.Pack(parameters));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    protected virtual void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs)
            if (p) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    protected virtual void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The prefab name of an instance: its name without Unity's "(Clone)" suffix.</summary>
    internal static string PrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v ? v.gameObject : null;
    }

    /// <summary>
    /// Always true in this stub. The game returns false until the zone around the point has been
    /// loaded.
    /// </summary>
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            RemoveInstance(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
