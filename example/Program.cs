// The start: does the host's part. It loads the plug-in the way the loader does, boots the stand-in
// game world and plays a session file of a person's input, printing what the game shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;

namespace Example
{
    internal static class Program
    {
        private static readonly Dictionary<string, KeyCode> Alias = new Dictionary<string, KeyCode>(StringComparer.OrdinalIgnoreCase)
        {
            { "Shift", KeyCode.LeftShift }, { "Alt", KeyCode.LeftAlt }, { "Ctrl", KeyCode.LeftControl },
            { "Esc", KeyCode.Escape }, { "Enter", KeyCode.Return }, { ".", KeyCode.Period }, { ",", KeyCode.Comma },
        };

        private static int Main(string[] args)
        {
            string session = args.Length > 0 ? args[0] : "example/session.txt";
            string root = Path.GetFullPath(args.Length > 1 ? args[1] : "example/run");
            // Deleting the whole run folder before Paths.Init means no config, plug-in copy or
            // recording from an earlier run can carry into this one; it also keeps the File.Copy
            // below from throwing on an existing target.
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Paths.Init(root);
            string pluginDir = Path.Combine(Paths.PluginPath, "ContentTools");
            Directory.CreateDirectory(pluginDir);
            string dll = Path.Combine(pluginDir, "Quariza.ContentTools.dll");
            // The plug-in's assembly is copied into its own folder under the plugins path, so
            // later commands such as "cat", "aside" and "files" find what the plug-in writes next
            // to its dll.
            File.Copy(typeof(Quariza.ContentTools.Plugin).Assembly.Location, dll);
            // "oldcfg LINE" lines of the session are the settings file a person already had before this start.
            string[] old = File.ReadAllLines(session).Where(l => l.StartsWith("oldcfg ")).Select(l => l.Substring(7)).ToArray();
            // Substring(7) drops the "oldcfg " prefix, which is seven characters. The file is only
            // written when at least one such line exists, and it is named after the plug-in's Guid
            // so its settings load from it. Run later skips these lines.
            if (old.Length > 0) File.WriteAllLines(Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, Quariza.ContentTools.Plugin.Guid + ".cfg"), old);

            // The loader creates every plug-in of the plugins folder (the project's and the other mods')
            // before the game loads its world.
            Chainloader.Load(typeof(Quariza.ContentTools.Plugin), dll);
            // Every concrete BaseUnityPlugin subclass in the world's assembly is loaded after the
            // project's own plug-in, and the API demo is loaded last.
            foreach (Type t in typeof(StandIn.World).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract))
                Chainloader.Load(t);
            Chainloader.Load(typeof(ApiDemo.ApiDemoPlugin)); // the example of another mod that uses the API (example/ExampleMod.cs)
            StandIn.World.Boot();
            // Two frames pass after the world boots, before the first session line is played.
            Host.Frames(2);

            // n counts every raw line, blanks and # comments included, so the failure message
            // gives the line's position in the session file. The first failing line ends the
            // session with exit code 1.
            int n = 0;
            foreach (string raw in File.ReadAllLines(session))
            {
                n++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                try { Run(line, pluginDir); }
                catch (Exception e) { System.Console.WriteLine("session line " + n + " failed: " + e); return 1; }
            }
            System.Console.WriteLine("Session done.");
            return 0;
        }

        /// <summary>
        /// Names resolve in three steps: the alias table first, then a single digit, then any
        /// KeyCode name ignoring case. For example "7" gives Alpha0 + 7, which is Alpha7. An
        /// unknown name makes Enum.Parse throw, which fails the session line.
        /// </summary>
        private static KeyCode Key(string name)
        {
            KeyCode k;
            if (Alias.TryGetValue(name, out k)) return k;
            if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        /// <summary>
        /// The line splits at its first space into the command and the trimmed rest, and a holds
        /// the rest's words with repeated spaces dropped. Commands that take a whole label, such as
        /// click, use rest so the label can contain spaces.
        /// </summary>
        private static void Run(string line, string pluginDir)
        {
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp);
            string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (cmd)
            {
                case "frames": Host.Frames(int.Parse(rest)); break;
                // All the keys go down in one frame and come up in reverse order in the next
                // frame. For example "key Ctrl S" presses LeftControl and then S, and releases S
                // before LeftControl.
                case "key":
                    KeyCode[] keys = a.Select(Key).ToArray();
                    foreach (KeyCode k in keys) Host.KeyDown(k);
                    Host.Frame();
                    foreach (KeyCode k in keys.Reverse()) Host.KeyUp(k);
                    Host.Frame();
                    break;
                // hold and release spread one press over several session lines, so frames or other
                // commands can run while the key stays down.
                case "hold": Host.KeyDown(Key(rest)); Host.Frame(); break;
                case "release": Host.KeyUp(Key(rest)); Host.Frame(); break;
                case "walk": StandIn.World.Walk(F(a[0]), F(a[1])); break;
                case "wheel": Host.Wheel(F(rest)); Host.Frame(); break;
                case "mouse": Host.MousePosition = new Vector3(F(a[0]), F(a[1]), 0); Host.Frame(); break;
                case "mmove": Host.MousePosition += new Vector3(F(a[0]), F(a[1]), 0); Host.Frame(); break;
                case "click":
                case "rclick":
                    // click uses mouse button 0 and rclick button 1. A label that isn't found only
                    // prints a note; it doesn't fail the session.
                    if (!Ui.Click(rest, cmd == "click" ? 0 : 1)) System.Console.WriteLine("(nothing labelled '" + rest + "' to click)");
                    Host.Frame();
                    break;
                case "dclick": Ui.DoubleClick(rest); Host.Frame(); break;
                case "hover": Ui.Hover(rest); Host.Frame(); break;
                // The last two words are the drag offsets and the words before them are the label.
                // For example "drag Save button 10 -5" drags "Save button" by 10 and -5.
                case "drag": Ui.Drag(string.Join(" ", a.Take(a.Length - 2)), F(a[a.Length - 2]), F(a[a.Length - 1])); Host.Frame(); break;
                case "mdown": Host.MouseDown(int.Parse(rest)); Host.Frame(); break;
                case "mup": Host.MouseUp(int.Parse(rest)); Host.Frame(); break;
                // The two-character sequences \n and \b in the session text become a real newline
                // and a backspace.
                case "type": Ui.Type(rest.Replace("\\n", "\n").Replace("\\b", "\b")); Host.Frame(); break;
                case "console": StandIn.World.Console(rest); Host.Frame(); break;
                case "place": StandIn.World.Place(rest); Host.Frame(); break;
                case "hit": StandIn.World.Hit(); Host.Frame(); break;
                // Only a second word of exactly "loop" passes false; no second word, or any other
                // word, passes true.
                case "emote": StandIn.World.Emote(a[0], a.Length < 2 || a[1] != "loop"); break;
                case "save-world": StandIn.World.SaveWorld(); Host.Frame(); break;
                case "world": ZNet.World.m_name = rest; Host.Frame(); break; // the player goes on in another world (by name)
                case "screen": System.Console.WriteLine(Ui.Dump()); break;
                // The view: where the camera is and how far from the character (drawn or not), and the creatures in the world.
                case "see": { Player p = StandIn.World.Player; Vector3 c = Camera.main.transform.position; System.Console.WriteLine("  camera at " + c + ", " + Vector3.Distance(c, p.m_eye.position).ToString("0.0") + " m from your character" + (p.GetComponentsInChildren<Renderer>().Any(r => r.enabled) ? "" : " (not drawn)"));
                    foreach (Character ch in Character.GetAllCharacters().Where(x => !x.IsPlayer())) System.Console.WriteLine("  " + ch.m_name + " at " + ch.transform.position + ", health " + ch.GetHealth()); break; }
                // The text must match exactly, and only an active and enabled TMP_Text counts; if
                // several match, the first one found is reported.
                case "where": { TMPro.TMP_Text t = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>().FirstOrDefault(x => x.isActiveAndEnabled && x.text == rest); System.Console.WriteLine(t == null ? "  (no '" + rest + "' on screen)" : "  '" + rest + "' at " + (Vector2)t.transform.position + " on the screen"); break; }
                case "oldcfg": break; // written before the start
                case "cat": foreach (string l in File.ReadAllLines(Path.Combine(pluginDir, rest))) System.Console.WriteLine("  " + l); break;
                // Each config line that contains the text is printed after the most recent
                // "[section]" header line above it.
                case "cfg": { string sec = ""; foreach (string l in File.ReadAllLines(Cfg().ConfigFilePath)) if (l.StartsWith("[")) sec = l; else if (l.Contains(rest)) System.Console.WriteLine("  " + sec + " " + l); break; }
                // The text splits at the first '=' only, so a value may itself contain '='. The
                // key is matched by name alone, ignoring its section, and an unknown key makes
                // First throw.
                case "setting": { string[] kv = rest.Split('=', 2); Cfg()[Cfg().Keys.First(d => d.Key == kv[0].Trim())].SetSerializedValue(kv[1].Trim()); Host.Frame(); break; }
                case "equip": StandIn.World.Equip(rest); break;
                case "spawn": { Transform t = StandIn.World.Player.transform; StandIn.World.Spawn(rest, t.position + t.forward * 3f); Host.Frame(); break; }
                // The spawned creature's ZDO is tagged with this player's ID under the key the
                // plug-in looks for.
                case "leftover": { Transform t = StandIn.World.Player.transform; StandIn.World.Spawn(rest, t.position + t.forward * 3f).GetComponent<ZNetView>().GetZDO().Set("QuarizaCT_Puppet", StandIn.World.Player.GetPlayerID()); Host.Frame(); break; } // a creature this player was, left in the world by a crash
                case "peer": StandIn.World.AddPeer(long.Parse(a[0]), a[1]); Host.Frame(); break;
                // The arguments come from the last send with that method name, searching Kept and
                // then the sends not yet shown. When there is none, LastOrDefault returns a
                // default tuple whose args is null, so an empty array is delivered instead.
                case "rpc": ZRoutedRpc.Deliver(long.Parse(a[0]), a[1], Kept.Concat(ZRoutedRpc.Sent).LastOrDefault(s => s.method == a[1]).args ?? new object[0]); Host.Frame(); break; // peer a[0]'s mod sends a[1] (with the arguments ours last sent)
                // Sends are grouped by method and target, and methods ending in "Need" also show
                // their leading id. Afterwards they move into Kept and Sent is cleared, so the
                // next "sent" lists only new traffic.
                case "sent": foreach (var g in ZRoutedRpc.Sent.GroupBy(s => s.method + " to " + s.target + (s.method.EndsWith("Need") ? " " + Id(s.args) : ""))) System.Console.WriteLine("  " + g.Key + " x" + g.Count()); Kept.AddRange(ZRoutedRpc.Sent); ZRoutedRpc.Sent.Clear(); break; // shown, then kept for rpc / answer
                // The local side joins as a client; the host, as the other computer, keeps a recording file aside and answers each Need with it.
                case "client": StandIn.World.MakeClient(rest == "admin"); Host.Frame(); break;
                // Recordings whose file name starts with the given text move out of the plug-in's
                // Recordings folder into the aside folder, which is created if needed.
                case "aside": foreach (string f in Directory.GetFiles(Path.Combine(pluginDir, "Recordings"), rest + "*")) File.Move(f, Path.Combine(Directory.CreateDirectory(Aside).FullName, Path.GetFileName(f))); break;
                // For each kept Need, every aside file whose text contains that Need's id is
                // delivered from peer rest as its file name plus bytes, with one frame after each.
                // A file that matches two Needs is delivered twice.
                case "answer": foreach (var m in Kept.Where(m => m.method.EndsWith("Need"))) foreach (string f in Directory.GetFiles(Aside).Where(f => File.ReadAllText(f).Contains(Id(m.args))))
                    { ZPackage d = new ZPackage(); d.Write(Path.GetFileName(f)); d.Write(File.ReadAllBytes(f)); ZRoutedRpc.Deliver(long.Parse(rest), "QuarizaCT_Data", d); Host.Frame(); } break;
                case "files":
                    // Ordinal sorting keeps the listing in the same order on every machine. Empty
                    // folders are listed too, since they wouldn't appear otherwise.
                    foreach (string f in Directory.GetFiles(pluginDir, "*", SearchOption.AllDirectories).Concat(Directory.GetDirectories(pluginDir, "*", SearchOption.AllDirectories).Where(d => !Directory.EnumerateFileSystemEntries(d).Any())).OrderBy(x => x, StringComparer.Ordinal))
                        System.Console.WriteLine("  " + Path.GetRelativePath(pluginDir, f) + (Directory.Exists(f) ? "/ (empty folder)" : " (" + new FileInfo(f).Length + " bytes)"));
                    break;
                default: throw new InvalidOperationException("unknown command '" + cmd + "'");
            }
        }

        /// <summary>
        /// Kept holds every send shown by "sent" for the rest of the session; it's read by rpc and
        /// answer.
        /// </summary>
        private static readonly List<(long target, string method, object[] args)> Kept = new List<(long, string, object[])>();
        private static string Aside { get { return Path.Combine(Paths.GameRootPath, "aside"); } }
        /// <summary>
        /// Id reads the leading string of the ZPackage passed as the first argument, and throws if
        /// that argument isn't a ZPackage.
        /// </summary>
        private static string Id(object[] args) { return new ZPackage(((ZPackage)args[0]).GetArray()).ReadString(); }

        private static BepInEx.Configuration.ConfigFile Cfg() { return Chainloader.PluginInfos[Quariza.ContentTools.Plugin.Guid].Instance.Config; }

        /// <summary>
        /// The invariant culture makes "1.5" parse the same way under any system locale.
        /// </summary>
        private static float F(string s) { return float.Parse(s, System.Globalization.CultureInfo.InvariantCulture); }
    }
}
