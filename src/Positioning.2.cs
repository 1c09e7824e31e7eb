using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Quariza.ContentTools
{
    // The table that places recordings with each other.
    //
    // Each recording has a section in the file 'Positioning Data.txt':
    //
    //   ##  the recording's file name  ##
    //
    //   * its file name (.record)
    //   * when it was recorded (a number: it orders the list)
    //   * its id
    //   * the id of the recording made BEFORE it ('none' for the first of them)
    //   * the id of the recording made AFTER it ('none' for the last of them)
    //   * where it was started: position x y z
    //                           and the direction it faced (degrees)
    //   * where it was started compared with THE RECORDING BEFORE IT:
    //                           sideways x, up y, forward z (metres along that
    //                           recording) and how many degrees further it
    //                           turned (all 0 for the first one)
    internal static class Positioning
    {
        // The whole table is this one file.
        internal const string FileName = "Positioning Data.txt";

        // One row of the table: where a recording was started and which way it
        // faced, and where it was started compared with the recording made
        // before it.
        internal sealed class Entry
        {
            public string Id;
            public string Name;
            public string BeforeId;
            public long Created;
            public Vector3 Pos;
            public float Yaw;
            public bool HasBefore;
            public Vector3 Off;
            public float Turn;
        }

        private static bool _loaded;

        // Every row in the table, by id.
        private static readonly Dictionary<string, Entry> ById = new Dictionary<string, Entry>();

        private static string MainFile { get { return Path.Combine(Plugin.DataDir, FileName); } }

        // ---------------- reading and writing the file --------------------------------

        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        private static float P(string s)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        private static string[] Floats(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // Reads the main file first, then any other 'Positioning Data*.txt' by
        // name; the first row read for an id is the one kept.
        private static void Load()
        {
            // Marked loaded before reading; if a file fails to read, the mark is taken back, so
            // the table is read again on the next call and is not written until it is read whole.
            if (_loaded) return;
            _loaded = true;
            ById.Clear();

            try
            {
                if (!Directory.Exists(Plugin.DataDir)) return;

                var files = new List<string>(Directory.GetFiles(Plugin.DataDir, "Positioning Data*.txt"));
                // The main file maps to the empty string, which sorts before any full path;
                // because the first row read for an id is kept, the main file wins over every
                // other copy.
                files.Sort(delegate (string a, string b)
                {
                    // the main file first; the others by their own name
                    string an = Path.GetFileName(a) == FileName ? "" : a;
                    string bn = Path.GetFileName(b) == FileName ? "" : b;
                    return string.Compare(an, bn, StringComparison.Ordinal);
                });

                foreach (string path in files)
                {
                    string name = null;
                    var items = new List<string>();

                    foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // A heading starts a new section, so the section gathered so far is
                        // finished first.
                        if (line.StartsWith("## "))
                        {
                            Finish(name, items);
                            name = line.Substring(3).Trim();
                            if (name.EndsWith("##")) name = name.Substring(0, name.Length - 2).Trim();
                            items.Clear();
                        }
                        else if (line.StartsWith("* "))
                            items.Add(line.Substring(2).Trim());
                        else if (line.Length > 0 && line[0] != '#' && line[0] != '=' && line.IndexOf('\t') > 0)
                            ReadOldLine(line);   // the older one-line row
                    }

                    // The last section of a file has no heading after it and is finished here.
                    Finish(name, items);
                }
            }
            catch (Exception e)
            {
                _loaded = false;
                Plugin.Warn("Could not read Positioning Data.txt: " + e.Message);
            }
        }

        // The older row, one line separated by tabs: id name created x y z
        // facing before-id off-x off-y off-z turn.
        private static void ReadOldLine(string line)
        {
            // Needs all twelve columns; a shorter line is dropped without a warning.
            string[] c = line.Split('\t');
            if (c.Length < 12) return;
            // A creation time that fails to parse becomes 0, which puts the row first in the
            // order.
            long created; long.TryParse(c[2], out created);
            var e = new Entry
            {
                Id = c[0], Name = c[1], Created = created,
                Pos = new Vector3(P(c[3]), P(c[4]), P(c[5])), Yaw = P(c[6]),
                BeforeId = c[7]
            };
            e.HasBefore = e.BeforeId.Length > 0;
            e.Off = new Vector3(P(c[8]), P(c[9]), P(c[10]));
            e.Turn = P(c[11]);
            if (e.Id.Length > 0 && !ById.ContainsKey(e.Id)) ById[e.Id] = e;
        }

        // One section: seven lines, in the order above.
        private static void Finish(string name, List<string> it)
        {
            // A section with no heading or fewer than seven items is skipped.
            if (name == null || it.Count < 7) return;

            long created;
            long.TryParse(it[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out created);

            // Lines 6 and 7 each need four numbers; a number that fails to parse becomes 0, but a
            // missing one drops the whole section.
            string[] p = Floats(it[5]);
            string[] q = Floats(it[6]);
            if (p.Length < 4 || q.Length < 4) return;

            var e = new Entry
            {
                Id = it[2],
                Name = name,
                Created = created,
                Pos = new Vector3(P(p[0]), P(p[1]), P(p[2])),
                Yaw = P(p[3])
            };
            // 'none' in any letter case means first in the chain, which is stored as an empty id.
            e.BeforeId = it[3].Equals("none", StringComparison.OrdinalIgnoreCase) ? "" : it[3];
            e.HasBefore = e.BeforeId.Length > 0;
            e.Off = new Vector3(P(q[0]), P(q[1]), P(q[2]));
            e.Turn = P(q[3]);

            if (e.Id.Length > 0 && !ById.ContainsKey(e.Id)) ById[e.Id] = e;
        }

        private static void Write()
        {
            if (!_loaded) return;
            try
            {
                var all = new List<Entry>(ById.Values);
                // The file is written oldest first.
                all.Sort(delegate (Entry a, Entry b) { return a.Created.CompareTo(b.Created); });

                // next per id
                var after = new Dictionary<string, string>();
                foreach (Entry e in all)
                    if (e.HasBefore && !after.ContainsKey(e.BeforeId)) after[e.BeforeId] = e.Id;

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

                foreach (Entry r in all)
                {
                    string nextId;
                    after.TryGetValue(r.Id, out nextId);

                    // A recording still in the library gives its real file name; otherwise the
                    // name stored in the row is used, with '.record' added.
                    RecEntry live = Library.Get(r.Id);
                    string file = live != null && !string.IsNullOrEmpty(live.Path)
                        ? Path.GetFileName(live.Path)
                        : (r.Name ?? "recording") + Library.Ext;

                    // the name goes on the heading line; tabs and line breaks in it
                    // become spaces
                    string disp = (r.Name ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
                    sb.AppendLine();
                    sb.AppendLine("## " + disp + " ##");
                    sb.AppendLine();
                    sb.AppendLine("* " + file);
                    sb.AppendLine("* " + r.Created.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine("* " + r.Id);
                    sb.AppendLine("* " + (r.HasBefore ? r.BeforeId : "none"));
                    sb.AppendLine("* " + (string.IsNullOrEmpty(nextId) ? "none" : nextId));
                    sb.AppendLine("* " + F(r.Pos.x) + " " + F(r.Pos.y) + " " + F(r.Pos.z) + " " + F(r.Yaw));
                    sb.AppendLine("* " + F(r.Off.x) + " " + F(r.Off.y) + " " + F(r.Off.z) + " " + F(r.Turn));
                    sb.AppendLine();
                }

                sb.AppendLine("==================================================");

                Directory.CreateDirectory(Plugin.DataDir);
                // Written to a temporary file first, so a failed write leaves the old table in
                // place; the old file must be deleted first because File.Move will not overwrite.
                string tmp = MainFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(MainFile)) File.Delete(MainFile);
                File.Move(tmp, MainFile);
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not write Positioning Data.txt: " + e.Message);
            }
        }

        // ---------------- placement -----------------------------------------------------

        // Lines a recording up with the build grid around where it was started:
        // the facing snaps to steps of Plugin.SnapDegrees from its start facing,
        // and the place to squares of Plugin.SnapMetres.
        internal static bool Snap(RecEntry e, ref Vector3 pos, ref Quaternion rot)
        {
            try
            {
                LoopData body = Library.Body(e);
                if (body == null) return false;

                Vector3 origin = body.HasStart ? body.StartPos : Vector3.zero;
                float startYaw = body.HasStart ? body.StartYaw : 0f;

                // At least one degree, so the division never uses zero. Example: start facing 10,
                // rotation 57, step 45: the difference 47 rounds to one step, giving 55.
                float deg = Mathf.Max(1f, Plugin.SnapDegrees.Value);
                float y = rot.eulerAngles.y;
                float d = Mathf.DeltaAngle(startYaw, y);
                y = startYaw + Mathf.Round(d / deg) * deg;
                // Only the facing is kept; any tilt in the rotation is dropped.
                rot = Quaternion.Euler(0f, y, 0f);

                // A step of 0.001 m or less turns off the place snap. Example: origin x 2, pos x
                // 7.3, step 2: (7.3 - 2) / 2 = 2.65 rounds to 3, giving x 8. Height is never
                // snapped.
                float m = Plugin.SnapMetres.Value;
                if (m > 0.001f)
                {
                    pos.x = origin.x + Mathf.Round((pos.x - origin.x) / m) * m;
                    pos.z = origin.z + Mathf.Round((pos.z - origin.z) / m) * m;
                }

                Plugin.Dbg("Placement: the first recording was lined up with the build grid ("
                    + deg.ToString() + " degrees, " + m.ToString() + " m).");
                return true;
            }
            catch (Exception x)
            {
                Plugin.Warn("Grid snap: " + x.Message);
                return false;
            }
        }

        // A recording goes: splice it out of the chain; the one made after it is
        // then placed by the 'made before' that was behind it instead.
        internal static void Remove(string id)
        {
            Load();
            Entry gone;
            if (string.IsNullOrEmpty(id) || !ById.TryGetValue(id, out gone)) return;

            // If the row before the removed one is itself absent, the rows after it become first
            // in the chain.
            Entry before = null;
            if (gone.HasBefore) ById.TryGetValue(gone.BeforeId, out before);

            foreach (Entry r in ById.Values)
            {
                if (r.Id == id || !r.HasBefore || r.BeforeId != id) continue;

                // The two steps are joined, so the later recording keeps its place in the world.
                // Example: the removed row is 5 m forward and turned 90, and the next is 2 m
                // forward of it: the result is (2, 0, 5) turned 90.
                if (before != null)
                {
                    Rel onto = new Rel { Off = gone.Off, Yaw = gone.Turn }.Then(new Rel { Off = r.Off, Yaw = r.Turn });
                    r.BeforeId = before.Id;
                    r.Off = onto.Off;
                    r.Turn = onto.Yaw;
                }
                else
                {
                    r.HasBefore = false;
                    r.BeforeId = "";
                    r.Off = Vector3.zero;
                    r.Turn = 0f;
                }
            }

            // The row is removed only after the rows pointing to it have been relinked, so its
            // offset can still be read.
            ById.Remove(id);
            Write();
        }

        // Removes the rows of recordings that no longer exist.
        internal static void Sweep()
        {
            Load();
            // The ids are collected first, because Remove changes the table and it cannot be
            // changed while it is being walked.
            var gone = new List<string>();
            foreach (string id in ById.Keys)
                if (Library.Get(id) == null) gone.Add(id);

            if (gone.Count == 0) return;
            // Each Remove writes the file again, once for every row removed.
            foreach (string id in gone) Remove(id);
            Plugin.Dbg("Positioning Data: " + gone.Count + " section(s) of recordings that no longer exist were removed.");
        }

        // A recording has been saved: it is linked to the latest recording made
        // at or before its time, with its start measured from where that one
        // was started.
        internal static void Record(string id, string name, long created, LoopData d)
        {
            // A recording with no start point gets no row.
            if (d == null || !d.HasStart) return;

            Load();

            Entry ahead = null;
            foreach (Entry r in ById.Values)
            {
                // Rows made at the same time count as before it; of several with the newest time,
                // the first one found is kept.
                if (r.Id == id || r.Created > created) continue;
                if (ahead == null || r.Created > ahead.Created) ahead = r;
            }

            var entry = new Entry { Id = id, Name = name, Created = created, Pos = d.StartPos, Yaw = d.StartYaw };
            if (ahead != null)
            {
                entry.HasBefore = true;
                entry.BeforeId = ahead.Id;
                // The offset is turned into the frame of the earlier recording. Example: that one
                // faced 90 at the origin, and this one starts at (3, 0, 0): the offset is (0, 0,
                // 3), 3 m forward.
                entry.Off = Quaternion.Euler(0f, -ahead.Yaw, 0f) * (entry.Pos - ahead.Pos);
                entry.Turn = Mathf.DeltaAngle(ahead.Yaw, entry.Yaw);
            }

            // Saving the same id again replaces its row and finds its earlier recording again;
            // rows that pointed to it keep their offsets.
            ById[id] = entry;
            Write();
        }

        // A step: an offset in the frame it starts from, and how many degrees
        // further it turns.

        private struct Rel
        {
            public Vector3 Off;
            public float Yaw;

            // first, then 'b'
            public Rel Then(Rel b)
            {
                // b's offset is measured in the frame after this step's turn, so it is turned by
                // this step's yaw before it is added.
                return new Rel { Off = Off + Quaternion.Euler(0f, Yaw, 0f) * b.Off, Yaw = Yaw + b.Yaw };
            }

            public Rel Inverse()
            {
                // Undoes the step: this.Then(this.Inverse()) gives a zero offset and no turn.
                return new Rel { Yaw = -Yaw, Off = -(Quaternion.Euler(0f, -Yaw, 0f) * Off) };
            }
        }

        // How 'to' lies from 'from', as a step: where it was started and how
        // many degrees further it is turned.  False if the table has no way
        // from one to the other.
        private static bool Between(string from, string to, out Rel r)
        {
            r = default(Rel);
            Load();

            Entry a, b;
            if (!ById.TryGetValue(from, out a) || !ById.TryGetValue(to, out b)) return false;
            if (from == to) return true;   // the entry itself is zero

            // The chain is walked back from 'to'; if 'from' is not behind it, it is tried the
            // other way round and the step is turned back.
            if (Up(b, from, out r)) return true;   // 'to' was made after 'from'
            if (Up(a, to, out r)) { r = r.Inverse(); return true; }   // it was the other way round

            return false;
        }

        // Builds the step from the chain of 'has before' links behind 'e'
        // until the recording 'target' is reached.
        private static bool Up(Entry e, string target, out Rel r)
        {
            r = default(Rel);
            var step = new Rel();

            Entry at = e;
            // The guard stops the walk if the links form a loop.
            for (int guard = 0; guard < 100000 && at != null && at.HasBefore; guard++)
            {
                var seg = new Rel { Off = at.Off, Yaw = at.Turn };
                // Each older step goes in front, so the finished step runs from the target forward
                // to 'e'.
                step = seg.Then(step);

                if (at.BeforeId == target) { r = step; return true; }
                // A link to a row that is absent ends the search.
                if (!ById.TryGetValue(at.BeforeId, out at)) return false;
            }
            return false;
        }

        // Where 'id' goes, given where its anchor is, and the direction it is
        // turned.  False if the table has no way between the two.
        internal static bool Target(string anchorId, Vector3 anchorPos, float anchorYaw,
            string id, out Vector3 pos, out float yaw)
        {
            pos = anchorPos;
            yaw = anchorYaw;

            Rel r;
            if (!Between(anchorId, id, out r)) return false;

            // The step is measured in the anchor's frame, so it is turned by the anchor's facing.
            // Example: anchor facing 90, step (0, 0, 3): it goes 3 m along +x.
            pos = anchorPos + Quaternion.Euler(0f, anchorYaw, 0f) * r.Off;
            yaw = anchorYaw + r.Yaw;
            return true;
        }
    }
}
