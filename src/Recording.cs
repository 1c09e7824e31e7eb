/*
 * Defines the in-memory model of a recording (timed keyframe segments with optional rig templates,
 * effects, placed pieces and objects, hits and actions) and the RecFile serializer that stores it.
 * A file is an uncompressed header (a magic string, metadata and icon bytes) followed by a
 * Deflate-compressed body. ReadMeta can therefore list recordings without inflating anything,
 * while ReadBody skips the header and parses the body. The body is one fixed block followed by
 * marker-tagged sections in a strict order. WriteBody and ReadBodyData/ReadExtra must stay mirror
 * images of each other, and the reader stops quietly at end of stream so files that end early
 * still load their leading sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Quariza.ContentTools
{
    /// <summary>
    /// One keyframe within a segment: time, root position and rotation, a short array Q and a
    /// sparse list of (PI, PP) pairs. WriteBody walks Q and PI in full, so neither may be null.
    /// </summary>
    internal sealed class LoopKey
    {
        public float T; public UnityEngine.Vector3 Pos; public UnityEngine.Quaternion Rot;
        public short[] Q;
        /// <summary>
        /// PI and PP are parallel: WriteBody indexes PP with each PI position, so PP needs at least
        /// PI.Length entries. ReadBodyData always allocates both with the same length.
        /// </summary>
        public int[] PI; public UnityEngine.Vector3[] PP;
    }
    /// <summary>
    /// Transform snapshot of one template node; Parent is kept as a plain int and is written and
    /// read back unchanged.
    /// </summary>
    internal sealed class TplNode
    {
        public string Name; public int Parent;
        public UnityEngine.Vector3 Pos, Scale; public UnityEngine.Quaternion Rot;
        public bool Active;
    }
    /// <summary>
    /// Renderer description within a template. Mats, HasSkin, Skin, TexProp, TexName, HasHsv, Hsv,
    /// HasEm and Em are all indexed by material slot, so each per-slot array that is present needs
    /// at least Mats.Length entries. WriteTpl reads HasSkin and Skin unconditionally, while
    /// TexProp, HasHsv and HasEm may be null and are then written as absent.
    /// </summary>
    internal sealed class TplRenderer
    {
        public int Node; public bool Skinned; public string Mesh; public int Verts;
        public string[] Mats; public bool[] HasSkin; public UnityEngine.Color[] Skin;
        public bool HasBlockColor, HasBlockSkin; public UnityEngine.Color BlockColor, BlockSkin;
        public bool HasStyle; public int Style;
        public int[] Bones; public int RootBone;
        /// <summary>
        /// TexProp[i] and TexName[i] are parallel property-name / texture-name pairs for material
        /// slot i.
        /// </summary>
        public string[][] TexProp; public string[][] TexName;
        public bool[] HasHsv; public UnityEngine.Vector3[] Hsv;
        public bool[] HasEm; public UnityEngine.Color[] Em;
    }
    internal sealed class TplAttach
    {
        public int Node; public string Item, Child;
    }
    /// <summary>
    /// A run of keyframes starting at Start. Tpl is optional; when present it also owns the
    /// segment's cloth tracks and renderer extras, which are stored in later sections.
    /// </summary>
    internal sealed class LoopSegment
    {
        public float Start;
        public int Sig;
        public TemplateData Tpl;
        public readonly List<LoopKey> Keys = new List<LoopKey>();
    }
    internal sealed class LoopHit
    {
        public float T; public float Range, Angle, Radius; public UnityEngine.Vector3 Pos, Dir; public bool Area;
        /// <summary>
        /// Defaults to an empty array because WriteBody reads Effects.Length; null entries are
        /// written as empty strings, so they read back as empty.
        /// </summary>
        public string[] Effects = new string[0];
    }
    internal sealed class LoopAction
    {
        /// <summary>
        /// Null Mod, Id and Data are stored as empty strings, so they read back as empty rather
        /// than null.
        /// </summary>
        public float T; public string Mod, Id, Data;
        public UnityEngine.Vector3 Pos; public UnityEngine.Quaternion Rot = UnityEngine.Quaternion.identity;
    }
    internal sealed class LoopFx
    {
        public float T; public float End = -1f;
        public string Prefab;
        public bool Attached;
        public UnityEngine.Vector3 Pos; public UnityEngine.Quaternion Rot; public UnityEngine.Vector3 Scale;
    }
    // A placed object (Prefab path + transform), keyframed.
    internal sealed class LoopObj
    {
        public float T; public string Prefab;
        /// <summary>
        /// Times, Pos and Rot are parallel keyframe lists; WriteBody indexes Pos and Rot by
        /// Times.Count, so all three must grow together.
        /// </summary>
        public readonly List<float> Times = new List<float>();
        public readonly List<UnityEngine.Vector3> Pos = new List<UnityEngine.Vector3>(); public readonly List<UnityEngine.Quaternion> Rot = new List<UnityEngine.Quaternion>();
        public float End = -1f;
        public UnityEngine.Vector3 Scale = UnityEngine.Vector3.one;
    }
    internal sealed class LoopPiece
    {
        public float T;
        public string Prefab;
        public int State;
        public readonly List<PieceChange> Changes = new List<PieceChange>();
        public float End = -1f;           // < 0 = still there at the end of the recording; otherwise when it's removed
        public UnityEngine.Vector3 Pos, Scale; public UnityEngine.Quaternion Rot;
        public float Snow;
        public readonly List<SnowChange> SnowChanges = new List<SnowChange>();
        /// <summary>
        /// Returns the level of the last change, in list order, whose time is at or before t, or
        /// Snow if there is none. For example, Snow 0.2 with changes (1, 0.5) and (3, 0.9) gives
        /// 0.5 at t = 2 and 0.9 at t = 3.
        /// </summary>
        public float SnowAt(float t) { float l = Snow; foreach (SnowChange c in SnowChanges) if (c.T <= t) l = c.Level; return l; }
        public PieceSnap Snap;
        /// <summary>
        /// True when anything about the piece varies during playback: it is removed at some point,
        /// or it has state or snow changes.
        /// </summary>
        public bool Dynamic { get { return End >= 0f || Changes.Count > 0 || SnowChanges.Count > 0; } }
        /// <summary>
        /// With overTime false the start time T is ignored, so the piece counts as alive from the
        /// beginning. It stays alive until End, or forever when End is negative. For example, T 2
        /// and End 5 with overTime give false at 1, true at 3 and false at 5.
        /// </summary>
        public bool AliveAt(float t, bool overTime) { if (overTime && t < T) return false; return End < 0f || t < End; }
        /// <summary>
        /// Same scan as SnowAt: starts from State and takes the state of each change whose time is
        /// at or before t, with the last such change in list order winning.
        /// </summary>
        public int StateAt(float t) { int s = State; foreach (PieceChange c in Changes) if (c.T <= t) s = c.State; return s; }
    }
    /// <summary>
    /// The whole recording body. Pieces also own per-index data in the snow and snapshot sections,
    /// which are written in the order of the Pieces list.
    /// </summary>
    internal sealed class LoopData
    {
        public float Duration;
        public string AutoFile;
        public bool HasStart; public UnityEngine.Vector3 StartPos; public float StartYaw;  // starting pos + yaw
        public readonly List<LoopSegment> Segments = new List<LoopSegment>();
    
        public readonly List<LoopFx> Fx = new List<LoopFx>();
        public readonly List<LoopPiece> Pieces = new List<LoopPiece>();
        public readonly List<LoopObj> Objects = new List<LoopObj>();
        public readonly List<LoopHit> Hits = new List<LoopHit>();
        public readonly List<LoopAction> Actions = new List<LoopAction>();
        /// <summary>
        /// ReadExtra replaces any stored value outside (0.05, 20) with 1.
        /// </summary>
        public float BodyScale = 1f;
    }
    internal sealed class RecMeta
    {
        /// <summary>
        /// Header data stored uncompressed ahead of the body. Icon is raw bytes with a length
        /// prefix, and Created is written and read as a long.
        /// </summary>
        public string Id, Name, Category, Description; public long Created; public byte[] Icon;
    }

    /// <summary>
    /// Reads and writes recording files. Each section after the pieces is opened by an int marker,
    /// so the reader can tell whether that section is present.
    /// </summary>
    internal static class RecFile
    {
        /// <summary>
        /// Written with BinaryWriter.Write(string), so it is length-prefixed; both readers compare
        /// it first and return null on a mismatch.
        /// </summary>
        private const string Magic = "CTR3";
        private const int ExtraMagic = 0x35544E43;   // "CNT5", post-record block
        private const int StyleMagic = 0x4C595453;   // "STYL"
        private const int ClothMagic = 0x32544C43;   // "CLT2"
        private const int SnapMagic = 0x31504E53;    // "SNP1"
        private const int SnowMagic = 0x574F4E53;    // "SNOW"
        private const int SnowMagic2 = 0x32574F4E;   // "NOW2"
        /// <summary>
        /// Creates or overwrites path. Id, Name and Category must be non-null because BinaryWriter
        /// throws on a null string. Only Description falls back to empty, and a null Icon is
        /// written as zero bytes.
        /// </summary>
        public static void Write(string path, RecMeta meta, LoopData d)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var bw = new BinaryWriter(fs))
            {
                bw.Write(Magic);
                bw.Write(meta.Id); bw.Write(meta.Name); bw.Write(meta.Category); bw.Write(meta.Description ?? ""); bw.Write(meta.Created);
                byte[] ico = meta.Icon ?? new byte[0]; bw.Write(ico.Length); bw.Write(ico);
                // Flushes the header so it sits in the file ahead of the compressed body.
                bw.Flush();
                // leaveOpen is true, so disposing the Deflate stream finishes the compressed data
                // without closing fs, which the outer using still owns.
                using (var ds = new DeflateStream(fs, CompressionLevel.Optimal, true))
                using (var w = new BinaryWriter(ds)) { WriteBody(w, d); w.Flush(); }
            }
        }

        /// <summary>
        /// Reads only the uncompressed header, so listing recordings never inflates a body; the
        /// compressed data after it is left unread.
        /// </summary>
        public static RecMeta ReadMeta(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                if (br.ReadString() != Magic) return null;
                var m = new RecMeta { Id = br.ReadString(), Name = br.ReadString(), Category = br.ReadString(), Description = br.ReadString(), Created = br.ReadInt64() };
                int n = br.ReadInt32(); m.Icon = br.ReadBytes(n); return m;
            }
        }

        /// <summary>
        /// Reads the header fields in the same order as ReadMeta and discards them to reach the
        /// compressed body; returns null when the magic string does not match.
        /// </summary>
        public static LoopData ReadBody(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var br = new BinaryReader(fs))
            {
                if (br.ReadString() != Magic) return null;
                br.ReadString(); br.ReadString(); br.ReadString(); br.ReadString(); br.ReadInt64();
                int n = br.ReadInt32(); br.ReadBytes(n);
                using (var ds = new DeflateStream(fs, CompressionMode.Decompress, true))
                using (var r = new BinaryReader(ds)) return ReadBodyData(r);
            }
        }

        // ----- Body -----
        private static void WriteBody(BinaryWriter w, LoopData d)
        {
            // Fixed core block: duration, segments with optional templates and keyframes, effects
            // and pieces. Everything after it is marker-tagged.
            w.Write(d.Duration);
            w.Write(d.Segments.Count);
            foreach (LoopSegment s in d.Segments)
            {
                w.Write(s.Start);
                w.Write(s.Sig);
                // A bool flag precedes the template so that ReadBodyData knows whether to call
                // ReadTpl.
                w.Write(s.Tpl != null);
                if (s.Tpl != null) WriteTpl(w, s.Tpl);
                w.Write(s.Keys.Count);
                foreach (LoopKey k in s.Keys)
                {
                    w.Write(k.T); WriteVec(w, k.Pos); WriteQuat(w, k.Rot);
                    w.Write(k.Q.Length); for (int i = 0; i < k.Q.Length; i++) w.Write(k.Q[i]);
                    w.Write(k.PI.Length);
                    for (int i = 0; i < k.PI.Length; i++) { w.Write(k.PI[i]); WriteVec(w, k.PP[i]); }
                }
            }
            w.Write(d.Fx.Count);
            foreach (LoopFx f in d.Fx) { w.Write(f.T); w.Write(f.End); w.Write(f.Prefab); w.Write(f.Attached); WriteVec(w, f.Pos); WriteQuat(w, f.Rot); WriteVec(w, f.Scale); }
            w.Write(d.Pieces.Count);
            foreach (LoopPiece p in d.Pieces)
            {
                w.Write(p.T); w.Write(p.Prefab); w.Write(p.State); w.Write(p.End);
                w.Write(p.Changes.Count); foreach (PieceChange c in p.Changes) { w.Write(c.T); w.Write(c.State); }
                WriteVec(w, p.Pos); WriteQuat(w, p.Rot); WriteVec(w, p.Scale);
            }
            w.Write(SnowMagic2);	      // each piece's initial snow level followed by its level changes, in the pieces' own order
            foreach (LoopPiece p in d.Pieces) { w.Write(p.Snow); w.Write(p.SnowChanges.Count); foreach (SnowChange c in p.SnowChanges) { w.Write(c.T); w.Write(c.Level); } }
            // Each piece writes a presence flag and then, if the flag is set, its snapshot via
            // PieceSnap.Write; the order must match d.Pieces.
            w.Write(SnapMagic);
            foreach (LoopPiece p in d.Pieces) { w.Write(p.Snap != null); if (p.Snap != null) p.Snap.Write(w); }
            // Per-material HSV and emission extras for every template renderer, followed by the
            // remaining sections, all of which ReadExtra reads.
            w.Write(ExtraMagic);
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null) foreach (TplRenderer r in se.Tpl.Rends) for (int i = 0; i < r.Mats.Length; i++)
            {
                // When HasHsv or HasEm is null the slot is written as absent; ReadExtra always
                // rebuilds both arrays sized to Mats.Length.
                bool hh = r.HasHsv != null && r.HasHsv[i]; w.Write(hh); if (hh) WriteVec(w, r.Hsv[i]);
                bool he = r.HasEm != null && r.HasEm[i]; w.Write(he); if (he) WriteColor(w, r.Em[i]);
            }
            w.Write(d.Objects.Count);
            foreach (LoopObj o in d.Objects)
            {
                w.Write(o.T);
                w.Write(o.End); w.Write(o.Prefab); WriteVec(w, o.Scale);
                w.Write(o.Times.Count);
                for (int i = 0; i < o.Times.Count; i++) { w.Write(o.Times[i]); WriteVec(w, o.Pos[i]); WriteQuat(w, o.Rot[i]); }
            }
            w.Write(d.HasStart);
            if (d.HasStart) { WriteVec(w, d.StartPos); w.Write(d.StartYaw); }
            w.Write(d.Hits.Count);
            foreach (LoopHit h in d.Hits) { w.Write(h.T); w.Write(h.Range); w.Write(h.Angle); w.Write(h.Radius); w.Write(h.Area); WriteVec(w, h.Pos); WriteVec(w, h.Dir); w.Write(h.Effects.Length); foreach (string s in h.Effects) w.Write(s ?? ""); }
            w.Write(d.Actions.Count);
            foreach (LoopAction a in d.Actions) { w.Write(a.T); w.Write(a.Mod ?? ""); w.Write(a.Id ?? ""); w.Write(a.Data ?? ""); WriteVec(w, a.Pos); WriteQuat(w, a.Rot); }
            w.Write(d.BodyScale);
            // Cloth section: for each segment with a template, its track count, then each track's
            // renderer, vertex count and frames.
            w.Write(ClothMagic);
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null)
            {
                w.Write(se.Tpl.Cloth.Count);
                foreach (ClothTrack ct in se.Tpl.Cloth)
                {
                    w.Write(ct.Rend); w.Write(ct.Verts); w.Write(ct.T.Count);
                    // Frames are delta-encoded: the first frame holds absolute values and each
                    // later frame holds the per-component difference from the frame before. For
                    // example, a component going 100, 130, 125 is written as 100, 30, -5. Each
                    // frame should hold Verts * 3 entries, since that is the size the reader
                    // rebuilds.
                    short[] prev = null;
                    for (int k = 0; k < ct.T.Count; k++)
                    {
                        w.Write(ct.T[k]);
                        short[] cur = ct.F[k];
                        // The difference is cast back to short, and ReadExtra adds it to the
                        // previous value with the same cast, so the round trip restores the stored
                        // value even when the subtraction wraps.
                        for (int i = 0; i < cur.Length; i++) w.Write((short)(cur[i] - (prev == null ? 0 : prev[i])));
                        prev = cur;
                    }
                }
            }
            w.Write(StyleMagic);   // per-renderer cosmetic style index: written last so older files simply end before it
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null) foreach (TplRenderer r in se.Tpl.Rends)
            {
                w.Write(r.HasStyle);
                if (r.HasStyle) w.Write(r.Style);
            }
        }

        /// <summary>
        /// Reads everything after the ExtraMagic marker in the order WriteBody produced it.
        /// d.Segments must already be filled, because the per-renderer and per-segment sections are
        /// sized from their templates.
        /// </summary>
        private static void ReadExtra(BinaryReader r, LoopData d)
        {
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null) foreach (TplRenderer tr in se.Tpl.Rends)
            {
                int nn = tr.Mats.Length;
                tr.HasHsv = new bool[nn]; tr.Hsv = new UnityEngine.Vector3[nn];
                tr.HasEm = new bool[nn]; tr.Em = new UnityEngine.Color[nn];
                for (int i = 0; i < nn; i++)
                {
                    tr.HasHsv[i] = r.ReadBoolean(); if (tr.HasHsv[i]) tr.Hsv[i] = ReadVec(r);
                    tr.HasEm[i] = r.ReadBoolean(); if (tr.HasEm[i]) tr.Em[i] = ReadColor(r);
                }
            }
            // Placed objects: header fields first, then Times, Pos and Rot appended together for
            // each keyframe.
            int ao = r.ReadInt32();
            for (int i = 0; i < ao; i++)
            {
                var o = new LoopObj { T = r.ReadSingle(), End = r.ReadSingle(), Prefab = r.ReadString(), Scale = ReadVec(r) };
                int k = r.ReadInt32();
                for (int j = 0; j < k; j++) { o.Times.Add(r.ReadSingle()); o.Pos.Add(ReadVec(r)); o.Rot.Add(ReadQuat(r)); }
                d.Objects.Add(o);
            }
            if (r.ReadBoolean()) { d.HasStart = true; d.StartPos = ReadVec(r); d.StartYaw = r.ReadSingle(); }
            int nh = r.ReadInt32();
            for (int i = 0; i < nh; i++)
            {
                var h = new LoopHit { T = r.ReadSingle(), Range = r.ReadSingle(), Angle = r.ReadSingle(), Radius = r.ReadSingle(), Area = r.ReadBoolean(), Pos = ReadVec(r), Dir = ReadVec(r) };
                int ncs = r.ReadInt32(); h.Effects = new string[ncs]; for (int j = 0; j < ncs; j++) h.Effects[j] = r.ReadString();
                d.Hits.Add(h);
            }
            int na = r.ReadInt32();
            for (int i = 0; i < na; i++)
            {
                var a = new LoopAction { T = r.ReadSingle(), Mod = r.ReadString(), Id = r.ReadString(), Data = r.ReadString(), Pos = ReadVec(r), Rot = ReadQuat(r) };
                d.Actions.Add(a);
            }
            // Values outside (0.05, 20), such as 0 or 50, fall back to 1.
            float bs = r.ReadSingle(); d.BodyScale = bs > 0.05f && bs < 20f ? bs : 1f;
            // If ClothMagic is present, each segment's track count follows it. If it is not, the
            // int just read is taken as the first segment's track count, and the tracks are parsed
            // only to advance the stream, not kept.
            int magic = r.ReadInt32();
            bool g3 = magic == ClothMagic;
            bool first = true;
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null)
            {
                // Only the first segment can reuse the int already read; later segments always
                // read their own count.
                int cn = g3 || !first ? r.ReadInt32() : magic;
                first = false;
                for (int i = 0; i < cn; i++)
                {
                    var ct = new ClothTrack { Rend = r.ReadInt32(), Verts = r.ReadInt32() };
                    int kn = r.ReadInt32(); short[] prev = null;
                    for (int j = 0; j < kn; j++)
                    {
                        float t = r.ReadSingle(); var cur = new short[ct.Verts * 3];
                        // Undoes the writer's delta encoding: the first frame is absolute, and
                        // each later value is added to the one in the previous frame.
                        for (int k = 0; k < cur.Length; k++) cur[k] = (short)((prev == null ? 0 : prev[k]) + r.ReadInt16());
                        ct.T.Add(t); ct.F.Add(cur); prev = cur;
                    }
                    if (g3) se.Tpl.Cloth.Add(ct);
                }
            }
            // Style is the last section; if its marker is not there the method returns and the
            // styles keep their defaults.
            if (r.ReadInt32() != StyleMagic) return;
            foreach (LoopSegment se in d.Segments) if (se.Tpl != null) foreach (TplRenderer tr in se.Tpl.Rends)
            {
                tr.HasStyle = r.ReadBoolean();
                if (tr.HasStyle) tr.Style = r.ReadInt32();
            }
        }

        // Parses the compressed body that follows the file header.
        private static LoopData ReadBodyData(BinaryReader br)
        {
            var d = new LoopData();
            d.Duration = br.ReadSingle();
            int nseg = br.ReadInt32();
            for (int i = 0; i < nseg; i++)
            {
                var s = new LoopSegment { Start = br.ReadSingle(), Sig = br.ReadInt32() };
                if (br.ReadBoolean()) s.Tpl = ReadTpl(br);
                int nk = br.ReadInt32();
                for (int j = 0; j < nk; j++)
                {
                    var k = new LoopKey { T = br.ReadSingle(), Pos = ReadVec(br), Rot = ReadQuat(br) };
                    int nq = br.ReadInt32(); k.Q = new short[nq];
                    for (int x = 0; x < nq; x++) k.Q[x] = br.ReadInt16();
                    int np = br.ReadInt32(); k.PI = new int[np]; k.PP = new UnityEngine.Vector3[np];
                    for (int x = 0; x < np; x++) { k.PI[x] = br.ReadInt32(); k.PP[x] = ReadVec(br); }
                    s.Keys.Add(k);
                }
                d.Segments.Add(s);
            }
            {
                int n1 = br.ReadInt32();
                for (int i = 0; i < n1; i++)
                {
                    var f = new LoopFx { T = br.ReadSingle(), End = br.ReadSingle(), Prefab = br.ReadString(), Attached = br.ReadBoolean(), Pos = ReadVec(br), Rot = ReadQuat(br), Scale = ReadVec(br) };
                    d.Fx.Add(f);
                }
            }
            {
                int np = br.ReadInt32();
                for (int i = 0; i < np; i++)
                {
                    var pc = new LoopPiece { T = br.ReadSingle(), Prefab = br.ReadString(), State = br.ReadInt32(), End = br.ReadSingle() };
                    int nch = br.ReadInt32();
                    for (int j = 0; j < nch; j++) pc.Changes.Add(new PieceChange { T = br.ReadSingle(), State = br.ReadInt32() });
                    pc.Pos = ReadVec(br); pc.Rot = ReadQuat(br); pc.Scale = ReadVec(br);
                    d.Pieces.Add(pc);
                }
            }
            // Everything after the pieces is optional. SnowMagic supplies only the initial snow
            // levels and nothing more is read. SnowMagic2 adds per-piece change lists and allows
            // the snapshot and extra sections to follow. Any other marker stops reading. An
            // EndOfStreamException from a file that ends early is swallowed, so the caller gets
            // whatever was parsed before the end.
            try { int m = br.ReadInt32(); if (m == SnowMagic) for (int i = 0; i < d.Pieces.Count; i++) d.Pieces[i].Snow = br.ReadSingle(); else if (m == SnowMagic2) foreach (LoopPiece pc in d.Pieces) { pc.Snow = br.ReadSingle(); for (int j = br.ReadInt32(), k = 0; k < j; k++) pc.SnowChanges.Add(new SnowChange { T = br.ReadSingle(), Level = br.ReadSingle() }); } if (m == SnowMagic2 && br.ReadInt32() == SnapMagic) { foreach (LoopPiece pc in d.Pieces) if (br.ReadBoolean()) pc.Snap = PieceSnap.Read(br); if (br.ReadInt32() == ExtraMagic) ReadExtra(br, d); } } catch (EndOfStreamException) { }
            return d;
        }

        /// <summary>
        /// Mirror of ReadTpl. Null Name, Mesh and material names are written as empty strings; Item
        /// and Child are written as they are and so must be non-null.
        /// </summary>
        private static void WriteTpl(BinaryWriter w, TemplateData t)
        {
            w.Write(t.Nodes.Count);
            foreach (TplNode n in t.Nodes) { w.Write(n.Name ?? ""); w.Write(n.Parent); WriteVec(w, n.Pos); WriteQuat(w, n.Rot); WriteVec(w, n.Scale); w.Write(n.Active); }
            w.Write(t.Rends.Count);
            foreach (TplRenderer r in t.Rends)
            {
                w.Write(r.Node); w.Write(r.Skinned); w.Write(r.Mesh ?? ""); w.Write(r.Verts);
                w.Write(r.Mats.Length);
                for (int i = 0; i < r.Mats.Length; i++)
                {
                    w.Write(r.Mats[i] ?? ""); w.Write(r.HasSkin[i]); WriteColor(w, r.Skin[i]);
                    // A null TexProp, or a null entry for this slot, is written as zero texture
                    // pairs; otherwise TexName[i] needs an entry for every name in TexProp[i].
                    string[] tn = r.TexProp != null && r.TexProp[i] != null ? r.TexProp[i] : new string[0];
                    w.Write(tn.Length);
                    for (int x = 0; x < tn.Length; x++) { w.Write(tn[x]); w.Write(r.TexName[i][x]); }
                }
                w.Write(r.HasBlockColor); WriteColor(w, r.BlockColor);
                w.Write(r.HasBlockSkin); WriteColor(w, r.BlockSkin);
                // A null Bones is written as zero bones, and ReadTpl then returns an empty array
                // rather than null.
                int bn = r.Bones != null ? r.Bones.Length : 0;
                w.Write(bn);
                for (int i = 0; i < bn; i++) w.Write(r.Bones[i]);
                w.Write(r.RootBone);
            }
            w.Write(t.Attaches.Count);
            foreach (TplAttach a in t.Attaches) { w.Write(a.Node); w.Write(a.Item); w.Write(a.Child); }
        }

        /// <summary>
        /// Always allocates the material, skin and texture arrays, including empty texture arrays.
        /// HasHsv, Hsv, HasEm and Em stay null until ReadExtra fills them.
        /// </summary>
        private static TemplateData ReadTpl(BinaryReader br)
        {
            var t = new TemplateData();
            int nn = br.ReadInt32();
            for (int i = 0; i < nn; i++)
                t.Nodes.Add(new TplNode { Name = br.ReadString(), Parent = br.ReadInt32(), Pos = ReadVec(br), Rot = ReadQuat(br), Scale = ReadVec(br), Active = br.ReadBoolean() });
            int nr = br.ReadInt32();
            for (int i = 0; i < nr; i++)
            {
                var r = new TplRenderer { Node = br.ReadInt32(), Skinned = br.ReadBoolean(), Mesh = br.ReadString(), Verts = br.ReadInt32() };
                int nm = br.ReadInt32();
                r.Mats = new string[nm]; r.HasSkin = new bool[nm]; r.Skin = new UnityEngine.Color[nm];
                r.TexProp = new string[nm][]; r.TexName = new string[nm][];
                for (int x = 0; x < nm; x++)
                {
                    r.Mats[x] = br.ReadString(); r.HasSkin[x] = br.ReadBoolean(); r.Skin[x] = ReadColor(br);
                    int tn = br.ReadInt32(); r.TexProp[x] = new string[tn]; r.TexName[x] = new string[tn];
                    for (int q = 0; q < tn; q++) { r.TexProp[x][q] = br.ReadString(); r.TexName[x][q] = br.ReadString(); }
                }
                r.HasBlockColor = br.ReadBoolean(); r.BlockColor = ReadColor(br);
                r.HasBlockSkin = br.ReadBoolean(); r.BlockSkin = ReadColor(br);
                int bn = br.ReadInt32();
                r.Bones = new int[bn];
                for (int x = 0; x < bn; x++) r.Bones[x] = br.ReadInt32();
                r.RootBone = br.ReadInt32();
                t.Rends.Add(r);
            }
            int na = br.ReadInt32();
            for (int i = 0; i < na; i++)
                t.Attaches.Add(new TplAttach { Node = br.ReadInt32(), Item = br.ReadString(), Child = br.ReadString() });
            return t;
        }

        // ----- binary helpers -----
        private static void WriteVec(BinaryWriter w, UnityEngine.Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        /// <summary>
        /// Vectors, quaternions and colours are stored as raw floats in component order, with no
        /// length prefix or marker.
        /// </summary>
        private static void WriteQuat(BinaryWriter w, UnityEngine.Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        private static void WriteColor(BinaryWriter w, UnityEngine.Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        private static UnityEngine.Vector3 ReadVec(BinaryReader r) { return new UnityEngine.Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static UnityEngine.Quaternion ReadQuat(BinaryReader r) { return new UnityEngine.Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static UnityEngine.Color ReadColor(BinaryReader r) { return new UnityEngine.Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
    }
    // Per-frame vertex positions of a cloth renderer, stored as deltas from the previous frame.
    internal sealed class ClothTrack
    {
        public const float Step = 1f / 500f;
        public int Rend, Verts;
        public readonly System.Collections.Generic.List<float> T = new System.Collections.Generic.List<float>();
        /// <summary>
        /// T and F are parallel, one time per frame; ReadExtra builds each frame as Verts * 3
        /// shorts.
        /// </summary>
        public readonly System.Collections.Generic.List<short[]> F = new System.Collections.Generic.List<short[]>();  // vertex xyz
    }
    internal sealed class TemplateData
    {
        /// <summary>
        /// Filled on read only when the cloth marker is present, and written per segment by
        /// WriteBody.
        /// </summary>
        public readonly System.Collections.Generic.List<ClothTrack> Cloth = new System.Collections.Generic.List<ClothTrack>();
        public readonly System.Collections.Generic.List<TplNode> Nodes = new System.Collections.Generic.List<TplNode>();
        public readonly System.Collections.Generic.List<TplRenderer> Rends = new System.Collections.Generic.List<TplRenderer>();
        public readonly System.Collections.Generic.List<TplAttach> Attaches = new System.Collections.Generic.List<TplAttach>();
    }
}
