// Stand-in for the host game's networking (ZNet, ZDO, ZDOID, ZDOMan, ZNetView, ZRoutedRpc,
// ZNetScene, ZSyncTransform, ZSyncAnimation and the string hash): only the members the plug-in
// calls, in plain working form for a single peer that is its own server. Every networked object
// keeps its values in a ZDO, RPCs reach the handlers registered on this peer, and objects whose
// owner left are taken over by this peer.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that stays the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 17;
            foreach (char ch in str) hash = hash * 31 + ch;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ ID.GetHashCode(); }
}

/// <summary>The shared state of one networked object: its values, position, prefab and owner.</summary>
public class ZDO
{
    public ZDOID m_uid;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    Vector3 m_position;
    int m_prefab;
    long m_owner;

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid; m_position = position; m_prefab = prefab; m_owner = owner;
    }

    T Get<T>(int hash, T defaultValue) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : defaultValue; }
    public void Set(string name, float value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, long value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, int value) { m_values[name.GetStableHashCode()] = value; }
    public void Set(string name, bool value) { m_values[name.GetStableHashCode()] = value; }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long owner) { m_owner = owner; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
}

/// <summary>Keeps every ZDO of the world by its id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly long m_sessionID;
    uint m_nextUid = 1;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position, prefab, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Objects that have no owner are taken over by this peer.</summary>
    public void ReleaseNearbyZDOS()
    {
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetOwner() == 0L) zdo.SetOwner(m_sessionID);
    }
}

/// <summary>The network session. This peer is the server.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer = true;

    void Awake()
    {
        instance = this;
        new ZDOMan(Math.Abs(DateTime.UtcNow.Ticks % 1000000L) + 1L);
        new ZRoutedRpc();
    }

    void Update() { ZDOMan.instance.ReleaseNearbyZDOS(); }

    public bool IsServer() { return m_isServer; }
    public double GetTimeSeconds() { return Time.time; }
}

/// <summary>Calls RPC handlers by name, with the sending peer's id first.</summary>
internal class RpcHandlers
{
    readonly Dictionary<int, Delegate> m_handlers = new Dictionary<int, Delegate>();
    internal void Register(string name, Delegate handler) { m_handlers[name.GetStableHashCode()] = handler; }
    internal void Invoke(string name, object[] parameters)
    {
        if (m_handlers.TryGetValue(name.GetStableHashCode(), out Delegate d))
            d.DynamicInvoke(new object[] { ZDOMan.GetSessionID() }.Concat(parameters).ToArray());
    }
}

/// <summary>RPCs sent to peers by id; 0 reaches every peer, this one included.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly RpcHandlers m_functions = new RpcHandlers();

    public ZRoutedRpc() { instance = this; }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions.Register(name, f); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == 0L || targetPeerID == ZDOMan.GetSessionID()) m_functions.Invoke(methodName, parameters);
    }
}

/// <summary>Ties a game object to its ZDO and carries its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly RpcHandlers m_functions = new RpcHandlers();

    void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return IsValid() && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register(string name, Action<long> f) { m_functions.Register(name, f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions.Register(name, f); }

    /// <summary>The object's owner handles its RPCs; on a single peer that is this one.</summary>
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) m_functions.Invoke(method, parameters); }
}

/// <summary>The world's prefabs, found by the hash of their name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake() { instance = this; }

    public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash); }

    /// <summary>The whole world is loaded at once, so every area is ready.</summary>
    bool IsAreaReady(Vector3 point) { return true; }
}

/// <summary>While enabled, writes its object's position into the object's ZDO each frame.</summary>
public class ZSyncTransform : MonoBehaviour
{
    void LateUpdate()
    {
        ZNetView nv = GetComponent<ZNetView>();
        if (nv != null && nv.IsValid()) nv.GetZDO().SetPosition(transform.position);
    }
}

/// <summary>Sets animation values on the object's animator.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value)
    {
        Animator animator = GetComponentInChildren<Animator>();
        if (animator != null) animator.SetBool(name, value);
    }
}
