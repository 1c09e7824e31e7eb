// The running game for the tests, booted once as example/Program.cs does, and the host's input.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Quariza.ContentTools;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContentTools.Tests
{
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<Game> { }

    public sealed class Game : IDisposable
    {
        // Everything the game, the loader and the plug-in printed (the log, messages, console).
        static readonly StringBuilder Out = new StringBuilder();
        public static string Root, PluginDir;
        static RecEntry _rec;

        sealed class Capture : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
            public override void Write(char c) { lock (Out) Out.Append(c); }
            public override void Write(string s) { lock (Out) Out.Append(s); }
        }

        public Game()
        {
            Root = Path.Combine(Path.GetTempPath(), "ct-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.Init(Root);
            PluginDir = Path.Combine(Paths.PluginPath, "ContentTools");
            Directory.CreateDirectory(PluginDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            string dll = Path.Combine(PluginDir, "Quariza.ContentTools.dll");
            File.Copy(typeof(Plugin).Assembly.Location, dll);
            // A settings file of an older version: values under old sections and keys.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "Quariza.ContentTools.cfg"),
                "[Playback]\nScrub Radius = 7\nMerge Window Seconds = abc\n\n[General]\nZoom Out Limit In Metres = 50\n\n[Menu scale]\nRecording Controls Size = 120\n\n[Sounds]\nPoof Sound Volume = 0.5\n\n[Effects]\nPoof Sound Volume = 0.8\n");
            System.Console.SetOut(new Capture());
            Chainloader.Load(typeof(Plugin), dll);
            foreach (Type t in typeof(StandIn.World).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                Chainloader.Load(t);
            StandIn.World.Boot();
            Host.Frames(20); // the mod looks for the other mods after frame 10
        }

        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }

        public static int Mark { get { lock (Out) return Out.Length; } }
        public static string Since(int mark) { lock (Out) return Out.ToString(mark, Out.Length - mark); }
        public static string Log { get { lock (Out) return Out.ToString(); } }

        // The settings file as "Section/Key" to value.
        public static System.Collections.Generic.Dictionary<string, string> CfgFile()
        {
            var r = new System.Collections.Generic.Dictionary<string, string>();
            string sec = null;
            foreach (string l in File.ReadAllLines(Plugin.Cfg.ConfigFilePath))
                if (l.StartsWith("[")) sec = l.Trim('[', ']');
                else if (!l.StartsWith("#") && l.Contains(" = ")) r[sec + "/" + l.Substring(0, l.IndexOf(" = "))] = l.Substring(l.IndexOf(" = ") + 3);
            return r;
        }

        // Pressed together, then let go, as the example's "key" command.
        public static void Key(params KeyCode[] keys)
        {
            foreach (KeyCode k in keys) Host.KeyDown(k);
            Host.Frame();
            foreach (KeyCode k in keys.Reverse()) Host.KeyUp(k);
            Host.Frame();
        }
        public static void ShiftAlt(KeyCode k) => Key(KeyCode.LeftShift, KeyCode.LeftAlt, k);
        public static void Click(string label, int button = 0) { Assert.True(Ui.Click(label, button), "nothing labelled '" + label + "'\n" + Ui.Dump()); Host.Frame(); }
        public static void Type(string text) { Assert.True(Ui.Type(text), "no field to type '" + text + "' into"); Host.Frame(); }

        // Fills the open Save window and saves.
        internal static RecEntry Save(string name, string category)
        {
            Type(name);
            Click("Name here will appear in the fav tab of the build menu");
            Type(category);
            Click("SAVE");
            return Library.Entries.Last(e => e.Meta.Name == name);
        }

        // I, a short walk with a wall built, O, saved.
        internal static RecEntry Record(string name, string category = "Tests")
        {
            Key(KeyCode.I);
            StandIn.World.Walk(0f, 2f);
            StandIn.World.Place("wood_wall");
            StandIn.World.Walk(2f, 0f);
            Key(KeyCode.O);
            return Save(name, category);
        }

        // The recording most tests place, made once.
        internal static RecEntry Rec => _rec ??= Record("Walk and wall");

        // Chooses the recording on the hammer and places it where the player aims.
        internal static Placed Place(RecEntry e)
        {
            int n = Instances.List.Count;
            Assert.True(StandIn.World.Place(e.Meta.Name));
            Host.Frame();
            Assert.Equal(n + 1, Instances.List.Count);
            return Instances.List[n];
        }

        // Before each test: no key held, no window, no recording, no form, nothing placed.
        public static void Reset()
        {
            foreach (KeyCode k in new[] { KeyCode.LeftShift, KeyCode.LeftAlt, KeyCode.LeftControl, KeyCode.W }) Host.KeyUp(k);
            Plugin.Enabled.Value = true;
            if (Recorder.Recording) Recorder.Cancel(false);
            if (Controls.Opened) Controls.Close();
            if (NudgePanel.Opened) NudgePanel.Close();
            if (ActorUi.Opened) ActorUi.Close();
            if (Actor.Active) Actor.UnBecome(false, false);
            if (Instances.Any) Instances.StopAll();
            if (Hud.IsPieceSelectionVisible()) Hud.instance.TogglePieceSelection();
            Host.Frames(2);
        }
    }
}
