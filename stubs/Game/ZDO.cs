// Stand-in for the game's ZDO, ZDOID, ZDOMan, ZDOVars and its stable string hash: an in-process key-value store per networked object.
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public bool Persistent = true;
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void Set(int hash, int v) => m_values[hash] = v;
    public void Set(int hash, long v) => m_values[hash] = v;
    public void Set(int hash, float v) => m_values[hash] = v;
    public void Set(int hash, string v) => m_values[hash] = v;
    public void Set(int hash, Vector3 v) => m_values[hash] = v;
    public void Set(string name, int v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, long v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, float v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, string v) => Set(name.GetStableHashCode(), v);
    public void Set(string name, Vector3 v) => Set(name.GetStableHashCode(), v);

    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;
    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public string GetString(int hash, string def = "") => Get(hash, def);
    public Vector3 GetVec3(int hash, Vector3 def) => Get(hash, def);
    public int GetInt(string name, int def = 0) => GetInt(name.GetStableHashCode(), def);
    public long GetLong(string name, long def = 0L) => GetLong(name.GetStableHashCode(), def);
    public float GetFloat(string name, float def = 0f) => GetFloat(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => GetString(name.GetStableHashCode(), def);
    public Vector3 GetVec3(string name, Vector3 def) => GetVec3(name.GetStableHashCode(), def);
}

// The world's objects by id; ids are handed out under the local session id.
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => ZNet.instance != null ? ZNet.instance.GetUID() : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(GetSessionID(), m_nextUid++), m_position = position, m_prefab = prefab };
        zdo.SetOwner(GetSessionID());
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
}

public static class StringExtensionMethods
{
    // A hash that is the same in every run (string.GetHashCode is not): FNV-1a.
    public static int GetStableHashCode(this string str)
    {
        // This is not the hash the game itself computes, so a name hashed here gives a different
        // number than the game's hash of the same name.
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}
