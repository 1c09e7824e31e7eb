// The rules the jobs rest on: file formats, the speed curve, placement chains, keys.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Quariza.ContentTools;
using StandIn;
using UnityEngine;
using Xunit;
using static ContentTools.Tests.Game;

namespace ContentTools.Tests
{
    /// <summary>
    /// These tests have no collection attribute, so they get no Reset and use only the parsed speed
    /// ramps.
    /// </summary>
    public class Logic
    {
        // A hold of 3 s at T=2 between flat points: the clock stops on the curve, then goes on 3 s behind.
        [Theory]
        [InlineData(1f, 1f, false, 1f)]
        [InlineData(2f, 2f, true, 0f)]
        [InlineData(6f, 3f, false, 1f)]
        public void SpeedRampHold(float clock, float curve, bool held, float speed)
        {
            // Each point is written as colon-separated fields. The middle point carries a seventh
            // field of 3. Tracing the three rows: at clock 1 the curve is at 1. At clock 2 it is
            // held at 2 with speed 0. At clock 6 it has reached 6 - 3 = 3, with speed 1.
            SpeedRamp r = SpeedRamp.Parse("0:1:0:0:0:0 2:1:0:0:0:0:3 8:1:0:0:0:0");
            Assert.Equal(curve, r.CurveTime(clock, out bool h), 4);
            Assert.Equal(held, h);
            Assert.Equal(speed, r.Speed(clock), 4);
        }

        // From speed 1 at 0 s to 3 at 2 s with flat handles: held at both ends, 2 half way.
        [Theory]
        [InlineData(-1f, 1f)]
        [InlineData(1f, 2f)]
        [InlineData(5f, 3f)]
        public void SpeedRampCurve(float t, float speed)
        {
            SpeedRamp r = SpeedRamp.Parse("0:1:0:0:0.5:0 2:3:-0.5:0:0:0");
            // At reads the speed at a curve time directly, with no holds involved. Before the
            // first point it gives 1, and after the last it gives 3.
            Assert.Equal(speed, r.At(t), 3);
        }

        [Fact]
        public void SpeedRampText()
        {
            SpeedRamp r = SpeedRamp.Parse("1:20:0.5:0:-1:0:99 x:1:0:0:0:0 0:-2:-0.25:0.5:0.25:-0.5 3:1");
            // The expected text shows the parsing rules. The "x" point and the short "3:1" point
            // are dropped. The points come out sorted by time. A speed of 20 becomes 10, the 99
            // becomes 60, and that point's four middle fields are written as 0.
            Assert.Equal("0:-2:-0.25:0.5:0.25:-0.5 1:10:0:0:0:0:60", r.ToText());
            // Parsing the written text again gives an equal ramp.
            Assert.True(SpeedRamp.Parse(r.ToText()).SameAs(r));
            Assert.Equal("none", SpeedRamp.Parse("none").ToText());
        }
    }

    /// <summary>
    /// Unlike Logic, this class uses the running game, so it is reset before each test.
    /// </summary>
    [Collection("game")]
    public class Rules
    {
        public Rules() { Reset(); }

        // Everything a recording holds reads back as written: writing what was read gives the same bytes.
        [Fact]
        public void RecFileRoundTrip()
        {
            // The cached recording is read, and one of each kind of data it lacks is added, so the
            // round trip covers every part of the format.
            LoopData d = RecFile.ReadBody(Rec.Path);
            TemplateData tpl = d.Segments[0].Tpl;
            tpl.Rends[0].HasStyle = true; tpl.Rends[0].Style = 3;
            ClothTrack ct = new ClothTrack { Rend = 0, Verts = 1 };
            ct.T.Add(0.5f); ct.F.Add(new short[] { 1, 2, 3 });
            // The -5 checks that negative shorts keep their sign through the file.
            ct.T.Add(0.6f); ct.F.Add(new short[] { 4, -5, 6 });
            tpl.Cloth.Add(ct);
            d.Hits.Add(new LoopHit { T = 1f, Range = 2f, Angle = 3f, Radius = 4f, Area = true, Pos = new Vector3(5f, 6f, 7f), Dir = Vector3.up, Effects = new[] { "vfx_smoke" } });
            d.Actions.Add(new LoopAction { T = 1.5f, Mod = "m", Id = "i", Data = "d", Pos = Vector3.one, Rot = Quaternion.Euler(0f, 90f, 0f) });
            LoopObj o = new LoopObj { T = 0.2f, End = 3f, Prefab = "bat_spit_aoe", Scale = Vector3.one * 2f };
            o.Times.Add(0.2f); o.Pos.Add(Vector3.right); o.Rot.Add(Quaternion.identity);
            d.Objects.Add(o);
            d.Pieces[0].Changes.Add(new PieceChange { T = 2f, State = 1 });
            d.Pieces[0].SnowChanges.Add(new SnowChange { T = 2.5f, Level = 0.5f });
            d.BodyScale = 1.5f;
            // The files go under Root, which the fixture deletes when the tests end.
            string a = Path.Combine(Root, "a.record"), b = Path.Combine(Root, "b.record");
            RecFile.Write(a, Rec.Meta, d);
            LoopData r = RecFile.ReadBody(a);
            // File b is written from what was read of a, metadata included. Equal bytes mean
            // nothing was lost or changed on the way.
            RecFile.Write(b, RecFile.ReadMeta(a), r);
            Assert.Equal(File.ReadAllBytes(a), File.ReadAllBytes(b));
            Assert.NotNull(r.Pieces[0].Snap);
            // The snow change of 0.5 at 2.5 s is still in force at 3 s.
            Assert.Equal((3, 0.5f, 1.5f, "d"), (r.Segments[0].Tpl.Rends[0].Style, r.Pieces[0].SnowAt(3f), r.BodyScale, r.Actions[0].Data));
            Assert.Equal(new short[] { 4, -5, 6 }, r.Segments[0].Tpl.Cloth[0].F[1]);
            Assert.Equal(d.Segments[0].Keys.Count, r.Segments[0].Keys.Count);
        }

        [Fact]
        public void TimeScaleDataFile()
        {
            TimeScaleData.FolderChanged();
            string f = Path.Combine(Plugin.DataDir, TimeScaleData.FileName);
            // The text mixes notes before any section, placement lines with unreadable or empty
            // fields, and a saved-ramps section. That section has a counter of 4 and saved numbers
            // 7 and 8.
            File.WriteAllText(f, "Notes before any section\n## Some name ##\n* some.record\n* rid1\n"
                + "* placement p1 | world W1 | speed 2.5 | ramp 0:1:0:0:0:0 4:2:0:0:0:0\n"
                + "* placement p2 | world W2 | speed fast | ramp none\n* placement  | world W3 | speed 3 | ramp none\n"
                + "## ~ Saved Ramps ~ ##\n* counter rid1 | 4\n* saved rid1 | name Some name | number 7 | speed 1.5 | length 12 | ramp 0:1:0:0:0:0 3:0.5:0:0:0:0\n"
                + "* saved rid1 | name Empty | number 8 | speed 1 | length 1 | ramp none\n");
            for (int pass = 0; pass < 2; pass++)
            {
                Assert.True(TimeScaleData.Get("rid1", "p1", out float ts, out SpeedRamp ramp));
                // The first placement gives 2.5 and the two points written in its line.
                Assert.Equal((2.5f, 2), (ts, ramp.P.Count));
                Assert.True(TimeScaleData.Get("rid1", "p2", out ts, out ramp));
                // The unreadable "fast" falls back to 1, and "none" gives no ramp.
                Assert.Equal(1f, ts);
                Assert.Null(ramp);
                // An empty placement id finds nothing, even though a line with an empty placement
                // exists.
                Assert.False(TimeScaleData.Get("rid1", "", out ts, out ramp));
                // Template still answers true with 2.5, although W2's own line has no readable
                // speed.
                Assert.True(TimeScaleData.Template("rid1", "W2", 5, out ts, out ramp));
                Assert.Equal(2.5f, ts);
                TimeScaleData.Saved s = TimeScaleData.SavedFor("rid1", false).Last();
                Assert.Equal(("Some name 7", 1.5f, 12f), (s.Label, s.TS, s.Dur));
                if (pass == 1) break;
                // A new saved ramp takes the next number; the file is written and read again.
                RecEntry e = new RecEntry { Meta = new RecMeta { Id = "rid1", Name = "Some name" } };
                Assert.Equal(8, TimeScaleData.AddSaved(e, 1f, 5f, SpeedRamp.Parse("0:2:0:0:0:0")).N);
                // FolderChanged makes the second pass read the written file again, so the same
                // answers must come from the file on disk.
                TimeScaleData.FolderChanged();
            }
            // Two entries remain: number 7 and the one just added. The saved entry with "ramp
            // none" is not listed.
            Assert.Equal(2, TimeScaleData.SavedFor("rid1", false).Count);
            File.Delete(f);
            // The file is removed and reloaded, so later tests start without it.
            TimeScaleData.FolderChanged();
        }

        // Place At Recording Start: where a later recording starts from an earlier one, either way,
        // and still after the one between them is deleted and the file is read again.
        [Fact]
        public void PositioningChain()
        {
            // t, t + 1 and t + 2 give A, B and C increasing values near the top of the long range,
            // and t + 2 does not overflow.
            long t = long.MaxValue - 100;
            Positioning.Record("posA", "A", t, new LoopData { HasStart = true, StartPos = Vector3.zero, StartYaw = 0f });
            Positioning.Record("posB", "B", t + 1, new LoopData { HasStart = true, StartPos = new Vector3(2f, 0f, 0f), StartYaw = 90f });
            Positioning.Record("posC", "C", t + 2, new LoopData { HasStart = true, StartPos = new Vector3(2f, 1f, 3f), StartYaw = 180f });
            for (int pass = 0; pass < 2; pass++)
            {
                Assert.True(Positioning.Target("posA", new Vector3(10f, 0f, 0f), 90f, "posC", out Vector3 pos, out float yaw));
                // Tracing it: C starts at (2, 1, 3) with yaw 180 relative to A's start. Rotated by
                // A's placed yaw of 90, the offset becomes (3, 1, -2). Added to (10, 0, 0), that
                // gives (13, 1, -2), and the yaw becomes 90 + 180 = 270.
                Assert.True(Vector3.Distance(new Vector3(13f, 1f, -2f), pos) < 0.001f, pos.ToString());
                Assert.Equal(0f, Mathf.DeltaAngle(270f, yaw), 3);
                Assert.True(Positioning.Target("posC", new Vector3(13f, 1f, -2f), 270f, "posA", out pos, out yaw));
                // The reverse lookup undoes the same step. (13, 1, -2) minus (3, 1, -2) gives (10,
                // 0, 0), and 270 - 180 gives 90.
                Assert.True(Vector3.Distance(new Vector3(10f, 0f, 0f), pos) < 0.001f, pos.ToString());
                Assert.Equal(0f, Mathf.DeltaAngle(90f, yaw), 3);
                Positioning.Remove("posB");
                // Between passes, B is removed and the file is read again. The second pass checks
                // that A and C still resolve to each other without it.
                Positioning.FolderChanged();
            }
            Assert.False(Positioning.Target("posA", Vector3.zero, 0f, "posB", out _, out _));
            // The test's entries are removed so other tests do not see them.
            Positioning.Remove("posA"); Positioning.Remove("posC");
        }

        // The settings file of an older version (written by the fixture) is carried over to the new names.
        [Fact]
        public void OldSettingNamesCarriedOver()
        {
            // Three old values carry over: 7, 50 and 120. The unreadable "abc" for the merge
            // window leaves that setting at 0 and logs the message checked next.
            Assert.Equal((7f, 50f, 120, 0f), (Plugin.ScrubRadius.Value, Plugin.ZoomLimit.Value, Plugin.ControlsScale.Value, Plugin.MergeWindow.Value));
            Assert.Contains("Config: the old value of Playback / Merge Window Seconds could not be carried over", Log);
            // The rewritten file holds the old Playback value under its new section and key.
            Assert.Equal("7", CfgFile()["Playing Recordings/Scrub Only Recordings Within Metres"]);
        }

        // A shortcut counts only with exactly its keys held (either side of a modifier), and not
        // while a longer binding of the mod that holds it is down.
        [Theory]
        [InlineData("LeftShift LeftAlt I", "I LeftShift LeftAlt", true)]
        [InlineData("RightShift RightAlt I", "I LeftShift LeftAlt", true)]
        [InlineData("LeftShift LeftAlt LeftControl I", "I LeftShift LeftAlt", false)]
        [InlineData("LeftShift", "LeftShift", true)]
        [InlineData("LeftShift C", "LeftShift", false)]
        public void ExactShortcuts(string held, string binding, bool expected)
        {
            KeyCode[] keys = held.Split(' ').Select(k => (KeyCode)System.Enum.Parse(typeof(KeyCode), k)).ToArray();
            // The first key of the binding is its main key, and the rest are its modifiers.
            KeyCode[] b = binding.Split(' ').Select(k => (KeyCode)System.Enum.Parse(typeof(KeyCode), k)).ToArray();
            foreach (KeyCode k in keys) Host.KeyDown(k);
            Host.Frame();
            // Tracing the rows: right-side modifiers satisfy a left-side binding, while an extra
            // Control or an extra C makes the check false.
            bool got = Plugin.KeysHeld(new KeyboardShortcut(b[0], b.Skip(1).ToArray()));
            foreach (KeyCode k in keys) Host.KeyUp(k);
            // The keys are released and a frame passes, so the next case starts with nothing held.
            Host.Frame();
            Assert.Equal(expected, got);
        }
    }
}
