// One test per job of shared/JOBS.md, driven by the host's input on the running game.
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
    /// Every test joins the "game" collection, so xunit hands them the one Game fixture, booted
    /// once. The assembly attribute in Game.cs turns off parallel runs, so the tests run one at a
    /// time on the same world and the same output buffer. That is why each test reads only what was
    /// printed after its own Mark.
    /// </summary>
    [Collection("game")]
    public class Jobs
    {
        /// <summary>
        /// xunit builds a new Jobs for each test, so Reset runs before every test. It frees the
        /// held keys, turns the plug-in back on, cancels a recording, closes the windows, ends the
        /// actor and stops what is placed. Files, library entries and the cached Rec recording are
        /// not reset, so they carry over from one test to the next.
        /// </summary>
        public Jobs() { Reset(); }

        [Fact]
        public void J01_Start()
        {
            // Log holds everything printed since the fixture booted, so these checks see the
            // start-up output that came before any Mark.
            Assert.Contains("[Info   :Quariza.ContentTools] Content Tools 1.1.0", Log);
            Assert.DoesNotMatch("Patching .* failed", Log);
            Assert.True(Directory.Exists(Plugin.DataDir) && Directory.Exists(Plugin.LocalDir));
            // The Game constructor wrote Poof Sound Volume twice in the old settings file: 0.5
            // under [Sounds] and 0.8 under [Effects]. So 0.8 is the value expected here.
            Assert.Equal(0.8f, Plugin.PoofVolume.Value); // the new name's value wins over the old entry the loader keeps in the file
            // The mark is taken just before "help", so Since(m) holds only the help listing. Each
            // of the three commands must show up as "[console] name - ".
            int m = Mark;
            StandIn.World.Console("help");
            foreach (string c in new[] { "ct_undo", "ct_redo", "ct_export_api" }) Assert.Contains("[console] " + c + " - ", Since(m));

            // The master switch: off closes the windows and cancels the recording.
            Key(KeyCode.I);
            ShiftAlt(KeyCode.O);
            Assert.True(Recorder.Recording && Controls.Opened);
            Plugin.Enabled.Value = false;
            Host.Frame();
            Host.Frame();
            Assert.True(Player.m_localPlayer.TakeInput()); // the closed window no longer holds the game's keys
            // The switch is turned back on before the check, so the assertion also shows that
            // turning it on does not bring back the cancelled recording or the window.
            Plugin.Enabled.Value = true;
            Assert.False(Recorder.Recording || Controls.Opened);
        }

        [Fact]
        public void J02_Record()
        {
            int m = Mark;
            Vector3 from = StandIn.World.Player.transform.position;
            Key(KeyCode.I);
            Assert.Contains("[message] Recording started (O stops it)", Since(m));
            StandIn.World.Walk(0f, 3f);
            StandIn.World.Place("wood_wall");
            Key(KeyCode.O);
            Assert.Contains("SAVE RECORDING", Ui.Dump());
            // Save fills the open window and returns the new library entry. ReadBody then reads
            // its file from disk, so the checks below test what was written, not what is held in
            // memory.
            LoopData d = RecFile.ReadBody(Save("Record test", "Tests").Path);
            Assert.Equal(from, d.StartPos);
            LoopKey last = d.Segments.Last().Keys.Last();
            // The walk covered 3 units. With the height dropped, the last key's length must lie
            // within 0.1 of that.
            Assert.InRange(new Vector3(last.Pos.x, 0f, last.Pos.z).magnitude, 2.9f, 3.1f);
            Assert.NotNull(d.Segments[0].Tpl);
            LoopPiece wall = Assert.Single(d.Pieces);
            Assert.Equal("wood_wall", wall.Prefab);
            // The wall goes up after part of the walk, so its time must fall between 0.5 seconds
            // and the end of the recording.
            Assert.InRange(wall.T, 0.5f, d.Duration);
            Assert.Contains(d.Fx, f => f.Prefab == "sfx_build_hammer_wood");
        }

        [Fact]
        public void J03_SaveWindow()
        {
            // A one-unit recording, just enough to open the Save window.
            Key(KeyCode.I);
            StandIn.World.Walk(1f, 0f);
            Key(KeyCode.O);
            // Saving with no name shows the NAME NEEDED prompt. After a name is typed, saving with
            // no category shows CATEGORY NEEDED.
            Click("SAVE");
            Assert.Contains("NAME NEEDED", Ui.Dump());
            Click("OK");
            Type("Save test");
            Click("SAVE");
            Assert.Contains("CATEGORY NEEDED", Ui.Dump());
            Click("OK");
            // Escape asks whether to discard. NO keeps the window open with the name already
            // typed.
            Key(KeyCode.Escape);
            Assert.Contains("DISCARD RECORDING?", Ui.Dump());
            Click("NO");
            // The category field is found by its hint text; clicking it gives it the focus, so the
            // next Type fills it.
            Click("Name here will appear in the fav tab of the build menu");
            Type("Tests");
            int m = Mark;
            Click("SAVE");
            RecEntry e = Library.Entries.Last();
            Assert.Contains("[message] Saved 'Save test' in the Fav tab list 'Tests' of the build hammer", Since(m));
            // The file name is the recording's name plus the first six characters of its Id in
            // brackets. For example, an Id starting "a1b2c3" gives "Save test [a1b2c3].record".
            Assert.Equal("Save test [" + e.Meta.Id.Substring(0, 6) + "].record", Path.GetFileName(e.Path));
            RecMeta meta = RecFile.ReadMeta(e.Path);
            Assert.Equal(("Save test", "Tests"), (meta.Name, meta.Category));
            // The icon must be both in the file's metadata and in LocalDir/Icons as the Id
            // followed by "_v2.png".
            Assert.True(meta.Icon.Length > 0 && File.Exists(Path.Combine(Plugin.LocalDir, "Icons", e.Meta.Id + "_v2.png")));
            Assert.DoesNotContain("SAVE RECORDING", Ui.Dump());
            // Where the game's text box can't be copied, the drawn window takes the category too.
            var failed = typeof(GameUi).GetField("_failed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            // This sets the private static flag through reflection to force the drawn-window path.
            // The finally block clears it again, so later tests use the normal path.
            failed.SetValue(null, true);
            try
            {
                Key(KeyCode.I);
                Key(KeyCode.O);
                Type("Plain");
                // In this path the category field is reached through the control labelled
                // "ct_cat", not through the hint text.
                Click("ct_cat");
                Type("Tests");
                Click("SAVE");
                Host.Frame();
                Assert.Contains(Library.Entries, e => e.Meta.Name == "Plain" && e.Meta.Category == "Tests");
            }
            finally { failed.SetValue(null, false); }
        }

        [Fact]
        public void J05_BuildMenu()
        {
            // A recording file from a friend, dropped in the folder, is in the menu when it opens.
            RecMeta meta = new RecMeta { Id = "00c0ffee00c0ffee00c0ffee00c0ffee", Name = "Shared in", Category = "Friends", Description = "", Created = 1 };
            // The name follows the pattern checked in J03: the recording's name, then the first
            // six characters of its Id in brackets.
            string path = Path.Combine(Plugin.DataDir, "Shared in [00c0ff].record");
            // The body is read from the shared Rec, so the new file holds a real recording under
            // the new metadata.
            RecFile.Write(path, meta, RecFile.ReadBody(Rec.Path));
            // A right mouse click, with a frame after the press and after the release, toggles the
            // build menu. The newly dropped file must already be listed when the menu opens.
            Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
            Assert.Contains("[Shared in]", Ui.Dump());
            RecEntry e = Library.Get(meta.Id);
            // This reads the build UI's private favourite list through reflection. It checks that
            // the recording's piece is marked as a favourite and that its category became a tag.
            var fav = (FavoritePieceList)typeof(BuildUi).GetField("m_favoritePieceList", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Hud.instance.m_buildUi);
            Assert.True(fav.IsFavorite(e.Proto.name));
            Assert.Contains("Friends", Enumerable.Range(0, fav.TagCount).Select(fav.GetTagDisplayName));

            // With the pointer over the entry, Shift plus a middle click asks to delete it.
            Assert.True(Ui.Hover("Shared in"));
            Host.KeyDown(KeyCode.LeftShift);
            Host.MouseDown(2); Host.Frame(); Host.MouseUp(2); Host.KeyUp(KeyCode.LeftShift); Host.Frame();
            Assert.Contains("DELETE RECORDING?", Ui.Dump());
            int m = Mark;
            Click("YES");
            Assert.Contains("[message] Deleted 'Shared in'", Since(m));
            Assert.False(File.Exists(path));
            Assert.Null(Library.Get(meta.Id));
            // The same right click toggles the menu again, so afterwards the menu must be closed.
            Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
            Assert.False(Hud.IsPieceSelectionVisible());
        }

        [Fact]
        public void J06_HammerGhost()
        {
            // Single throws unless exactly one active preview object exists, so a missing or
            // doubled preview fails the test here.
            Transform Preview() => Object.FindObjectsOfType<Transform>().Single(t => t.name == "ContentToolsGhostPieces" && t.gameObject.activeInHierarchy);
            try
            {
                RecEntry e = Rec;
                Host.MouseDown(1); Host.Frame(); Host.MouseUp(1); Host.Frame();
                // Choosing the recording in the menu puts it on the hammer, which creates the
                // preview.
                Click("Walk and wall");
                Vector3 at = Preview().position;
                // Shift+Alt held during one wheel notch scrubs the preview. The build must move
                // more than one unit.
                Host.KeyDown(KeyCode.LeftShift); Host.KeyDown(KeyCode.LeftAlt); Host.Frame();
                Host.Wheel(1f); Host.Frame();
                Host.KeyUp(KeyCode.LeftAlt); Host.KeyUp(KeyCode.LeftShift); Host.Frame();
                Assert.True(Vector3.Distance(at, Preview().position) > 1f);
                int m = Mark;
                // Shift+Alt+V switches to moving the build: the placement ghost must sit within
                // 0.01 of the preview's first child.
                ShiftAlt(KeyCode.V);
                Assert.Contains("[message] Moving the build (its first piece is on the marker)", Since(m));
                Assert.True(Vector3.Distance(StandIn.World.Player.GetPlacementGhost().transform.position, Preview().GetChild(0).position) < 0.01f);
                // Placed, it starts where the preview was scrubbed to, its build where the preview's stood.
                at = Preview().position;
                Placed p = Place(e);
                // One wheel notch was turned before placing, so the placement must start at one
                // ScrubStep, compared to three decimal places.
                Assert.Equal(Plugin.ScrubStep.Value, p.Inst.Now, 3);
                Assert.True(Vector3.Distance(at, p.Inst.Origin) < 0.01f);
            }
            finally { GhostScrub.T = 0f; GhostScrub.BuildMode = false; }
        }

        [Fact]
        public void J07_Place()
        {
            int m = Mark;
            Placed p = Place(Rec);
            Assert.Contains("[message] Placed 'Walk and wall' (paused: Shift+Alt+I plays)", Since(m));
            // The placement starts paused, so after 30 frames its time must still be 0.
            Host.Frames(30);
            Assert.Equal(0f, p.Inst.Now);
            Assert.Contains("Walk and wall", StandIn.World.Player.GetHoverObject().GetComponentInParent<Hoverable>().GetHoverText());
            // E opens the nudge panel and Escape closes it.
            Key(KeyCode.E);
            Assert.Contains("Use the arrows to nudge the recordings after placement.", Ui.Dump());
            Key(KeyCode.Escape);
            Assert.False(NudgePanel.Opened);
        }

        [Fact]
        public void J08_PlayAllInOrder()
        {
            // Two placements of the same recording, so there is something to order.
            Placed a = Place(Rec), b = Place(Rec);
            ShiftAlt(KeyCode.O);
            Click("0#3"); Type("1\n"); // the Order boxes
            Click("0#5"); Type("2\n");
            Key(KeyCode.Escape);
            b.Inst.Scrub(0.5f); // the second is held where it was scrubbed to until its turn, also across a pause
            int m = Mark;
            ShiftAlt(KeyCode.I);
            Assert.Contains("[message] Recordings playing in order", Since(m));
            ShiftAlt(KeyCode.I);
            ShiftAlt(KeyCode.I);
            Host.Frames(10);
            Assert.True(a.Inst.Now > 0f && b.Inst.Now == 0.5f);
            // This waits the first placement's length in frames, at 60 frames per second, plus 10.
            // A 2-second recording waits 130 frames.
            Host.Frames((int)(a.Inst.Duration * 60f) + 10);
            Assert.True(a.Inst.Done && b.Inst.Now > 0f);
            ShiftAlt(KeyCode.I);
            Assert.Contains("[message] Recordings paused", Since(m));
            float t = b.Inst.Now;
            Host.Frames(10);
            // While paused, ten frames must leave the second placement's time unchanged.
            Assert.Equal(t, b.Inst.Now);
        }

        [Fact]
        public void J10_RemoveAll()
        {
            Place(Rec); Place(Rec);
            // Poof sounds left by earlier tests are counted first, so the check below only needs
            // the count to rise.
            int poofs = Object.FindObjectsOfType<ZSFX>().Count(z => z.name.StartsWith("sfx_raven_poof")), m = Mark;
            // Shift+Backspace removes every placed recording; two were placed, so the message must
            // say 2.
            Key(KeyCode.LeftShift, KeyCode.Backspace);
            Assert.Contains("[message] Removed 2 placed recording(s)", Since(m));
            Assert.Empty(Instances.List);
            Assert.True(Object.FindObjectsOfType<ZSFX>().Count(z => z.name.StartsWith("sfx_raven_poof")) > poofs);
        }

        [Fact]
        public void J11_Controls()
        {
            Place(Rec); Place(Rec);
            ShiftAlt(KeyCode.O);
            string screen = Ui.Dump();
            Assert.Contains("RECORDING CONTROLS", screen);
            Assert.Contains("[Walk and wall]", screen);
            // A name dragged onto another makes a group; a double click on its head renames it and leaves it open.
            Assert.True(Ui.Drag("Walk and wall#2", 0f, 24f));
            // Five frames pass so the drag can finish before the group's head is double-clicked.
            Host.Frames(5);
            Assert.True(Ui.DoubleClick("Group (1)"));
            Host.Frame();
            Assert.Contains("{Group=_}", screen = Ui.Dump());
            Assert.Contains("[Walk and wall]", screen);
            Key(KeyCode.Escape);
            Key(KeyCode.Escape);
            Assert.False(Controls.Opened);
        }

        [Fact]
        public void J12_SpeedKeys()
        {
            Placed p = Place(Rec);
            AudioSource[] old = Object.FindObjectsOfType<AudioSource>();
            // This returns only audio sources created after the placement that sit under an
            // EffectMarker, that is, the sounds of the replay.
            AudioSource[] Sounds() => Object.FindObjectsOfType<AudioSource>().Except(old).Where(x => x.GetComponentInParent<EffectMarker>() != null).ToArray();
            ShiftAlt(KeyCode.I);
            // Play waits up to 600 frames for the first replay sound.
            for (int i = 0; i < 600 && Sounds().Length == 0; i++) Host.Frame();
            ShiftAlt(KeyCode.O);
            Click("Walk and wall");
            int m = Mark;
            // As the messages show, each Period raises the speed by 0.25 and each Comma lowers it
            // by 0.25: 1 becomes 1.25, and two Commas then give 0.75.
            ShiftAlt(KeyCode.Period);
            Assert.Contains("[message] Speed of 'Walk and wall': 1.25x", Since(m));
            Assert.Contains("{1=1.25}", Ui.Dump());
            ShiftAlt(KeyCode.Comma); ShiftAlt(KeyCode.Comma);
            Assert.Contains("[message] Speed of 'Walk and wall': 0.75x", Since(m));
            // Below a quarter speed its sounds are muted, and heard again at a quarter.
            ShiftAlt(KeyCode.Comma); ShiftAlt(KeyCode.Comma); ShiftAlt(KeyCode.Comma);
            Assert.True(Sounds().Length > 0 && Sounds().All(x => x.mute));
            ShiftAlt(KeyCode.Period);
            Assert.DoesNotContain(Sounds(), x => x.mute);
            Key(KeyCode.Escape);
            Host.Frames(40);
            // After 40 frames the file must hold a line with the placement id, the world name and
            // the speed.
            Assert.Contains("placement " + p.Pid + " | world StandIn | speed 0.25", File.ReadAllText(Path.Combine(Plugin.DataDir, "Time Scale Data.txt")));
            // Use Saved Time Scale Data For New Placements: in another world a new placement takes the saved speed.
            Plugin.UseSharedTimeScale.Value = true;
            // Renaming the world and letting a frame pass makes the next placement count as one in
            // another world.
            ZNet.World.m_name = "Second";
            Host.Frame();
            try { Assert.Equal(0.25f, Place(Rec).Inst.TS); }
            finally { Plugin.UseSharedTimeScale.Value = false; Instances.StopAll(); ZNet.World.m_name = "StandIn"; Host.Frame(); }
            // Back in the first world, its one placement is expected again, and its speed is set
            // back to 1.
            Instances.SetTS(Assert.Single(Instances.List), 1f);
        }

        [Fact]
        public void J17_UndoRedo()
        {
            Placed p = Place(Rec);
            int m = Mark;
            // Shift+Alt+Z undoes and Shift+Alt+X redoes. The redone placement must stand at the
            // same position, and the console's ct_undo works like the key.
            ShiftAlt(KeyCode.Z);
            Assert.Contains("[message] Undone: placing 'Walk and wall'", Since(m));
            Assert.Empty(Instances.List);
            ShiftAlt(KeyCode.X);
            Assert.Contains("[message] Redone: placing 'Walk and wall'", Since(m));
            Assert.Equal(p.Pos, Assert.Single(Instances.List).Pos);
            StandIn.World.Console("ct_undo");
            Assert.Empty(Instances.List);
            // Remove All undone: group, delay and placement id are saved too, so they are back after leaving and re-entering the world.
            p = Place(Rec);
            ShiftAlt(KeyCode.O);
            Click("0"); Type("4\n"); // its Group box
            Click("0"); Type("2\n"); // the first empty box now: its Delay
            Key(KeyCode.Escape);
            m = Mark;
            // Everything is removed and then the removal is undone, so the restored placement must
            // keep its group, delay and id.
            Key(KeyCode.LeftShift, KeyCode.Backspace);
            ShiftAlt(KeyCode.Z);
            Assert.Contains("[message] Undone: removing 1 placed recording(s)", Since(m));
            // The world is left and re-entered by renaming it, with a frame after each change.
            ZNet.World.m_name = "Second"; Host.Frame(); ZNet.World.m_name = "StandIn"; Host.Frame();
            Placed q = Assert.Single(Instances.List);
            Assert.Equal((4, 2f, p.Pid), (q.Group, q.Delay, q.Pid));
            // Removed, then on in another world: the undo does not put it into that world.
            Key(KeyCode.LeftShift, KeyCode.Backspace);
            // After removing in the first world, the undo is pressed in the second one and must
            // put nothing back there.
            try { ZNet.World.m_name = "Second"; Host.Frame(); ShiftAlt(KeyCode.Z); Assert.Empty(Instances.List); }
            finally { ZNet.World.m_name = "StandIn"; Host.Frame(); }
        }

        [Fact]
        public void J18_ClearEffects()
        {
            ShiftAlt(KeyCode.Backspace); // the poofs of earlier tests go first, so only the live ones are left to count
            Placed p = Place(Rec);
            ShiftAlt(KeyCode.I);
            // Play waits up to 600 frames for the placement to have live effects.
            for (int i = 0; i < 600 && p.Inst.LiveCount == 0; i++) Host.Frame();
            int live = p.Inst.LiveCount, m = Mark;
            Assert.True(live > 0);
            ShiftAlt(KeyCode.Backspace);
            // The clear must report exactly the live count read just before it.
            Assert.Contains("[message] Cleared " + live + " effect(s)", Since(m));
            Assert.Equal(0, p.Inst.LiveCount);
            // The poof of a removal: each of its effect objects is counted once.
            Key(KeyCode.LeftShift, KeyCode.Backspace);
            // Removing the placement makes a poof. Every EffectMarker object now in the scene is
            // counted, and the clear must report that same number.
            int fx = Object.FindObjectsOfType<EffectMarker>().Length;
            m = Mark;
            ShiftAlt(KeyCode.Backspace);
            Assert.True(fx > 0);
            Assert.Contains("[message] Cleared " + fx + " effect(s)", Since(m));
            m = Mark;
            // A second clear finds nothing, so it reports 0.
            ShiftAlt(KeyCode.Backspace);
            Assert.Contains("[message] Cleared 0 effect(s)", Since(m));
        }

        [Fact]
        public void J19_ShowHideCharactersMuteAll()
        {
            Placed p = Place(Rec);
            // Enabled renderers are counted first. Hiding must lower the count, and showing must
            // restore exactly this number.
            int shown = Object.FindObjectsOfType<Renderer>().Count(r => r.enabled), m = Mark;
            ShiftAlt(KeyCode.H);
            Assert.Contains("[message] Recorded characters: hidden", Since(m));
            Assert.True(Object.FindObjectsOfType<Renderer>().Count(r => r.enabled) < shown);
            ShiftAlt(KeyCode.H);
            Assert.Contains("[message] Recorded characters: visible", Since(m));
            Assert.Equal(shown, Object.FindObjectsOfType<Renderer>().Count(r => r.enabled));
            // Shift+Alt+M switches the placement's Silent flag off and on again.
            ShiftAlt(KeyCode.M);
            Assert.Contains("[message] Sounds off", Since(m));
            Assert.True(p.Inst.Silent);
            ShiftAlt(KeyCode.M);
            Assert.Contains("[message] Sounds on", Since(m));
            Assert.False(p.Inst.Silent);
        }

        [Fact]
        public void J20_MakePiecesReal()
        {
            Placed p = Place(Rec);
            ShiftAlt(KeyCode.I);
            // This waits the whole recording plus 10 frames, so the wall has been built before the
            // pieces are made real.
            Host.Frames((int)(p.Inst.Duration * 60f) + 10);
            int pieces = Object.FindObjectsOfType<Piece>().Length, m = Mark;
            ShiftAlt(KeyCode.G);
            Assert.Contains("[message] Made 1 piece(s) real", Since(m));
            Assert.Equal(pieces + 1, Object.FindObjectsOfType<Piece>().Length);
            // Undoing the conversion takes the new piece away after one frame.
            ShiftAlt(KeyCode.Z);
            Host.Frame();
            Assert.Equal(pieces, Object.FindObjectsOfType<Piece>().Length);
        }

        [Fact]
        public void J22_ExportBlueprint()
        {
            Place(Rec);
            int m = Mark;
            ShiftAlt(KeyCode.K);
            Assert.Contains("[message] Blueprint saved: Walk and wall.blueprint", Since(m));
            // The blueprint lands under Root in BepInEx/config/PlanBuild/blueprints, named after
            // the recording, and must list the wall.
            string bp = File.ReadAllText(Path.Combine(Root, "BepInEx/config/PlanBuild/blueprints/Walk and wall.blueprint"));
            Assert.Contains("wood_wall;", bp);
        }

        [Fact]
        public void J23_PaidActor()
        {
            // Shift+Alt+P opens the actor window. Escape closes the window but leaves the actor
            // active until Shift+Alt+B.
            ShiftAlt(KeyCode.P);
            Assert.Contains("THE PAID ACTOR", Ui.Dump());
            Click("Boar");
            Click("Become");
            Assert.Contains("You are Boar.", Ui.Dump());
            Assert.True(Actor.Active);
            Key(KeyCode.Escape);
            Assert.False(ActorUi.Opened);
            int m = Mark;
            ShiftAlt(KeyCode.B);
            Assert.Contains("[message] You are yourself again", Since(m));
            Assert.False(Actor.Active);
        }

        [Fact]
        public void J28_Api()
        {
            var seen = new System.Collections.Generic.List<string>();
            // The handler logs "id:data" for each action it receives.
            ContentToolsAPI.RegisterActionHandler("test.mod", (id, data, pos, rot, who) => seen.Add(id + ":" + data));
            Assert.True(ContentToolsAPI.IsReady);
            Assert.True(ContentToolsAPI.IsModDetected("PlanBuild"));
            // Outside a recording, RecordAction returns false, so "early" must never reach the
            // handler.
            Assert.False(ContentToolsAPI.RecordAction("test.mod", "wave", "early"));
            Key(KeyCode.I);
            Assert.True(ContentToolsAPI.IsRecording);
            StandIn.World.Walk(0f, 1f);
            Assert.True(ContentToolsAPI.RecordAction("test.mod", "wave", "hello"));
            StandIn.World.Walk(0f, 1f);
            Key(KeyCode.O);
            Save("Api test", "Tests");
            Assert.False(ContentToolsAPI.IsRecording);
            // The prefab name is the recording's name with its space turned into an underscore,
            // after a fixed prefix.
            Assert.Contains("QuarizaCT_Rec_Api_test", ContentToolsAPI.GetRecordingPrefabNames());
            // The recording is placed 3 units in front of the player, facing the default way.
            Assert.True(ContentToolsAPI.PlaceRecording("Api test", StandIn.World.Player.transform.position + Vector3.forward * 3f, Quaternion.identity));
            Placed p = Instances.List.Last();
            ShiftAlt(KeyCode.I);
            Host.Frames((int)(p.Inst.Duration * 60f) + 10);
            // After playing to the end, the handler must have been called exactly once, with the
            // one action recorded during the recording.
            Assert.Equal(new[] { "wave:hello" }, seen);
        }

        [Fact]
        public void J30_ExportApi()
        {
            int m = Mark;
            StandIn.World.Console("ct_export_api");
            // ct_export_api writes its three files to the Developer Support folder under the
            // plug-in's folder.
            string dir = Path.Combine(PluginDir, "Developer Support");
            Assert.Contains("[console] Saved the developer files in " + dir, Since(m));
            Assert.Contains("public static class ContentToolsAPI", File.ReadAllText(Path.Combine(dir, "ContentToolsAPI.cs")));
            Assert.Contains("ContentToolsClient", File.ReadAllText(Path.Combine(dir, "ContentToolsClient.cs")));
            Assert.Contains("ct_export_api", File.ReadAllText(Path.Combine(dir, "README.txt")));
        }

        [Fact]
        public void J33_InvisiblePlayer()
        {
            // The player's renderers are taken before the switch. All of them must be off after
            // one frame and all must be on again after switching back.
            Renderer[] body = StandIn.World.Player.GetComponentsInChildren<Renderer>();
            Plugin.InvisiblePlayer.Value = true;
            Host.Frame();
            Assert.DoesNotContain(body, r => r.enabled);
            Plugin.InvisiblePlayer.Value = false;
            Host.Frame();
            Assert.All(body, r => Assert.True(r.enabled));
        }
    }
}
