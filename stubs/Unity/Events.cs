// Stand-in for UnityEngine.Events' UnityEvent and UnityAction (the engine can't be had here).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners added at run time are not copied with their object, as in the engine.
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> _l = new List<UnityAction>();
        public void AddListener(UnityAction a) => _l.Add(a);
        public void Invoke() { foreach (var a in _l.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        [NonSerialized] readonly List<UnityAction<T0>> _l = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _l.Add(a);
        public void Invoke(T0 v) { foreach (var a in _l.ToArray()) a(v); }
    }
}
