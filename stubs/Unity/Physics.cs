// Stand-in for UnityEngine's physics (colliders as bounds, Rigidbody), LayerMask and ParticleSystem (the engine can't be had here).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        internal virtual Bounds Local => new Bounds(Vector3.zero, Vector3.zero);
        public Bounds bounds => WorldBounds(transform, Local);
        // The axis-aligned box around a local box moved into the world.
        internal static Bounds WorldBounds(Transform t, Bounds l)
        {
            var b = new Bounds(t.TransformPoint(l.center), Vector3.zero);
            for (int i = 0; i < 8; i++) b.Encapsulate(t.TransformPoint(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
            return b;
        }
    }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        internal override Bounds Local => new Bounds(center, size);
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;
        internal override Bounds Local { get { var s = Vector3.one * radius * 2f; s[direction] = Mathf.Max(height, radius * 2f); return new Bounds(center, s); } }
    }

    public class Joint : Component { }

    // Not simulated: the cloth keeps the shape of its renderer's mesh.
    public class Cloth : Component
    {
        public Vector3[] vertices => GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.vertices ?? new Vector3[0];
    }

    /// <summary>
    /// Velocities and gravity are only stored here: nothing in this stub moves the body, whereas
    /// Unity's physics integrates them every fixed step.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
        public bool useGravity = true, detectCollisions = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int mask) => Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0);
        /// <summary>
        /// Every collider is tested as its world axis-aligned box, so capsules and rotated boxes
        /// hit earlier than in Unity. The normal is always the reverse of the ray direction rather
        /// than the surface normal. With the default mask of -1, every layer is tested.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1)
        {
            hitInfo = default;
            var ray = new Ray(origin, direction);
            float best = maxDistance;
            foreach (var c in Live(layerMask))
                if (!c.bounds.Contains(origin) && c.bounds.IntersectRay(ray, out float d) && d <= best) { best = d; hitInfo = new RaycastHit { point = ray.GetPoint(d), normal = -ray.direction, distance = d, collider = c }; }
            return hitInfo.collider != null;
        }
        /// <summary>
        /// A collider counts when its axis-aligned box, not its real shape, comes within the
        /// radius, unlike Unity.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) => Live(layerMask).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
        public static void SyncTransforms() { }
    }

    // Layer names are given numbers from 8 up as they are first asked for.
    public struct LayerMask
    {
        static readonly List<string> Names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        /// <summary>
        /// An unknown name is added as a new layer and gets its number here, where Unity returns
        /// -1. The empty string still gives -1 when it is not in the list.
        /// </summary>
        public static int NameToLayer(string n) { int i = Names.IndexOf(n); if (i < 0 && n != "") { Names.Add(n); i = Names.Count - 1; } return i; }
        public static string LayerToName(int i) => i >= 0 && i < Names.Count ? Names[i] : "";
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public enum ParticleSystemStopAction { None, Disable, Destroy }

    public class ParticleSystem : Component
    {
        internal float Speed = 1f, Duration = 5f, Delay, Life = 5f;
        internal bool Loop = true, Unscaled, Playing = true, Paused;
        internal ParticleSystemStopAction StopAct;
        public MainModule main => new MainModule(this);
        public bool isPlaying => Playing;
        public bool isPaused => Paused;
        public float time;
        public bool useAutoRandomSeed = true;
        public uint randomSeed;
        public void Play(bool withChildren = true) { foreach (var p in Sys(withChildren)) { p.Playing = true; p.Paused = false; } }
        public void Pause(bool withChildren = true) { foreach (var p in Sys(withChildren)) { p.Playing = false; p.Paused = true; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior b) { Stop(withChildren); if (b == ParticleSystemStopBehavior.StopEmittingAndClear) Clear(withChildren); }
        public void Stop(bool withChildren = true) { foreach (var p in Sys(withChildren)) p.Playing = p.Paused = false; }
        public void Clear(bool withChildren = true) { foreach (var p in Sys(withChildren)) p.time = 0f; }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { foreach (var p in Sys(withChildren)) { p.time = restart ? t : p.time + t; p.Playing = false; p.Paused = true; } }
        IEnumerable<ParticleSystem> Sys(bool children) => children ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            readonly ParticleSystem _p;
            internal MainModule(ParticleSystem p) => _p = p;
            public float simulationSpeed { get => _p.Speed; set => _p.Speed = value; }
            public bool useUnscaledTime { get => _p.Unscaled; set => _p.Unscaled = value; }
            public bool loop { get => _p.Loop; set => _p.Loop = value; }
            public float duration { get => _p.Duration; set => _p.Duration = value; }
            public float startDelayMultiplier { get => _p.Delay; set => _p.Delay = value; }
            public float startLifetimeMultiplier { get => _p.Life; set => _p.Life = value; }
            public ParticleSystemStopAction stopAction { get => _p.StopAct; set => _p.StopAct = value; }
        }
    }
}
