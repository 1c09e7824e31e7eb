/*
 * Provides two UI pieces: a hover handler that swaps a row's background and text colors and
 * toggles its remove button, and a graphic whose mesh and clicks come from callbacks. The graph's
 * static helpers append colored quads, lines and discs to a VertexHelper, negating every y before
 * adding vertices. A caller assigns Paint, then calls Redraw to mark vertices dirty so the mesh is
 * rebuilt through OnPopulateMesh.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.ContentTools
{
    // GUI- A list row that highlights its background and text and shows its remove button while hovered.
    internal sealed class RampRowHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Image Bg;
        public TMP_Text Txt;
        public GameObject Delete;
        public Color Idle = Color.clear;
        public Color Lit = new Color(0.00f, 0.00f, 0.00f, 1.00f);
        public Color TxtIdle = Color.white;
        public Color TxtLit = Color.green;

        public void OnPointerEnter(PointerEventData e) => Set(true);

        public void OnPointerExit(PointerEventData e) => Set(false);

        /// <summary>
        /// Resetting on disable keeps a row hidden while hovered from coming back lit with its
        /// button shown.
        /// </summary>
        private void OnDisable() => Set(false);

        private void Set(bool on)
        {
            if (Bg != null) Bg.color = on ? Lit : Idle;
            if (Txt != null) Txt.color = on ? TxtLit : TxtIdle;
            if (Delete != null) Delete.SetActive(on);
        }
    }

    // GUI- A custom-drawn graph. Painting and mouse down are handed to the Paint and Down callbacks.
    internal sealed class RampGraph : MaskableGraphic, IPointerDownHandler
    {
        public Action<PointerEventData> Down;
        public Action<VertexHelper> Paint;

        public void OnPointerDown(PointerEventData e)
        {
            if (Down != null) Down(e);
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Clearing first means Paint always starts from an empty mesh; with no Paint set the
            // graph draws nothing.
            vh.Clear();
            if (Paint != null) Paint(vh);
        }

        public void Redraw() => SetVerticesDirty();

        private static Vector2 FlipY(float x, float y) { return new Vector2(x, -y); }

        public static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 col)
        {
            // New triangle indices are offset by vertices already in the buffer, so many shapes
            // share one mesh; corners a, b, c, d form triangles a-b-c and a-c-d.
            int i = vh.currentVertCount;
            vh.AddVert(a, col, Vector2.zero);
            vh.AddVert(b, col, Vector2.zero);
            vh.AddVert(c, col, Vector2.zero);
            vh.AddVert(d, col, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        public static void Rect(VertexHelper vh, float x, float y, float w, float h, Color32 col)
        {
            Quad(vh, FlipY(x, y), FlipY(x + w, y), FlipY(x + w, y + h), FlipY(x, y + h), col);
        }

        public static void Line(VertexHelper vh, float x0, float y0, float x1, float y1, float width, Color32 col)
        {
            Vector2 dir = new Vector2(x1 - x0, y1 - y0);
            float len = dir.magnitude;
            // Zero-length segments are skipped, which also avoids dividing by zero below.
            if (len < 0.0001f) return;
            // Half-width offset perpendicular to the segment: from (0,0) to (10,0) with width 2,
            // px is 0 and py is 1, a band from y -1 to 1 before the flip.
            float px = (-dir.y / len) * width * 0.5f;
            float py = (dir.x / len) * width * 0.5f;
            Quad(vh, FlipY(x0 + px, y0 + py), FlipY(x1 + px, y1 + py),
                     FlipY(x1 - px, y1 - py), FlipY(x0 - px, y0 - py), col);
        }

        public static void Disc(VertexHelper vh, float cx, float cy, float r, int sides, Color32 col)
        {
            int i = vh.currentVertCount;
            vh.AddVert(FlipY(cx, cy), col, Vector2.zero);
            for (int i2 = 0; i2 < sides; i2++)
            {
                // Angles are shifted by half a step; with 4 sides the corners sit at 45, 135, 225
                // and 315 degrees.
                float a = ((i2 + 0.5f) / sides) * Mathf.PI * 2f;
                vh.AddVert(FlipY(cx + Mathf.Cos(a) * r, cy + Mathf.Sin(a) * r), col, Vector2.zero);
            }
            // The modulo joins the last rim vertex back to the first, closing the fan.
            for (int i2 = 0; i2 < sides; i2++)
                vh.AddTriangle(i, i + 1 + i2, i + 1 + ((i2 + 1) % sides));
        }
    }
}
