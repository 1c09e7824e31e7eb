/*
 * Keeps a speed and an optional speed ramp for each placement of a recording, plus a list of saved
 * ramps with per-recording numbering, in one text file. Every public entry point first calls Load,
 * which fills the three shared caches ById, SavedAll and Counters once until FolderChanged resets
 * it. Edits change only those caches and call Dirty. Tick then writes the whole file through Flush
 * once 0.6 seconds pass with no further edit, so all reads after the first come from memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Quariza.ContentTools
{
    // 'Time Scale Data.txt' next to the .record files keeps what every placement of a recording
    // does with time: its own speed (1 is normal) and, optionally, a ramp of speeds over
    // playback. Sections are titled with the recording's name and carry its own id line, which
    // is what they are found by. After the recordings the file holds the saved ramps and the
    // last number used for each recording.
    internal static class TimeScaleData
    {
        internal const string FileName = "Time Scale Data.txt";
        /// <summary>
        /// Load compares each trimmed line with this exactly, and from then on reads only saved and
        /// counter lines, so any section title after it is ignored.
        /// </summary>
        private const string SavedHeader = "## ~ Saved Ramps ~ ##";

        // the saved ramps, written after the recordings
        private static readonly List<Saved> SavedAll = new List<Saved>();
        /// <summary>
        /// Recording id to the highest ramp number used. Load raises it to the largest number among
        /// the saved lines as well, and only ClearSaved lowers it, so a deleted ramp's number is
        /// not handed out again.
        /// </summary>
        private static readonly Dictionary<string, int> Counters = new Dictionary<string, int>();

        /// <summary>
        /// Sections are reachable only through this map. A section without a non-empty id line, or
        /// one repeating an earlier id, is parsed but never stored, so its placements are gone
        /// after the next write.
        /// </summary>
        private static readonly Dictionary<string, Section> ById = new Dictionary<string, Section>();

        /// <summary>
        /// One placement. On load TS is clamped to -10..10, but Set stores whatever speed it is
        /// given.
        /// </summary>
        internal sealed class Entry
        {
            public string Pid, World;
            public float TS = 1f;
            public SpeedRamp Ramp = new SpeedRamp();
        }

        /// <summary>
        /// Name is used only for the title and the sort order of the written file; File is the
        /// first bullet line of the section.
        /// </summary>
        private sealed class Section
        {
            public string Id, Name, File;
            public readonly List<Entry> Entries = new List<Entry>();
        }

        /// <summary>
        /// With Name "Bridge" and N 3, Label gives "Bridge 3".
        /// </summary>
        internal sealed class Saved
        {
            public string RecId, Name;
            public int N;
            public string Label => Name + " " + N;
            public float TS = 1f, Dur = 1f;
            public SpeedRamp Ramp = new SpeedRamp();
        }

        /// <summary>
        /// Rebuilt on every access from Plugin.DataDir, so reads and writes follow the folder that
        /// is current at that moment.
        /// </summary>
        private static string MainFile => Path.Combine(Plugin.DataDir, FileName);
        private static bool _loaded, _dirty;
        private static float _writeAt;
        // what goes in the files: the invariant culture, so a decimal comma from the game's own
        // culture never ends up in a ramp
        private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Pending edits are written before _loaded is cleared, so the next access reloads from
        /// disk instead of dropping them.
        /// </summary>
        internal static void FolderChanged()
        {
            Flush();
            _loaded = false;
        }

        // -- reading --

        private static void Load()
        {
            // The flag is set before reading, so a read that throws is not retried, and whatever
            // was parsed before the error stays in the caches.
            if (_loaded) return;
            _loaded = true;
            ById.Clear();
            SavedAll.Clear();
            Counters.Clear();
            try
            {
                // A missing file leaves all three caches empty, which is the same as a fresh
                // start.
                if (!File.Exists(MainFile)) return;
                Section cur = null;
                var idx = 0;
                var inSaved = false;
                foreach (var raw in File.ReadAllLines(MainFile, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line == SavedHeader)
                    {
                        inSaved = true;
                        cur = null;
                        continue;
                    }
                    if (inSaved)
                    {
                        // After the header only lines beginning with "* " are handed on;
                        // everything else there is skipped.
                        if (line.StartsWith("* ")) ParseSaved(line.Substring(2).Trim());
                        continue;
                    }
                    if (line.StartsWith("## "))
                    {
                        // Every "##" is stripped from the title, including any inside the
                        // recording's name.
                        cur = new Section { Name = line.Substring(3).Replace("##", "").Trim() };
                        idx = 0;
                        continue;
                    }
                    // This skips the explanatory block at the top of the file, which comes before
                    // any section, and every line that is not a bullet.
                    if (cur == null || !line.StartsWith("* ")) continue;
                    var body = line.Substring(2).Trim();
                    // Placement lines can appear anywhere in a section and do not count towards
                    // the file and id positions.
                    if (body.StartsWith("placement ", StringComparison.OrdinalIgnoreCase))
                    {
                        var en = ParseEntry(body);
                        if (en != null) cur.Entries.Add(en);
                        continue;
                    }
                    // Of the other bullets, the first is the file name and the second the id; any
                    // later ones are ignored.
                    idx++;
                    if (idx == 1) cur.File = body;
                    else if (idx == 2)
                    {
                        cur.Id = body;
                        if (cur.Id.Length > 0 && !ById.ContainsKey(cur.Id))
                            ById[cur.Id] = cur;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Could not read " + FileName + ": " + e.Message); }
        }

        /// <summary>
        /// Counter lines look like "counter abc | 4", which sets Counters["abc"] to 4. Fields are
        /// split on '|', so neither ids nor names can contain one.
        /// </summary>
        private static void ParseSaved(string body)
        {
            // "saved <recording id> | name <name> | number <n> | speed <ts> | length <dur> | ramp <pts>"
            var part = body.Split('|');
            if (body.StartsWith("counter ", StringComparison.OrdinalIgnoreCase))
            {
                if (part.Length >= 2 && int.TryParse(part[1].Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var cn))
                    Counters[part[0].Trim().Substring("counter".Length).Trim()] = cn;
                return;
            }
            // A saved line with fewer than six fields is dropped without a warning.
            if (!body.StartsWith("saved ", StringComparison.OrdinalIgnoreCase) || part.Length < 6) return;
            var s = new Saved
            {
                RecId = part[0].Trim().Substring("saved".Length).Trim(),
                Name = Tail(part[1], "name")
            };
            // An unreadable number drops the whole line. An unreadable speed or length keeps its
            // default of 1.
            if (!int.TryParse(Tail(part[2], "number"), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var n)) return;
            s.N = n;
            if (float.TryParse(Tail(part[3], "speed"), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var t)) s.TS = Mathf.Clamp(t, -10f, 10f);
            if (float.TryParse(Tail(part[4], "length"), NumberStyles.Float, CultureInfo.InvariantCulture,
                out var d)) s.Dur = Mathf.Max(0.05f, d);
            s.Ramp = SpeedRamp.Parse(Tail(part[5], "ramp"));
            // A ramp that has no points, or has no recording id, is dropped before it can raise
            // the counter.
            if (s.RecId.Length == 0 || !s.Ramp.Any) return;
            SavedAll.Add(s);
            // The counter ends up as the larger of its counter line and the highest saved number,
            // whichever order they come in.
            if (!Counters.TryGetValue(s.RecId, out var last) || last < s.N) Counters[s.RecId] = s.N;
        }

        /// <summary>
        /// Turns "name Bridge" into "Bridge". When the key is not at the start, the whole trimmed
        /// part is returned.
        /// </summary>
        private static string Tail(string part, string key)
        {
            var t = part.Trim();
            return t.StartsWith(key, StringComparison.OrdinalIgnoreCase)
                ? t.Substring(key.Length).Trim() : t;
        }

        /// <summary>
        /// Walks backwards, so the newest ramps come first. With all set, the id is ignored and
        /// every recording's ramps are returned.
        /// </summary>
        internal static List<Saved> SavedFor(string recId, bool all)
        {
            Load();
            var outL = new List<Saved>();
            for (var i = SavedAll.Count - 1; i >= 0; i--)
                if (all || SavedAll[i].RecId == recId) outL.Add(SavedAll[i]);
            return outL;
        }

        // -- the saved ramps --

        internal static Saved AddSaved(RecEntry rec, float ts, float dur, SpeedRamp ramp)
        {
            // These cases return null before anything is loaded or numbered.
            if (rec == null || ramp == null || !ramp.Any) return null;
            Load();
            // the button pressed twice keeps one copy
            foreach (var ex in SavedAll)
                if (ex.RecId == rec.Meta.Id && Mathf.Abs(ex.TS - ts) < 0.0001f
                    && Mathf.Abs(ex.Dur - dur) < 0.001f && ex.Ramp.SameAs(ramp))
                {
                    Plugin.Dbg("Saved ramps: '" + ex.Label + "' already holds this ramp, nothing added.");
                    return null;
                }
            // TryGetValue leaves n at 0 for a recording without a counter, so its first ramp is
            // number 1.
            Counters.TryGetValue(rec.Meta.Id, out var n);
            n++;
            Counters[rec.Meta.Id] = n;
            var s = new Saved { RecId = rec.Meta.Id,
                Name = (rec.Meta.Name ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ').Trim(), N = n,
                TS = ts, Dur = dur, Ramp = ramp.Clone() };
            SavedAll.Add(s);
            Plugin.Dbg("Saved ramps: kept '" + s.Label + "' (" + s.Ramp.P.Count + " point(s), speed "
                + ts.ToString("0.###", CultureInfo.InvariantCulture) + ", recording "
                + dur.ToString("0.##", CultureInfo.InvariantCulture) + " s).");
            Dirty();
            return s;
        }

        internal static void ClearSaved()
        {
            Load();
            // With nothing to clear, no write is scheduled.
            if (SavedAll.Count == 0 && Counters.Count == 0) return;
            // the counters go too: the next ramp starts at 1 again, like a fresh file
            Plugin.Dbg("Saved ramps: deleted all " + SavedAll.Count + ".");
            SavedAll.Clear();
            Counters.Clear();
            Dirty();
        }

        internal static void RemoveSaved(Saved s)
        {
            Load();
            // Removal is by reference. The counter stays, so the freed number is not used again.
            if (s == null || !SavedAll.Remove(s)) return;
            Plugin.Dbg("Saved ramps: deleted '" + s.Label + "'.");
            Dirty();
        }

        // "placement <pid> | world <world> | speed <ts> | ramp <pts or none>"
        private static Entry ParseEntry(string body)
        {
            var part = body.Split('|');
            if (part.Length < 4) return null;
            var e = new Entry();
            var key = part[0].Trim();
            e.Pid = key.Substring("placement".Length).Trim();
            var w = part[1].Trim();
            // Min keeps Substring in range when the world part is shorter than its key.
            e.World = w.Substring(Mathf.Min(w.Length, "world".Length)).Trim();
            var st = part[2].Trim();
            st = st.Length > 5 ? st.Substring(5).Trim() : "1";
            if (!float.TryParse(st, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var f)) f = 1f;
            e.TS = Mathf.Clamp(f, -10f, 10f);
            var rp = part[3].Trim();
            // the speed ramp of the placed copy
            e.Ramp = SpeedRamp.Parse(rp.Length > 4 ? rp.Substring(4).Trim() : "none");
            // An entry with an empty placement id is discarded.
            return e.Pid.Length > 0 ? e : null;
        }

        // -- editing --

        private static Entry Find(string recId, string pid, bool create, RecEntry rec)
        {
            Load();
            if (!ById.TryGetValue(recId, out var sec))
            {
                if (!create) return null;
                sec = new Section
                {
                    Id = recId,
                    Name = rec != null ? rec.Meta.Name : recId,
                    File = rec != null && !string.IsNullOrEmpty(rec.Path)
                        ? Path.GetFileName(rec.Path) : recId
                };
                ById[recId] = sec;
            }
            foreach (var en in sec.Entries)
                if (en.Pid == pid) return en;
            if (!create) return null;
            var e = new Entry { Pid = pid };
            sec.Entries.Add(e);
            return e;
        }

        /// <summary>
        /// When nothing is stored it returns false with speed 1 and no ramp. A stored ramp without
        /// points is also reported as null.
        /// </summary>
        internal static bool Get(string recId, string pid, out float ts, out SpeedRamp ramp)
        {
            ts = 1f;
            ramp = null;
            if (string.IsNullOrEmpty(recId) || string.IsNullOrEmpty(pid)) return false;
            var e = Find(recId, pid, false, null);
            if (e == null) return false;
            ts = e.TS;
            ramp = e.Ramp != null && e.Ramp.Any ? e.Ramp.Clone() : null;
            return true;
        }

        internal static void Set(RecEntry rec, string pid, string world, float ts, SpeedRamp ramp)
        {
            if (rec == null || string.IsNullOrEmpty(pid)) return;
            // Speed 1 with no ramp is the default, so the entry is removed instead of stored; the
            // file holds only placements that differ.
            if (Mathf.Abs(ts - 1f) < 0.0001f && (ramp == null || !ramp.Any))
            {
                Forget(rec.Meta.Id, pid);
                return;
            }
            var e = Find(rec.Meta.Id, pid, true, rec);
            // The same sanitising as names, because the world shares the '|'-split placement line.
            e.World = (world ?? "").Replace('|', '/').Replace('\n', ' ').Replace('\r', ' ');
            e.TS = ts;
            e.Ramp = ramp != null ? ramp.Clone() : new SpeedRamp();
            Plugin.Dbg("Time Scale Data: stored placement " + pid + " of '" + rec.Meta.Name + "' (speed "
                + ts + ", " + e.Ramp.P.Count + " point(s)).");
            Dirty();
        }

        /// <summary>
        /// A section whose last placement goes is removed, so it is not written out empty.
        /// </summary>
        internal static void Forget(string recId, string pid)
        {
            if (string.IsNullOrEmpty(recId) || string.IsNullOrEmpty(pid)) return;
            Load();
            if (!ById.TryGetValue(recId, out var sec)) return;
            if (sec.Entries.RemoveAll(x => x.Pid == pid) == 0) return;
            if (sec.Entries.Count == 0) ById.Remove(recId);
            Dirty();
        }

        // What the next copy of a recording gets: the speed and the speed ramp of an existing
        // placement of the same recording in another world. 'nth' rotates round the list.
        internal static bool Template(string recId, string world, int nth, out float ts, out SpeedRamp ramp)
        {
            ts = 1f;
            ramp = null;
            Load();
            if (!ById.TryGetValue(recId, out var sec)) return false;
            var pick = new List<Entry>();
            foreach (var e in sec.Entries)
            {
                // The world is compared in the form Set stores, with '|' turned into '/'.
                if (e.World == (world ?? "").Replace('|', '/')) continue;
                pick.Add(e);
            }
            if (pick.Count == 0) return false;
            // With three other placements and nth 4, this picks index 1; each next nth moves to
            // the following one.
            var one = pick[nth % pick.Count];
            ts = one.TS;
            ramp = one.Ramp != null && one.Ramp.Any ? one.Ramp.Clone() : null;
            return true;
        }

        // sections of recordings that are no longer in the library are dropped
        internal static void Sweep()
        {
            Load();
            var gone = new List<string>();
            foreach (var id in ById.Keys)
                if (Library.Get(id) == null) gone.Add(id);
            if (gone.Count == 0) return;
            foreach (var id in gone) ById.Remove(id);
            Dirty();
        }

        // -- writing, held for 0.6 seconds so a slider drag writes the file once --

        private static void Dirty()
        {
            _dirty = true;
            _writeAt = Time.unscaledTime + 0.6f;
        }

        /// <summary>
        /// The file is written only when this or Flush is called.
        /// </summary>
        internal static void Tick() { if (_dirty && Time.unscaledTime >= _writeAt) Flush(); }

        internal static void Flush()
        {
            // The flag is cleared before writing, so a failed write is only tried again after the
            // next change.
            if (!_dirty) return;
            _dirty = false;
            try
            {
                // When nothing is left, the file is deleted instead of being written empty.
                if (ById.Count == 0 && SavedAll.Count == 0 && Counters.Count == 0)
                {
                    if (File.Exists(MainFile)) File.Delete(MainFile);
                    return;
                }
                var sb = new StringBuilder();
                sb.AppendLine("=====================================");
                sb.AppendLine("# Content Tools - Time Scale Data. Keep it next to the .record "
                    + "files (share this file with the recordings).");
                sb.AppendLine();
                sb.AppendLine("Every recording below is a section: its name, then these lines in this order:");
                sb.AppendLine("  1. The name of its .record file");
                sb.AppendLine("  2. Its own id");
                sb.AppendLine("  3. One line for every placement of it that has a speed or a speed ramp:");
                sb.AppendLine("     placement <id of the placement> | world <name of the world> | "
                    + "speed <the TS number> | ramp <points or none>");
                sb.AppendLine("     A speed is a multiplier: 1 is the recording's own speed, 0.5 half, "
                    + "2 double, a minus sign plays it backwards (up to 10 either way).");
                sb.AppendLine("     A ramp is points separated by spaces: time:speed:handle-in-x:handle-in-y:"
                    + "handle-out-x:handle-out-y (time in seconds of playback).");
                sb.AppendLine("  After the recordings comes the list of saved ramps (the Set button of the "
                    + "speed ramp panel keeps one, the drop-down there puts it on a recording):");
                sb.AppendLine("     saved <id of the recording> | name <its name> | number <n> | "
                    + "speed <the TS number> | length <seconds of the recording> | ramp <points>");
                sb.AppendLine("     counter <id of the recording> | <the last number used>   "
                    + "(numbers only go up, also after a ramp is deleted)");
                sb.AppendLine("=====================================");
                var list = new List<Section>(ById.Values);
                // Sections are ordered by name, ignoring case; placements keep the order in which
                // they were added.
                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                foreach (var sec in list)
                {
                    sb.AppendLine();
                    sb.AppendLine("## " + (sec.Name ?? "").Replace('\t', ' ').Replace('\n', ' ')
                        .Replace('\r', ' ') + " ##");
                    sb.AppendLine();
                    sb.AppendLine("* " + sec.File);
                    sb.AppendLine("* " + sec.Id);
                    foreach (var en in sec.Entries)
                        sb.AppendLine("* placement " + en.Pid + " | world " + en.World + " | speed "
                            + F(en.TS) + " | ramp " + (en.Ramp != null ? en.Ramp.ToText() : "none"));
                }
                if (SavedAll.Count > 0 || Counters.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine(SavedHeader);
                    sb.AppendLine();
                    // Counters are written before the saved ramps; Load keeps the larger number
                    // either way.
                    foreach (var c in Counters)
                        sb.AppendLine("* counter " + c.Key + " | " + c.Value);
                    foreach (var s in SavedAll)
                        sb.AppendLine("* saved " + s.RecId + " | name " + s.Name + " | number " + s.N
                            + " | speed " + F(s.TS) + " | length " + F(s.Dur) + " | ramp " + s.Ramp.ToText());
                }
                sb.AppendLine();
                sb.AppendLine("==================================================");
                Directory.CreateDirectory(Plugin.DataDir);
                // The text goes to a temporary file first, so a write that fails leaves the old
                // file in place. The old file is deleted first because File.Move throws when the
                // target exists.
                var tmp = MainFile + ".tmp";
                // UTF-8 without a byte order mark, matching the UTF-8 that Load reads.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(MainFile)) File.Delete(MainFile);
                File.Move(tmp, MainFile);
                Plugin.Dbg("Time Scale Data: written " + MainFile + " (" + ById.Count + " recording(s)).");
            }
            catch (Exception e) { Plugin.Warn("Could not write " + FileName + ": " + e.Message); }
        }
    }
}
