using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Each recording's path, drawn as little dashes strung along the ground, as GL quads in the
    // world pass.
    internal static class PathLines
    {
        /// <summary>
        /// Each dash is 0.16 m long followed by a 0.2 m gap and is 0.056 m wide (twice HalfWidth).
        /// </summary>
        private const float DashLength = 0.16f, Period = 0.36f, HalfWidth = 0.028f;   // little raised pills
        private const float ShowRange = 90f;   // path pieces inside this radius are drawn
        private const float Lift = 0.06f;      // just above the ground, so the terrain does not swallow them
        private static Material _mat;
        private static bool _tried;

        // these paths are static data -- project them once per recording, not every frame
        private static readonly Dictionary<LoopData, Vector3[]> Cache = new Dictionary<LoopData, Vector3[]>();

        private static Vector3[] PathOf(LoopData d)
        {
            Vector3[] p;
            if (Cache.TryGetValue(d, out p)) return p;
            List<Vector3> pts = new List<Vector3>();
            float dur = Mathf.Max(0.01f, d.Duration);
            // At most about 700 samples per recording, but never closer than 0.2 s; for example a
            // 280 s recording samples every 0.4 s and anything under 140 s every 0.2 s.
            float step = Mathf.Max(0.2f, dur / 700f);   // enough frames to track the curve, not an unbounded number
            Vector3 last = Vector3.zero;
            for (float t = 0f; ; t += step)
            {
                // The last sample is clamped to exactly the duration, so the path always ends at
                // the final pose.
                float at = Mathf.Min(t, dur);
                Vector3 v = LoopInstance.RootAt(d, at);
                // 0.0025 is 0.05 m squared, so points closer than 5 cm to the previous kept point
                // are dropped.
                if (pts.Count == 0 || (v - last).sqrMagnitude > 0.0025f) { pts.Add(v); last = v; }   // skip points that barely moved
                if (at >= dur) break;
            }
            p = pts.ToArray();
            // The cache is keyed on the LoopData object itself, so a reloaded recording gets a
            // fresh entry and old ones only go on a clear.
            if (Cache.Count > 200) Cache.Clear();   // per-project recordings can churn; a full clear is good enough
            Cache[d] = p;
            return p;
        }

        private static Material Mat()
        {
            if (_mat != null) return _mat;
            // Shader lookup is tried once; after a failure the paths stay off with no further
            // searches.
            if (_tried) return null;
            _tried = true;
            string[] tries = { "Hidden/Internal-Colored", "Sprites/Default", "UI/Default" };
            foreach (string n in tries)
            {
                Shader sh = Shader.Find(n);
                if (sh == null) continue;
                _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _mat.SetInt("_ZWrite", 0);
                _mat.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                return _mat;
            }
            Plugin.Warn("No shader found to draw the path lines; they are off.");
            return null;
        }

        // the paths of the placed recordings, and of the hammer's ghost while its key is held
        public static void Draw()
        {
            bool show = Plugin.ShowPaths != null && Plugin.ShowPaths.Value && Instances.Any;
            LoopData pvPath = null;
            Vector3 pvO = Vector3.zero; Quaternion pvY = Quaternion.identity;
            bool pv = Plugin.GhostPathKey != null && Plugin.KeysHeld(Plugin.GhostPathKey.Value) && GhostScrub.PathPose(out pvPath, out pvO, out pvY);
            if (!show && !pv) return;

            Camera cam = Camera.current;
            // Draw may be called for every camera; only the main camera gets the lines.
            if (cam == null || cam != Camera.main) return;
            Material m = Mat();
            if (m == null) return;
            Vector3 eye = cam.transform.position;
            Vector3 view = cam.transform.forward;
            float near = ShowRange * ShowRange;
            // At most 6000 dashes per frame across all paths together; once spent, the remaining
            // paths are cut short.
            int budget = 6000;
            bool began = false;

            // which recordings to draw, with their anchors
            List<LoopData> paths = new List<LoopData>();
            List<Vector3> oAt = new List<Vector3>();
            List<Quaternion> rAt = new List<Quaternion>();
            if (show)
                foreach (Placed p in Instances.List)
                {
                    paths.Add(p.Inst.Data); oAt.Add(p.Inst.Origin); rAt.Add(p.Inst.Yaw);
                }
            if (pv) { paths.Add(pvPath); oAt.Add(pvO); rAt.Add(pvY); }
            for (int k = 0; k < paths.Count; k++)
            {
                Vector3[] local = PathOf(paths[k]);
                if (local.Length < 2) continue;
                Vector3 origin = oAt[k];
                Quaternion r = rAt[k];
                float acc = 0f;     // world distance along the path, for the dash pattern
                Vector3 a = origin + Vector3.up * Lift + r * local[0];
                for (int i = 1; i < local.Length && budget > 0; i++)
                {
                    Vector3 b = origin + Vector3.up * Lift + r * local[i];
                    float seg = Vector3.Distance(a, b);
                    float accB = acc + seg;
                    // Range is tested on the segment start only, so a segment that starts inside
                    // 90 m is drawn whole.
                    if ((a - eye).sqrMagnitude <= near && seg > 1e-4f)
                    {
                        Vector3 along = (b - a) / seg;   // unit direction of the segment
                        Vector3 over = Vector3.Cross(along, view);
                        // A segment pointing straight along the view has no sideways width, so it
                        // is skipped.
                        if (over.sqrMagnitude > 1e-6f)
                        {
                            over = over.normalized * HalfWidth;
                            if (!began)
                            {
                                began = true;
                                GL.PushMatrix();
                                m.SetPass(0);
                                GL.Begin(GL.QUADS);
                                GL.Color(new Color(1f, 1f, 1f, 0.95f));
                            }
                            for (float d = acc; d < accB && budget > 0;)
                            {
                                // The phase comes from distance along the whole path, so dashes
                                // run on across segment joins.
                                float phase = d % Period;
                                if (phase < DashLength)
                                {
                                    // The step has a floor of 1e-4 so float rounding can never
                                    // stall the loop at one distance.
                                    float seen = Mathf.Max(1e-4f, Mathf.Min(DashLength - phase, accB - d));
                                    Vector3 p0 = a + along * (d - acc);
                                    Vector3 p1 = a + along * (d + seen - acc);
                                    GL.Vertex(p0 - over); GL.Vertex(p0 + over); GL.Vertex(p1 + over); GL.Vertex(p1 - over);
                                    --budget;
                                    d += seen;
                                }
                                else d += Mathf.Max(1e-4f, Mathf.Min(Period - phase, accB - d));
                            }
                        }
                    }
                    acc = accB;
                    a = b;
                }
            }
            // The GL block is opened only on the first dash, so a frame with nothing in range
            // makes no GL calls.
            if (began) { GL.End(); GL.PopMatrix(); }
        }
    }
}
