using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Quariza.ContentTools
{
    internal static class Fx
    {
        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> PrefabMissing = new HashSet<string>();

        private const string CrowFx = "vfx_crow_death";

        // Resolution order:
        //   1. The prefab registered in ZNetScene under exactly this name.
        //   2. A loaded object with exactly this name, preferring one that is not in a scene.
        //   3. An effect prefab referenced by the Raven's effect lists with exactly this name.
        //   4. For the poof sound only, a Raven sound that has a ZSFX.
        internal static GameObject FindPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;

            GameObject prefab;
            // The null check matters because a cached Unity object can be destroyed; a destroyed
            // entry falls through and is searched again, overwriting the cache slot.
            if (PrefabCache.TryGetValue(name, out prefab) && prefab != null) return prefab;
            // ZNetScene.instance is checked before the missing set, so a lookup made before the
            // scene loads is never recorded as missing and is retried once the scene exists.
            if (ZNetScene.instance == null) return null;      // scene not loaded yet -- retry later
            if (PrefabMissing.Contains(name)) return null;    // already searched; not a runtime prefab

            prefab = ZNetScene.instance.GetPrefab(name);

            if (prefab == null) prefab = SearchLoaded(name);
            if (prefab == null) prefab = SearchRavenEffects(name);

            if (prefab == null && name == "sfx_raven_poof") prefab = RavenSoundFallback();

            if (prefab != null)
            {
                PrefabCache[name] = prefab;
                return prefab;
            }

            // A name is searched and warned about at most once; every later call returns null
            // straight away without scanning every loaded object again.
            PrefabMissing.Add(name);
            Plugin.Warn("Prefab '" + name + "' not found; that part of the effect is skipped. " + DescribeCandidates(name));
            return null;
        }

        // Returns the object currently loaded under exactly this name, preferring one that is
        // not in a scene. Remembers the first scene object as a last resort.
        private static GameObject SearchLoaded(string name)
        {
            GameObject fallback = null;
            // This scan covers every loaded GameObject, including inactive and asset objects, so
            // it is costly; the cache and missing set keep it to one pass per name.
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (GameObject go in all)
            {
                if (go == null || go.name != name) continue;
                // Returning on the first object outside a scene means a scene copy is used only
                // when no such object exists anywhere.
                if (!go.scene.IsValid()) return go; // not part of a scene: a proper prefab
                if (fallback == null) fallback = go;
            }
            return fallback;
        }

        // Every EffectList field on the registered Raven prefab that has effect prefabs.
        private static IEnumerable<EffectList> RavenLists()
        {
            GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Raven") : null;
            Raven r = p != null ? p.GetComponentInChildren<Raven>(true) : null;
            if (r == null) yield break;
            // Reflection finds every EffectList field, public or not, so any list the Raven type
            // declares is searched without naming each field.
            FieldInfo[] fields = typeof(Raven).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (FieldInfo f in fields)
            {
                if (f.FieldType != typeof(EffectList)) continue;
                EffectList list = f.GetValue(r) as EffectList;
                if (list != null && list.m_effectPrefabs != null) yield return list;
            }
        }

        // The effect prefabs the Raven references, looked up by exact name.
        private static GameObject SearchRavenEffects(string name)
        {
            foreach (EffectList list in RavenLists())
            {
                foreach (EffectList.EffectData e in list.m_effectPrefabs)
                {
                    if (e != null && e.m_prefab != null && e.m_prefab.name == name) return e.m_prefab;
                }
            }
            return null;
        }

        // When the poof name finds nothing, use a Raven sound that has a ZSFX, preferring one
        // whose name contains "poof".
        private static GameObject RavenSoundFallback()
        {
            GameObject raven = null;
            foreach (EffectList list in RavenLists())
            {
                foreach (EffectList.EffectData e in list.m_effectPrefabs)
                {
                    if (e == null || e.m_prefab == null) continue;
                    if (e.m_prefab.GetComponentInChildren<ZSFX>(true) == null) continue;
                    if (e.m_prefab.name.ToLowerInvariant().Contains("poof"))
                    {
                        Plugin.Dbg("Using the Raven's '" + e.m_prefab.name + "' as the poof sound.");
                        return e.m_prefab;
                    }
                    // The first Raven sound with a ZSFX is kept in case no name contains "poof";
                    // if nothing has a ZSFX the result is null.
                    if (raven == null) raven = e.m_prefab;
                }
            }
            if (raven != null)
            {
                Plugin.Dbg("Using the Raven's '" + raven.name + "' as the poof sound.");
            }
            return raven;
        }

        private static string DescribeCandidates(string name)
        {
            // Search with the first segment after the prefix (e.g. sfx_raven_poof -> raven).
            var candidates = new SortedSet<string>();
            // The token is the segment after the first underscore, e.g. "vfx_crow_death" ->
            // "crow"; a name without an underscore is used whole.
            string token = name.Contains("_") ? name.Substring(name.IndexOf('_') + 1).Split('_')[0] : name;
            GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
            foreach (GameObject go in all)
            {
                if (go == null) continue;
                if (go.scene.IsValid()) continue;
                // The cap of 40 applies only to loaded names; Raven names below are added without
                // a limit.
                if (go.name.ToLowerInvariant().Contains(token.ToLowerInvariant()) && candidates.Count < 40)
                {
                    candidates.Add(go.name);
                }
            }
            // Raven effect names, so the poof setting has somewhere to look.
            foreach (EffectList list in RavenLists())
            {
                foreach (EffectList.EffectData e in list.m_effectPrefabs)
                {
                    if (e != null && e.m_prefab != null) candidates.Add("Raven:" + e.m_prefab.name);
                }
            }
            if (candidates.Count == 0) return "Nothing similar is loaded. Set Sound > Poof Sound Prefab to the right name.";
            return "Similar names found: " + string.Join(", ", candidates) + ". Set Sound > Poof Sound Prefab to one of them.";
        }

        // Tool/build effects that must never be muted: they are infrastructure, not content.
        public static bool IsBuildSmoke(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            string p = prefab.ToLowerInvariant();
            // Only these prefixes count; the check is case-insensitive because the name is lowered
            // first.
            return p.StartsWith("vfx_place") || p.StartsWith("vfx_build") || p.StartsWith("vfx_sawdust");
        }

        // One poof per crow: an always-on death effect, backed by an optional sound.
        public static void Poof(Vector3 at, bool sound)
        {
            SpawnLocal(CrowFx, at);
            if (sound) PlaySound(at);
        }

        public static void PlaySound(Vector3 at)
        {
            GameObject go = SpawnLocal(Plugin.PoofSoundPrefab.Value, at);
            if (go == null) return;

            // Negative volume settings are clamped to zero, which silences the sound instead of
            // flipping its sign.
            float mult = Mathf.Max(0f, Plugin.PoofVolume.Value);
            // At a multiplier of 1 the ZSFX ranges are left untouched, so no floating-point drift
            // builds up.
            if (Mathf.Approximately(mult, 1f)) return;
            // Scale the range each ZSFX draws its volume from.
            ZSFX[] sfx = go.GetComponentsInChildren<ZSFX>(true);
            foreach (ZSFX s in sfx)
            {
                // These ranges are scaled on the spawned instance, not on the prefab it came from.
                s.m_minVol *= mult;
                s.m_maxVol *= mult;
            }
        }

        // Mutes every AudioSource on a spawned effect, or otherwise scales its ZSFX volume range
        // by the playback volume setting.
        public static void Mute(GameObject go, bool mute)
        {
            if (go == null) return;

            if (mute)
            {
                // Muting covers AudioSources on inactive children too, since the search includes
                // inactive objects.
                AudioSource[] all = go.GetComponentsInChildren<AudioSource>(true);
                foreach (AudioSource a in all) a.mute = true;
                return;
            }

            // Unlike PlaySound, this value is not clamped, so a negative setting reaches the ZSFX
            // ranges unchanged.
            float mult = Plugin.PlaybackVolume.Value;
            if (Mathf.Approximately(mult, 1f)) return;
            ZSFX[] sfx = go.GetComponentsInChildren<ZSFX>(true);
            foreach (ZSFX s in sfx)
            {
                s.m_minVol *= mult;
                s.m_maxVol *= mult;
            }
        }

        public static GameObject SpawnLocal(string prefabName, Vector3 at)
        {
            GameObject prefab = FindPrefab(prefabName);
            if (prefab == null) return null;
            // Pooled effects spawn with no parent at a fixed identity rotation.
            GameObject go = EffectPool.Spawn(prefab, null, at, Quaternion.identity, false);
            // Every spawned effect is destroyed after 10 seconds, so an effect longer than that is
            // cut short.
            Object.Destroy(go, 10f);
            return go;
        }
    }
}
