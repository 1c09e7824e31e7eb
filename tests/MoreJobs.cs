// More jobs of shared/JOBS.md, each driven by the host's input on the running game.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Quariza.ContentTools;
using StandIn;
using UnityEngine;
using Xunit;
using static ContentTools.Tests.Game;

namespace ContentTools.Tests
{
    /// <summary>
    /// Joining the xUnit "game" collection means these tests share the running game with the other
    /// classes in that collection, and none of them run in parallel with each other.
    /// </summary>
    [Collection("game")]
    public class MoreJobs
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Reset runs before each test in this
        /// class.
        /// </summary>
        public MoreJobs() { Reset(); }

        /// <summary>
        /// Lists the auto-save files in the plugin's data folder. J04 expects none before a world
        /// save and exactly one after it.
        /// </summary>
        static string[] AutoFiles() => Directory.GetFiles(Plugin.DataDir, "*.RecordAutoSave");

        // The drawn body of a placed recording (previews have bodies too).
        static Transform Body(Placed p) => Object.FindObjectsOfType<Transform>().Where(t => t.name == "ContentToolsRecording" && t.gameObject.activeInHierarchy).OrderBy(t => Vector3.Distance(t.position, p.Inst.Position)).First();

        [Fact]
        public void J04_AutoSave()
        {
            Key(KeyCode.I);
            StandIn.World.Walk(0f, 2f);
            // Walking alone writes no auto-save file. The world save on the next line is what
            // creates it, and that file must already hold keys in its first segment.
            Assert.Empty(AutoFiles());
            StandIn.World.SaveWorld();
            string f = Assert.Single(AutoFiles());
            Assert.NotEmpty(RecFile.ReadBody(f).Segments[0].Keys);
            Key(KeyCode.O);
            Save("Auto test", "Tests");
            // Once the recording is saved under a name, the auto-save file that held it is gone.
            Assert.False(File.Exists(f));
        }

        [Fact]
        public void J27_AdminRefusals()
        {
            StandIn.World.MakeClient(false);
            try
            {
                // n is the placement count, which a refused place must leave unchanged. m marks
                // the output so far, so Since(m) checks only what comes after it.
                int n = Instances.List.Count, m = Mark;
                StandIn.World.Place(Rec.Meta.Name);
                Host.Frames(40);
                // The refusal must appear exactly once across the 40 frames, not once per frame.
                Assert.Single(Regex.Matches(Since(m), "Only admins can place and control recordings here"));
                Assert.Equal(n, Instances.List.Count);
                m = Mark;
                ShiftAlt(KeyCode.I);
                Assert.Contains("[message] Only admins can place and control recordings here", Since(m));
                StandIn.World.MakeClient(true);
                // m is not taken again after this, so the check at the end covers the admin
                // placement and both player placements below it.
                m = Mark;
                Place(Rec);
                Assert.DoesNotContain("Only admins", Since(m));
                // A player places when the recordings are not locked to admins, or Admin Options are off.
                StandIn.World.MakeClient(false);
                // Two cases each let the non-admin player place: turning LockToAdmins off, or
                // turning AdminOptions off while the lock is back on.
                Plugin.LockToAdmins.Value = false;
                Place(Rec);
                Plugin.LockToAdmins.Value = true;
                Plugin.AdminOptions.Value = false;
                Place(Rec);
                Assert.DoesNotContain("Only admins", Since(m));
            }
            finally
            {
                Plugin.AdminOptions.Value = true; Plugin.LockToAdmins.Value = true;
                // Reflection sets the non-public m_isServer and m_admin fields of ZNet.instance
                // back to true, so the next test starts as server and admin whatever MakeClient
                // left.
                foreach (string f in new[] { "m_isServer", "m_admin" }) typeof(ZNet).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ZNet.instance, true);
            }
        }

        // The body walks the recorded path; the wall shows from the moment it was built.
        [Fact]
        public void J09_Playback()
        {
            LoopData d = RecFile.ReadBody(Rec.Path);
            // The wall's build time is the time of the first recorded piece.
            float built = d.Pieces[0].T;
            Placed p = Place(Rec);
            Transform body = Body(p);
            int Shown() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "ContentToolsStructure" && t.gameObject.activeInHierarchy);
            int before = Shown();
            ShiftAlt(KeyCode.I);
            bool seenBefore = false;
            // The loop runs one frame at a time until the instance reports Done, and checks the
            // body and the wall on every frame.
            while (!p.Inst.Done)
            {
                Host.Frame();
                float now = p.Inst.Now;
                // The expected spot is the last key at or before now, with no interpolation, so
                // the 0.25 tolerance covers the step between keys. The key is rotated by Yaw and
                // offset by Origin into world space.
                LoopKey k = d.Segments[0].Keys.Last(x => x.T <= now);
                Assert.True(Vector3.Distance(body.position, p.Inst.Origin + p.Inst.Yaw * k.Pos) < 0.25f, now + ": " + body.position);
                // A 0.05 margin on each side of the build time skips frames where the wall may or
                // may not show. seenBefore proves that at least one frame fell before the build.
                if (now < built - 0.05f) { Assert.Equal(before, Shown()); seenBefore = true; }
                if (now > built + 0.05f) Assert.Equal(before + 1, Shown());
            }
            Assert.True(seenBefore);
            Vector3 end = p.Inst.Origin + p.Inst.Yaw * d.Segments.Last().Keys.Last().Pos;
            // The body must end within 0.01 of the last key of the last segment. That point must
            // lie more than 2.5 from the placed position, so the body really moved.
            Assert.True(Vector3.Distance(body.position, end) < 0.01f && Vector3.Distance(end, p.Pos) > 2.5f);
        }

        [Fact]
        public void J13_SpeedRampEditor()
        {
            Placed p = Place(Rec);
            ShiftAlt(KeyCode.O);
            Assert.True(Ui.DoubleClick("Walk and wall"));
            Host.Frame();
            Assert.Contains("Speed Ramping", Ui.Dump());
            Click("Graph");
            Click("Set");
            // Graph followed by Set leaves exactly one ramp point and closes the editor.
            Assert.Single(p.Inst.Ramp.P);
            Assert.DoesNotContain("Speed Ramping", Ui.Dump());
            Key(KeyCode.Escape);
            Host.Frames(40);
            // After 40 frames, "Time Scale Data.txt" must hold a line for this placement id that
            // carries the ramp's text form.
            Assert.Contains(File.ReadAllLines(Path.Combine(Plugin.DataDir, "Time Scale Data.txt")),
                l => l.Contains("placement " + p.Pid + " ") && l.Contains("| ramp " + p.Inst.Ramp.ToText()));
            // Closing the window drops an open editor: opened again, the window shows the list.
            ShiftAlt(KeyCode.O);
            Assert.True(Ui.DoubleClick("Walk and wall"));
            ShiftAlt(KeyCode.O);
            // The first press closed the window and this one reopens it. The editor opened just
            // before must not come back.
            ShiftAlt(KeyCode.O);
            Assert.DoesNotContain("Speed Ramping", Ui.Dump());
        }

        [Fact]
        public void J14_NudgePanel()
        {
            Placed p = Place(Rec);
            Vector3 from = p.Pos;
            Key(KeyCode.E);
            Click("ArrowRight");
            Host.Frames(10);
            Click("ArrowRight");
            Host.Frames(60);
            Key(KeyCode.Escape);
            Assert.True(Vector3.Distance(from, p.Pos) > 0.01f);
            // The drawn body follows the moved position, not the old one.
            Assert.True(Vector3.Distance(Body(p).position, p.Pos) < 0.01f);
            int m = Mark;
            // Each Shift+Alt+Z undoes one step, newest first: the move, then the placement.
            ShiftAlt(KeyCode.Z);
            Assert.Contains("[message] Undone: moving 'Walk and wall'", Since(m));
            Assert.Equal(from, Assert.Single(Instances.List).Pos);
            ShiftAlt(KeyCode.Z);
            Assert.Contains("[message] Undone: placing 'Walk and wall'", Since(m));
            // Placed At Recording Start from the panel, the Delay box goes to the recording now in it.
            // With an arrow just before it, the undos bring the recording back where it was placed.
            from = Place(Rec).Pos;
            Key(KeyCode.E);
            Click("ArrowRight");
            Click("Place At Recording Start");
            Click("0#2");
            Type("2.5\n");
            Assert.Equal(2.5f, Assert.Single(Instances.List).Delay);
            Key(KeyCode.Escape);
            Host.Frames(60);
            // Three undos bring the instance back to where it was placed. The placement itself
            // stays, since one instance remains.
            for (int i = 0; i < 3; i++) ShiftAlt(KeyCode.Z);
            Assert.Equal(from, Assert.Single(Instances.List).Pos);
        }

        [Fact]
        public void J15_ScrubNear()
        {
            Placed far = Place(Rec);
            StandIn.World.Walk(12f, 0f);
            Placed near = Place(Rec);
            StandIn.World.Equip("");
            try
            {
                Host.KeyDown(KeyCode.LeftShift); Host.KeyDown(KeyCode.LeftAlt); Host.Frame();
                Host.Wheel(1f); Host.Frame();
                Host.KeyUp(KeyCode.LeftAlt); Host.KeyUp(KeyCode.LeftShift); Host.Frame();
                // The two placements are 12 apart, and no item is equipped. Shift+Alt plus one
                // wheel step advances only the near one, by ScrubStep, compared to 3 decimals,
                // while the far one stays at 0.
                Assert.Equal(Plugin.ScrubStep.Value, near.Inst.Now, 3);
                Assert.Equal(0f, far.Inst.Now);
            }
            finally { StandIn.World.Equip("Hammer"); }
        }

        [Fact]
        public void J16_GroupPlayPause()
        {
            Placed a = Place(Rec), b = Place(Rec);
            ShiftAlt(KeyCode.O);
            // Only a gets Group 1, so b stays outside the group.
            Click("0#1"); // the first Group box
            Type("1\n");
            Click("0#" + Regex.Matches(Ui.Dump(), @"\{0=\}").Count); // the last empty box: Group Controls
            Type("1\n");
            Key(KeyCode.Escape);
            try
            {
                Assert.Equal(1, Controls.GroupSel);
                int m = Mark;
                ShiftAlt(KeyCode.U);
                Assert.Contains("[message] Group 1 playing", Since(m));
                Host.Frames(10);
                // After 10 frames of group play, a has advanced and b is still at 0.
                Assert.True(a.Inst.Now > 0f && b.Inst.Now == 0f);
                ShiftAlt(KeyCode.U);
                Assert.Contains("[message] Group 1 paused", Since(m));
                float t = a.Inst.Now;
                Host.Frames(10);
                // While the group is paused, a's time stays exactly where it stopped.
                Assert.Equal(t, a.Inst.Now);
            }
            finally { Controls.GroupSel = 0; }
        }

        [Fact]
        public void J21_ExportSounds()
        {
            Place(Rec);
            ShiftAlt(KeyCode.O);
            Click("Walk and wall");
            int m = Mark;
            // Ctrl+Shift+Alt+E exports the sounds of the recording selected in the list. The file
            // goes in a folder named after the recording file without its extension.
            Key(KeyCode.LeftControl, KeyCode.LeftShift, KeyCode.LeftAlt, KeyCode.E);
            Host.Frames(60);
            string dir = Path.GetFileNameWithoutExtension(Rec.Path);
            Assert.Contains("[message] Sounds saved: Recordings/" + dir + "/Walk and wall (sounds).wav", Since(m));
            byte[] wav = File.ReadAllBytes(Path.Combine(Plugin.DataDir, dir, "Walk and wall (sounds).wav"));
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // The file starts with "RIFF", and at least one byte after the first 44, the size of a
            // plain WAV header, is non-zero, so the file holds some sound.
            Assert.Contains(wav.Skip(44), x => x != 0);
        }
    }
}
