// Stand-in for the game's ZNetScene: the world's prefabs by name hash; it removes networked objects with their ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    // Runs when the world boots: the prefab table is built from the list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public static string GetPrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)");
        return (i >= 0 ? n.Substring(0, i) : n).Trim();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public int GetPrefabHash(GameObject go) => GetPrefabName(go).GetStableHashCode();
    public List<string> GetPrefabNames()
    {
        List<string> names = new List<string>();
        foreach (GameObject p in m_namedPrefabs.Values) if (p != null) names.Add(p.name);
        return names;
    }

    // A networked object leaves the world with its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView nv = go.GetComponent<ZNetView>();
        if (nv != null && nv.GetZDO() != null)
        {
            ZDOMan.instance.DestroyZDO(nv.GetZDO());
            nv.ResetZDO();
        }
        Object.Destroy(go);
    }
}
