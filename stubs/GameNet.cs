// Stand-in for the game's network and world layer: world objects (ZDO) with typed values and an
// owner, net views with their RPCs, routed RPCs delivered in-process to this peer's handlers
// (what goes to another peer is kept in m_sent, and Deliver hands a call in as that peer),
// packages, the prefab registry, the session and the world's global keys. Plain bodies only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs the whole session in one process, with ZNet at its root: ZNet's Awake creates the ZDOMan
/// and ZRoutedRpc instances and its OnDestroy clears them, so RPCs and new world objects need a
/// live ZNet first. A ZNetView makes its ZDO in Awake, owned by this peer, and registers with
/// ZNetScene, which is how Deliver finds the view for a call aimed at that object. A view that
/// wakes before ZNet gets no ZDO, and IsValid stays false. Each call passes copies of its ZPackage
/// arguments, so every handler reads its own stream from the start, and a call to Everybody is both
/// recorded and run here.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The hashes this loop yields differ from the game's own string hash, so they match
            // only other hashes made in this stub, not keys stored by the game.
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object o) => o is Vector2i v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool Equals(ZDOID other) => other.UserID == UserID && other.ID == ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override bool Equals(object o) => o is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
}

public static class ZDOVars
{
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

/// <summary>One networked world object: position, owner and a separate table per value type.</summary>
public class ZDO
{
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private long owner;
    private Vector3 position;

    public ZDOID m_uid;

    public bool HasOwner() => owner != 0L;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public void SetPosition(Vector3 pos) => position = pos;

    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, int value, bool okForNotOwner = false) => ints[hash] = value;
    public void Set(string name, int value, bool okForNotOwner = false) => Set(name.GetStableHashCode(), value, okForNotOwner);
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>This peer's id in the session.</summary>
    public static long s_sessionID = 1L;

    private readonly Dictionary<ZDOID, ZDO> zdos = new Dictionary<ZDOID, ZDO>();
    private uint next;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++next) };
        zdo.SetOwner(s_sessionID);
        zdo.SetPosition(position);
        zdos[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => zdos.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }

    public int ReadInt() => reader.ReadInt32();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public int GetPos() => (int)stream.Position;
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>Routes a call to a peer: this peer's own calls and calls to everybody are handled here
/// at once; every call for another peer (everybody included) is kept in m_sent.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class Sent
    {
        public long Target;
        public ZDOID Zdo;
        public string Method;
        public object[] Parameters;
    }

    private readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();
    public readonly List<Sent> m_sent = new List<Sent>();

    public void Register(string name, Action<long> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => functions[name.GetStableHashCode()] = f;

    public long GetServerPeerID() => ZNet.instance != null && ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance?.m_serverPeerID ?? 0L;

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
        => InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
        => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetPeerID != me)
            m_sent.Add(new Sent { Target = targetPeerID, Zdo = targetZDO, Method = methodName, Parameters = Copy(parameters) });
        if (targetPeerID == me || targetPeerID == Everybody) Deliver(me, targetZDO, methodName, parameters);
    }

    /// <summary>Hands a call to this peer's handler as if the sender had sent it.</summary>
    public void Deliver(long sender, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        object[] args = new object[] { sender }.Concat(Copy(parameters)).ToArray();
        if (targetZDO == ZDOID.None)
        {
            if (functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f)) f.DynamicInvoke(args);
        }
        else
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
            if (view != null) view.HandleRPC(methodName, args);
        }
    }

    private static object[] Copy(object[] parameters)
        => parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    /// <summary>Sends the call to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);

    public void InvokeRPC(long targetID, string method, params object[] parameters)
        => ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);

    internal void HandleRPC(string method, object[] args)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) f.DynamicInvoke(args);
    }
}

/// <summary>The prefab registry and the map from world objects to their live views.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject p) ? p : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo.m_uid] = view;

    public ZNetView FindInstance(ZDOID id) => m_instances.TryGetValue(id, out ZNetView view) && view != null ? view : null;
    public ZNetView FindInstance(ZDO zdo) => FindInstance(zdo.m_uid);
}

/// <summary>The session: server or client, the world's id and its clock. Its end ends the routing.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer = true;
    public long m_worldUID = 1L;
    public long m_serverPeerID = 1000L;
    public double m_netTime = 1000d;

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(m_netTime);
}

public enum GlobalKeys { NoCraftCost, NoBuildCost, PlayerDamage }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class PlayerProfile
{
    public long m_playerID = 100L;
    public long GetPlayerID() => m_playerID;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private readonly PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

/// <summary>A ward: inside its radius only permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public bool m_permitted;

    /// <summary>
    /// The flash and wardCheck arguments are ignored here; in the game, a denied check with flash
    /// set makes the ward flash.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in FindObjectsOfType<PrivateArea>())
            if (!area.m_permitted && Utils.DistanceXZ(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}

public class UserInfo
{
    public string Name;

    public static UserInfo GetLocalUser() => new UserInfo { Name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "" };
}

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
