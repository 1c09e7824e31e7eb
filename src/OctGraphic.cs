/*
 * Builds its mesh from octagons made by Poly, each moved in or out by a distance. A filled shape
 * is a fan from the centre to an octagon 0.4 inside the rect, then a ring fading to zero alpha 0.4
 * outside it. An outline is three rings: a fade in across the outer edge, a solid band, and a fade
 * out on the inner side.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Quariza.ContentTools
{
    /// <summary>
    /// An octagonal panel with cut corners, filled or outlined, with soft edges.
    /// Drawn as a triangle fan and rings - no textures.
    /// </summary>
    internal sealed class OctGraphic : MaskableGraphic
    {
        private static readonly float Root2 = Mathf.Sqrt(2f);

        public float Cut = 8f;
        public float Edge = 1f;
        public bool Outline;

        private const float Fringe = 0.8f;

        public void Set(float cut, float edge, bool outline)
        {
            Cut = cut;
            Edge = edge;
            Outline = outline;
            // Marks the mesh dirty so it is rebuilt with the new values.
            SetVerticesDirty();
        }

        private Vector2[] Poly(Rect r, float d)
        {
            // A positive d moves every side inward and a negative d moves it outward.
            float xmin = r.xMin + d, xmax = r.xMax - d, ymin = r.yMin + d, ymax = r.yMax - d;
            // c is half the shorter side after the offset, so the cut can never cross over. For a
            // 20 by 10 rect at d 0, c is 5 and a Cut of 8 is clamped to 5.
            float c = Mathf.Max(0f, Mathf.Min(xmax - xmin, ymax - ymin) * 0.5f);
            // Offsetting by d moves each diagonal edge by d, so the cut changes by d times (sqrt 2 -
            // 2) to keep the diagonals parallel. For example, d = 1 takes off about 0.586.
            float cut = Mathf.Clamp(Cut + d * (Root2 - 2f), 0f, c);
            return new[]
            {
                new Vector2(xmin + cut, ymin), new Vector2(xmax - cut, ymin),
                new Vector2(xmax, ymin + cut), new Vector2(xmax, ymax - cut),
                new Vector2(xmax - cut, ymax), new Vector2(xmin + cut, ymax),
                new Vector2(xmin, ymax - cut), new Vector2(xmin, ymin + cut),
            };
        }

        private static int Add(VertexHelper vh, Vector2 p, Color32 c)
        {
            vh.AddVert(new Vector3(p.x, p.y, 0f), c, Vector2.zero);
            // Returns the index of the vertex just added, for use in triangles.
            return vh.currentVertCount - 1;
        }

        /// <summary>
        /// Joins two octagons with matching point counts into a band. Each of the n sides gets two
        /// triangles, so each side's colour blends from ca to cb.
        /// </summary>
        private static void Ring(VertexHelper vh, Vector2[] a, Color32 ca, Vector2[] b, Color32 cb)
        {
            int n = a.Length;
            int[] ia = new int[n], ib = new int[n];
            for (int i = 0; i < n; i++) { ia[i] = Add(vh, a[i], ca); ib[i] = Add(vh, b[i], cb); }
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                vh.AddTriangle(ia[i], ia[j], ib[j]);
                vh.AddTriangle(ia[i], ib[j], ib[i]);
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            // A rect smaller than one unit on either side leaves the mesh empty.
            if (r.width < 1f || r.height < 1f) return;
            Color32 full = color;
            Color32 none = new Color32(full.r, full.g, full.b, 0);
            float fringe = 0.4f;
            if (!Outline)
            {
                Vector2[] o = Poly(r, fringe);
                int c = Add(vh, r.center, full);
                int[] a = new int[o.Length];
                for (int i = 0; i < o.Length; i++) a[i] = Add(vh, o[i], full);
                for (int i = 0; i < o.Length; i++) vh.AddTriangle(c, a[i], a[(i + 1) % o.Length]);
                Ring(vh, o, full, Poly(r, -fringe), none);
                return;
            }
            // The band is at least about 0.9 wide, so the fades on either side always have room.
            float w = Mathf.Max(Edge, 0.90000004f);
            Ring(vh, Poly(r, -fringe), none, Poly(r, fringe), full);
            Ring(vh, Poly(r, fringe), full, Poly(r, w - fringe), full);
            Ring(vh, Poly(r, w - fringe), full, Poly(r, w + fringe), none);
        }
    }
}
