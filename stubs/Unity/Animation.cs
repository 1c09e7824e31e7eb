// Stand-in for UnityEngine's Animator, animator controllers and AnimationClip (the engine can't be had here; parameters and states are kept, nothing moves).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate }

    public class AnimationClip : Object
    {
        public float length = 1f;
    }

    public class RuntimeAnimatorController : Object
    {
        internal AnimationClip[] Clips = new AnimationClip[0];
        public virtual AnimationClip[] animationClips => Clips;
    }

    // Wraps a controller; each of its clips may be replaced by another.
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> _over = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        AnimationClip[] Base => runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : new AnimationClip[0];
        public override AnimationClip[] animationClips => Base.Select(c => _over.TryGetValue(c, out var o) && o != null ? o : c).ToArray();
        public AnimationClip this[AnimationClip clip] { get => clip != null && _over.TryGetValue(clip, out var o) ? o : null; set => _over[clip] = value; }
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> overrides)
        {
            overrides.Clear();
            foreach (var c in Base) overrides.Add(new KeyValuePair<AnimationClip, AnimationClip>(c, this[c]));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> overrides) { foreach (var kv in overrides) if (kv.Key != null) _over[kv.Key] = kv.Value; }
    }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        internal int Hash, Tag;
        internal float Time, Length;
        public int fullPathHash => Hash;
        public float normalizedTime => Time;
        public bool IsTag(string tag) => Tag == Animator.StringToHash(tag);
    }

    // Parameters are declared by the first Set/Reset of a name; Play switches the state at once. StateTags gives states their tags.
    public class Animator : Behaviour
    {
        static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        readonly List<AnimatorControllerParameter> _params = new List<AnimatorControllerParameter>();
        readonly Dictionary<int, object> _v = new Dictionary<int, object>();
        internal readonly Dictionary<int, string> StateTags = new Dictionary<int, string>();
        RuntimeAnimatorController _ctrl;
        float[] _weights = { 1f };
        AnimatorStateInfo[] _state = new AnimatorStateInfo[1];
        public float speed = 1f;
        public AnimatorCullingMode cullingMode;
        public bool isInitialized => gameObject.activeInHierarchy && _ctrl != null;
        public int layerCount => _weights.Length;

        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            Names[(int)h] = name;
            return (int)h;
        }
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _ctrl;
            set { _ctrl = value; foreach (var k in _v.Keys.ToList()) _v[k] = _v[k] is float ? 0f : _v[k] is int ? 0 : (object)false; _state = new AnimatorStateInfo[layerCount]; }
        }
        public AnimatorControllerParameter[] parameters => _params.ToArray();
        void Set(int id, object v, AnimatorControllerParameterType t)
        {
            // An id not yet known becomes a new parameter in this stub, typed by whichever setter
            // first used it; Unity takes parameters only from the controller and logs a warning
            // when a set names one it lacks.
            if (!_params.Exists(p => p.nameHash == id)) _params.Add(new AnimatorControllerParameter { name = Names.TryGetValue(id, out var n) ? n : id.ToString(), type = t });
            _v[id] = v;
        }
        T Get<T>(int id) => _v.TryGetValue(id, out var v) && v is T t ? t : default;
        public void SetFloat(string n, float v) => SetFloat(StringToHash(n), v);
        public void SetFloat(int id, float v) => Set(id, v, AnimatorControllerParameterType.Float);
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string n, int v) => SetInteger(StringToHash(n), v);
        public void SetInteger(int id, int v) => Set(id, v, AnimatorControllerParameterType.Int);
        public int GetInteger(int id) => Get<int>(id);
        public void SetBool(string n, bool v) => SetBool(StringToHash(n), v);
        public void SetBool(int id, bool v) => Set(id, v, AnimatorControllerParameterType.Bool);
        public bool GetBool(int id) => Get<bool>(id);
        public void SetTrigger(string n) => SetTrigger(StringToHash(n));
        public void SetTrigger(int id) => Set(id, true, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string n) => ResetTrigger(StringToHash(n));
        public void ResetTrigger(int id) => Set(id, false, AnimatorControllerParameterType.Trigger);

        public float GetLayerWeight(int layer) => _weights[layer];
        public void SetLayerWeight(int layer, float w) => _weights[layer] = w;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _state[layer];
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        /// <summary>
        /// There are no transitions in this stub, so this is always false and
        /// GetNextAnimatorStateInfo gives an empty struct; in Unity this is true while a transition
        /// between states runs.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        /// <summary>
        /// A state counts here if it is the layer's current one or if a clip of the controller has
        /// that name hash; Unity checks the controller's states, whose names need not be the clip
        /// names.
        /// </summary>
        public bool HasState(int layer, int stateID) => _state[layer].Hash == stateID || (_ctrl?.animationClips.Any(c => c != null && StringToHash(c.name) == stateID) ?? false);
        public void Play(int stateNameHash, int layer = 0, float normalizedTime = 0f)
        {
            if (layer < 0) layer = 0;
            float len = _ctrl?.animationClips.FirstOrDefault(c => c != null && StringToHash(c.name) == stateNameHash)?.length ?? 1f;
            _state[layer] = new AnimatorStateInfo { Hash = stateNameHash, Time = normalizedTime, Length = len, Tag = StateTags.TryGetValue(stateNameHash, out var t) ? StringToHash(t) : 0 };
        }
        public void Update(float deltaTime) { for (int i = 0; i < _state.Length; i++) _state[i].Time += deltaTime * speed / Mathf.Max(0.0001f, _state[i].Length); }
    }
}
