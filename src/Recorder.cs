/*
 * Records the subject into a LoopData, with every time taken from the start and every place made
 * local to the start position and yaw. Start fixes the origin and creates the data and a Run.
 * Sample calls Step, which enforces the length limit, triggers auto-saves, checks piece wear every
 * half second and samples the body. Body groups its keys into segments by a look signature, and
 * FlushCloth adds cloth shapes after each body sample. The On and Note hooks append pieces,
 * effects, objects, hits and actions, and attach watchers that share the Run. Finish closes the
 * Run and hands the data to saving or cancelling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Records the player (or the Paid Actor's form) into a LoopData: body keys, pieces, effects,
    // objects, hits and actions, all local to where and how the recording started.
    internal static class Recorder
    {
        // One recording session; the watchers stop writing once it is closed.
        internal sealed class Run { internal bool Open = true; }

        // A cloth renderer of the current segment and its track; Map turns mesh vertices into
        // the cloth's welded ones when their counts differ.
        private sealed class ClothRec { public Cloth C; public ClothTrack Tr; public int[] Map; }

        public static bool Recording { get; private set; }
        /// <summary>
        /// Step reads this to trigger an auto-save and then clears it.
        /// </summary>
        public static bool WorldSaved;

        /// <summary>
        /// The data being built. It is null between recordings.
        /// </summary>
        private static LoopData _d;
        private static Run _run;
        /// <summary>
        /// _t0 is Time.time at the start. _t is seconds since then at the last Step. _next is the
        /// earliest time for the next body sample, _wearAt the next wear check, and _autoAt the
        /// last auto-save.
        /// </summary>
        private static float _t0, _t, _next, _wearAt, _autoAt;
        private static Vector3 _origin;
        /// <summary>
        /// The subject's position and yaw at the start. ToLocal undoes both.
        /// </summary>
        private static Quaternion _yaw = Quaternion.identity;
        /// <summary>
        /// The current segment. A new one starts whenever the look signature changes.
        /// </summary>
        private static LoopSegment _seg;
        /// <summary>
        /// The walked hierarchy of the current segment. It is index-matched with the template nodes
        /// and with the four shorts per node in each key.
        /// </summary>
        private static List<Transform> _nodes;
        // The last key written and the newest unchanged sample after it, written once the body moves again.
        private static LoopKey _last, _held;
        /// <summary>
        /// Set after each body sample and consumed by FlushCloth, so cloth is read once per body
        /// sample.
        /// </summary>
        private static bool _clothDue;
        private static readonly List<ClothRec> _cloth = new List<ClothRec>();
        /// <summary>
        /// Maps scene pieces to their records, so each piece is noted once and its wear can be
        /// tracked.
        /// </summary>
        private static readonly Dictionary<Piece, LoopPiece> _pieces = new Dictionary<Piece, LoopPiece>();
        // Where recorded objects were lately (w = Time.time), so their effects count as near.
        private static readonly List<Vector4> _points = new List<Vector4>();
        /// <summary>
        /// One property block reused for reading renderers.
        /// </summary>
        private static readonly MaterialPropertyBlock Mpb = new MaterialPropertyBlock();
        private static readonly int ColorId = Shader.PropertyToID("_Color"), SkinId = Shader.PropertyToID("_SkinColor"),
            StyleId = Shader.PropertyToID("_Style"), SnowId = Shader.PropertyToID("_SnowLevel");

        /// <summary>
        /// While a form is active, its record root is the subject instead of the player.
        /// </summary>
        private static Transform Subject()
        {
            if (Actor.Active) return Actor.RecordRoot;
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
        }

        private static float Now() { return Time.time - _t0; }
        /// <summary>
        /// For example, starting at (10,0,0) with yaw 90, the world point (10,0,5) becomes
        /// (-5,0,0), which is 5 m to the subject's left.
        /// </summary>
        public static Vector3 ToLocal(Vector3 world) { return Quaternion.Inverse(_yaw) * (world - _origin); }
        public static Quaternion ToLocal(Quaternion world) { return Quaternion.Inverse(_yaw) * world; }

        public static void Start()
        {
            Transform s = Subject();
            // Returns when recording is switched off, a recording is already running, or there is
            // no subject.
            if (!Plugin.RecordingOn.Value || Recording || s == null) return;
            _origin = s.position;
            // Only the yaw is kept, so the subject's pitch and roll do not tilt the local frame.
            _yaw = Quaternion.Euler(0f, s.eulerAngles.y, 0f);
            _d = new LoopData { HasStart = true, StartPos = _origin, StartYaw = s.eulerAngles.y };
            _run = new Run();
            // The timed auto-save counts from the start.
            _t0 = _autoAt = Time.time;
            _t = _next = _wearAt = 0f;
            _seg = null; _last = _held = null;
            WorldSaved = false;
            Recording = true;
            // A creature's recording takes in the buildings around it, as they stand at the start.
            float r = Plugin.StructureRadius.Value;
            if (Actor.Mob != null && r > 0f)
            {
                var found = new List<Piece>();
                Piece.GetAllPiecesInRadius(_origin, r, found);
                // Only runs when Actor.Mob is set and the radius is positive. Only player-placed
                // pieces are noted, and they are watched like new ones.
                foreach (Piece p in found) if (p != null && p.IsPlacedByPlayer()) NotePieceFromTool(p);
            }
            Plugin.Toast("Recording started (" + ControlsUi.Show(Plugin.StopKey.Value) + " stops it)");
        }

        public static void StopAndAsk()
        {
            // Finishes first and then gives the data to the save dialog.
            if (Recording) Dialog.OpenSave(Finish());
        }

        public static void Cancel(bool toast)
        {
            if (!Recording) return;
            // The finished data's auto-save file is deleted, so a cancelled recording leaves no
            // file.
            DropAuto(Finish());
            if (toast) Plugin.Toast("Recording cancelled");
        }

        private static LoopData Finish()
        {
            // With last set, the final Step skips the length and auto-save checks and samples the
            // body whatever the 0.03 s spacing.
            Step(true);
            LoopData d = _d;
            d.Duration = _t;
            // Closing the Run stops every watcher attached during this recording.
            _run.Open = false;
            Recording = false;
            _d = null;
            _cloth.Clear(); _pieces.Clear(); _points.Clear();
            return d;
        }

        public static void DropAuto(LoopData d)
        {
            if (d == null || d.AutoFile == null) return;
            // A failed delete is only logged. AutoFile is cleared either way.
            try { File.Delete(d.AutoFile); } catch (Exception e) { Plugin.Warn("Could not delete " + d.AutoFile + ": " + e.Message); }
            d.AutoFile = null;
        }

        public static void Sample()
        {
            if (Recording) Step(false);
        }

        private static void Step(bool last)
        {
            _t = Now();
            // StopAndAsk runs Finish, which calls Step(true). The return then skips the rest of
            // this Step.
            if (!last && _t >= Plugin.MaxSeconds.Value)
            {
                Plugin.Toast("The recording reached Longest Recording In Seconds and stops");
                StopAndAsk();
                return;
            }
            float every = Plugin.AutoSaveMinutes.Value * 60f;
            // An interval of 0 turns auto-save off. With 5 minutes, a save happens when the world
            // was saved or 600 s after the last one.
            if (!last && every > 0f && (WorldSaved || Time.time - _autoAt >= 2f * every))
            {
                WorldSaved = false;
                _autoAt = Time.time;
                AutoSave();
            }
            // Every 0.5 recording seconds. A change is appended only when the state differs from
            // the one at _t, or the snow moves by more than 0.01.
            if (_t >= _wearAt)
            {
                _wearAt = _t + 0.5f;
                foreach (KeyValuePair<Piece, LoopPiece> kv in _pieces)
                {
                    if (kv.Key == null) continue;
                    int state; float snow;
                    Wear(kv.Key.gameObject, out state, out snow);
                    if (state != kv.Value.StateAt(_t)) kv.Value.Changes.Add(new PieceChange { T = _t, State = state });
                    if (Mathf.Abs(snow - kv.Value.SnowAt(_t)) > 0.01f) kv.Value.SnowChanges.Add(new SnowChange { T = _t, Level = snow });
                }
            }
            // The body is sampled at most 30 times a second.
            Transform s = Subject();
            // The null subject check always applies. The spacing check applies only when this is
            // not the last Step.
            if (s == null || !last && _t < _next) return;
            // The next body sample is due 0.03 s later.
            _next = _t + 0.03f;
            Body(s);
            _clothDue = true;
        }

        private static void AutoSave()
        {
            try
            {
                Directory.CreateDirectory(Plugin.DataDir);
                if (_d.AutoFile == null)
                    _d.AutoFile = Path.Combine(Plugin.DataDir, "Recording " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".RecordAutoSave");
                _d.Duration = _t;
                var meta = new RecMeta { Id = Guid.NewGuid().ToString("N"), Name = Path.GetFileNameWithoutExtension(_d.AutoFile), Category = "Auto Save", Created = DateTime.UtcNow.Ticks };
                RecFile.Write(_d.AutoFile, meta, _d);
                Plugin.Dbg("Recording auto-saved: " + _d.AutoFile);
            }
            catch (Exception e) { Plugin.Warn("Auto-saving the recording failed: " + e.Message); }
        }

        // ---- the body ----

        // The subject's hierarchy in parent-first order, without effects hung on it (recorded as
        // effects of their own or brought back by the attaches).
        private static void Walk(Transform t, List<Transform> into)
        {
            // Depth-first, parent before children, so every node's parent has a lower index.
            into.Add(t);
            for (int i = 0; i < t.childCount; i++)
            {
                Transform c = t.GetChild(i);
                // A child holding FxWatch, ParticleSystem or ZSFX is skipped together with its
                // whole subtree.
                if (c.GetComponent<FxWatch>() == null && c.GetComponent<ParticleSystem>() == null && c.GetComponent<ZSFX>() == null) Walk(c, into);
            }
        }

        private static void Body(Transform s)
        {
            var all = new List<Transform>();
            Walk(s, all);
            // The look: which objects, whether they are shown, and the materials on them.
            int sig = all.Count;
            // The signature folds in the node count, each node's instance id and active flag, and
            // each material's id. It may overflow, so it wraps unchecked.
            unchecked
            {
                foreach (Transform t in all)
                {
                    sig = sig * 31 + t.GetInstanceID() * 2 + (t.gameObject.activeSelf ? 1 : 0);
                    Renderer r = t.GetComponent<Renderer>();
                    if (r != null) foreach (Material m in r.sharedMaterials) sig = sig * 31 + (m != null ? m.GetInstanceID() : 0);
                }
            }
            // A different look, normally a different signature, starts a new segment with a new
            // template.
            if (_seg == null || _seg.Sig != sig) NewSegment(s, all, sig);
            int n = _nodes.Count;
            var k = new LoopKey { T = _t, Pos = ToLocal(s.position), Rot = ToLocal(s.rotation), Q = new short[n * 4] };
            var pi = new List<int>();
            var pp = new List<Vector3>();
            // The root slot stays (0,0,0,32767), the identity, because the root is posed by Pos
            // and Rot.
            k.Q[3] = 32767;
            for (int i = 1; i < n; i++)
            {
                Quaternion q = _nodes[i].localRotation;
                k.Q[i * 4] = RotToShort(q.x); k.Q[i * 4 + 1] = RotToShort(q.y); k.Q[i * 4 + 2] = RotToShort(q.z); k.Q[i * 4 + 3] = RotToShort(q.w);
                Vector3 p = _nodes[i].localPosition;
                // A local position is stored only for nodes moved more than 1 mm from the
                // template.
                if ((p - _seg.Tpl.Nodes[i].Pos).sqrMagnitude > 1e-6f) { pi.Add(i); pp.Add(p); }
            }
            k.PI = pi.ToArray();
            k.PP = pp.ToArray();
            // Playback interpolates, so a still body adds no keys; the last still sample is
            // written before the next move so the move does not start early.
            if (_last != null && Same(k, _last)) { _held = k; return; }
            // The held still key goes in before the moving one, so playback holds the pose until
            // the move.
            if (_held != null) _seg.Keys.Add(_held);
            _seg.Keys.Add(k);
            _last = k;
            _held = null;
        }

        /// <summary>
        /// Maps -1 to 1 onto -32767 to 32767. For example, 0.7071 becomes 23170.
        /// </summary>
        private static short RotToShort(float v) { return (short)Mathf.RoundToInt(v * 32767f); }

        private static bool Same(LoopKey a, LoopKey b)
        {
            // Two keys match when the position is within 1 mm, the rotation within 0.05 degrees,
            // the moved-node indices are the same, and every quaternion short is within 8.
            if ((a.Pos - b.Pos).sqrMagnitude > 1e-6f || Quaternion.Angle(a.Rot, b.Rot) > 0.05f || a.PI.Length != b.PI.Length) return false;
            for (int i = 0; i < a.Q.Length; i++) if (Mathf.Abs(a.Q[i] - b.Q[i]) > 8) return false;
            for (int i = 0; i < a.PI.Length; i++) if (a.PI[i] != b.PI[i] || (a.PP[i] - b.PP[i]).sqrMagnitude > 1e-6f) return false;
            return true;
        }

        // A new look: the template of nodes, renderers, cloth and held items TemplateRig builds from.
        private static void NewSegment(Transform s, List<Transform> all, int sig)
        {
            var tpl = new TemplateData();
            var at = new Dictionary<Transform, int>();
            _cloth.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                Transform t = all[i];
                // Because Walk is parent-first, at[t.parent] is already filled for every node
                // after the root.
                at[t] = i;
                // The root is posed by the keys; only its scale is kept.
                tpl.Nodes.Add(i == 0
                    ? new TplNode { Name = t.name, Parent = -1, Rot = Quaternion.identity, Scale = t.lossyScale, Active = true }
                    : new TplNode { Name = t.name, Parent = at[t.parent], Pos = t.localPosition, Rot = t.localRotation, Scale = t.localScale, Active = t.gameObject.activeSelf });
            }
            for (int i = 0; i < all.Count; i++)
            {
                Renderer r = all[i].GetComponent<Renderer>();
                SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                // Only a skinned renderer, or a MeshRenderer with a MeshFilter, has a mesh. Any
                // other renderer is skipped.
                MeshFilter mf = r is MeshRenderer ? r.GetComponent<MeshFilter>() : null;
                Mesh mesh = sk != null ? sk.sharedMesh : mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                Material[] ms = r.sharedMaterials;
                int nm = ms.Length;
                var tr = new TplRenderer
                {
                    Node = i, Skinned = sk != null, Mesh = Assets.DescribeMesh(mesh), Verts = mesh.vertexCount,
                    Mats = new string[nm], HasSkin = new bool[nm], Skin = new Color[nm], TexProp = new string[nm][], TexName = new string[nm][],
                    HasHsv = new bool[nm], Hsv = new Vector3[nm], HasEm = new bool[nm], Em = new Color[nm],
                };
                for (int j = 0; j < nm; j++)
                {
                    Material m = ms[j];
                    tr.Mats[j] = m != null ? Assets.DescribeMaterial(m) : "";
                    // Only a material instance can differ from the shared one the playback finds by name.
                    if (m == null || !m.name.EndsWith(" (Instance)")) continue;
                    Assets.TextureOverrides(m, tr.Mats[j], out tr.TexProp[j], out tr.TexName[j]);
                    tr.HasSkin[j] = m.HasProperty("_SkinColor");
                    if (tr.HasSkin[j]) tr.Skin[j] = m.GetColor("_SkinColor");
                    tr.HasEm[j] = m.HasProperty("_EmissionColor");
                    if (tr.HasEm[j]) tr.Em[j] = m.GetColor("_EmissionColor");
                    tr.HasHsv[j] = m.HasProperty("_Hue") && m.HasProperty("_Saturation") && m.HasProperty("_Value");
                    if (tr.HasHsv[j]) tr.Hsv[j] = new Vector3(m.GetFloat("_Hue"), m.GetFloat("_Saturation"), m.GetFloat("_Value"));
                }
                // Values set through the renderer's property block are recorded per renderer,
                // apart from the materials.
                r.GetPropertyBlock(Mpb);
                tr.HasBlockColor = Mpb.HasProperty(ColorId);
                if (tr.HasBlockColor) tr.BlockColor = Mpb.GetColor(ColorId);
                tr.HasBlockSkin = Mpb.HasProperty(SkinId);
                if (tr.HasBlockSkin) tr.BlockSkin = Mpb.GetColor(SkinId);
                tr.HasStyle = Mpb.HasProperty(StyleId);
                if (tr.HasStyle) tr.Style = Mpb.GetInt(StyleId);
                if (sk != null)
                {
                    Transform[] bones = sk.bones;
                    tr.Bones = new int[bones.Length];
                    int b;
                    // Bones outside the walked hierarchy get -1.
                    for (int x = 0; x < bones.Length; x++) tr.Bones[x] = bones[x] != null && at.TryGetValue(bones[x], out b) ? b : -1;
                    tr.RootBone = sk.rootBone != null && at.TryGetValue(sk.rootBone, out b) ? b : -1;
                    Cloth c = Plugin.ClothOn.Value ? r.GetComponent<Cloth>() : null;
                    if (c != null)
                    {
                        // Rend is the index this renderer will take in tpl.Rends, since it is
                        // added only at the end of its loop.
                        var ct = new ClothTrack { Rend = tpl.Rends.Count, Verts = mesh.vertexCount };
                        tpl.Cloth.Add(ct);
                        // Vertices at one spot are one cloth vertex, numbered in order of first use.
                        Vector3[] mv = mesh.vertices;
                        var weld = new Dictionary<Vector3, int>();
                        int[] map = new int[mv.Length];
                        // For example, vertices at A, B, A, C map to 0, 1, 0, 2.
                        for (int v = 0; v < mv.Length; v++) { if (!weld.TryGetValue(mv[v], out b)) weld[mv[v]] = b = weld.Count; map[v] = b; }
                        _cloth.Add(new ClothRec { C = c, Tr = ct, Map = map });
                    }
                }
                tpl.Rends.Add(tr);
            }
            // Held items with flames or lights: the playback brings those parts from the item itself.
            Player pl = s.GetComponent<Player>();
            if (pl != null)
                foreach (ItemDrop.ItemData it in new[] { pl.RightItem, pl.LeftItem })
                {
                    if (it == null || it.m_dropPrefab == null) continue;
                    Transform pt = it.m_dropPrefab.transform;
                    for (int c = 0; c < pt.childCount; c++)
                    {
                        Transform ch = pt.GetChild(c);
                        if (!Glows(ch)) continue;
                        for (int i = 1; i < all.Count; i++)
                            if (Assets.CloneFree(all[i].name) == ch.name && Glows(all[i]))
                                tpl.Attaches.Add(new TplAttach { Node = i, Item = it.m_dropPrefab.name, Child = ch.name });
                    }
                }
            _seg = new LoopSegment { Start = _t, Sig = sig, Tpl = tpl };
            _d.Segments.Add(_seg);
            _nodes = all;
            // Clearing these makes the first key of the new segment always written.
            _last = _held = null;
        }

        private static bool Glows(Transform t)
        {
            return t.GetComponentInChildren<ParticleSystem>(true) != null || t.GetComponentInChildren<Light>(true) != null;
        }

        // Cloth is simulated after LateUpdate, so the shape of the last sampled frame is read here,
        // first thing in the next Update, in the frame of its renderer's node.
        public static void FlushCloth()
        {
            if (!Recording || !_clothDue) return;
            _clothDue = false;
            foreach (ClothRec r in _cloth)
            {
                if (r.C == null) continue;
                Vector3[] v = r.C.vertices;
                Transform t = r.C.transform;
                Quaternion inv = Quaternion.Inverse(t.rotation);
                var f = new short[r.Tr.Verts * 3];
                for (int i = 0; i < r.Tr.Verts; i++)
                {
                    // When the counts match, vertices are read directly. Otherwise each mesh
                    // vertex reads through its welded index.
                    int w = v.Length == r.Tr.Verts ? i : r.Map[i];
                    // An index beyond the cloth's vertices drops this renderer's whole frame.
                    if (w >= v.Length) { f = null; break; }
                    // The point is relative to the node and its rotation is undone, while the
                    // node's scale stays in.
                    Vector3 p = inv * (t.TransformPoint(v[w]) - t.position);
                    f[i * 3] = ClothToShort(p.x); f[i * 3 + 1] = ClothToShort(p.y); f[i * 3 + 2] = ClothToShort(p.z);
                }
                if (f == null) continue;
                r.Tr.T.Add(_t);
                r.Tr.F.Add(f);
            }
        }

        /// <summary>
        /// Quantised in units of ClothTrack.Step and clamped to the short range.
        /// </summary>
        private static short ClothToShort(float v) { return (short)Mathf.Clamp(Mathf.RoundToInt(v / ClothTrack.Step), -32767, 32767); }

        // ---- pieces ----

        // 0 new, 1 worn, 2 broken, as shown; snow from the shown overlay (0.25 and up when there is any).
        private static void Wear(GameObject go, out int state, out float snow)
        {
            state = 0;
            snow = 0f;
            WearNTear w = go.GetComponentInChildren<WearNTear>(true);
            if (w == null) return;
            // The state is read only when the new visual is missing or hidden. Worn is checked
            // before broken.
            if (w.m_new == null || !w.m_new.activeSelf)
                state = w.m_worn != null && w.m_worn.activeSelf ? 1 : w.m_broken != null && w.m_broken.activeSelf ? 2 : 0;
            // Uses the snow overlay matching the state, falling back to the plain one.
            MeshRenderer o = state == 2 ? w.m_snowBroken : state == 1 ? w.m_snowWorn : w.m_snow;
            if (o == null) o = w.m_snow;
            if (o == null || !o.gameObject.activeInHierarchy) return;
            o.GetPropertyBlock(Mpb);
            // For example, a snow level of 0.4 gives 0.25 + 0.3 = 0.55. A hidden overlay leaves 0.
            snow = 0.25f + 0.75f * Mpb.GetFloat(SnowId);
        }

        public static void OnPiece(Piece p) { NotePieceFromTool(p); }

        public static bool NotePieceFromTool(Piece p)
        {
            if (!Recording || p == null) return false;
            // A piece already noted returns true without a second record.
            if (_pieces.ContainsKey(p)) return true;
            Transform t = p.transform;
            var l = new LoopPiece { T = Now(), Prefab = Assets.CloneFree(p.gameObject.name), Pos = ToLocal(t.position), Rot = ToLocal(t.rotation), Scale = t.localScale, Snap = PieceSnap.Capture(p.gameObject) };
            Wear(p.gameObject, out l.State, out l.Snow);
            _d.Pieces.Add(l);
            _pieces[p] = l;
            PieceWatch w = p.gameObject.AddComponent<PieceWatch>();
            // The watcher gets the start time and this Run, so it stops writing when the recording
            // finishes.
            w.Piece = l; w.T0 = _t0; w.Run = _run;
            return true;
        }

        public static bool NoteVirtualPiece(string prefab, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            if (!Recording || string.IsNullOrEmpty(prefab)) return false;
            // There is no scene object, so no wear is tracked and no watcher is attached.
            _d.Pieces.Add(new LoopPiece { T = Now(), Prefab = prefab, Pos = ToLocal(pos), Rot = ToLocal(rot), Scale = scale });
            return true;
        }

        // ---- effects, objects, hits, actions ----

        public static void OnEffects(EffectList list, Vector3 basePos, Transform baseParent, GameObject[] spawned)
        {
            Transform s = Subject();
            if (!Recording || s == null || spawned == null) return;
            float r2 = Plugin.EffectRadius.Value * Plugin.EffectRadius.Value;
            foreach (GameObject go in spawned)
            {
                if (go == null) continue;
                // Sounds only with Record Sounds, and never the build menu's clicks.
                if (go.GetComponentInChildren<ZSFX>(true) != null && (!Plugin.RecordSounds.Value || Hud.IsPieceSelectionVisible())) continue;
                Transform t = go.transform;
                bool on = t.IsChildOf(s);
                // An effect is kept when it is on the body, within EffectRadius of the subject, or
                // within that radius of any recently noted object point.
                if (!on && (t.position - s.position).sqrMagnitude > r2 && !_points.Exists(q => (new Vector3(q.x, q.y, q.z) - t.position).sqrMagnitude <= r2)) continue;
                // An effect on the body rides on it: kept relative to the body's root.
                Quaternion inv = Quaternion.Inverse(s.rotation);
                // An attached effect stores its offset and full rotation in the body root's frame
                // rather than in the recording frame.
                LoopFx fx = AddFx(Assets.CloneFree(go.name), on ? inv * (t.position - s.position) : ToLocal(t.position), on ? inv * t.rotation : ToLocal(t.rotation), t.lossyScale, on);
                FxWatch w = go.AddComponent<FxWatch>();
                w.Data = _d; w.Fx = fx; w.T0 = _t0; w.Run = _run;
            }
        }

        private static LoopFx AddFx(string prefab, Vector3 pos, Quaternion rot, Vector3 scale, bool attached)
        {
            var fx = new LoopFx { T = Now(), Prefab = prefab, Attached = attached, Pos = pos, Rot = rot, Scale = scale };
            _d.Fx.Add(fx);
            return fx;
        }

        /// <summary>
        /// Uses identity rotation and unit scale.
        /// </summary>
        public static void NoteEffect(string prefab, Vector3 world) { NoteEffectAt(prefab, world, Quaternion.identity, Vector3.one); }

        public static bool NoteEffectAt(string prefab, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            if (!Recording || string.IsNullOrEmpty(prefab)) return false;
            AddFx(prefab, ToLocal(pos), ToLocal(rot), scale, false);
            return true;
        }

        public static void OnObject(GameObject go)
        {
            // An object that already has an ObjWatch is skipped, so it is recorded only once.
            if (!Recording || go == null || go.GetComponent<ObjWatch>() != null) return;
            var o = new LoopObj { T = Now(), Prefab = Assets.CloneFree(go.name), Scale = go.transform.localScale };
            // The first sample is its place at the moment it is noted.
            o.Times.Add(o.T); o.Pos.Add(ToLocal(go.transform.position)); o.Rot.Add(ToLocal(go.transform.rotation));
            _d.Objects.Add(o);
            ObjWatch w = go.AddComponent<ObjWatch>();
            w.Obj = o; w.T0 = _t0; w.Run = _run;
        }

        public static void NoteObjectPoint(Vector3 world)
        {
            // Points older than 0.5 s are dropped on each add.
            _points.RemoveAll(q => Time.time - q.w > 0.5f);
            _points.Add(new Vector4(world.x, world.y, world.z, Time.time));
        }

        public static void NoteAttack(Humanoid who, Attack attack, ItemDrop.ItemData weapon, bool area)
        {
            Transform s = Subject();
            // Only the subject's own attacks are recorded, and only with ImpactsOn.
            if (!Recording || !Plugin.ImpactsOn.Value || who == null || s == null || who.transform != s) return;
            var names = new List<string>();
            EffectList el = attack.m_hitEffect;
            if (el != null && el.m_effectPrefabs != null)
                foreach (EffectList.EffectData e in el.m_effectPrefabs) if (e != null && e.m_prefab != null) names.Add(e.m_prefab.name);
            _d.Hits.Add(new LoopHit
            {
                T = Now(), Range = attack.m_attackRange, Angle = attack.m_attackAngle, Radius = attack.m_attackRayWidth, Area = area,
                Pos = ToLocal(s.position), Dir = Quaternion.Inverse(_yaw) * s.forward, Effects = names.ToArray(),
            });
        }

        // Without a place the action happens where the subject is.
        public static bool NoteAction(string mod, string id, string data, Vector3? pos, Quaternion? rot)
        {
            Transform s = Subject();
            if (!Recording || s == null) return false;
            _d.Actions.Add(new LoopAction { T = Now(), Mod = mod, Id = id, Data = data, Pos = ToLocal(pos ?? s.position), Rot = ToLocal(rot ?? s.rotation) });
            return true;
        }

        public static bool SubjectPosition(out Vector3 pos)
        {
            // Returns false with a zero position when not recording or when there is no subject.
            Transform s = Recording ? Subject() : null;
            pos = s != null ? s.position : Vector3.zero;
            return s != null;
        }
    }
}
