// One test each for jobs 24-36 of shared/JOBS.md not in Jobs.cs, driven by the host's input on the running game.
using System.IO;
using System.Linq;
using Quariza.ContentTools;
using StandIn;
using UnityEngine;
using Xunit;
using static ContentTools.Tests.Game;

namespace ContentTools.Tests
{
    /// <summary>
    /// The single Game fixture is shared by every class in this collection. Test parallelization is
    /// switched off for the assembly, so these tests run one after another on the same booted
    /// world.
    /// </summary>
    [Collection("game")]
    public class OtherJobs
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so Reset runs before each test.
        /// Statics such as the cached Rec entry and the captured output survive from one test to
        /// the next.
        /// </summary>
        public OtherJobs() { Reset(); }

        static Player Me => StandIn.World.Player;

        /// <summary>
        /// Control is pressed and a frame passes before the wheel turns, so the wheel is seen with
        /// the modifier already held. The release gets its own frame, so later input does not find
        /// Control still down.
        /// </summary>
        static void CtrlWheel(float y) { Host.KeyDown(KeyCode.LeftControl); Host.Frame(); Host.Wheel(y); Host.Frame(); Host.KeyUp(KeyCode.LeftControl); Host.Frame(); }

        [Fact]
        public void J24_RecordAsActor()
        {
            // The pieces standing before the wall is placed are kept as a list, so the new wall
            // can be picked out by difference.
            var before = Object.FindObjectsOfType<Piece>().ToList();
            Assert.True(StandIn.World.Place("wood_wall"));
            // Single throws unless exactly one new piece placed by the player appears. Its world
            // position is kept for the check at the end.
            Vector3 wall = Object.FindObjectsOfType<Piece>().Single(p => !before.Contains(p) && p.IsPlacedByPlayer()).transform.position;
            // The player steps away from the wall before becoming the creature and recording.
            StandIn.World.Walk(0f, -3f);
            // The form is filtered by typing "boa", then the Boar entry is chosen and Become is
            // clicked.
            ShiftAlt(KeyCode.P);
            Type("boa");
            Click("Boar");
            Click("Become");
            // After Escape closes the window, the assertion shows that the player is still acting
            // as the creature.
            Key(KeyCode.Escape);
            Assert.True(Actor.Active);
            Key(KeyCode.I);
            StandIn.World.Walk(3f, 0f);
            Key(KeyCode.O);
            // Save returns the library entry, and ReadBody reads back what was stored in its file.
            LoopData d = RecFile.ReadBody(Save("Actor test", "Actors").Path);
            // The acting is ended before the assertions, and Assert.False checks that the shortcut
            // turns it off.
            ShiftAlt(KeyCode.B);
            Assert.False(Actor.Active);
            Assert.Contains(d.Segments[0].Tpl.Nodes, n => n.Name.StartsWith("Boar"));
            Assert.DoesNotContain(d.Segments[0].Tpl.Nodes, n => n.Name == "body_skin");
            // The last key of the last segment is where the recording ended. Its height is
            // dropped, so only the 3 m walk is measured, with a tolerance of 0.2 m either way.
            LoopKey last = d.Segments.Last().Keys.Last();
            Assert.InRange(new Vector3(last.Pos.x, 0f, last.Pos.z).magnitude, 2.8f, 3.2f);
            // Nothing was built while recording: the walls are the ones standing within the radius, copied in at the start.
            Assert.All(d.Pieces, p => Assert.Equal(0f, p.T));
            // Piece positions are stored relative to the start. Rotating one by StartYaw about the
            // vertical axis and adding StartPos gives its world position. With a StartYaw of 0,
            // that is simply StartPos plus Pos, which must land within 5 cm of the wall.
            Assert.Contains(d.Pieces, p => p.Prefab == "wood_wall" && Vector3.Distance(d.StartPos + Quaternion.Euler(0f, d.StartYaw, 0f) * p.Pos, wall) < 0.05f);
        }

        [Fact]
        public void J25_RecordingFolderTyped()
        {
            // The old folder is kept so it can be restored in finally. The file name is used to
            // find the recording in the new folder.
            string old = Plugin.DataDir, to = Path.Combine(PluginDir, "My Recordings"), file = Path.GetFileName(Rec.Path);
            // A placed copy exists during the move, so the test can check that it follows its
            // file.
            Place(Rec);
            // Mark is the current length of the captured output, and Since(m) returns only what
            // was printed after it. Earlier messages therefore cannot satisfy the assertion.
            int m = Mark;
            try
            {
                Plugin.RecordingFolder.Value = to;
                Host.Frames(30);
                Assert.Contains("[message] Recording folder changed", Since(m));
                Assert.True(File.Exists(Path.Combine(to, file)));
                Assert.Equal(Path.Combine(to, file), Assert.Single(Instances.List).Rec.Path); // the placed one stays, following its file
                // The old folder no longer exists, so the files were moved rather than copied.
                Assert.False(Directory.Exists(old));
                // CfgFile keys values as "Section/Key", so this reads the saved setting under its
                // current name.
                Assert.Equal(to, CfgFile()["Recording/Select Recording Folder Location"]);
            }
            finally { Plugin.RecordingFolder.Value = old; Host.Frames(30); }
            // Once the old folder is set back, the cached entry's path points at the old folder
            // again, and the typed folder is gone.
            Assert.True(File.Exists(Rec.Path) && !Directory.Exists(to));
        }

        [Fact]
        public void J26_PlaceAtRecordingStart()
        {
            LoopData d = RecFile.ReadBody(Rec.Path);
            StandIn.World.Walk(4f, 0f);
            // Walking 4 m first puts the ordinary placement more than 1 m from the start, so the
            // later distance check cannot pass by chance.
            Assert.True(Vector3.Distance(d.StartPos, Place(Rec).Pos) > 1f);
            ShiftAlt(KeyCode.O);
            Click("Walk and wall");
            int m = Mark;
            Click("Place At Recording Start");
            Assert.Contains("[message] Recording placed where it was started", Since(m));
            // Single shows that the button moved the existing placement rather than adding a
            // second one.
            Placed p = Assert.Single(Instances.List);
            Assert.True(Vector3.Distance(d.StartPos, p.Pos) < 0.05f, p.Pos + " vs " + d.StartPos);
            // DeltaAngle compares yaws around the circle, so 359 and -1 count as equal. The check
            // is to one decimal place.
            Assert.Equal(0f, Mathf.DeltaAngle(d.StartYaw, p.Rot.eulerAngles.y), 1);
            // It is the first placed: with Relative Positioning on, the next one lines up with it where it now stands, at its own start.
            Key(KeyCode.Escape);
            // Recording B starts where recording A ended, while A's placement now stands at A's
            // own start.
            RecEntry b = Record("Pos B");
            Plugin.RelativePos.Value = true;
            try
            {
                Place(b);
                ShiftAlt(KeyCode.O);
                Click("Pos B");
                Click("Place At Recording Start");
                // Instances.List[1] is B's placement. Because A stands at A's recorded start, the
                // chain from A to B resolves to B's own recorded start.
                Assert.True(Vector3.Distance(RecFile.ReadBody(b.Path).StartPos, Instances.List[1].Pos) < 0.05f, Instances.List[1].Pos.ToString());
            }
            finally { Plugin.RelativePos.Value = false; }
            // "Positioning Data.txt" held open by another program while a recording is saved loses no section once it is free.
            Key(KeyCode.Escape);
            string data = Path.Combine(Plugin.DataDir, Positioning.FileName);
            Positioning.FolderChanged();
            // FileShare.None blocks every other open of the data file while Pos C is saved. The
            // stream is closed when the using block ends.
            using (new FileStream(data, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) Record("Pos C");
            Record("Pos D");
            // The walk lets frames pass after the file is released and Pos D is saved, before the
            // file is read.
            StandIn.World.Walk(-4f, -4f);
            Assert.Contains("## Pos B ##", File.ReadAllText(data));
        }

        [Fact]
        public void J27_SharingFileToFollower()
        {
            // The test uses its own recording, so moving its file aside cannot disturb the cached
            // Rec used by other tests.
            RecEntry e = Record("Share test");
            string aside = Path.Combine(Root, Path.GetFileName(e.Path));
            Plugin.ServerSync.Value = true;
            StandIn.World.AddPeer(2, "Bob");
            // Clearing the sent list means only messages sent during this test are searched.
            ZRoutedRpc.Sent.Clear();
            try
            {
                // The host (admin) places it, nudges it, speeds it up and plays it: placements and play state go to everybody.
                Placed p = Place(e);
                // The placement key is kept so the placement rebuilt on the client can be matched
                // to it.
                int key = p.Key;
                Key(KeyCode.E);
                Click("ArrowRight");
                Host.Frames(60);
                Key(KeyCode.Escape);
                ShiftAlt(KeyCode.O);
                Click("Share test");
                ShiftAlt(KeyCode.Period);
                Key(KeyCode.Escape);
                ShiftAlt(KeyCode.I);
                Host.Frames(2);
                // Last picks the snapshot and state sent to everybody after all of the nudging,
                // speeding up and playing. These are fed to the client later as if they came from
                // the host.
                var snap = ZRoutedRpc.Sent.Last(s => s.method == "QuarizaCT_Snap" && s.target == ZRoutedRpc.Everybody);
                var state = ZRoutedRpc.Sent.Last(s => s.method == "QuarizaCT_State" && s.target == ZRoutedRpc.Everybody);
                // This is the position after the nudge, which the client's placement must
                // reproduce.
                Vector3 pos = p.Pos;
                // Bob's computer: a client without the file (the build menu looks again and his copy goes).
                StandIn.World.MakeClient(false);
                Host.Frame();
                // The recording's file is moved to the temporary root, so the client does not have
                // it.
                File.Move(e.Path, aside);
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                Assert.Empty(Instances.List);
                ZRoutedRpc.Sent.Clear();
                // The host's snapshot is delivered as sent from peer 2.
                ZRoutedRpc.Deliver(2, "QuarizaCT_Snap", snap.args);
                Host.Frame();
                // Without the file, the client sends exactly one request for it.
                var need = Assert.Single(ZRoutedRpc.Sent, s => s.method == "QuarizaCT_Need");
                // The request's payload is a package inside args[0]. Copying its bytes into a new
                // package reads it from the beginning, and its first string must be the recording
                // id. The tuple compares the target peer and the id together.
                Assert.Equal((2L, e.Meta.Id), (need.target, new ZPackage(((ZPackage)need.args[0]).GetArray()).ReadString()));
                Assert.Empty(Instances.List);
                ZPackage data = new ZPackage();
                // The reply is built as the file name followed by the file's bytes.
                data.Write(Path.GetFileName(aside));
                data.Write(File.ReadAllBytes(aside));
                ZRoutedRpc.Deliver(2, "QuarizaCT_Data", data);
                Host.Frame();
                Placed got = Assert.Single(Instances.List);
                // The rebuilt placement has the host's recording id and the same placement key.
                Assert.Equal((e.Meta.Id, key), (got.Rec.Meta.Id, got.Key));
                Assert.True(Vector3.Distance(pos, got.Pos) < 0.01f);
                // The received bytes were written back to the recording's own path.
                Assert.True(File.Exists(e.Path));
                // The host's State reaches the placement it nudged: Bob's plays, at the host's speed.
                ZRoutedRpc.Deliver(2, "QuarizaCT_State", state.args);
                Host.Frame();
                Assert.True(got.Inst.On);
                Assert.Equal(1.25f, got.Inst.TS);
            }
            finally
            {
                // The peer list is emptied, and the non-public server and admin flags of ZNet are
                // set back through reflection, before sync is switched off and networking is
                // started again.
                ZNet.instance.GetPeers().Clear();
                foreach (string f in new[] { "m_isServer", "m_admin" }) typeof(ZNet).GetField(f, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(ZNet.instance, true);
                Plugin.ServerSync.Value = false;
                // The file is moved back only if the received data did not already restore it.
                if (!File.Exists(e.Path) && File.Exists(aside)) File.Move(aside, e.Path);
                ZRoutedRpc.Sent.Clear();
                Net.Start();
            }
        }

        [Fact]
        public void J29_PrefabSpawnPlaces()
        {
            // Reading Rec makes the recording now if no earlier test did. The frame lets the game
            // settle before the spawn.
            string id = Rec.Meta.Id;
            Host.Frame();
            // The spawn point is 3 m in front of the player.
            Vector3 at = Me.transform.position + Me.transform.forward * 3f;
            StandIn.World.Spawn("QuarizaCT_Rec_Walk_and_wall", at);
            Host.Frame();
            // Spawning the prefab named after the recording creates exactly one placement of that
            // recording at the spawn point, within 5 cm.
            Placed p = Assert.Single(Instances.List);
            Assert.Equal(id, p.Rec.Meta.Id);
            Assert.True(Vector3.Distance(at, p.Pos) < 0.05f, p.Pos + " vs " + at);
        }

        [Fact]
        public void J31_ExpandWorldPrefabsAndInfinityHammer()
        {
            int m = Mark;
            // Two placements are made so the console count below can be checked as 2.
            Place(Rec); Place(Rec);
            Assert.Contains("[Info   :Expand World Prefabs] Custom trigger ct_placed Walk and wall at ", Since(m));
            StandIn.World.Console("ewp_function ct_recordings");
            Assert.Contains("[console] ct_recordings = 2", Since(m));
            try
            {
                StandIn.World.Equip("InfinityHammer");
                // A right click with this hammer opens its build menu, and Ui.Dump lists the
                // labels shown.
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                string menu = Ui.Dump();
                Assert.Contains("[Wood wall]", menu);
                Assert.DoesNotContain("[Walk and wall]", menu);
                // Its setting switched off, the recordings are in its menu as in the hammer's.
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                Plugin.CompatInfinity.Value = false;
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                Assert.Contains("[Walk and wall]", Ui.Dump());
            }
            finally { Plugin.CompatInfinity.Value = true; if (Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection(); StandIn.World.Equip("Hammer"); }
        }

        [Fact]
        public void J32_ClassicAnimations()
        {
            // This is the player's animator, whose controller clip names tell which set of clips
            // is in use.
            Animator a = Me.GetComponentInChildren<Animator>();
            try
            {
                // An empty name leaves nothing equipped. The last check in this test shows that
                // equipping the hammer brings the game's clips back.
                StandIn.World.Equip("");
                Plugin.ClassicAnim.Value = true;
                Host.Frames(2);
                // With the setting on and nothing equipped, Idle is present but the Walk New and
                // Run New clips are not.
                string[] clips = a.runtimeAnimatorController.animationClips.Select(c => c.name).ToArray();
                Assert.Contains("Idle", clips);
                Assert.DoesNotContain("Walk New", clips);
                Assert.DoesNotContain("Run New", clips);
                Plugin.Enabled.Value = false; // the mod off puts the game's own clips back
                Host.Frames(2);
                Assert.Contains("Walk New", a.runtimeAnimatorController.animationClips.Select(c => c.name));
                // Switching the mod back on replaces the game's clips again.
                Plugin.Enabled.Value = true;
                Host.Frames(2);
                Assert.DoesNotContain("Walk New", a.runtimeAnimatorController.animationClips.Select(c => c.name));
                StandIn.World.Equip("Hammer");
                Host.Frames(2);
                Assert.Contains("Walk New", a.runtimeAnimatorController.animationClips.Select(c => c.name));
            }
            finally { Plugin.Enabled.Value = true; Plugin.ClassicAnim.Value = false; StandIn.World.Equip("Hammer"); Host.Frames(2); }
        }

        [Fact]
        public void J34_UnlimitedZoomOut()
        {
            // This is the distance from the camera to the player's eye.
            float Dist() => Vector3.Distance(Camera.main.transform.position, Me.m_eye.position);
            try
            {
                Plugin.ZoomLimit.Value = 20f;
                // Three large steps outward would pass any limit, but the distance stops at the 20
                // m setting, checked to one decimal.
                for (int i = 0; i < 3; i++) { Host.Wheel(-10f); Host.Frame(); }
                Assert.Equal(20f, Dist(), 1);
                Plugin.Enabled.Value = false; // the mod off: the game's 6 m
                // A single small step moves the camera after the change, so its distance reflects
                // the new limit.
                Host.Wheel(-1f); Host.Frame();
                Assert.Equal(6f, Dist(), 1);
                Plugin.Enabled.Value = true;
                Host.Wheel(-10f); Host.Frame(); // out again, past the game's 6 m
                // Turning the zoom setting off also brings back the game's 6 m limit.
                Plugin.ZoomOn.Value = false;
                Host.Wheel(-1f); Host.Frame();
                Assert.Equal(6f, Dist(), 1);
            }
            finally { Plugin.Enabled.Value = true; Plugin.ZoomOn.Value = true; Plugin.ZoomLimit.Value = 50f; Plugin.ZoomOn.Value = false; Host.Wheel(2f); Host.Frame(); Plugin.ZoomOn.Value = true; }
        }

        [Fact]
        public void J35_CtrlWheelResizesWindow()
        {
            try
            {
                ShiftAlt(KeyCode.O);
                // The pointer is put over the window title, so the Control and wheel step applies
                // to that window.
                Assert.True(Ui.Hover("RECORDING CONTROLS"));
                CtrlWheel(1f);
                // One step up raises the size from 120, the value in the fixture's settings file,
                // to 125. The finally block puts 120 back.
                Assert.Equal(125, Plugin.ControlsScale.Value);
            }
            finally { Plugin.ControlsScale.Value = 120; }
        }

        [Fact]
        public void J36_CreaturesTargetRecordings()
        {
            // The looping setting is kept so it can be restored afterwards.
            bool loop = Plugin.LoopRecordings.Value;
            GameObject boar = null;
            try
            {
                // Looping keeps the recording playing through the frames the boar needs to choose
                // a target.
                Plugin.LoopRecordings.Value = true;
                Plugin.GhostRecordings.Value = true;
                Placed p = Place(Rec);
                ShiftAlt(KeyCode.I);
                boar = StandIn.World.Spawn("Boar", p.Inst.Position + Me.transform.forward * 3f); // near it, so the world's own boar is not in between
                MonsterAI ai = boar.GetComponent<MonsterAI>();
                Host.Frames(20);
                Assert.True(p.Inst.On);
                // While recordings are ghosts, the boar does not take the placement as a static
                // target.
                Assert.Null(ai.m_targetStatic);
                Plugin.GhostRecordings.Value = false;
                Host.Frames(20);
                Assert.NotNull(ai.m_targetStatic);
                // With ghosts off, the boar's target is the placement's own Static object.
                Assert.Same(p.Static, ai.m_targetStatic);
            }
            finally { Plugin.GhostRecordings.Value = false; Plugin.LoopRecordings.Value = loop; if (boar != null) Object.Destroy(boar); }
        }
    }
}
