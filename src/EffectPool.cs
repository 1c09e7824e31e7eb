using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools;

internal static class EffectPool
{
    /// <summary>
    /// At most this many spare instances are kept per effect name; a release past the limit
    /// destroys the instance instead.
    /// </summary>
    private const int MaxFree = 12;
    /// <summary>
    /// Keyed by effect name; the first prefab seen for a name decides its entry, and entries are
    /// never removed.
    /// </summary>
    private static readonly Dictionary<string, Info> Infos = new();

    private sealed class Info
    {
        public bool Poolable;
        public bool Warmed;
        public float Ttl = 30f;
        public readonly Stack<GameObject> Free = new();
    }

    private static readonly HashSet<string> Allowed = new()
    {
        "Transform", "ParticleSystem", "ParticleSystemRenderer", "Light", "TimedDestruction",
    };

    /// <summary>
    /// Created lazily and kept inactive, so anything parented under it stays hidden and its
    /// particles do not run.
    /// </summary>
    private static GameObject _holder;
    private static GameObject Holder()
    {
        if (_holder == null)
        {
            _holder = new GameObject("ContentToolsEffectPool");
            _holder.SetActive(false);
        }
        return _holder;
    }

    /// <summary>Work out whether an effect can be pooled: only plain transform / particle / light components.</summary>
    private static Info Get(string name, GameObject prefab)
    {
        // Later calls reuse the cached answer and ignore the prefab they are given.
        if (Infos.TryGetValue(name, out var info)) return info;
        info = new Info { Poolable = true };
        // the life time the game would give the instance, kept only while the instance
        // is being shown: the component itself would expire the pooled one
        float ttl = 0f;
        foreach (var c in prefab.GetComponentsInChildren<Component>(true))
        {
            // A destroyed or missing component also rules pooling out.
            if (c == null || !Allowed.Contains(c.GetType().Name)) { info.Poolable = false; break; }
            if (c is TimedDestruction td) ttl = Mathf.Max(ttl, td.m_timeout);
        }
        // Without a TimedDestruction the default of 30 seconds stays.
        if (ttl > 0f) info.Ttl = ttl;
        Infos[name] = info;
        return info;
    }

    public static bool IsWarm(string name) => Infos.TryGetValue(name, out var info) && info.Warmed;

    /// <summary>Create one instance ahead of time and put it on the shelf, so the first cast is not
    /// the one that pays for building it.</summary>
    public static void Prewarm(string name, GameObject prefab)
    {
        var info = Get(name, prefab);
        // Warmed is set before creating, so a failed creation is not retried.
        if (info.Warmed) return;
        info.Warmed = true;
        var go = Create(prefab, info.Poolable);
        if (go == null) return;
        // A non-poolable effect is still built once here and then thrown away.
        if (info.Poolable) info.Free.Push(go); else Object.Destroy(go);
    }

    /// <summary>Spawn an effect with the initialisation of its ZNetView turned off, so it does not need
    /// the game's object map; the instance is marked as this mod's effect and placed under the parent.</summary>
    public static GameObject Spawn(GameObject prefab, Transform parent, Vector3 pos, Quaternion rot, bool local)
    {
        // The flag is static and shared; the finally resets it even when Instantiate throws, or
        // every later ZNetView would start without its init.
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = Object.Instantiate(prefab, Holder().transform); }
        finally { ZNetView.m_forceDisableInit = false; }
        // the moment a control client takes part in ordinary gameplay it becomes the
        // host, and the host builds ZNet.m_objectsByID: one leftover ZNetView under the
        // holder and every effect of the session aborts here, forever
        Cleanup.Sanitize(go);
        go.AddComponent<EffectMarker>();
        if (local)
        {
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
        }
        else go.transform.SetPositionAndRotation(pos, rot);
        // For a local placement the values were set as local ones and are kept relative to the new
        // parent; otherwise the world pose is kept.
        go.transform.SetParent(parent, !local);
        return go;
    }

    /// <summary>Destroy every effect instance this mod spawned that is not waiting in the pool: "remove all
    /// effects" must not leave a look attached to an object once it has been taken away.</summary>
    public static int ClearAll()
    {
        int n = 0;
        foreach (var m in Object.FindObjectsByType<EffectMarker>(FindObjectsSortMode.None))
        {
            // Instances parented under the holder are pooled ones waiting for reuse and are left
            // alone.
            if (m == null || m.transform.IsChildOf(Holder().transform)) continue;
            Object.Destroy(m.gameObject);
            n++;
        }
        return n;
    }

    private static GameObject Create(GameObject prefab, bool pooled)
    {
        ZNetView.m_forceDisableInit = true;
        GameObject go;
        try { go = Object.Instantiate(prefab, Holder().transform); }
        finally { ZNetView.m_forceDisableInit = false; }
        Cleanup.Sanitize(go);
        go.AddComponent<EffectMarker>();
        if (pooled)
        {
            // keep the instance until reuse: the pool decides when it has stayed long enough
            foreach (var td in go.GetComponentsInChildren<TimedDestruction>(true)) td.enabled = false;
            // particles stop at the end of each play cycle; asked again, they must play
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // With a stop action such as Destroy or Disable the first finished cycle would
                // remove or hide the pooled instance.
                if (main.stopAction != ParticleSystemStopAction.None) main.stopAction = ParticleSystemStopAction.None;
            }
        }
        go.SetActive(false);
        return go;
    }

    /// <summary>Take an instance that is ready now, or make one. Returns null when the effect must be built normally.</summary>
    public static GameObject Take(string name, GameObject prefab, out float ttl)
    {
        var info = Get(name, prefab);
        ttl = info.Ttl;
        if (!info.Poolable) return null;
        // Destroyed instances can sit on the stack; they are popped and skipped until a live one
        // is found.
        while (info.Free.Count > 0)
        {
            var go = info.Free.Pop();
            if (go != null) { Prof.Reused++; return go; }
        }
        return Create(prefab, true);
    }

    public static void Activate(GameObject go)
    {
        go.SetActive(true);
        foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Clearing first drops particles left from the previous use before playing again.
            ps.Clear(true);
            ps.Play(true);
        }
    }

    public static void Release(string name, GameObject go)
    {
        if (go == null) return;
        // Hidden at once, whether it is kept or destroyed, so no sweep finds it again.
        go.SetActive(false);
        // An unknown name or a full shelf means the instance is destroyed rather than kept.
        if (!Infos.TryGetValue(name, out var info) || info.Free.Count >= MaxFree) { Object.Destroy(go); return; }
        // back on the shelf under the hidden holder until it is taken again
        // Parenting under the holder with worldPositionStays false keeps the local pose, and
        // ClearAll then skips it.
        go.transform.SetParent(Holder().transform, false);
        info.Free.Push(go);
    }
}
