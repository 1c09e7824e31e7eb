// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility (the engine can't be had here).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;
        Vector3 _lp;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public virtual Vector3 localPosition { get => _lp; set => _lp = value; }
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
        /// <summary>
        /// A root transform always reports sibling index 0 in this stub, and SetSiblingIndex does
        /// nothing without a parent, while Unity orders root objects among the scene's roots.
        /// </summary>
        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int i) { if (_parent == null) return; var l = _parent.Children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var n in path.Split('/')) { t = t.Children.Find(c => c.name == n); if (t == null) return null; }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays) => Reparent(p, worldPositionStays, true);
        internal void Reparent(Transform p, bool stays, bool refresh)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (stays)
            {
                position = wp; rotation = wr;
                if (p != null) { var s = p.lossyScale; localScale = new Vector3(ws.x / s.x, ws.y / s.y, ws.z / s.z); }
                else localScale = ws;
            }
            if (refresh) gameObject.Refresh();
        }
        internal virtual void CopyTo(Transform t) { t._lp = _lp; t.localRotation = localRotation; t.localScale = localScale; }

        public Vector3 position { get => _parent == null ? localPosition : _parent.TransformPoint(localPosition); set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        public Quaternion rotation { get => _parent == null ? localRotation : _parent.rotation * localRotation; set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) { var v = localPosition + localRotation * Vector3.Scale(localScale, p); return _parent == null ? v : _parent.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(localRotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public void Rotate(float x, float y, float z, Space s) { var q = Quaternion.Euler(x, y, z); if (s == Space.Self) localRotation *= q; else rotation = q * rotation; }
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);
    }

    // Position follows the anchors: localPosition = anchor reference point in the parent rect + anchoredPosition.
    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        float _z;

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
        Vector2 AnchorRef { get { var r = ParentRect; var a = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y)); return r.position + Vector2.Scale(a, r.size); } }
        public override Vector3 localPosition
        {
            get { var a = AnchorRef + anchoredPosition; return new Vector3(a.x, a.y, _z); }
            set { anchoredPosition = (Vector2)value - AnchorRef; _z = value.z; }
        }
        public Rect rect
        {
            get
            {
                var s = parent is RectTransform || !IsCanvas ? Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta : new Vector2(Screen.width, Screen.height);
                return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y);
            }
        }
        bool IsCanvas => gameObject.Comps.Exists(c => c.GetType().Name == "Canvas");
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetWorldCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); c[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            c[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); c[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal override void CopyTo(Transform t)
        {
            base.CopyTo(t);
            var r = (RectTransform)t;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta; r._z = _z;
        }
    }

    // Screen-space overlay: screen pixels are world units, so the camera is not needed.
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera is ignored, and the method always returns true in this stub. Unity uses
            // the camera for camera and world canvases, and returns false when the screen ray
            // misses the rectangle's plane.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        /// <summary>
        /// The camera is ignored here too, so the point is always mapped as if the canvas were a
        /// screen-space overlay.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
    }
}
