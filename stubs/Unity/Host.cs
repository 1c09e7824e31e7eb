// Host-control API of the stand-in engine (not part of any real library): the frame loop and the host's input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    public static class Host
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<(KeyCode k, bool down)> Keys = new List<(KeyCode, bool)>();
        static float _wheel;
        static string _typed = "";
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        public static Vector3 MousePosition { get => Input.mousePosition; set => Input.mousePosition = value; }
        public static void KeyDown(KeyCode k) => Keys.Add((k, true));
        public static void KeyUp(KeyCode k) => Keys.Add((k, false));
        public static void MouseDown(int button) => KeyDown(KeyCode.Mouse0 + button);
        public static void MouseUp(int button) => KeyUp(KeyCode.Mouse0 + button);
        public static void Wheel(float y) => _wheel += y;
        public static void TypeString(string s) => _typed += s;
        // Marks a hierarchy as a prefab asset: outside any scene, never woken.
        public static GameObject AsPrefab(GameObject g) { g.Asset = true; g.Refresh(); return g; }

        public static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }
        public static void Frame()
        {
            foreach (var (k, down) in Keys)
                if (down) { Input.Held.Add(k); Input.Down.Add(k); }
                else if (Input.Held.Remove(k)) Input.Up.Add(k);
            Keys.Clear();
            Input.Scroll = new Vector2(0f, _wheel); _wheel = 0f;
            Input.inputString = _typed; _typed = "";
            Time.frameCount++;
            // Every frame advances time by exactly 1/60 s here, unlike Unity, where the deltas
            // follow the real time between frames.
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += 1f / 60f;
            Time.deltaTime = Mathf.Min(1f / 60f, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;

            var all = Behaviours.ToArray();
            foreach (var b in all) if (b.On && !b.Started) { b.Started = true; if (Call(b, "Start") is IEnumerator e) b.StartCoroutine(e); }
            // FixedUpdate runs exactly once a frame in this stub; Unity runs it zero or more times
            // a frame to keep a fixed time step.
            Pass(all, "FixedUpdate");
            Pass(all, "Update");
            AudioSource.Pump();
            foreach (var b in all)
                if (!b.Dead) foreach (var c in b.Routines.ToArray()) { c.Step(); if (c.Done) b.Routines.Remove(c); }
            Pass(all, "LateUpdate");
            Ui.BeginOnGui();
            Pass(all, "OnGUI");
            Ui.EndOnGui();
            Camera.current = Camera.main;
            Pass(all, "OnRenderObject");
            Camera.current = null;
            UnityEngine.Object.RunDestroys();
            Behaviours.RemoveAll(b => b.Dead);
            Input.Down.Clear(); Input.Up.Clear();
        }
        static void Pass(MonoBehaviour[] all, string m) { foreach (var b in all) if (b.On && b.Started) Call(b, m); }

        // Calls a lifecycle method (private ones too) by name; an exception is logged and the loop goes on.
        internal static object Call(object o, string name, params object[] args)
        {
            var t = o.GetType();
            if (!Methods.TryGetValue((t, name), out var mi))
            {
                for (var b = t; mi == null && b != null; b = b.BaseType)
                    mi = Array.Find(b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly), x => x.Name == name && x.GetParameters().Length == args.Length);
                Methods[(t, name)] = mi;
            }
            try { return mi?.Invoke(o, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
        }
    }
}
