using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Quariza.ContentTools
{
    // The classic walk/run/jog clips, swapped onto the player's animator through an AnimatorOverrideController. The player's base controller is shared, so an override controller redirects this one animator instead of editing the shared asset.
    internal static class Classic
    {
        // Base clip name, and the id of the clip asset in our bundle that replaces it.
        private static readonly string[][] Map =
        {
            new[] { "Walk New", "1944381297147647327" },
            new[] { "Walk New Sword Right", "1944381297147647327" },
            new[] { "Walk New Dual Wield", "1944381297147647327" },
            new[] { "Walk New Staff", "1016665440172609095" },
            new[] { "Walk New Magic Item", "3746212880225701447" },

            new[] { "Jog New", "-6261544233206759569" },
            new[] { "Jog New Sword Right", "7898665904424101520" },
            new[] { "Jog New Dual Wield", "-6261544233206759569" },
            new[] { "Jog New Staff", "7231108857784471111" },
            new[] { "Jog New Magic Item", "7251948349769289287" },

            new[] { "Jog New Fast", "-6261544233206759569" },
            new[] { "Jog New Sword Right Fast", "7898665904424101520" },
            new[] { "Jog New Dual Wield Fast", "-6261544233206759569" },
            new[] { "Jog New Staff Fast", "7231108857784471111" },
            new[] { "Jog New Magic Item Fast", "7251948349769289287" },

            new[] { "Run New", "-5902040244399135219" },
            new[] { "Run New Sword Right", "3044506059897284109" },
            new[] { "Run New Dual Wield", "-5902040244399135219" },
            new[] { "Run New Staff", "-5822766223083794873" },
            new[] { "Run New Magic Item", "2518552701507046983" },
        };

        // Drop prefabs of the torches and lanterns.
        private static readonly HashSet<string> Lights = new HashSet<string> { "Torch", "TorchMist", "Lantern", "Lantern_hooded", "Lantern_DN" };

        private static AssetBundle _bundle;
        private static readonly Dictionary<string, AnimationClip> Clips = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// Set once loading fails; later calls return false at once instead of retrying the bundle
        /// every tick.
        /// </summary>
        private static bool _failed;

        // Presence is re-checked at an interval; a swap mid-crossfade is deferred (and itself bounded, see Tick).
        private static Animator _anim;
        private static AnimatorOverrideController _aoc;
        private static bool _on;
        private static float _nextAt;
        private static float _checkAt;
        /// <summary>
        /// -1 means no swap is waiting on a crossfade; otherwise it holds the time the wait began.
        /// </summary>
        private static float _pending = -1f;
        // Once another animation mod wins, we stop (never reapply), or the two of us fight one another.
        public static bool Clash { get; private set; }

        private static bool IsMapped(string clip)
        {
            foreach (string[] m in Map) { if (m[0] == clip) { return true; } }
            return false;
        }

        private static bool Load()
        {
            if (_bundle != null) { return true; }
            if (_failed) { return false; }
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Assets.classicwalk.bundle"))
                {
                    if (s == null) { _failed = true; Plugin.Warn("The classic animations are not in this build."); return false; }
                    // Stream.Read may return fewer bytes than asked, so it loops until the buffer
                    // is full or the stream ends.
                    byte[] data = new byte[s.Length];
                    int total = 0;
                    while (total < data.Length)
                    {
                        int got = s.Read(data, total, data.Length - total);
                        if (got <= 0) { break; }
                        total += got;
                    }
                    _bundle = AssetBundle.LoadFromMemory(data);
                }
                if (_bundle == null) { _failed = true; Plugin.Warn("The classic animations could not be loaded."); return false; }
                foreach (string[] m in Map)
                {
                    AnimationClip c = _bundle.LoadAsset<AnimationClip>("assets/classicwalk/clip_" + m[1] + ".anim");
                    // A missing clip is only warned about; its base clip keeps playing unchanged
                    // while the others swap.
                    if (c != null) { Clips[m[0]] = c; } else { Plugin.Warn("Classic animation missing for '" + m[0] + "'."); }
                }
                Plugin.Dbg("Classic animations loaded: " + Clips.Count + " clips.");
                // Loading counts as success only if at least one clip came out of the bundle.
                return Clips.Count > 0;
            }
            catch (Exception e) { _failed = true; Plugin.Warn("The classic animations could not be loaded: " + e.Message); return false; }
        }

        // True when the hammer is in the right hand, or a torch/lantern is held in either hand.
        private static bool ModernGear(Player p)
        {
            try
            {
                ItemDrop.ItemData a = p.RightItem, b = p.LeftItem;
                // The hammer is matched by its shared item name; lights by the drop prefab name
                // from the Lights set.
                if (a != null && a.m_shared != null && a.m_shared.m_name == "$item_hammer") { return true; }
                if (a != null && a.m_dropPrefab != null && Lights.Contains(a.m_dropPrefab.name)) { return true; }
                if (b != null && b.m_dropPrefab != null && Lights.Contains(b.m_dropPrefab.name)) { return true; }
            }
            catch { }
            return false;
        }

        private sealed class Snapshot
        {
            public int[] Hash;
            public float[] Time;
            public float[] Weight;
            public bool Transition;
            public Dictionary<int, float> Floats = new Dictionary<int, float>();
            public Dictionary<int, int> Ints = new Dictionary<int, int>();
            public Dictionary<int, bool> Bools = new Dictionary<int, bool>();
        }

        /// <summary>
        /// Captures per-layer state and parameters so the controller swap does not restart the
        /// player's current pose.
        /// </summary>
        private static Snapshot Take(Animator a)
        {
            Snapshot s = new Snapshot();
            int layers = a.layerCount;
            s.Hash = new int[layers];
            s.Time = new float[layers];
            s.Weight = new float[layers];
            for (int i = 0; i < layers; i++)
            {
                AnimatorStateInfo st = a.GetCurrentAnimatorStateInfo(i);
                s.Hash[i] = st.fullPathHash;
                s.Time[i] = st.normalizedTime;
                s.Weight[i] = a.GetLayerWeight(i);
                if (a.IsInTransition(i)) { s.Transition = true; }
            }
            foreach (AnimatorControllerParameter p in a.parameters)
            {
                switch (p.type)
                {
                    case AnimatorControllerParameterType.Float: s.Floats[p.nameHash] = a.GetFloat(p.nameHash); break;
                    case AnimatorControllerParameterType.Int: s.Ints[p.nameHash] = a.GetInteger(p.nameHash); break;
                    case AnimatorControllerParameterType.Bool: s.Bools[p.nameHash] = a.GetBool(p.nameHash); break;
                }
            }
            return s;
        }

        private static void Put(Animator a, Snapshot s)
        {
            foreach (KeyValuePair<int, float> kv in s.Floats) { a.SetFloat(kv.Key, kv.Value); }
            foreach (KeyValuePair<int, int> kv in s.Ints) { a.SetInteger(kv.Key, kv.Value); }
            foreach (KeyValuePair<int, bool> kv in s.Bools) { a.SetBool(kv.Key, kv.Value); }
            for (int i = 0; i < s.Hash.Length && i < a.layerCount; i++)
            {
                a.SetLayerWeight(i, s.Weight[i]);
                // States are replayed only where the new controller still has them, at the same
                // normalized time, so motion continues without a jump.
                if (a.HasState(i, s.Hash[i])) { a.Play(s.Hash[i], i, s.Time[i]); }
            }
            // A zero-length update applies the restored state at once instead of on the next
            // frame.
            a.Update(0f);
        }

        // Drops every reference to the current animator, when the player is gone or a new animator shows up.
        private static void Forget() { _anim = null; _aoc = null; _on = false; _pending = -1f; _checkAt = 0f; }

        // Stand down for the rest of the run: never reapply once another mod won.
        private static void StandDown(string why)
        {
            // Release failure is swallowed so standing down always completes and sets Clash.
            if (_aoc != null) { try { Release(_aoc); } catch { } }  // give the animator back, never fight
            _on = false;
            // Clash is still false on the first stand-down only, so the warning and toast appear
            // once per run.
            if (!Clash) { Plugin.Warn("Classic Animations stands down: " + why + " Its animations are left as they are."); }
            if (!Clash) { Plugin.Toast("Classic Animations is off: another animation mod is changing the same animations."); }
            Clash = true;
        }

        // Is our override controller still managing this animator, anywhere in its controller chain? Bounded walk.
        private static bool StillPlaying(Animator a)
        {
            RuntimeAnimatorController c = a.runtimeAnimatorController;
            // At most 8 controllers are walked, so a cyclic or very deep override chain cannot
            // loop forever.
            for (int i = 0; i < 8 && c != null; i++)
            {
                if (c == _aoc) { return true; }
                AnimatorOverrideController o = c as AnimatorOverrideController;
                c = o != null ? o.runtimeAnimatorController : null;
            }
            return false;
        }

        // Returns whether an override controller holds a different assignment for any mapped clip. mineIsOurs = true: anything but our clip counts as foreign; false: any assignment at all does.
        private static bool ForeignOverride(AnimatorOverrideController o, bool mineIsOurs)
        {
            List<KeyValuePair<AnimationClip, AnimationClip>> l = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            o.GetOverrides(l);
            foreach (KeyValuePair<AnimationClip, AnimationClip> p in l)
            {
                if (p.Key == null || !IsMapped(p.Key.name)) { continue; }
                AnimationClip mine;
                bool isOurs = Clips.TryGetValue(p.Key.name, out mine) && p.Value == mine;
                // Example: for the player's own prior controller (false), any non-null assignment
                // on a mapped clip counts; for ours (true), only a clip other than our loaded one
                // counts.
                if (mineIsOurs ? !isOurs : p.Value != null) { return true; }
            }
            return false;
        }

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { if (_anim != null) { Forget(); } return; }
            bool want = Plugin.ClassicAnim != null && Plugin.ClassicAnim.Value;
            // Switching the option off clears Clash, so turning it back on tries again.
            if (!want) { Clash = false; }
            want &= Plugin.Enabled.Value;   // the mod off puts the game's own clips back
            if (!want && !_on) { return; }
            Animator a = _anim;
            if (a == null) { a = p.GetComponentInChildren<Animator>(); }
            if (a == null) { return; }
            // A new animator resets all state, including _aoc, so an override built for the old
            // one is never reused.
            if (a != _anim) { Forget(); _anim = a; }   // new player/animator: relearn ownership from whatever is live now

            // While ours is live, keep an eye on it; another mod can swap over ours later.
            if (_on && Time.unscaledTime >= _checkAt)
            {
                // Ownership is re-checked twice a second rather than every frame.
                _checkAt = Time.unscaledTime + 0.5f;
                try { if (!StillPlaying(a) || ForeignOverride(_aoc, true)) { StandDown("another mod replaced or changed its animations."); return; } }
                catch (Exception e) { Plugin.Warn("Classic animations: " + e.Message); }
            }

            // While an actor is active, or the hand holds the hammer or a light, the animations stay untouched.
            bool wantOn = want && !Clash && !Actor.Active && !ModernGear(p);
            // Matching state cancels any pending crossfade wait.
            if (wantOn == _on) { _pending = -1f; return; }
            if (Time.unscaledTime < _nextAt) { return; }

            // A failed load backs off five seconds; with _failed set, Load returns false
            // immediately on later tries.
            if (wantOn && !Load()) { _nextAt = Time.unscaledTime + 5f; return; }

            try
            {
                Snapshot snap = Take(a);
                if (snap.Transition)
                {
                    // A swap during a crossfade can strand two animations under full weight; wait, but never forever.
                    if (_pending < 0f) { _pending = Time.unscaledTime; }
                    // Example: a crossfade first seen at t=10.0 delays the swap until t=10.5, then
                    // it goes ahead mid-transition.
                    if (Time.unscaledTime - _pending < 0.5f) { return; }
                }
                _pending = -1f;
                if (wantOn && !Apply(a)) { return; }   // foreign real override: stand down (Apply decided)
                // Turning off only clears our pairs; _aoc stays on the animator and is reused on
                // the next apply.
                if (!wantOn) { Release(_aoc); }
                Put(a, snap);
                _on = wantOn;
                // Resets the ownership check so it does not fire in the same tick as our own swap.
                _checkAt = Time.unscaledTime + 0.5f;
                Plugin.Dbg(wantOn ? "Classic animations on." : "Classic animations off.");
            }
            catch (Exception e) { Plugin.Warn("Classic animations: " + e.Message); _nextAt = Time.unscaledTime + 5f; }
        }

        // Redirect the mapped clips on a per-animator override controller; that never touches the shared base asset. If the animator already runs an override that assigns any mapped clip, another mod owns it and ours stands down.
        private static bool Apply(Animator a)
        {
            if (_aoc == null)
            {
                RuntimeAnimatorController cur = a.runtimeAnimatorController;
                AnimatorOverrideController theirs = cur as AnimatorOverrideController;
                // Only an existing override that already assigns a mapped clip blocks us; an
                // override of other clips is wrapped and kept.
                if (theirs != null && ForeignOverride(theirs, false)) { StandDown("another mod already changes the same animations."); return false; }
                // Wraps the current controller, so any other override beneath ours keeps working.
                _aoc = new AnimatorOverrideController(cur);
                a.runtimeAnimatorController = _aoc;
            }
            List<KeyValuePair<AnimationClip, AnimationClip>> pairs = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            _aoc.GetOverrides(pairs);
            for (int i = 0; i < pairs.Count; i++)
            {
                AnimationClip orig = pairs[i].Key, repl;
                // Only base clips with a loaded replacement change; all other pairs are written
                // back as they were.
                if (orig != null && Clips.TryGetValue(orig.name, out repl)) { pairs[i] = new KeyValuePair<AnimationClip, AnimationClip>(orig, repl); }
            }
            _aoc.ApplyOverrides(pairs);
            return true;
        }

        // Null only our own pairs: a pair another mod has swapped since our apply is not ours to clear.
        private static void Release(AnimatorOverrideController o)
        {
            if (o == null) { return; }
            List<KeyValuePair<AnimationClip, AnimationClip>> l = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            o.GetOverrides(l);
            for (int i = 0; i < l.Count; i++)
            {
                AnimationClip orig = l[i].Key, repl;
                // A pair is cleared only while it still holds our clip, so another mod's later
                // assignment is left in place.
                if (orig != null && Clips.TryGetValue(orig.name, out repl) && l[i].Value == repl)
                {
                    l[i] = new KeyValuePair<AnimationClip, AnimationClip>(orig, null);
                }
            }
            o.ApplyOverrides(l);
        }
    }
}
