/*
 * Captures the visible state of a placed piece into plain lists, writes that state back onto a
 * live object, and serializes it to and from a binary stream. Capture walks every child transform,
 * renderer, text label and light under the root and records each one by a name-and-ordinal path
 * built by PathOf. Apply resolves those paths with Find on the target and writes only to objects
 * it finds; entries whose object is gone are skipped, except lights, which it recreates. Write and
 * Read share one fixed field order, with a count before each list, so both must change together
 * for a snapshot to survive a round trip. Material values are written into fresh Material copies
 * on restore instead of into the materials already assigned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UI = UnityEngine.UI;

namespace Quariza.ContentTools
{
    // One structured snapshot of a placed piece: which objects are shown
    // (by hierarchy path, so render-target swaps restore correctly), what
    // each renderer looks like, every text label and every non-directional
    // light. Renderer and label looks are kept as raw shader properties;
    // only instanced materials are read, and the restore writes only
    // properties that were captured.
    internal sealed class PieceSnap
    {
        /// <summary>
        /// Path is relative to the captured root. Active is the object's own activeSelf flag, not
        /// whether it is visible in the hierarchy.
        /// </summary>
        internal sealed class Node { public string Path; public bool Active; }
        internal sealed class Mat
        {
            /// <summary>
            /// Slot in the renderer's sharedMaterials array. Apply skips this entry if the target
            /// has fewer slots or that slot is empty.
            /// </summary>
            public int Index;
            public List<Prop> Props = new List<Prop>();
            /// <summary>
            /// Keywords are restored only when non-empty, so an empty array leaves the copied
            /// material's keywords as they were.
            /// </summary>
            public string[] Keywords = new string[0];
        }
        /// <summary>
        /// Renderers that carry a TMP_Text keep Block and Mats empty, because their look is
        /// recorded in the matching Text entry.
        /// </summary>
        internal sealed class Rend
        {
            public string Path;
            public bool Enabled;
            public List<Prop> Block = new List<Prop>(); // MaterialPropertyBlock
            public List<Mat> Mats = new List<Mat>(); // instanced shared materials only
        }
        internal sealed class Text
        {
            public string Path;
            public string Value;
            public Color Color;
            public bool Enabled;
            /// <summary>
            /// False when the label had no font material. Props and Keywords then stay empty and
            /// are not serialized.
            /// </summary>
            public bool HasMat;
            public List<Prop> Props = new List<Prop>();
            public string[] Keywords = new string[0];
        }
        // One light. The spot angle is always saved, but restored only
        // for spot lights.
        internal sealed class Lamp
        {
            public string Path;
            /// <summary>
            /// Path with its last segment removed, or empty for a direct child of the root.
            /// </summary>
            public string Parent;
            /// <summary>
            /// Position and rotation are relative to the root, so a recreated lamp lands in the
            /// same spot on a piece placed elsewhere.
            /// </summary>
            public Vector3 Pos;
            public Quaternion Rot;
            /// <summary>
            /// LightType stored as an int so it can be serialized directly.
            /// </summary>
            public int Type;
            public Color Color;
            public float Intensity, Range, Angle;
            public bool Enabled;
        }

        // One shader property: Kind 0 is a float in A, Kind 1 a color or
        // vector in A..D.
        internal struct Prop { public string Name; public byte Kind; public float A, B, C, D; }

        /// <summary>
        /// Capture fills these lists in the order GetComponentsInChildren returns, and Apply walks
        /// them in that order.
        /// </summary>
        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<Rend> Rends = new List<Rend>();
        public readonly List<Text> Texts = new List<Text>();
        public readonly List<Lamp> Lamps = new List<Lamp>();

        // Siblings sharing a name are possible under Unity, so the index
        // counts same-name siblings ahead of it.
        internal static string PathOf(Transform t, Transform root)
        {
            // The root maps to the empty path, which Find maps back to the root.
            if (t == root)
            {
                return "";
            }
            var parts = new List<string>();
            while (t != null && t != root)
            {
                int ord = 0;
                Transform p = t.parent;
                if (p != null)
                {
                    // Example: if the parent's children are Beam, Beam, Post, the second Beam has
                    // sibling index 1 with one earlier Beam, so its segment is Beam#1.
                    int self = t.GetSiblingIndex();
                    for (int i = 0; i < self; i++)
                    {
                        if (p.GetChild(i).name == t.name)
                        {
                            ord++;
                        }
                    }
                }
                // Every segment carries an ordinal, even #0. Segments are collected from the leaf
                // upward, hence the Reverse below.
                parts.Add(t.name + "#" + ord);
                t = t.parent;
            }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Walks down one segment at a time, picking the ordinal-th child with that name. It
        /// returns null as soon as any level has no match, so one missing level fails the whole
        /// lookup.
        /// </summary>
        internal static Transform Find(Transform root, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return root;
            }
            Transform t = root;
            foreach (string part in path.Split('/'))
            {
                // LastIndexOf keeps names that themselves contain '#' intact. A segment with no
                // '#', or with an ordinal that does not parse, uses ordinal 0.
                int hash = part.LastIndexOf('#');
                string name = hash >= 0 ? part.Substring(0, hash) : part;
                int ordinal = 0;
                if (hash >= 0)
                {
                    int.TryParse(part.Substring(hash + 1), out ordinal);
                }
                Transform next = null;
                int seen = 0;
                for (int i = 0; i < t.childCount; i++)
                {
                    Transform c = t.GetChild(i);
                    if (c.name != name)
                    {
                        continue;
                    }
                    // seen counts name matches so far. For Beam#1 the first Beam is passed over
                    // and the second is taken.
                    if (seen++ == ordinal)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        private static string ParentPath(string path)
        {
            // Example: "A#0/B#1/Lamp#0" gives "A#0/B#1", and a single segment gives the empty root
            // path.
            int i = path.LastIndexOf('/');
            return i >= 0 ? path.Substring(0, i) : "";
        }

        /// <summary>
        /// Records every float, range, color and vector property the material's shader declares;
        /// textures and other types are not recorded. Capture passes null for skip, so nothing is
        /// filtered.
        /// </summary>
        private static void ReadMaterial(Material m, List<Prop> into, HashSet<string> skip)
        {
            Shader sh = m.shader;
            int n = sh.GetPropertyCount();
            for (int i = 0; i < n; i++)
            {
                string name = sh.GetPropertyName(i);
                if (skip != null && skip.Contains(name))
                {
                    continue;
                }
                switch (sh.GetPropertyType(i))
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        into.Add(new Prop { Name = name, Kind = 0, A = m.GetFloat(name) });
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        {
                            Color c = m.GetColor(name);
                            // In linear color space the color is stored in linear form, because
                            // WriteMaterial restores it through SetVector, which does no
                            // color-space conversion.
                            if (QualitySettings.activeColorSpace == ColorSpace.Linear)
                            {
                                c = c.linear;
                            }
                            into.Add(new Prop { Name = name, Kind = 1, A = c.r, B = c.g, C = c.b, D = c.a });
                        }
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        {
                            Vector4 v = m.GetVector(name);
                            into.Add(new Prop { Name = name, Kind = 1, A = v.x, B = v.y, C = v.z, D = v.w });
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Records only the properties the renderer's MaterialPropertyBlock actually overrides. The
        /// shaders of its shared materials supply the names and each name's type.
        /// </summary>
        private static void ReadBlock(Renderer r, MaterialPropertyBlock mpb, List<Prop> into,
            HashSet<string> skip)
        {
            // Fills the reused block with this renderer's overrides before any HasProperty test.
            r.GetPropertyBlock(mpb);
            var seen = new HashSet<string>();
            foreach (Material m in r.sharedMaterials)
            {
                if (m == null)
                {
                    continue;
                }
                Shader sh = m.shader;
                int n = sh.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string name = sh.GetPropertyName(i);
                    // A name declared by several of the renderer's materials is recorded once,
                    // with the type from the first shader that declares it.
                    if (skip.Contains(name) || !seen.Add(name))
                    {
                        continue;
                    }
                    int id = Shader.PropertyToID(name);
                    if (!mpb.HasProperty(id))
                    {
                        continue;
                    }
                    switch (sh.GetPropertyType(i))
                    {
                        case UnityEngine.Rendering.ShaderPropertyType.Float:
                        case UnityEngine.Rendering.ShaderPropertyType.Range:
                            into.Add(new Prop { Name = name, Kind = 0, A = mpb.GetFloat(id) });
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Color:
                            {
                                Color c = mpb.GetColor(id);
                                into.Add(new Prop { Name = name, Kind = 1, A = c.r, B = c.g, C = c.b, D = c.a });
                            }
                            break;
                        case UnityEngine.Rendering.ShaderPropertyType.Vector:
                            {
                                Vector4 v = mpb.GetVector(id);
                                into.Add(new Prop { Name = name, Kind = 1, A = v.x, B = v.y, C = v.z, D = v.w });
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes captured values into m and ignores names its shader does not have. Colors and
        /// vectors both go through SetVector.
        /// </summary>
        private static void WriteMaterial(Material m, List<Prop> props, string[] keywords)
        {
            foreach (Prop p in props)
            {
                if (!m.HasProperty(p.Name))
                {
                    continue;
                }
                if (p.Kind == 0)
                {
                    m.SetFloat(p.Name, p.A);
                }
                else
                {
                    m.SetVector(p.Name, new Vector4(p.A, p.B, p.C, p.D));
                }
            }
            // A null or empty keyword list leaves the material's current keywords in place instead
            // of clearing them.
            if (keywords != null && keywords.Length > 0)
            {
                m.shaderKeywords = keywords;
            }
        }

        /// <summary>
        /// Reads the live piece in four passes, each including inactive objects: active flags of
        /// every descendant, then renderers, text labels and lights.
        /// </summary>
        public static PieceSnap Capture(GameObject live)
        {
            var snap = new PieceSnap();
            Transform root = live.transform;
            // On pieces with wear states these two block properties are
            // left out of the capture.
            var skip = new HashSet<string> { "_EmissionColor", "_Color" };
            // The WearNTear check looks only at the root. Without one there, the set is emptied
            // and each property block is captured whole.
            if (live.GetComponent<WearNTear>() == null)
            {
                skip.Clear();
            }
            var mpb = new MaterialPropertyBlock();
            foreach (Transform t in live.GetComponentsInChildren<Transform>(true))
            {
                // The root's own active flag is not recorded, so Apply never changes it.
                if (t == root)
                {
                    continue;
                }
                snap.Nodes.Add(new Node { Path = PathOf(t, root), Active = t.gameObject.activeSelf });
            }
            foreach (Renderer rend in live.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers get no entry at all.
                if (rend is ParticleSystemRenderer)
                {
                    continue;
                }
                var sr = new Rend { Path = PathOf(rend.transform, root), Enabled = rend.enabled };
                // Renderers of text labels are recorded with only their enabled flag. The label's
                // material is captured in the text pass below.
                if (rend.GetComponent<TMP_Text>() == null)
                {
                    ReadBlock(rend, mpb, sr.Block, skip);
                    Material[] shared = rend.sharedMaterials;
                    for (int i = 0; i < shared.Length; i++)
                    {
                        // Only materials Unity has instanced for this object carry the
                        // "(Instance)" suffix. The slot index i is kept so Apply can replace that
                        // same slot.
                        if (shared[i] == null || !shared[i].name.EndsWith("(Instance)"))
                        {
                            continue; // shared assets are never touched
                        }
                        var mat = new Mat { Index = i, Keywords = shared[i].shaderKeywords };
                        ReadMaterial(shared[i], mat.Props, null);
                        sr.Mats.Add(mat);
                    }
                }
                snap.Rends.Add(sr);
            }
            foreach (TMP_Text t in live.GetComponentsInChildren<TMP_Text>(true))
            {
                var st = new Text
                {
                    Path = PathOf(t.transform, root),
                    Value = t.text,
                    Color = t.color,
                    Enabled = t.enabled,
                };
                // fontSharedMaterial gives the label's current material without making a new
                // instance of it.
                Material fm = t.fontSharedMaterial;
                if (fm != null)
                {
                    st.HasMat = true;
                    ReadMaterial(fm, st.Props, null);
                    st.Keywords = fm.shaderKeywords;
                }
                snap.Texts.Add(st);
            }
            // Lights, with directional lights left out.
            foreach (Light lt in live.GetComponentsInChildren<Light>(true))
            {
                if (lt.type == LightType.Directional)
                {
                    continue;
                }
                // Pos comes from InverseTransformPoint, so it includes the root's scale and
                // matches the localPosition Apply gives a lamp recreated directly under the root.
                string p = PathOf(lt.transform, root);
                snap.Lamps.Add(new Lamp
                {
                    Path = p,
                    Parent = ParentPath(p),
                    Pos = root.InverseTransformPoint(lt.transform.position),
                    Rot = Quaternion.Inverse(root.rotation) * lt.transform.rotation,
                    Type = (int)lt.type,
                    Color = lt.color,
                    Intensity = lt.intensity,
                    Range = lt.range,
                    Angle = lt.spotAngle,
                    Enabled = lt.enabled,
                });
            }
            return snap;
        }

        /// <summary>
        /// Restores the snapshot onto go by resolving each entry's path. Entries whose object is
        /// missing are skipped, except lamps, which are created.
        /// </summary>
        public void Apply(GameObject go)
        {
            Transform root = go.transform;
            // The new, worn and broken objects of the first WearNTear found keep their current
            // active flags, so the wear state the target shows is not overridden.
            var wearParts = new HashSet<GameObject>();
            var wear = go.GetComponentInChildren<WearNTear>(true);
            if (wear != null)
            {
                if (wear.m_new != null) wearParts.Add(wear.m_new);
                if (wear.m_worn != null) wearParts.Add(wear.m_worn);
                if (wear.m_broken != null) wearParts.Add(wear.m_broken);
            }
            foreach (Node n in Nodes)
            {
                Transform t = Find(root, n.Path);
                if (t == null || wearParts.Contains(t.gameObject))
                {
                    continue;
                }
                if (t.gameObject.activeSelf != n.Active)
                {
                    t.gameObject.SetActive(n.Active);
                }
            }
            foreach (Rend sr in Rends)
            {
                Transform t = Find(root, sr.Path);
                Renderer rend = t != null ? t.GetComponent<Renderer>() : null;
                if (rend == null)
                {
                    continue;
                }
                rend.enabled = sr.Enabled;
                bool instanced = false;
                if (sr.Block.Count > 0)
                {
                    var mpb = new MaterialPropertyBlock();
                    // Starting from the renderer's current block keeps any overrides that were not
                    // captured. Only the saved names are overwritten.
                    rend.GetPropertyBlock(mpb);
                    foreach (Prop p in sr.Block)
                    {
                        if (p.Kind == 0)
                        {
                            mpb.SetFloat(p.Name, p.A);
                        }
                        else
                        {
                            mpb.SetVector(p.Name, new Vector4(p.A, p.B, p.C, p.D));
                        }
                    }
                    rend.SetPropertyBlock(mpb);
                    // instanced marks that this renderer now has per-object values, either from
                    // the block or from copied materials.
                    instanced = true;
                }
                if (sr.Mats.Count > 0)
                {
                    // sharedMaterials returns a copy of the array, so the edited array must be
                    // assigned back below for the new materials to take effect.
                    Material[] shared = rend.sharedMaterials;
                    foreach (Mat km in sr.Mats)
                    {
                        if (km.Index >= shared.Length || shared[km.Index] == null)
                        {
                            continue;
                        }
                        // Copies whatever sits in the slot now, so the material already assigned
                        // is left unmodified.
                        var m = new Material(shared[km.Index]);
                        WriteMaterial(m, km.Props, km.Keywords);
                        shared[km.Index] = m;
                    }
                    rend.sharedMaterials = shared;
                    instanced = true;
                }
                // A SnowTag is added at most once per renderer, and only when something was
                // written above.
                if (instanced && rend.GetComponent<SnowTag>() == null)
                {
                    rend.gameObject.AddComponent<SnowTag>();
                }
            }
            foreach (Text st in Texts)
            {
                Transform t = Find(root, st.Path);
                TMP_Text l = t != null ? t.GetComponent<TMP_Text>() : null;
                if (l == null)
                {
                    continue;
                }
                // Text, color and enabled flag are restored even when the material step below is
                // skipped.
                l.text = st.Value;
                l.color = st.Color;
                l.enabled = st.Enabled;
                if (st.HasMat && l.fontSharedMaterial != null)
                {
                    // The font material is copied before writing, so other labels sharing it are
                    // unaffected.
                    var m = new Material(l.fontSharedMaterial);
                    WriteMaterial(m, st.Props, st.Keywords);
                    l.fontSharedMaterial = m;
                }
            }
            foreach (Lamp lp in Lamps)
            {
                Transform lt = Find(root, lp.Path);
                Light light = lt != null ? lt.GetComponent<Light>() : null;
                if (light == null)
                {
                    // A missing light is rebuilt as a new child directly under the root, named
                    // after the last path segment without its ordinal. For example,
                    // "Fire#0/Glow#1" gives "Glow", and an empty path gives "Lamp".
                    var lo = new GameObject(lp.Path.Length > 0
                        ? lp.Path.Substring(lp.Path.LastIndexOf('/') + 1).Split('#')[0] : "Lamp");
                    lo.transform.SetParent(root, false);
                    // Pos and Rot are applied only to recreated lamps; an existing light keeps its
                    // own transform.
                    lo.transform.localPosition = lp.Pos;
                    lo.transform.localRotation = lp.Rot;
                    light = lo.AddComponent<Light>();
                    // Recreated lamps cast no shadows, while existing lights keep their shadow
                    // setting.
                    light.shadows = LightShadows.None;
                }
                light.type = (LightType)lp.Type;
                light.color = lp.Color;
                light.intensity = lp.Intensity;
                light.range = lp.Range;
                // The type is set first, so the saved angle applies whenever the restored type is
                // Spot.
                if (light.type == LightType.Spot)
                {
                    light.spotAngle = lp.Angle;
                }
                light.enabled = lp.Enabled;
            }
        }

        /// <summary>
        /// Kind 0 writes the name, the kind byte and one float, while any other kind also writes
        /// B..D. ReadProps must mirror this exactly.
        /// </summary>
        private static void WriteProps(BinaryWriter w, List<Prop> props)
        {
            w.Write(props.Count);
            foreach (Prop p in props)
            {
                w.Write(p.Name);
                w.Write(p.Kind);
                w.Write(p.A);
                if (p.Kind == 1)
                {
                    w.Write(p.B);
                    w.Write(p.C);
                    w.Write(p.D);
                }
            }
        }

        private static List<Prop> ReadProps(BinaryReader r)
        {
            // If the stream is truncated, BinaryReader throws EndOfStreamException partway
            // through, so no partial list is returned.
            int n = r.ReadInt32();
            var list = new List<Prop>(n);
            for (int i = 0; i < n; i++)
            {
                // Only Kind 1 reads the extra three floats, matching WriteProps.
                var p = new Prop { Name = r.ReadString(), Kind = r.ReadByte(), A = r.ReadSingle() };
                if (p.Kind == 1)
                {
                    p.B = r.ReadSingle();
                    p.C = r.ReadSingle();
                    p.D = r.ReadSingle();
                }
                list.Add(p);
            }
            return list;
        }

        private static void WriteKeywords(BinaryWriter w, string[] k)
        {
            // Length-prefixed like every list in the format. A null entry is written as an empty
            // string, so it reads back as empty.
            w.Write(k.Length);
            foreach (string s in k) w.Write(s ?? "");
        }

        private static string[] ReadKeywords(BinaryReader r)
        {
            int n = r.ReadInt32();
            var k = new string[n];
            for (int i = 0; i < n; i++) k[i] = r.ReadString();
            return k;
        }

        /// <summary>
        /// Four raw floats in r, g, b, a order, with no color-space conversion in either direction.
        /// </summary>
        private static void WriteColor(BinaryWriter w, Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        private static Color ReadColor(BinaryReader r) { return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Serializes the four lists in fixed order: nodes, renderers, texts, lamps, each preceded
        /// by its count. Read must consume fields in exactly this sequence.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(Nodes.Count);
            foreach (Node n in Nodes) { w.Write(n.Path); w.Write(n.Active); }
            w.Write(Rends.Count);
            foreach (Rend sr in Rends)
            {
                w.Write(sr.Path);
                w.Write(sr.Enabled);
                WriteProps(w, sr.Block);
                w.Write(sr.Mats.Count);
                foreach (Mat km in sr.Mats)
                {
                    w.Write(km.Index);
                    WriteProps(w, km.Props);
                    WriteKeywords(w, km.Keywords);
                }
            }
            w.Write(Texts.Count);
            foreach (Text st in Texts)
            {
                w.Write(st.Path);
                // A null label text is stored as empty, because BinaryWriter.Write(string) throws
                // on null.
                w.Write(st.Value ?? "");
                WriteColor(w, st.Color);
                w.Write(st.Enabled);
                w.Write(st.HasMat);
                // Material data follows only when HasMat is true, and Read checks the same flag
                // before reading it.
                if (st.HasMat)
                {
                    WriteProps(w, st.Props);
                    WriteKeywords(w, st.Keywords);
                }
            }
            w.Write(Lamps.Count);
            foreach (Lamp lp in Lamps)
            {
                w.Write(lp.Path);
                w.Write(lp.Parent);
                w.Write(lp.Pos.x); w.Write(lp.Pos.y); w.Write(lp.Pos.z);
                // Rotation is written as x, y, z, w, the argument order of the Quaternion
                // constructor used in Read.
                w.Write(lp.Rot.x); w.Write(lp.Rot.y); w.Write(lp.Rot.z); w.Write(lp.Rot.w);
                w.Write(lp.Type);
                WriteColor(w, lp.Color);
                w.Write(lp.Intensity);
                w.Write(lp.Range);
                w.Write(lp.Angle);
                w.Write(lp.Enabled);
            }
        }

        /// <summary>
        /// Rebuilds a snapshot from a stream produced by Write. No header is read, so the reader
        /// must be positioned exactly at the start of a snapshot.
        /// </summary>
        public static PieceSnap Read(BinaryReader r)
        {
            var snap = new PieceSnap();
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                snap.Nodes.Add(new Node { Path = r.ReadString(), Active = r.ReadBoolean() });
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var sr = new Rend { Path = r.ReadString(), Enabled = r.ReadBoolean() };
                sr.Block = ReadProps(r);
                int m = r.ReadInt32();
                for (int j = 0; j < m; j++)
                {
                    var km = new Mat { Index = r.ReadInt32() };
                    km.Props = ReadProps(r);
                    km.Keywords = ReadKeywords(r);
                    sr.Mats.Add(km);
                }
                snap.Rends.Add(sr);
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                // Object initializers run in the order written, so these reads follow the sequence
                // Write used. Reordering the members here would shift every later field.
                var st = new Text { Path = r.ReadString(), Value = r.ReadString(), Color = ReadColor(r), Enabled = r.ReadBoolean(), HasMat = r.ReadBoolean() };
                // Without a material, Props and Keywords keep their empty defaults.
                if (st.HasMat)
                {
                    st.Props = ReadProps(r);
                    st.Keywords = ReadKeywords(r);
                }
                snap.Texts.Add(st);
            }
            n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var lp = new Lamp { Path = r.ReadString(), Parent = r.ReadString() };
                lp.Pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // Constructor arguments are evaluated left to right, matching the x, y, z, w order
                // in Write.
                lp.Rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                lp.Type = r.ReadInt32();
                lp.Color = ReadColor(r);
                lp.Intensity = r.ReadSingle();
                lp.Range = r.ReadSingle();
                lp.Angle = r.ReadSingle();
                lp.Enabled = r.ReadBoolean();
                snap.Lamps.Add(lp);
            }
            return snap;
        }
    }
}
