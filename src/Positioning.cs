using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Tells every recording where in the world it starts, and which recording it should start from or after.
    //
    // The file is one section per recording, in the order they were made, and every section always has these lines,
    // always in the same order:
    //     the name of its file
    //     when it was recorded
    //     its own id
    //     the id of the recording made just before it, or "none"
    //     the id of the recording made just after it, or "none"
    //     where it was started: x y z and the direction it faced in degrees
    //     where it was started compared with the recording before it: sideways x, up y, forward z in metres (in that recording's own
    //     direction), and how many degrees further it turned. All of these are 0 for the first one.
    internal static class Positioning
    {
        internal const string FileName = "Positioning Data.txt";

        /// <summary>
        /// This is the only file written; Load also reads every other file whose name starts with
        /// "Positioning Data".
        /// </summary>
        private static string MainFile { get { return Path.Combine(Plugin.DataDir, FileName); } }

        /// <summary>
        /// One section of the file. Off and Turn are measured from the before entry and stay 0
        /// while HasBefore is false.
        /// </summary>
        internal sealed class Entry
        {
            public string Id;
            public string Name;
            public string BeforeId;
            public long Created;
            public Vector3 Pos;
            public float Yaw;
            public bool HasBefore;
            public Vector3 Off;            // where it starts compared with its before one
            public float Turn;             // how much further it turns than its before one
        }

        /// <summary>
        /// Keyed by id. A duplicate id read later never replaces the first one read.
        /// </summary>
        private static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>();
        private static bool _loaded;

        /// <summary>
        /// "R" writes a float that parses back to the same value. The invariant culture keeps the
        /// decimal point a dot in every locale.
        /// </summary>
        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A number that does not parse reads as 0, so the rest of its section is still kept.
        /// </summary>
        private static float P(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }
        private static string[] Floats(string line) { return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries); }

        /// <summary>
        /// This only marks the data stale, and the next Load reads the new folder.
        /// </summary>
        internal static void FolderChanged() { _loaded = false; }

        private static void Load()
        {
            // _loaded is set before reading and cleared again if reading fails, so the next call
            // retries and Write leaves the file alone until a read succeeds.
            // ById then keeps whatever was read before the failure.
            if (_loaded) return;
            _loaded = true;
            ById.Clear();
            try
            {
                if (!Directory.Exists(Plugin.DataDir)) return;
                var fs = new List<string>(Directory.GetFiles(Plugin.DataDir, "Positioning Data*.txt"));
                // FileName compares as the empty string, so the main file is read first and its
                // ids win. The other files follow in ordinal path order.
                fs.Sort((x, y) => string.Compare(Path.GetFileName(x) == FileName ? "" : x, Path.GetFileName(y) == FileName ? "" : y, StringComparison.Ordinal));
                foreach (string f in fs)
                {
                    string name = null;
                    var its = new List<string>();
                    foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        string ln = raw.Trim();
                        // This check must come before the '#' skip below, or every section header
                        // would be skipped.
                        if (ln.StartsWith("## "))
                        {                                 // a new recording starts here
                            // This closes the previous section. The first call has no name and
                            // does nothing.
                            Finish(name, its);
                            name = ln.Substring(3).Trim();
                            // Write puts "##" at both ends of the title.
                            if (name.EndsWith("##")) name = name.Substring(0, name.Length - 2).Trim();
                            its.Clear();
                            continue;
                        }
                        // Item lines are kept in file order, because Finish reads them by
                        // position.
                        if (ln.StartsWith("* ")) { its.Add(ln.Substring(2).Trim()); continue; }
                        if (ln.Length == 0 || ln[0] == '#' || ln[0] == '=') continue;
                        // A tab after the first character marks a line in the older one-line
                        // format, which is read on its own.
                        if (ln.IndexOf('\t') > 0) ReadOldLine(ln);       // the old one-line-per-recording format
                    }
                    // The last section has no header after it, so it is closed here.
                    Finish(name, its);
                }
            }
            catch (Exception e) { _loaded = false; Plugin.Warn("Could not read " + FileName + ": " + e.Message); }
        }

        /// <summary>
        /// The old format has 12 tab-separated fields: id, name, time, x y z yaw, before id, offset
        /// x y z, turn. Shorter lines are dropped, and an empty before id marks a chain start.
        /// </summary>
        private static void ReadOldLine(string line)
        {
            string[] f = line.Split('\t');
            if (f.Length < 12) return;
            long t; long.TryParse(f[2], out t);
            var e = new Entry { Id = f[0], Name = f[1], Created = t,
                                Pos = new Vector3(P(f[3]), P(f[4]), P(f[5])), Yaw = P(f[6]), BeforeId = f[7] };
            e.HasBefore = e.BeforeId.Length > 0;
            e.Off = new Vector3(P(f[8]), P(f[9]), P(f[10])); e.Turn = P(f[11]);
            if (e.Id.Length > 0 && !ById.ContainsKey(e.Id)) ById[e.Id] = e;
        }

        /// <summary>
        /// it[0] (the file name) and it[4] (the after id) are never read back. The name comes from
        /// the header, and Write rebuilds the after ids. Sections with fewer than 7 items, or with
        /// fewer than 4 numbers on either number line, are dropped.
        /// </summary>
        private static void Finish(string name, List<string> it)
        {
            if (name == null || it.Count < 7) return;
            // An unreadable time stamp leaves 0, which sorts the section first.
            long t; long.TryParse(it[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t);
            string[] p = Floats(it[5]), o = Floats(it[6]);
            if (p.Length < 4 || o.Length < 4) return;
            var e = new Entry { Id = it[2], Name = name, Created = t,
                                Pos = new Vector3(P(p[0]), P(p[1]), P(p[2])), Yaw = P(p[3]) };
            // "none" in any letter case means no before.
            e.BeforeId = it[3].Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : it[3];
            e.HasBefore = e.BeforeId.Length > 0;
            e.Off = new Vector3(P(o[0]), P(o[1]), P(o[2])); e.Turn = P(o[3]);
            if (e.Id.Length > 0 && !ById.ContainsKey(e.Id)) ById[e.Id] = e;
        }

        /// <summary>
        /// This rewrites the whole file from ById, oldest first, unless the last Load failed.
        /// Failures are only logged.
        /// </summary>
        private static void Write()
        {
            if (!_loaded) return;
            try
            {
                var all = new List<Entry>(ById.Values);
                all.Sort((x, y) => x.Created.CompareTo(y.Created));
                var after = new Dictionary<string, string>();
                // When several entries share one before, the earliest becomes its "after" line.
                // The others still name it as their before.
                foreach (Entry e in all) if (e.HasBefore && !after.ContainsKey(e.BeforeId)) after[e.BeforeId] = e.Id;

                var sb = new StringBuilder();
                sb.AppendLine("=====================================");
                sb.AppendLine("# Content Tools - Positioning Data. Keep it next to the .record files (share this file with the recordings).");
                sb.AppendLine();
                sb.AppendLine("Every recording below is a section with these lines, always in this order:");
                sb.AppendLine("  1. The name of its .record file");
                sb.AppendLine("  2. When it was recorded (a time stamp: it puts the recordings in order)");
                sb.AppendLine("  3. Its own id");
                sb.AppendLine("  4. The id of the recording made before it ('none' for the first one)");
                sb.AppendLine("  5. The id of the recording made after it ('none' for the last one)");
                sb.AppendLine("  6. Where it was started in the world: x y z, and the direction it faced (degrees)");
                sb.AppendLine("  7. Where it was started compared with the recording before it: sideways x, up y, forward z (metres, in that recording's own direction), and how many degrees further it turned (all 0 for the first one)");
                sb.AppendLine("Do not change the order of the lines. Relative Positioning in my mod's settings uses lines 3 to 7.");
                sb.AppendLine("=====================================");
                foreach (Entry e in all)
                {
                    string nextId;
                    after.TryGetValue(e.Id, out nextId);
                    RecEntry rec = Library.Get(e.Id);
                    string file = rec != null && !string.IsNullOrEmpty(rec.Path) ? Path.GetFileName(rec.Path) : (e.Name ?? "recording") + Library.Ext;
                    // A line break would split the header line, so tabs and line breaks become
                    // spaces.
                    string title = (e.Name ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
                    sb.AppendLine();
                    sb.AppendLine("## " + title + " ##");
                    sb.AppendLine();
                    sb.AppendLine("* " + file);
                    sb.AppendLine("* " + e.Created.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("* " + e.Id);
                    sb.AppendLine("* " + (e.HasBefore ? e.BeforeId : "none"));
                    sb.AppendLine("* " + (string.IsNullOrEmpty(nextId) ? "none" : nextId));
                    sb.AppendLine("* " + F(e.Pos.x) + " " + F(e.Pos.y) + " " + F(e.Pos.z) + " " + F(e.Yaw));
                    sb.AppendLine("* " + F(e.Off.x) + " " + F(e.Off.y) + " " + F(e.Off.z) + " " + F(e.Turn));
                    sb.AppendLine();
                }
                sb.AppendLine("==================================================");
                Directory.CreateDirectory(Plugin.DataDir);
                // The text goes to a side file first, so a failure while writing leaves the
                // existing file in place.
                string tmp = MainFile + ".tmp";
                // This is UTF-8 without a byte order mark.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(MainFile)) File.Delete(MainFile);
                File.Move(tmp, MainFile);
            }
            catch (Exception e) { Plugin.Warn("Could not write " + FileName + ": " + e.Message); }
        }

        // Put the very first recording where it opens onto the build grid: every recording after it is placed with it,
        // so the whole set stays onto the grid together.
        internal static bool Snap(RecEntry e, ref Vector3 pos, ref Quaternion rot)
        {
            try
            {
                LoopData d = Library.Body(e);
                if (d == null) return false;
                // Without a start, the grid is measured from the world origin and yaw 0.
                Vector3 p0 = d.HasStart ? d.StartPos : Vector3.zero;
                float f0 = d.HasStart ? d.StartYaw : 0f;

                // Steps under 1 degree are raised to 1.
                float step = Mathf.Max(1f, Plugin.SnapDegrees.Value);
                float yaw = rot.eulerAngles.y;
                float diff = Mathf.DeltaAngle(f0, yaw);
                // Example: start 10, current 57, step 45. The difference of 47 rounds to one step,
                // so yaw becomes 55.
                yaw = f0 + Mathf.Round(diff / step) * step;
                // Any tilt or roll in rot is dropped.
                rot = Quaternion.Euler(0f, yaw, 0f);

                float m = Plugin.SnapMetres.Value;
                // A grid of 0.001 m or less leaves the position alone. Height is never snapped.
                if (m > 0.001f)
                {
                    // Example: start x 0.5, x 3.2, grid 2. That is 1.35 cells, rounded to 1, so x
                    // becomes 2.5.
                    pos.x = p0.x + Mathf.Round((pos.x - p0.x) / m) * m;
                    pos.z = p0.z + Mathf.Round((pos.z - p0.z) / m) * m;
                }
                Plugin.Dbg("Placement: the first recording was lined up with the build grid (" + step + " degrees, " + m + " m).");
                return true;
            }
            catch (Exception e2) { Plugin.Warn("Grid snap: " + e2.Message); return false; }
        }

        // A recording has been deleted: the replay it strung off has to be strung off the one before it.
        internal static void Remove(string id)
        {
            Load();
            Entry e;
            if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out e)) return;
            Entry before = null;
            // before stays null when the deleted recording started a chain or its before is
            // unknown.
            if (e.HasBefore) ById.TryGetValue(e.BeforeId, out before);
            foreach (Entry o in ById.Values)
            {
                if (o.Id == id) continue;
                if (!o.HasBefore || o.BeforeId != id) continue;
                // Without a before, each child starts its own chain with all offsets 0.
                if (before != null)
                {
                    // The deleted link followed by the child's link places the child from the
                    // deleted one's before, so its world start does not move.
                    Rel r = new Rel { Off = e.Off, Yaw = e.Turn }.Then(new Rel { Off = o.Off, Yaw = o.Turn });
                    o.BeforeId = before.Id; o.Off = r.Off; o.Turn = r.Yaw;
                }
                else { o.HasBefore = false; o.BeforeId = ""; o.Off = Vector3.zero; o.Turn = 0f; }
            }
            // The entry is removed after the loop, which only changes entries and so keeps the
            // enumeration valid.
            ById.Remove(id);
            Write();
        }

        // Remove the sections of recordings that no longer exist, so this file doesn't grow past the
        // number of recordings there actually are.
        internal static void Sweep()
        {
            Load();
            var dead = new List<string>();
            // Ids are collected first because Remove changes ById, which would break this
            // enumeration.
            foreach (string id in ById.Keys) if (Library.Get(id) == null) dead.Add(id);
            if (dead.Count == 0) return;
            foreach (string id in dead) Remove(id);
            Plugin.Dbg("Positioning Data: " + dead.Count + " section(s) of recordings that no longer exist were removed.");
        }

        // Called each time a recording is saved. "Before" is whatever was made most recently
        // before it: that is where the recording it strings off is actually placed.
        internal static void Record(string id, string name, long created, LoopData d)
        {
            // Recordings without a start position get no section.
            if (d == null || !d.HasStart) return;
            Load();
            Entry before = null;
            foreach (Entry e in ById.Values)
            {
                if (e.Id == id) continue;
                // Entries made later never become the before. Among equal times, the first one met
                // is kept.
                if (e.Created > created) continue;
                if (before == null || e.Created > before.Created) before = e;
            }
            var n = new Entry { Id = id, Name = name, Created = created, Pos = d.StartPos, Yaw = d.StartYaw };
            if (before != null)
            {
                n.HasBefore = true; n.BeforeId = before.Id;
                // The offset is turned into the before's frame. Example: before at the origin
                // facing 90 degrees, this one at (2, 0, 0), gives (0, 0, 2), which is 2 m forward.
                n.Off = Quaternion.Euler(0f, -before.Yaw, 0f) * (n.Pos - before.Pos);
                // The result is always between -180 and 180.
                n.Turn = Mathf.DeltaAngle(before.Yaw, n.Yaw);
            }
            // Saving the same id again replaces its section. Entries that already name it as
            // before are left unchanged.
            ById[id] = n;
            Write();
        }

        /// <summary>
        /// One link of a chain: the offset in the earlier recording's frame, and its extra turn.
        /// </summary>
        private struct Rel
        {
            public Vector3 Off;              // in the frame of the one before it
            public float Yaw;                 // turn
            /// <summary>
            /// This link is applied first, then b in the frame this link ends in. The turns add up.
            /// </summary>
            public Rel Then(Rel b) { return new Rel { Off = Off + Quaternion.Euler(0f, Yaw, 0f) * b.Off, Yaw = Yaw + b.Yaw }; }
            /// <summary>
            /// r.Then(r.Inverse()) gives a zero offset and zero turn.
            /// </summary>
            public Rel Inverse() { return new Rel { Yaw = -Yaw, Off = -(Quaternion.Euler(0f, -Yaw, 0f) * Off) }; }
        }

        /// <summary>
        /// False when either id is unknown, or when neither is a before-ancestor of the other, such
        /// as two sharing one before.
        /// </summary>
        private static bool Between(string from, string to, out Rel r)
        {
            r = default(Rel);
            Load();
            Entry a, b;
            if (!ById.TryGetValue(from, out a) || !ById.TryGetValue(to, out b)) return false;
            if (from == to) return true;
            Rel t;
            if (Up(b, from, out t)) { r = t; return true; }        // to is later than from
            if (Up(a, to, out t)) { r = t.Inverse(); return true; }
            return false;                                          // they are not on the same chain
        }

        /// <summary>
        /// This walks up the before links from e to target, building the link from target down to
        /// e. The guard ends a walk whose links loop.
        /// </summary>
        private static bool Up(Entry e, string target, out Rel r)
        {
            r = default(Rel);
            Rel acc = default(Rel);
            Entry cur = e;
            for (int guard = 0; cur != null && cur.HasBefore && guard < 100000; guard++)
            {
                acc = new Rel { Off = cur.Off, Yaw = cur.Turn }.Then(acc);
                if (cur.BeforeId == target) { r = acc; return true; }
                // A before id with no entry ends the walk without a result.
                if (!ById.TryGetValue(cur.BeforeId, out cur)) return false;
            }
            return false;
        }

        // Where recording 'id' starts, given where it starts after 'anchorId'. Works if 'id' is before 'anchorId' too.
        internal static bool Target(string anchorId, Vector3 anchorPos, float anchorYaw, string id, out Vector3 pos, out float yaw)
        {
            // On failure, pos and yaw stay equal to the anchor's.
            pos = anchorPos; yaw = anchorYaw;
            Rel r;
            if (!Between(anchorId, id, out r)) return false;
            // r.Off is in the anchor's frame, so it is turned by the anchor's yaw into world
            // space.
            pos = anchorPos + Quaternion.Euler(0f, anchorYaw, 0f) * r.Off;
            yaw = anchorYaw + r.Yaw;
            return true;
        }
    }
}
