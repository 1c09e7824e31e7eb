/*
 * Renders the character from a recording's body data into small square pictures spread across its
 * length, and into a larger live preview at any chosen time. Step fills a Set a few pictures per
 * call, and Live renders one preview on request. Both go through Setup for the camera, light and
 * render texture, Pose to build, cache and pose one rig per segment, and Aim to place the camera
 * and build the recording's lasting pieces. The rigs and the built pieces belong to one recording
 * id at a time. Release tears all of it down once a set is finished.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    // The pictures on the speed ramp's points: the character posed by the body data at the time of that point.
    //
    // They are taken with a copy of the rig far overhead, on its own camera and light, all on a layer nothing
    // else is seen by, and the camera itself stays disabled. So taking them doesn't change what the world looks like.
    internal static class RampThumbs
    {
        /// <summary>
        /// Count is the number of pictures in a set, and Px is their width and height.
        /// </summary>
        internal const int Count = 48;
        internal const int Px = 128;
        /// <summary>
        /// Used for the camera's and the light's culling masks and for every rig and structure
        /// object, which keeps them out of the main view.
        /// </summary>
        private const int Layer = 31;

        /// <summary>
        /// Next is the index of the next picture to draw. Step also sets it straight to Count when
        /// there is no data or drawing fails, so a set is never retried.
        /// </summary>
        internal sealed class Set { public Texture2D[] T = new Texture2D[Count]; public int Next; public bool Done { get { return Next >= Count; } } }

        private static readonly Dictionary<string, Set> Sets = new Dictionary<string, Set>();
        private static readonly List<string> Order = new List<string>();
        private static GameObject _camGo, _lightGo;
        private static Camera _cam;
        private static RenderTexture _rt;
        /// <summary>
        /// Keyed by segment index, which only means something for the recording held in _rigsFor,
        /// so Setup clears them when the recording changes.
        /// </summary>
        private static readonly Dictionary<int, TemplateRig> Rigs = new Dictionary<int, TemplateRig>();
        private static string _rigsFor;
        /// <summary>
        /// Set to true after each picture is drawn; nothing in this class sets it back.
        /// </summary>
        internal static bool Changed;
        /// <summary>
        /// The live preview has its own 640x360 texture, separate from the 128 px one the pictures
        /// use.
        /// </summary>
        private static RenderTexture _live;

        internal static Set Get(RecEntry e)
        {
            if (e == null) return null;
            Set s;
            if (!Sets.TryGetValue(e.Meta.Id, out s))
            {
                s = new Set();
                Sets[e.Meta.Id] = s;
                // Eviction follows the order sets were first requested, not when they were last
                // used. For example, after requests for A, B, C, D and then E, the set for A is
                // dropped even if A was just shown.
                Order.Add(e.Meta.Id);
                while (Order.Count > 4) Drop(Order[0]);
            }
            return s;
        }

        private static void Drop(string id)
        {
            Set s;
            if (Sets.TryGetValue(id, out s))
            {
                // The pictures are Unity objects, so they are destroyed here rather than left to
                // the garbage collector.
                foreach (Texture2D t in s.T) if (t != null) UnityEngine.Object.Destroy(t);
                Sets.Remove(id);
            }
            Order.Remove(id);
        }

        // A few of them each frame: drawing all 48 at once would hitch the frame that did it.
        internal static void Step(RecEntry e, int budget)
        {
            Set s = Get(e);
            if (s == null || s.Done) return;
            LoopData d = Library.Body(e);
            // With nothing to pose, the set is marked done and its pictures stay null.
            if (d == null || d.Segments.Count == 0) { s.Next = Count; return; }
            try
            {
                // Called every time, because Release after the last finished set destroyed the
                // camera.
                Setup(e.Meta.Id);
                while (budget-- > 0 && !s.Done)
                {
                    // Spreads the pictures evenly from 0 to just short of the end. For a Duration
                    // of 10 s, picture 0 is at 0 s, picture 1 at about 0.213 s and picture 47 at
                    // 9.999 s.
                    float t = s.Next / (float)(Count - 1) * Mathf.Max(0.001f, d.Duration - 0.001f);
                    // Draw returns null when nothing can be posed; that slot stays empty but still
                    // counts as drawn.
                    s.T[s.Next] = Draw(d, t);
                    s.Next++;
                    Changed = true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Speed ramp pictures: " + ex.Message);
                // After a failure the rest of the slots stay null and the set counts as done.
                s.Next = Count;
            }
            if (s.Done) { Plugin.Dbg("Speed ramp pictures of '" + e.Meta.Name + "': all " + Count + " drawn."); Release(); }
        }

        private static void Setup(string id)
        {
            // A new recording drops the old rigs, because their segment indexes would point into
            // the wrong data; the camera is kept.
            if (_rigsFor != id) { ClearRigs(); _rigsFor = id; }
            if (_cam != null) return;
            _camGo = new GameObject("ContentToolsRampCamera");
            _cam = _camGo.AddComponent<Camera>();
            // Disabled so Unity never draws it on its own; it only renders on the explicit Render
            // calls.
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.10f, 0.09f, 0.09f, 1f);
            _cam.cullingMask = 1 << Layer;
            _cam.fieldOfView = 26f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 30f;
            // Starts 4.6 m along +z from a point 0.95 m above At, looking back at it. Aim moves it
            // again before every render.
            Vector3 at = At + Vector3.up * 0.95f;
            _camGo.transform.position = at + Vector3.forward * 4.6f + Vector3.up * 0.09f;
            _camGo.transform.LookAt(at);

            _lightGo = new GameObject("ContentToolsRampLight");
            Light l = _lightGo.AddComponent<Light>();
            l.type = LightType.Directional;
            l.cullingMask = 1 << Layer;
            l.intensity = 1.10f;
            _lightGo.transform.rotation = Quaternion.Euler(30f, 200f, 0f);

            // Includes a 24-bit depth buffer so the rig draws with correct depth.
            _rt = new RenderTexture(Px, Px, 24, RenderTextureFormat.ARGB32);
            _cam.targetTexture = _rt;
        }

        private static void ClearRigs()
        {
            foreach (TemplateRig r in Rigs.Values) if (r != null) r.Destroy();
            Rigs.Clear();
        }

        internal static void Release()
        {
            ClearRigs();
            _rigsFor = null;
            // The preview structure is torn down too, so the next preview builds it again.
            if (_structure != null) { LoopPieces.DestroyStructure(_structure); _structure = null; _structFor = null; }
            if (_camGo != null) UnityEngine.Object.Destroy(_camGo);
            if (_lightGo != null) UnityEngine.Object.Destroy(_lightGo);
            // Release frees the GPU memory before the object itself is destroyed.
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            if (_live != null) { _live.Release(); UnityEngine.Object.Destroy(_live); _live = null; }
            _lightGo = null; _camGo = null; _cam = null; _rt = null;
        }

        // Whether the recording has building pieces that stay to its end.
        internal static bool HasPieces(RecEntry e)
        {
            LoopData d = e != null ? Library.Body(e) : null;
            if (d == null) return false;
            // Uses the same End < 0 test that Aim uses to choose which pieces to build.
            foreach (LoopPiece p in d.Pieces) if (p.End < 0) return true;
            return false;
        }

        // 0: the figure alone; 1: the settlement it rebuilds; 2: the figure with that settlement.
        private static void Aim(string id, LoopData d, int mode)
        {
            Vector3 at = At + Vector3.up * 0.95f;
            float dist = 4.6f;
            // The recording's own building is built once, off to the side like the figure.
            if ((mode != 0 && _structure == null) || (_structure != null && _structFor != id))
            {
                // A structure is built when a mode needs one and none exists, or when the existing
                // one belongs to another recording. In that second case it is replaced even in
                // mode 0, and then hidden below.
                if (_structure != null) { LoopPieces.DestroyStructure(_structure); _structure = null; }
                var drop = new List<LoopPiece>();
                foreach (LoopPiece p in d.Pieces) if (p.End < 0) drop.Add(p);
                if (drop.Count > 0)
                {
                    // Built at At so it stands where the figure is posed.
                    _structure = LoopPieces.BuildStructure(drop, At, Quaternion.identity, true);
                    _structFor = id;
                    if (_structure != null)
                    {
                        foreach (Transform t in _structure.GetComponentsInChildren<Transform>(true))
                            t.gameObject.layer = Layer;
                        bool first = false;
                        foreach (Renderer r in _structure.GetComponentsInChildren<Renderer>(true))
                        {
                            // The first renderer's bounds start the union, and every later one
                            // grows it.
                            if (!first) { _structBounds = r.bounds; first = true; }
                            else _structBounds.Encapsulate(r.bounds);
                        }
                        Plugin.Dbg("Speed ramp preview: built " + drop.Count + " building piece(s) of '" + id + "' for the preview.");
                    }
                }
            }
            if (_structure != null) _structure.SetActive(mode != 0);
            if (mode != 0 && _structure != null)
            {
                Bounds b = _structBounds;
                // In mode 2, a 0.8 x 1.9 x 0.8 m box around the figure is added so both fit in the
                // frame.
                if (mode == 2) b.Encapsulate(new Bounds(at, new Vector3(0.8f, 1.9f, 0.8f)));
                at = b.center;
                float extent = Mathf.Max(1f, b.extents.magnitude);
                // Backs off until a sphere of radius extent fits within half the 26° view, with 5%
                // spare, and never comes closer than 4.6 m. For an extent of 5, that is 5 / sin
                // 13° × 1.05 ≈ 23.3 m, and the far plane becomes 23.3 + 10 + 30 = 63.3 m.
                dist = Mathf.Max(4.6f, extent / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f);
                _cam.farClipPlane = dist + extent * 2f + 30f;
            }
            else _cam.farClipPlane = 30f;
            // Always looks from the +z side, raised by 2% of the distance.
            _camGo.transform.position = at + Vector3.forward * dist + Vector3.up * (dist * 0.02f);
            _camGo.transform.LookAt(at);
        }

        private static GameObject _structure;
        private static string _structFor;
        private static Bounds _structBounds;

        private static void ShowCharacter(bool on)
        {
            // This only hides rigs. It is used after Pose has shown the current one, when mode 1
            // shows just the settlement.
            foreach (var kv in Rigs)
                if (kv.Value != null && kv.Value.Root != null && !on) kv.Value.Root.SetActive(false);
        }

        // What the speed ramp's preview shows: the body at one time through that recording.
        // mode: 0 = the body alone; 1 = only the settlement it was made in, built from the recording's
        // building pieces; 2 = the body together with that settlement.
        internal static UnityEngine.Texture Live(RecEntry e, float t, int mode = 0)
        {
            LoopData d = e != null ? Library.Body(e) : null;
            if (d == null || d.Segments.Count == 0) return null;
            try
            {
                Setup(e.Meta.Id);
                if (_live == null) _live = new RenderTexture(640, 360, 24, RenderTextureFormat.ARGB32);
                // Keeps the time inside the recording, the same way Step limits its sample times.
                if (!Pose(d, Mathf.Clamp(t, 0f, Mathf.Max(0.001f, d.Duration - 0.001f)))) return null;
                Aim(e.Meta.Id, d, mode);
                if (mode == 1) ShowCharacter(false);        // only the settlement is shown
                _cam.targetTexture = _live;
                _cam.Render();
                // Puts the picture target back after rendering into the preview texture.
                _cam.targetTexture = _rt;
                return _live;
            }
            catch (Exception ex) { Plugin.Warn("Speed ramp preview: " + ex.Message); return null; }
        }

        private static Texture2D Draw(LoopData d, float t)
        {
            if (!Pose(d, t)) return null;
            Aim(_rigsFor, d, 0);
            _cam.targetTexture = _rt;
            _cam.Render();
            // ReadPixels copies from RenderTexture.active, so _rt is made active for the copy and
            // the previous target is restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = _rt;
            // Each picture is a new texture owned by its Set and destroyed in Drop.
            var tex = new Texture2D(Px, Px, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0, 0, Px, Px), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            return tex;
        }

        // Poses the rig copy of the segment this moment of the recording falls in, and shows only that copy.
        private static bool Pose(LoopData d, float t)
        {
            int seg = 0;
            // Picks the last segment whose Start is at or before t. With Starts of 0, 4 and 9 and
            // t = 5, that is segment 1. A time before every Start stays on segment 0.
            for (int i = 0; i < d.Segments.Count; i++) if (d.Segments[i].Start <= t) seg = i;
            LoopSegment s = d.Segments[seg];
            if (s.Tpl == null || s.Keys.Count == 0)
            {
                // this segment has nothing to show: the first one that does is used instead
                LoopSegment any = IconRender.FirstVisible(d);
                if (any == null) return false;
                s = any;
                seg = d.Segments.IndexOf(any);
            }
            TemplateRig rig;
            if (!Rigs.TryGetValue(seg, out rig) || rig == null)
            {
                // Built once per segment index, scaled by BodyScale, moved onto the private layer,
                // and hidden until it is chosen.
                rig = TemplateRig.Build(s.Tpl, false);
                if (rig == null) return false;
                if (Mathf.Abs(d.BodyScale - 1f) > 0.001f) rig.Root.transform.localScale *= d.BodyScale;
                foreach (Transform x in rig.Root.GetComponentsInChildren<Transform>(true)) x.gameObject.layer = Layer;
                rig.Root.SetActive(false);
                Rigs[seg] = rig;
            }
            // Only the chosen segment's rig stays visible.
            foreach (var kv in Rigs) if (kv.Value != null && kv.Value.Root != null) kv.Value.Root.SetActive(kv.Key == seg);

            IReadOnlyList<LoopKey> ks = s.Keys;
            // i0 becomes the last key at or before t.
            int i0 = 0;
            while (i0 + 1 < ks.Count && ks[i0 + 1].T <= t) i0++;
            LoopKey a = ks[i0], bk = i0 + 1 < ks.Count ? ks[i0 + 1] : null;
            // For keys at 1.0 s and 1.5 s and t = 1.2 s, the blend is 0.4. With no later key, or
            // two keys at the same time, it is 0.
            float blend = (bk != null && bk.T > a.T) ? Mathf.Clamp01((t - a.T) / (bk.T - a.T)) : 0f;
            // posed off to the side, turned a little towards the camera
            rig.Apply(a, bk, blend, At, Quaternion.identity);
            // After Apply, the root is set to At and turned 25°, whatever placement Apply gave it.
            rig.Root.transform.SetPositionAndRotation(At, Quaternion.Euler(0f, 25f, 0f));
            rig.ApplyCloth(t);
            return true;
        }

        /// <summary>
        /// 6000 m straight up, where the figure, the structure and the camera all sit.
        /// </summary>
        private static readonly Vector3 At = new Vector3(0f, 6000f, 0f);
    }
}
