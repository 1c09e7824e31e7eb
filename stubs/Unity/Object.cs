// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour and MonoBehaviour (the engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        static readonly List<(Object o, float t)> Doomed = new List<(Object, float)>();
        static int _ids;
        internal bool Dead;
        int _id = ++_ids;
        string _name = "";
        public HideFlags hideFlags;

        public Object() { All.Add(this); }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override bool Equals(object o) => o is Object b ? this == b : o == null && !this;
        public override int GetHashCode() => _id;
        public static implicit operator bool(Object o) => o is not null && !o.Dead;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !a && !b;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) => Destroy(o, 0f);
        /// <summary>
        /// The object is only queued; nothing dies until RunDestroys runs with Time.time at or past
        /// the due time. Unity destroys a zero-delay object after the current Update loop, before
        /// rendering.
        /// </summary>
        public static void Destroy(Object o, float t) { if (o) Doomed.Add((o, Time.time + t)); }
        public static void DestroyImmediate(Object o) { if (!o) return; if (o is Component c && c.gameObject) c.gameObject.Detach(c); else o.Kill(); }
        /// <summary>
        /// Empty in this stub; Unity marks the object so it survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        internal virtual void Kill() => Dead = true;
        internal static void RunDestroys()
        {
            foreach (var d in Doomed.Where(d => d.t <= Time.time).ToList()) { Doomed.Remove(d); DestroyImmediate(d.o); }
            All.RemoveAll(o => o.Dead);
        }

        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode m) where T : Object => Live<T>().ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>().FirstOrDefault();
        static IEnumerable<T> Live<T>() where T : Object => All.OfType<T>().Where(o => o && (o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy));

        public static T Instantiate<T>(T o) where T : Object => (T)Copy(o, null, false, null);
        public static T Instantiate<T>(T o, Transform parent) where T : Object => (T)Copy(o, parent, false, null);
        public static T Instantiate<T>(T o, Transform parent, bool worldPositionStays) where T : Object => (T)Copy(o, parent, worldPositionStays, null);
        public static T Instantiate<T>(T o, Vector3 position, Quaternion rotation) where T : Object => (T)Copy(o, null, false, (position, rotation));
        public static T Instantiate<T>(T o, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Copy(o, parent, false, (position, rotation));

        // Assets copy shallowly (their setters replace arrays); hierarchies copy deeply with references re-pointed.
        protected virtual Object CloneAsset() { var c = (Object)MemberwiseClone(); c._id = ++_ids; All.Add(c); return c; }
        static Object Copy(Object o, Transform parent, bool stays, (Vector3 p, Quaternion r)? at)
        {
            if (o is not GameObject && o is not Component) { var a = o.CloneAsset(); a.name = o.name + "(Clone)"; return a; }
            var src = o as GameObject ?? ((Component)o).gameObject;
            var map = new Dictionary<object, object>();
            var g = Shell(src, map);
            g.name = src.name + "(Clone)";
            foreach (var kv in map.ToList()) if (kv.Key is Component sc && sc is not Transform) CopyFields(sc, kv.Value, map, 0);
            var t = g.transform;
            if (parent == null || stays) { t.localPosition = src.transform.position; t.localRotation = src.transform.rotation; }
            if (parent != null) t.Reparent(parent, stays, false);
            if (at != null) { t.position = at.Value.p; t.rotation = at.Value.r; }
            g.Refresh();
            return (Object)map[o];
        }
        static GameObject Shell(GameObject s, Dictionary<object, object> map)
        {
            var g = new GameObject(s.name, s.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes) { layer = s.layer, tag = s.tag };
            g.SetSelf(s.activeSelf);
            map[s] = g;
            map[s.transform] = g.transform;
            s.transform.CopyTo(g.transform);
            foreach (var c in s.Comps) if (c != s.transform) map[c] = g.Make(c.GetType(), false);
            foreach (Transform ch in s.transform) Shell(ch.gameObject, map).transform.Reparent(g.transform, false, false);
            return g;
        }
        static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] Serialized(Type t)
        {
            if (Fields.TryGetValue(t, out var fs)) return fs;
            var l = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component) && b != typeof(Object) && b != typeof(object); b = b.BaseType)
            {
                bool engine = Engine(b) || (b.Namespace ?? "").StartsWith("TMPro");
                l.AddRange(b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(f => !f.IsDefined(typeof(NonSerializedAttribute))
                    && (engine || !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Kept(f.FieldType))));
            }
            return Fields[t] = l.ToArray();
        }
        static bool Engine(Type t) => (t.Namespace ?? "").StartsWith("UnityEngine");
        // Serializable data classes; the stand-in game's and engine's count as such.
        static bool Ser(Type t) => t.IsDefined(typeof(SerializableAttribute)) || t.Assembly == typeof(Object).Assembly && (t.Namespace == null || Engine(t));
        // The field types the engine serializes; others keep what the new object's constructor gave them.
        static bool Kept(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsArray ? Kept(t.GetElementType()) : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? Kept(t.GetGenericArguments()[0]) : Ser(t) && !(t.Namespace ?? "").StartsWith("System"));
        static void CopyFields(object s, object d, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Serialized(s.GetType())) f.SetValue(d, CopyValue(f.GetValue(s), map, depth));
            if (s is Behaviour b) ((Behaviour)d).enabled = b.enabled;
        }
        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v is Delegate) return v;
            if (v is Object u) return map.TryGetValue(u, out var m) ? m : u;
            var t = v.GetType();
            if (depth > 10 || t.IsValueType && (t.IsPrimitive || t.IsEnum || Serialized(t).All(f => f.FieldType.IsValueType))) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (v is IList l && t.IsGenericType) { var n = (IList)Activator.CreateInstance(t); foreach (var e in l) n.Add(CopyValue(e, map, depth + 1)); return n; }
            if (v is IDictionary dc) { var n = (IDictionary)Activator.CreateInstance(t); foreach (DictionaryEntry e in dc) n[e.Key] = CopyValue(e.Value, map, depth + 1); return n; }
            if (!t.IsValueType && !Ser(t)) return v;
            var c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }
    }

    public class GameObject : Object
    {
        [ThreadStatic] internal static GameObject Pending;
        internal readonly List<Component> Comps = new List<Component>();
        bool _self = true;
        internal bool Asset;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Make(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform), false);
            foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public bool activeSelf => _self;
        public bool activeInHierarchy => _self && !Asset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(!transform.root.gameObject.Asset);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool v) { if (_self == v) return; _self = v; Refresh(); }
        internal void SetSelf(bool v) => _self = v;

        internal Component Make(Type t, bool wake)
        {
            Pending = this;
            var c = (Component)Activator.CreateInstance(t, true);
            Pending = null;
            c.gameObject = this;
            Comps.Add(c);
            if (wake) Refresh();
            return c;
        }
        public Component AddComponent(Type t) => Make(t, true);
        public T AddComponent<T>() where T : Component => (T)Make(typeof(T), true);

        // Wakes, enables and disables the behaviours of this object and its children to match their state.
        internal void Refresh()
        {
            bool on = activeInHierarchy;
            foreach (var c in Comps.ToArray())
                if (c is Behaviour b && !b.Dead)
                {
                    if (on && !b.Awoken) { b.Awoken = true; Host.Call(b, "Awake"); }
                    if (on && b.enabled && !b.On) { b.On = true; Host.Call(b, "OnEnable"); }
                    else if ((!on || !b.enabled) && b.On) { b.On = false; if (!on && b is MonoBehaviour m) m.StopAllCoroutines(); Host.Call(b, "OnDisable"); }
                }
            foreach (Transform ch in transform.Children.ToArray()) ch.gameObject.Refresh();
        }
        internal void Detach(Component c)
        {
            if (c is Behaviour b && b.On) { b.On = false; Host.Call(b, "OnDisable"); }
            if (c is Behaviour w && w.Awoken) Host.Call(w, "OnDestroy");
            Comps.Remove(c);
            c.Kill();
        }
        internal override void Kill()
        {
            if (Dead) return;
            transform.Reparent(null, false, false);
            Tear();
        }
        void Tear()
        {
            foreach (Transform ch in transform.Children.ToArray()) ch.gameObject.Tear();
            foreach (var c in Comps.ToArray()) if (c is Behaviour b && b.On) { b.On = false; Host.Call(b, "OnDisable"); }
            foreach (var c in Comps.ToArray()) if (c is Behaviour b && b.Awoken) Host.Call(b, "OnDestroy");
            foreach (var c in Comps) c.Dead = true;
            Dead = true;
        }

        public T GetComponent<T>() => Comps.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Comps.OfType<T>().ToArray();
        public void GetComponents<T>(List<T> r) { r.Clear(); r.AddRange(Comps.OfType<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(r, includeInactive); return r.ToArray(); }
        void Collect<T>(List<T> r, bool inactive)
        {
            if (!inactive && !activeInHierarchy) return;
            r.AddRange(Comps.OfType<T>());
            foreach (Transform ch in transform.Children) ch.gameObject.Collect(r, inactive);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
    }

    public class Component : Object
    {
        GameObject _go = GameObject.Pending;
        public GameObject gameObject { get => _go; internal set => _go = value; }
        public Transform transform => _go.transform;
        public override string name { get => _go.name; set => _go.name = value; }
        public bool CompareTag(string t) => _go.CompareTag(t);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public void GetComponents<T>(List<T> r) => _go.GetComponents(r);
        public T GetComponentInChildren<T>() => _go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _go.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool Awoken, On;
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; if (gameObject != null && Awoken) gameObject.Refresh(); } }
        public bool isActiveAndEnabled => On;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Routines = new List<Coroutine>();
        internal bool Started;
        public MonoBehaviour() { Host.Behaviours.Add(this); }
        /// <summary>
        /// The first step runs at once even if the game object is inactive; Unity refuses to start
        /// a coroutine on an inactive game object and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator e) { var c = new Coroutine(e); Routines.Add(c); c.Step(); return c; }
        public void StopAllCoroutines() { foreach (var c in Routines) c.Done = true; Routines.Clear(); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float T; public WaitForSeconds(float seconds) => T = seconds; }

    // A coroutine: a stack of enumerators; a wait is kept until it is over.
    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _s = new Stack<IEnumerator>();
        object _wait;
        float _until;
        int _frame = -1;
        internal bool Done;
        internal Coroutine(IEnumerator e) => _s.Push(e);
        internal void Step()
        {
            if (Done || _frame == Time.frameCount) return;
            _frame = Time.frameCount;
            if (_wait is Coroutine c && !c.Done || _wait is WaitForSeconds && Time.time < _until) return;
            _wait = null;
            while (_s.Count > 0)
            {
                var e = _s.Peek();
                try { if (!e.MoveNext()) { _s.Pop(); continue; } }
                catch (Exception x) { Debug.LogException(x); break; }
                var y = e.Current;
                if (y is IEnumerator n) { _s.Push(n); continue; }
                _wait = y;
                if (y is WaitForSeconds s) _until = Time.time + s.T;
                return;
            }
            Done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly bool _valid;
        internal Scene(bool valid) => _valid = valid;
        public bool IsValid() => _valid;
    }
}
