// Host-control API of the stand-in UI (not part of any real library): the host's clicks, drags and typing on the
// uGUI and IMGUI controls, passed on as the engine's input module would, and the screen read back as text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn
{
    public static class Ui
    {
        // ---------------- uGUI ----------------
        static GameObject _over, _lastClick;
        static float _lastAt;
        static int _lastCount;
        static readonly PointerEventData[] _held = new PointerEventData[3];

        // Clicks the first control a person sees with that label (its text, else its object's or picture's name; "label#2" the
        // second), else the IMGUI control with that label or control name in the next OnGUI pass. Button 1 is the right button.
        public static bool Click(string label, int button = 0) => Tap(label, button, 1);
        // Two clicks in a row: the second has clickCount 2.
        public static bool DoubleClick(string label) => Tap(label, 0, 1) && Tap(label, 0, 2);
        static bool Tap(string label, int button, int count)
        {
            var go = Find(label);
            if (go == null) return Queue(label);
            Release(Press(Centre(go), go, button, count));
            return true;
        }
        // Moves the pointer onto the label without pressing (hover descriptions, the wheel over a control).
        public static bool Hover(string label)
        {
            var go = Find(label);
            if (go == null) return false;
            Point(Centre(go), Raycast(Centre(go)) ?? go, new PointerEventData { position = Centre(go) });
            return true;
        }
        // Presses on the label, drags by (dx, dy) screen pixels and lets go.
        public static bool Drag(string label, float dx, float dy, int button = 0)
        {
            var go = Find(label);
            if (go == null) return false;
            var e = Press(Centre(go), go, button);
            Vector2 to = e.position + new Vector2(dx, dy);
            Point(to, Raycast(to) ?? e.pointerEnter, e);
            Move(to, e);
            Release(e);
            return true;
        }

        // Once a frame (the event system's Update): the host's mouse buttons and position.
        internal static void Pointer()
        {
            Vector2 p = Input.mousePosition;
            var hit = Raycast(p);
            for (int b = 0; b < 3; b++)
            {
                if (Input.GetMouseButtonDown(b)) _held[b] = Press(p, hit, b);
                else if (_held[b] != null) Move(p, _held[b]);
                if (Input.GetMouseButtonUp(b) && _held[b] != null) { Release(_held[b]); _held[b] = null; }
            }
            Point(p, hit, new PointerEventData { position = p });
        }

        // With no count given, a press on the same object within 0.3 s of a click counts on from it.
        static PointerEventData Press(Vector2 p, GameObject fallback, int button, int count = 0)
        {
            var hit = Raycast(p) ?? fallback;
            var e = new PointerEventData { button = (PointerEventData.InputButton)button, position = p, pressPosition = p, clickCount = Math.Max(1, count), eligibleForClick = true };
            Point(p, hit, e);
            e.pointerEnter = hit;
            var es = EventSystem.current;
            if (Up<Selectable>(hit) != es.currentSelectedGameObject) es.SetSelectedGameObject(null);
            e.pointerClick = Up<IPointerClickHandler>(hit);
            if (count == 0 && e.pointerClick != null && e.pointerClick == _lastClick && Time.unscaledTime - _lastAt < 0.3f) e.clickCount = _lastCount + 1;
            e.pointerPress = Send<IPointerDownHandler>(hit, h => h.OnPointerDown(e)) ?? e.pointerClick;
            e.pointerDrag = Up<IDragHandler>(hit);
            return e;
        }

        static void Move(Vector2 p, PointerEventData e)
        {
            e.delta = p - e.position;
            e.position = p;
            if (e.pointerDrag && !e.dragging && (p - e.pressPosition).sqrMagnitude >= 100f)
            {
                Send<IBeginDragHandler>(e.pointerDrag, h => h.OnBeginDrag(e), false);
                e.dragging = true;
                e.eligibleForClick = false;
                if (e.pointerPress != e.pointerDrag) { Send<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e), false); e.pointerPress = null; }
            }
            if (e.dragging && e.delta != Vector2.zero) Send<IDragHandler>(e.pointerDrag, h => h.OnDrag(e), false);
        }

        static void Release(PointerEventData e)
        {
            var hit = Raycast(e.position) ?? e.pointerEnter;
            Send<IPointerUpHandler>(e.pointerPress, h => h.OnPointerUp(e), false);
            if (e.eligibleForClick && e.pointerClick && Up<IPointerClickHandler>(hit) == e.pointerClick)
            {
                (_lastClick, _lastAt, _lastCount) = (e.pointerClick, Time.unscaledTime, e.clickCount);
                Send<IPointerClickHandler>(e.pointerClick, h => h.OnPointerClick(e), false);
            }
            if (e.dragging) Send<IEndDragHandler>(e.pointerDrag, h => h.OnEndDrag(e), false);
        }

        // The pointer moves onto hit: exit for what it leaves, enter for what it comes over.
        static void Point(Vector2 p, GameObject hit, PointerEventData e)
        {
            Host.MousePosition = p;
            if (hit == _over) return;
            List<GameObject> was = Chain(_over), now = Chain(hit);
            _over = hit;
            foreach (var g in was) if (!now.Contains(g)) Send<IPointerExitHandler>(g, h => h.OnPointerExit(e), false);
            foreach (var g in now) if (!was.Contains(g)) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(e), false);
        }

        static List<GameObject> Chain(GameObject go)
        {
            var l = new List<GameObject>();
            for (var t = go ? go.transform : null; t != null; t = t.parent) l.Add(t.gameObject);
            return l;
        }

        // Calls every live handler on the object (or on the first one up its parents that has any); errors are logged.
        static GameObject Send<T>(GameObject go, Action<T> f, bool up = true)
        {
            if (up) go = Up<T>(go);
            if (!go) return null;
            foreach (var h in go.GetComponents<T>())
                if (Live(h)) try { f(h); } catch (Exception x) { Debug.LogException(x); }
            return go;
        }
        static GameObject Up<T>(GameObject go)
        {
            for (var t = go ? go.transform : null; t != null; t = t.parent)
                if (t.GetComponents<T>().Any(Live)) return t.gameObject;
            return null;
        }
        static bool Live<T>(T h) => !(h is Behaviour b) || b.isActiveAndEnabled;

        // The topmost graphic under the point that takes the pointer, as the canvas raycaster finds it.
        static GameObject Raycast(Vector2 p)
        {
            GameObject hit = null;
            foreach (var go in All())
            {
                var g = go.GetComponent<Graphic>();
                if (g != null && g.isActiveAndEnabled && g.raycastTarget && Inside(g.rectTransform, p) && Reaches(go, p)) hit = go;
            }
            return hit;
        }
        static bool Inside(RectTransform rt, Vector2 p) => rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, p, null);
        static bool Reaches(GameObject go, Vector2 p)
        {
            for (var t = go.transform; t != null; t = t.parent)
                if (Clipped(t, p) || t.GetComponents<CanvasGroup>().Any(c => c.enabled && !c.blocksRaycasts)) return false;
            return true;
        }
        static bool Clipped(Transform t, Vector2 p) => t.GetComponent<RectMask2D>() is RectMask2D m && m.enabled && !Inside((RectTransform)t, p);

        // Seen by a person: not cut off by a mask and not faded out.
        static bool Seen(GameObject go)
        {
            Vector2 p = Centre(go);
            float a = 1f;
            for (var t = go.transform; t != null; t = t.parent)
            {
                if (Clipped(t, p)) return false;
                foreach (var c in t.GetComponents<CanvasGroup>()) if (c.enabled) a *= c.alpha;
            }
            return a > 0.01f;
        }

        static Vector2 Centre(GameObject go)
        {
            if (!(go.transform is RectTransform rt)) return go.transform.position;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return (c[0] + c[2]) * 0.5f;
        }

        // Every active object under the root canvases, in drawing order (later ones on top).
        static IEnumerable<GameObject> All() => Roots().SelectMany(Tree);
        static IEnumerable<Transform> Roots() => UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.rootCanvas == c).Select(c => c.transform);
        static IEnumerable<GameObject> Tree(Transform t)
        {
            if (!t.gameObject.activeSelf) yield break;
            yield return t.gameObject;
            foreach (Transform c in t) foreach (var g in Tree(c)) yield return g;
        }

        static GameObject Find(string label)
        {
            int h = label.LastIndexOf('#'), n = 1;
            if (h > 0 && int.TryParse(label.Substring(h + 1), out n)) label = label.Substring(0, h); else n = 1;
            var seen = All().Where(Seen).ToList();
            var l = seen.Where(g => g.GetComponent<TMP_Text>() is TMP_Text t && t.isActiveAndEnabled && Same(Shown(t), label)).ToList();
            if (l.Count == 0) l = seen.Where(g => Same(g.name, label) || Same(Icon(g), label)).ToList();
            return l.ElementAtOrDefault(n - 1);
        }
        static string Icon(GameObject go) => go.GetComponent<Image>() is Image i && i.enabled && i.sprite ? i.sprite.name : null;
        static bool Same(string a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        static string Shown(TMP_Text t) => t.Shown(t.text).Trim().Replace("\n", " / ");

        // Types into the selected input field, else the IMGUI field in focus, else the first field of the top window.
        public static bool Type(string text)
        {
            var sel = EventSystem.current.currentSelectedGameObject;
            var f = sel ? sel.GetComponent<TMP_InputField>() : null;
            if (!(f && f.isActiveAndEnabled))
            {
                if (_last.Any(c => c.Kind == "Field")) { _typed += text; return true; }
                f = Windows().Select(w => Tree(w).Select(g => g.GetComponent<TMP_InputField>()).FirstOrDefault(x => x && x.isActiveAndEnabled && Seen(x.gameObject))).LastOrDefault(x => x);
                if (!f) return false;
            }
            f.Type(text);
            return true;
        }

        // Each open window with its texts, [buttons] and {fields=text}, a line per row on the screen;
        // then the IMGUI controls of the last OnGUI pass.
        public static string Dump()
        {
            var sb = new StringBuilder();
            foreach (var w in Windows())
            {
                sb.Append("== ").Append(w.name).Append(" ==\n");
                var items = new List<(Vector2 at, string s)>();
                Items(w, items);
                var line = new List<(Vector2 at, string s)>();
                foreach (var i in items.OrderByDescending(i => i.at.y).Append((new Vector2(0f, float.MinValue), null)))
                {
                    if (line.Count > 0 && line[0].at.y - i.at.y > 10f)
                    {
                        sb.Append(string.Join("  ", line.OrderBy(x => x.at.x).Select(x => x.s))).Append('\n');
                        line.Clear();
                    }
                    line.Add(i);
                }
            }
            if (_last.Count == 0) return sb.ToString();
            sb.Append("== OnGUI ==");
            float y = float.NaN;
            foreach (var c in _last)
            {
                string s = c.Kind == "Field" ? "{" + c.Name + "=" + c.Text + "}" : c.Kind == "Button" ? "[" + c.Text + "]"
                    : c.Kind == "On" ? "[x] " + c.Text : c.Kind == "Off" ? "[ ] " + c.Text : c.Text;
                if (s.Length == 0) continue;
                sb.Append(Math.Abs(c.Rect.y - y) <= 10f ? "  " : "\n").Append(s);
                y = c.Rect.y;
            }
            return sb.Append('\n').ToString();
        }

        // A window: going down from a canvas, the first object holding texts or fields that paints something
        // or holds them in more than one of its children.
        static List<Transform> Windows()
        {
            var r = new List<Transform>();
            foreach (var t in Roots()) foreach (Transform c in t) Window(c, r);
            return r;
        }
        static void Window(Transform t, List<Transform> r)
        {
            if (!Holds(t)) return;
            var inner = t.Cast<Transform>().Where(Holds).ToList();
            if (t.GetComponent<Graphic>() != null || inner.Count != 1) r.Add(t);
            else Window(inner[0], r);
        }
        static bool Holds(Transform t) => Tree(t).Any(g => g.GetComponent<TMP_InputField>() is TMP_InputField f && f.enabled || g.GetComponent<TMP_Text>() is TMP_Text x && x.enabled && Shown(x).Length > 0);

        static void Items(Transform t, List<(Vector2, string)> r)
        {
            var go = t.gameObject;
            if (!go.activeSelf) return;
            var f = go.GetComponent<TMP_InputField>();
            if (f && f.enabled)
            {
                if (Seen(go)) r.Add((Centre(go), "{" + (f.placeholder is TMP_Text h ? Shown(h) + "=" : "") + f.text.Replace("\n", " / ") + (f.isFocused ? "_}" : "}")));
                return;
            }
            var x = go.GetComponent<TMP_Text>();
            string s = x && x.enabled ? Shown(x) : "";
            if (s.Length > 0 && Seen(go)) r.Add((Centre(go), Up<IPointerClickHandler>(Raycast(Centre(go)) ?? go) != null ? "[" + s + "]" : s));
            else if (Icon(go) != null && Seen(go) && Up<IPointerClickHandler>(Raycast(Centre(go)) ?? go) is GameObject b && !b.GetComponentsInChildren<TMP_Text>().Any(y => y.enabled && Shown(y).Length > 0))
                r.Add((Centre(go), "[" + Icon(go) + "]"));
            foreach (Transform c in t) Items(c, r);
        }

        // ---------------- IMGUI ----------------
        sealed class Ctl { public string Kind, Text, Name; public Rect Rect; }
        static List<Ctl> _pass = new List<Ctl>(), _last = new List<Ctl>();
        static string _click, _typed;
        internal static string NextName, Focus;

        static bool Queue(string label)
        {
            if (!_last.Any(c => c.Kind != "Label" && c.Kind != "Box" && (Same(c.Text, label) || Same(c.Name, label)))) return false;
            _click = label;
            return true;
        }

        // Around each OnGUI pass (Host.Frame): the pass starts with the frame's first key press as its event.
        public static void BeginOnGui()
        {
            _ = EventSystem.current;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            var k = Input.Down.FirstOrDefault(x => x < KeyCode.Mouse0);
            Event.current = new Event { type = k != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = k };
        }
        public static void EndOnGui()
        {
            (_last, _pass) = (_pass, _last);
            _pass.Clear();
            _click = _typed = NextName = null;
            Event.current = null;
        }

        // Records a control; true for the button or toggle the host's pending click is on.
        internal static bool Control(string kind, string text, Rect r)
        {
            var c = new Ctl { Kind = kind, Text = text ?? "", Name = NextName, Rect = r };
            NextName = null;
            _pass.Add(c);
            if (_click == null || kind == "Label" || kind == "Box" || !Same(c.Text, _click) && !Same(c.Name, _click)) return false;
            _click = null;
            return true;
        }

        // Records a text field; the one in focus (named by FocusControl, else the first) takes the host's typing.
        internal static string Field(bool area, string text, Rect r, int max)
        {
            var c = new Ctl { Kind = "Field", Text = text ?? "", Name = NextName, Rect = r };
            NextName = null;
            if (_click != null && Same(c.Name, _click)) { Focus = c.Name; _click = null; }
            bool focused = Focus != null ? c.Name == Focus : !_pass.Any(x => x.Kind == "Field");
            _pass.Add(c);
            if (focused && _typed != null)
            {
                foreach (char ch in _typed)
                    if (ch == '\b') c.Text = c.Text.Substring(0, Math.Max(0, c.Text.Length - 1));
                    else if ((ch != '\n' || area) && (max < 0 || c.Text.Length < max)) c.Text += ch;
                _typed = null;
            }
            return c.Text;
        }
    }
}
