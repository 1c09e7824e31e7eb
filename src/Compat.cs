using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // Works together with other building mods, found only by their plugin
    // GUIDs or names:
    //
    //  * RECORDINGS IN THE GAME'S PREFAB TABLE. Every recording is also a named
    //    prefab (QuarizaCT_Rec_<name>); when the game spawns one, the recording is
    //    placed there. Turn off with General.CompatPrefabs.
    //
    //  * EXPAND WORLD PREFABS: when it is installed we fire the triggers
    //    ct_placed / ct_removed and answer the functions <ct_recordings> and
    //    <ct_recording_names>.
    //
    //  * PLANBUILD: its blueprint build methods mark a build start in the
    //    recording, and a recording's building pieces can be written as a
    //    PlanBuild .blueprint text file:
    //        <prefab>;<category>;<pos xyz>;<rot x,y,z,w>;;<scale xyz>  (';;' = no group)
    //        sections: #Name:, #Creator:, #Description:, #Category:,
    //                  #SnapPoints, #Terrain, #Pieces
    //    into the folders of General.CompatBlueprintFolders (';' separated,
    //    paths relative to the game are allowed).
    //
    //  * INFINITY HAMMER and other tools: new pieces are picked up while
    //    recording, but only near the recorded subject.
    //
    //  * ACTION HANDLERS: another mod can play its recorded actions back by
    //    handing over an ActionHandler.
    internal static class Compat
    {
        internal const string Prefix = "QuarizaCT_Rec_";
        private static Harmony _harmony;
        private static bool _detected;
        private static bool _planBuild, _infinity, _jere;
        private static string _toolMod, _toolBlueprint;
        private static float _toolUntil;
        private static ZNetScene _scene;
        private static GameObject _holder;

        internal static bool On => Plugin.Enabled != null && Plugin.Enabled.Value
            && Plugin.CompatOn != null && Plugin.CompatOn.Value;

        internal static void Init(Harmony h)
        {
            _harmony = h;
        }

        // =====================================================================
        // Detection (a few frames after boot, when all plugins are loaded)
        // =====================================================================

        internal static void Tick()
        {
            // Detection runs once, after frame 10, when the chainloader has loaded every plugin.
            // It runs even while the add-on is off, so the log is still written.
            if (!_detected && Time.frameCount > 10) Detect();
            if (!On) return;
            if (ZNetScene.instance != null)
            {
                if (!Plugin.CompatPrefabs.Value)
                {
                    if (_proxies.Count > 0) RemoveProxies();
                }
                else if (!ReferenceEquals(_scene, ZNetScene.instance) || _count != Library.Entries.Count)
                    Inject();
            }
            // The tool build marker expires on its own after its time window, so a missing end
            // call cannot leave a tool attributed forever.
            if (_toolMod != null && Time.time > _toolUntil) _toolMod = null;
        }

        // Functions for Expand World Prefabs, looked up by reflection without
        // a dependency
        private static string RecordingNames()
        {
            var names = new List<string>();
            foreach (var p in Instances.List)
                names.Add(p.Rec != null ? p.Rec.Meta.Name : "");
            return string.Join(",", names.ToArray());
        }

        private static Type EwpApi()
        {
            PluginInfo info;
            // Returns null when Expand World Prefabs is not loaded. The rest of the setup then
            // stops without error.
            if (!Chainloader.PluginInfos.TryGetValue("expand_world_prefabs", out info)
                || info.Instance == null) return null;
            return info.Instance.GetType().Assembly
                .GetType("ExpandWorld.Prefab.Api");
        }

        private static MethodInfo _ewpTrigger;
        private static bool _ewpTried;
        private static void SetupEwp()
        {
            if (_ewpTried) return;
            // The hook is attempted only once, even if it fails, so a missing API is not searched
            // again on every trigger.
            _ewpTried = true;
            try
            {
                var api = EwpApi();
                if (api == null) return;
                _ewpTrigger = api.GetMethod("TriggerCustom",
                    new[] { typeof(Vector3), typeof(string[]) });
                var reg = api.GetMethod("RegisterFunctionHandler",
                    new[] { typeof(string), typeof(Func<string>) });
                if (reg != null)
                {
                    reg.Invoke(null, new object[]
                    {
                        "ct_recordings", new Func<string>(() => Instances.List.Count.ToString()) });
                    reg.Invoke(null, new object[]
                    {
                        "ct_recording_names", new Func<string>(RecordingNames) });
                }
                Plugin.Dbg("Compatibility: Expand World Prefabs hooked "
                    + "(triggers ct_placed / ct_removed, functions "
                    + "<ct_recordings> and <ct_recording_names>).");
            }
            catch (Exception e)
            {
                Plugin.Warn("Compatibility: Expand World Prefabs hook failed: "
                    + e.Message);
            }
        }

        // Fire a custom Expand World Prefabs trigger with this name (when that
        // mod is installed)
        internal static void Announce(string trigger, Vector3 pos, string name)
        {
            if (!On || !Plugin.CompatJere.Value || !ModDetected("expandworldprefabs")) return;
            SetupEwp();
            if (_ewpTrigger == null) return;
            try { _ewpTrigger.Invoke(null, new object[] { pos, new[] { trigger, name ?? "" } }); }
            catch (Exception e) { Plugin.Warn("Compatibility: Expand World Prefabs trigger failed: " + e.Message); _ewpTrigger = null; }
        }

        // a token belongs to a loaded plugin when it equals its plain GUID or
        // name, or ends either of them and is at least 8 characters long (a
        // short token alone is not enough)
        private static readonly string[] JereMods = {
            "infinityhammer", "upgradeworld", "expandworldprefabs", "serverdevcommands",
            "esp", "expandworlddata", "renderlimits", "expandworldcode", "expandworldsize",
            "worldeditcommands", "expandworldmusic", "vanity", "wearabletrophies",
            "expandworldfactions", "expandworldrivers", "cronjob", "oresupport",
            "playerscaling", "dps", "ruler", "dreamtexts", "itemstandallitems",
            "projectilecollision", "smokecollision", "structuretweaks", "peacefulmode",
            "serversyncfix", "rconcommands", "stoneportal", "saverecovery" };
        private static readonly List<string> Found = new List<string>();
        // tokens of the detected mods
        private static readonly HashSet<string> Detected = new HashSet<string>();

        internal static bool ModDetected(string name)
        {
            string n = Plain(name);
            // PlanBuild is tracked by its own flag rather than in the token set, so it is asked
            // for by name here.
            if (n == "planbuild") return _planBuild;
            return Detected.Contains(n);
        }
        internal static string[] DetectedMods() { return Found.ToArray(); }

        private static bool Matches(string plainKey, string plainName, string token)
        {
            if (plainKey == token || plainName == token) return true;
            // Short tokens such as "esp", "dps" or "ruler" must match exactly. Tokens of 8 or more
            // characters may also end a longer GUID, so "expandworldprefabs" matches a GUID like
            // "authorexpandworldprefabs".
            return token.Length >= 8 && (plainKey.EndsWith(token) || plainName.EndsWith(token));
        }

        private static void Detect()
        {
            _detected = true;
            try
            {
                foreach (var kv in Chainloader.PluginInfos)
                {
                    string guid = kv.Value != null && kv.Value.Metadata != null
                        ? kv.Value.Metadata.Name : kv.Key;
                    string key = Plain(kv.Key), name = Plain(guid);
                    // PlanBuild is checked before the token list and skips it, so it never sets
                    // the other flags.
                    if (key.Contains("planbuild") || name.Contains("planbuild"))
                    { _planBuild = true; Found.Add("PlanBuild"); continue; }
                    foreach (var token in JereMods)
                    {
                        if (!Matches(key, name, token)) continue;
                        Found.Add(guid); Detected.Add(token);
                        // Infinity Hammer sets only its own flag. break stops at the first
                        // matching token, so one plugin counts once.
                        if (token == "infinityhammer") { _infinity = true; break; }
                        _jere = true;
                        break;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Compatibility: could not list the other mods: " + e.Message); }

            Plugin.Log.LogInfo("Compatibility: Infinity Hammer " + _infinity
                + ", other mods by Kalle " + _jere + "; found "
                + (Found.Count == 0 ? "no known building mods" : string.Join(", ", Found.ToArray())) + ".");

            if (_planBuild && Plugin.CompatPlanBuild.Value) PatchPlanBuild();
            if (Plugin.CompatJere.Value)
            {
                // Expand World Prefabs: its API is hooked here
                if (ModDetected("expandworldprefabs")) SetupEwp();
                // Server Dev Commands undo stack (/dev undo)
                if (ModDetected("serverdevcommands")) JereUndoHook.Setup(_harmony);
            }
        }

        /// <summary>
        /// Lowercases the text and keeps only letters and digits, so "Expand World Prefabs" and
        /// "expand_world_prefabs" both become "expandworldprefabs".
        /// </summary>
        private static string Plain(string s)
        {
            var b = new StringBuilder();
            string l = (s ?? "").ToLowerInvariant();
            for (int i = 0; i < l.Length; i++)
            {
                char c = l[i];
                if (char.IsLetterOrDigit(c)) b.Append(c);
            }
            return b.ToString();
        }

        // ---- tools on the piece table: Infinity Hammer ----------------------
        // Only the tool's own piece table (named *Infinity*), never the
        // vanilla building hammer's.
        internal static bool IsOtherToolTable(PieceTable table)
        {
            // Only a piece table whose name contains "Infinity" (in any case) counts as another
            // tool's table.
            if (table == null || !Plugin.CompatOn.Value || !Plugin.CompatInfinity.Value) return false;
            return (table.name ?? "").IndexOf("Infinity", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---- PlanBuild blueprints -------------------------------------------
        private static void PatchPlanBuild()
        {
            try
            {
                Type bp = null;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    bp = asm.GetType("PlanBuild.Blueprints.Blueprint");
                    if (bp != null) break;
                }
                if (bp == null)
                {
                    Plugin.Dbg("Compatibility: PlanBuild is installed but its Blueprint class was not found; new pieces are still recorded by the general check.");
                    return;
                }
                int n = 0;
                foreach (var m in bp.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != "Instantiate") continue;
                    // Abstract and open generic methods have no body Harmony can patch, so they
                    // are skipped.
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    _harmony.Patch(m, prefix: new HarmonyMethod(typeof(CompatPatches), nameof(CompatPatches.PlanBuildStart)));
                    n++;
                }
                Plugin.Dbg("Compatibility: hooked " + n + " PlanBuild blueprint build method(s).");
            }
            catch (Exception e)
            {
                Plugin.Warn("Compatibility: PlanBuild could not be hooked (" + e.Message + "); new pieces are still recorded by the general check.");
            }
        }

        // a tool's blueprint build start/end markers in the recording
        internal static void BuildBegin(string mod, string name, Vector3 origin, Quaternion rot)
        {
            if (!On || !Plugin.CompatTools.Value) return;
            _toolMod = string.IsNullOrEmpty(mod) ? "?" : mod;
            _toolBlueprint = name ?? "";
            // A named blueprint build keeps the tool marked for 180 seconds. A build started only
            // by a hooked method gets 120 seconds.
            _toolUntil = Time.time + 180f;
            if (Recorder.Recording)
                Recorder.NoteAction("blueprint", "begin", _toolMod + "|" + _toolBlueprint, origin, rot);
        }

        internal static void BuildEnd(string mod)
        {
            if (!On) return;
            if (Recorder.Recording && _toolMod != null)
                Recorder.NoteAction("blueprint", "end", _toolMod + "|" + _toolBlueprint, null, null);
            // The marker is cleared even when nothing was recording, so the next build starts
            // fresh.
            _toolMod = null;
        }

        // a hooked build method of another tool ran: mark a build start
        internal static void ToolStarted(string mod)
        {
            if (!On || !Plugin.CompatTools.Value) return;
            _toolMod = mod;
            _toolBlueprint = "";
            _toolUntil = Time.time + 120f;
            if (Recorder.Recording) Recorder.NoteAction("blueprint", "begin", mod + "|", null, null);
        }

        // ---- new pieces from other tools ------------------------------------
        // note the new piece this ZNetView belongs to, but only near the
        // recorded subject
        internal static void Fresh(ZNetView nv)
        {
            if (nv == null || !Recorder.Recording || !On
                || !Plugin.ToolPiecesOn.Value) return;
            Piece p = nv.GetComponent<Piece>();
            if (p == null) return;
            Vector3 anchor;
            // Without a subject position there is nothing to measure against, so no tool piece is
            // taken.
            if (!Recorder.SubjectPosition(out anchor)) return;
            float r = Plugin.ToolRadius.Value;
            // Squared distances are compared to avoid a square root. With a radius of 20, any
            // piece more than 400 squared units from the subject is ignored.
            if ((p.transform.position - anchor).sqrMagnitude > r * r) return;
            Recorder.NotePieceFromTool(p);
        }

        // ---- actions / pieces / effects from other tools and mod code --------
        // Gate for mod-API calls: actions and tool pieces have their own
        // switches
        private enum ApiGate { Actions, Tools }

        private static bool Allow(ApiGate which)
        {
            if (!On) return false;
            return which == ApiGate.Actions
                ? Plugin.CompatActions.Value
                : Plugin.CompatTools.Value;
        }

        // per-GUID action handlers (another mod that can play the actions back)
        private static readonly Dictionary<string, List<ActionHandler>> Handlers = new Dictionary<string, List<ActionHandler>>();

        internal static void AddHandler(string mod, ActionHandler h)
        {
            if (string.IsNullOrEmpty(mod) || h == null) return;
            List<ActionHandler> list;
            // One list per mod GUID. The same handler registered twice is kept only once.
            if (!Handlers.TryGetValue(mod, out list)) Handlers[mod] = list = new List<ActionHandler>();
            if (!list.Contains(h)) list.Add(h);
            Plugin.Dbg("Compatibility: '" + mod + "' registered an action handler.");
        }

        internal static bool Act(string mod, string id, string data, Vector3? pos, Quaternion? rot)
        {
            return Allow(ApiGate.Actions)
                && Recorder.NoteAction(mod, id, data, pos, rot);
        }

        internal static bool Fx(string prefab, Vector3 pos, Quaternion rot)
        {
            return Allow(ApiGate.Actions)
                && Recorder.NoteEffectAt(prefab, pos, rot, Vector3.one);
        }

        internal static bool PieceLive(GameObject go)
        {
            if (!Allow(ApiGate.Tools) || go == null) return false;
            Piece p = go.GetComponent<Piece>();
            return p != null && Recorder.NotePieceFromTool(p);
        }

        internal static bool PieceVirtual(string prefab, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            return Allow(ApiGate.Tools)
                && Recorder.NoteVirtualPiece(prefab, pos, rot, scale);
        }

        internal static bool Obj(GameObject go)
        {
            if (!Allow(ApiGate.Tools) || go == null || !Recorder.Recording) return false;
            Recorder.OnObject(go);
            return true;
        }

        // Play one recorded tool action through the handlers the tool registered
        // for it (by plugin GUID).
        internal static void Replay(string mod, string id, string data,
            Vector3 pos, Quaternion rot, Transform who)
        {
            // Blueprint begin and end markers are only notes in the recording and are never
            // replayed.
            if (!On || !Plugin.CompatActions.Value || mod == "blueprint") return;
            List<ActionHandler> list;
            if (Handlers.TryGetValue(mod ?? "", out list))
            {
                // The loop runs over a copy, so a handler may register further handlers while it
                // runs. One failing handler does not stop the others.
                foreach (var h in list.ToArray())
                    try { h(id, data, pos, rot, who); }
                    catch (Exception e) { Plugin.Warn("Compatibility: the handler of '" + mod
                        + "' failed on '" + id + "': " + e.Message); }
                return;
            }
            // A mod without a handler is reported only once per session, not once per action.
            if (Unhandled.Add(mod ?? ""))
                Plugin.Dbg("Compatibility: the recording has actions of '"
                    + mod + "' but that mod has no handler registered (it is not installed, or does not play them).");
        }

        private static readonly HashSet<string> Unhandled = new HashSet<string>();

        // ---- recordings in the game's prefab table (other mods see them) ----
        // Prefab "QuarizaCT_Rec_<sanitized name>" resolves to a small proxy object
        // that places the recording wherever the other mod spawns it.
        private static readonly Dictionary<string, GameObject> _proxies = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, RecEntry> _byProxy = new Dictionary<string, RecEntry>();
        /// <summary>
        /// -1 never equals a real entry count, so the first tick with a scene always injects.
        /// </summary>
        private static int _count = -1;
        private static readonly FieldInfo NamedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        private static string ProxyName(RecEntry e)
        {
            var sb = new StringBuilder(Prefix);
            string n = e.Meta.Name ?? "";
            for (int i = 0; i < n.Length; i++)
            {
                char c = n[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            string p = sb.ToString();
            // Two names that sanitize alike get up to six characters of the recording Id appended.
            // For example, "My Hut!" and "My Hut?" both become QuarizaCT_Rec_My_Hut_, so the second
            // one gets _<id prefix> added.
            if (_byProxy.ContainsKey(p) && !ReferenceEquals(_byProxy[p], e))
                p = p + "_" + (e.Meta.Id ?? "").Substring(0, Mathf.Min(6, (e.Meta.Id ?? "").Length));
            return p;
        }

        internal static void Inject()
        {
            if (!On || !Plugin.CompatPrefabs.Value || ZNetScene.instance == null) return;
            var table = NamedPrefabs != null
                ? NamedPrefabs.GetValue(ZNetScene.instance) as Dictionary<int, GameObject> : null;
            if (table == null) return;
            if (_holder == null)
            {
                _holder = new GameObject("ContentToolsRecordingPrefabs");
                // The holder stays inactive, so the proxy children stored under it never run Awake
                // while they sit there as prefabs.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            _scene = ZNetScene.instance; _count = Library.Entries.Count;
            // Old proxy hashes are taken out before the rebuild, so renamed or deleted recordings
            // don't stay spawnable under stale names.
            RemoveFromTable(table);
            _byProxy.Clear();
            foreach (var e in Library.Entries)
            {
                if (e == null || e.Meta == null || string.IsNullOrEmpty(e.Meta.Name)) continue;
                string proxy = ProxyName(e);
                _byProxy[proxy] = e;
                GameObject go;
                if (!_proxies.TryGetValue(proxy, out go) || go == null)
                {
                    go = new GameObject(proxy);
                    go.transform.SetParent(_holder.transform, false);
                    go.AddComponent<RecordingProxy>().Name = proxy;
                    _proxies[proxy] = go;
                }
                // The game looks prefabs up by the stable hash of their name, so the proxy is
                // keyed the same way. An existing game prefab with the same hash would be
                // overwritten.
                table[proxy.GetStableHashCode()] = go;
            }
            Plugin.Dbg("Compatibility: " + _byProxy.Count
                + " recording(s) are in the prefab table as " + Prefix + "<name>.");
        }

        private static void RemoveFromTable(Dictionary<int, GameObject> table)
        {
            foreach (var name in new List<string>(_proxies.Keys))
                table.Remove(name.GetStableHashCode());
        }

        private static void RemoveProxies()
        {
            var table = NamedPrefabs != null && ZNetScene.instance != null
                ? NamedPrefabs.GetValue(ZNetScene.instance) as Dictionary<int, GameObject> : null;
            if (table != null) RemoveFromTable(table);
            // Setting the count to -1 makes the next tick with prefabs turned on rebuild the table
            // from scratch.
            _proxies.Clear(); _byProxy.Clear(); _count = -1;
        }

        // the registered proxy prefab names (tools can offer them in UI lists)
        internal static string[] PrefabNames()
        {
            if (!On) return new string[0];
            return new List<string>(_byProxy.Keys).ToArray();
        }

        // find a recording by its proxy prefab name or by its recording name
        private static RecEntry Resolve(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            RecEntry e;
            // Lookup order: the exact proxy prefab name first, then the recording name without
            // regard to case, then the exact recording Id.
            if (_byProxy.TryGetValue(name, out e)) return e;
            foreach (var r in Library.Entries)
            {
                if (r == null || r.Meta == null) continue;
                if (string.Equals(r.Meta.Name, name, StringComparison.OrdinalIgnoreCase)
                    || r.Meta.Id == name)
                    return r;
            }
            return null;
        }

        // the proxy GameObject of a recording
        internal static GameObject ProxyOf(string name)
        {
            var e = Resolve(name);
            if (e == null) return null;
            foreach (var kv in _byProxy)
            {
                GameObject go;
                if (ReferenceEquals(kv.Value, e) && _proxies.TryGetValue(kv.Key, out go)) return go;
            }
            return null;
        }

        // Place a recording at position/rotation
        internal static bool PlaceByName(string name, Vector3 pos, Quaternion rot)
        {
            if (!On || !Plugin.PlaybackOn.Value) return false;
            var e = Resolve(name);
            if (e == null || !Admin.CanChange) return false;
            // Placement needs playback on, a matching recording and admin change rights. It
            // returns false otherwise.
            Placed pl = Instances.Place(e, pos, rot, 0, true, 0f, false, -1f);
            Instances.AdoptSaved(pl);
            return pl != null;
        }

        // the game spawned a proxy prefab (Object.Instantiate of our prefab):
        // place the recording in its place and remove the stand-in
        internal static void ProxySpawned(RecordingProxy proxy)
        {
            try
            {
                RecEntry e;
                // Placement goes through only while compatibility and playback are on and change
                // rights hold. Otherwise the spawn is only logged.
                if (_byProxy.TryGetValue(proxy.Name, out e) && On
                    && Plugin.PlaybackOn.Value && Admin.CanChange)
                    Instances.AdoptSaved(Instances.Place(e, proxy.transform.position, proxy.transform.rotation, 0, true, 0f, false, -1f));
                else
                    Plugin.Dbg("Compatibility: '" + proxy.Name + "' was spawned but cannot be placed right now (off, not an admin, or no longer saved).");
            }
            catch (Exception e)
            {
                Plugin.Warn("Compatibility: placing '" + proxy.Name + "' failed: " + e.Message);
            }
            UnityEngine.Object.Destroy(proxy.gameObject);
        }

        // ---- blueprint exporters (other mods can save recordings in their own
        //      formats) --------------------------------------------------------
        private static readonly Dictionary<string, BlueprintWriter> Exporters = new Dictionary<string, BlueprintWriter>();

        internal static void AddExporter(string format, BlueprintWriter w)
        {
            if (string.IsNullOrEmpty(format) || w == null) return;
            Exporters[format] = w;
        }

        internal static void ExportSelected()
        {
            if (!On || !Plugin.BlueprintOn.Value || !Plugin.ToolsOn.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Placed target = ControlsUi.Sel;
            // A selection that is no longer placed is dropped. The nearest placed recording within
            // 60 units is used instead.
            if (target != null && !Instances.List.Contains(target)) target = null;
            if (target == null) target = Instances.NearestPlaced(p.transform.position, 60f);
            if (target == null) { Plugin.Toast("Select a recording (or stand near one) to export it"); return; }
            var files = Export(target.Rec, null);
            Plugin.Toast(files.Length > 0
                ? "Blueprint saved: " + Path.GetFileName(files[0])
                : "That recording has no building pieces to save");
        }

        // Export a recording's building pieces as a PlanBuild .blueprint file.
        // Returns the written file path(s).
        internal static string[] Export(string recordingName, string blueprintName)
        {
            var rec = Resolve(recordingName);
            if (rec != null) return Export(rec, blueprintName);
            return new string[0];
        }

        private static string[] Export(RecEntry rec, string blueprintName)
        {
            var written = new List<string>();
            if (!On || !Plugin.BlueprintOn.Value || rec == null) return written.ToArray();
            LoopData data = Library.Body(rec);
            if (data == null) return written.ToArray();

            // building pieces only, located to the recording's footprint centre
            var pieces = new List<LoopPiece>();
            // Only pieces whose End is negative are exported, and only if their prefab exists in
            // the current scene. Pieces with a removal time and unknown prefabs are left out.
            foreach (var lp in data.Pieces)
                if (lp.End < 0f && ZNetScene.instance != null
                    && ZNetScene.instance.GetPrefab(lp.Prefab) != null) pieces.Add(lp);
            if (pieces.Count == 0) return written.ToArray();
            Vector3 minP = pieces[0].Pos, maxP = pieces[0].Pos;
            foreach (var lp in pieces)
            {
                minP = Vector3.Min(minP, lp.Pos);
                maxP = Vector3.Max(maxP, lp.Pos);
            }
            // The origin is the x/z midpoint at the lowest y, so the blueprint sits on its lowest
            // piece. For example, min (0,2,0) and max (10,5,4) give a centre of (5,2,2).
            Vector3 centre = new Vector3((minP.x + maxP.x) * .5f, minP.y, (minP.z + maxP.z) * .5f);

            var bp = new List<BlueprintPiece>();
            foreach (var lp in pieces)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(lp.Prefab);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                bp.Add(new BlueprintPiece
                {
                    Prefab = lp.Prefab,
                    Category = piece != null ? piece.m_category.ToString() : "Misc",
                    Position = lp.Pos - centre,
                    Rotation = lp.Rot,
                    Scale = lp.Scale == Vector3.zero ? Vector3.one : lp.Scale
                });
            }
            string name = string.IsNullOrEmpty(blueprintName) ? rec.Meta.Name : blueprintName;
            string creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Content Tools";

            // every configured blueprint folder
            foreach (string folder in Folders())
            {
                try { string f = WritePlanBuild(name, creator, rec.Meta.Description, rec.Meta.Category, bp, folder); if (f != null) written.Add(f); }
                catch (Exception e) { Plugin.Warn("Blueprint export to " + folder + " failed: " + e.Message); }
            }
            // other exporters (tools with their own blueprint format)
            string planbuildDir = Folders().Count > 0 ? Folders()[0] : null;
            foreach (var kv in Exporters)
            {
                try { var f = kv.Value(name, creator, bp, planbuildDir);
                    if (!string.IsNullOrEmpty(f)) written.Add(f); }
                catch (Exception e) { Plugin.Warn("Blueprint exporter '" + kv.Key + "' failed: " + e.Message); }
            }
            Plugin.Dbg("Blueprint '" + name + "': " + bp.Count + " piece(s), " + written.Count + " file(s) written.");
            return written.ToArray();
        }

        private static List<string> Folders()
        {
            var list = new List<string>();
            string extra = Plugin.BlueprintFolders != null ? Plugin.BlueprintFolders.Value : "";
            foreach (var part in (extra ?? "").Split(';'))
            {
                string p = part.Trim();
                if (p.Length == 0) continue;
                // Relative entries are resolved against the game's root folder.
                string abs = Path.IsPathRooted(p) ? p : Path.Combine(Paths.GameRootPath, p);
                list.Add(abs);
            }
            return list;
        }

        /// <summary>
        /// Numbers use the invariant culture, with up to five decimals and no trailing zeros:
        /// 1.234567 becomes "1.23457", and 2 becomes "2". The ';' separators stay unambiguous in
        /// every locale.
        /// </summary>
        private static string F(float v) { return v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture); }

        private static string WritePlanBuild(string name, string creator, string description,
            string category, IList<BlueprintPiece> pieces, string folder)
        {
            Directory.CreateDirectory(folder);
            var safeSb = new StringBuilder();
            // Characters not allowed in file names become '_'. A file with the same name in the
            // folder is overwritten.
            foreach (char c in name) safeSb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
            string path = Path.Combine(folder, safeSb.ToString() + ".blueprint");
            var sb = new StringBuilder();
            sb.Append("#Name:").AppendLine(name);
            sb.Append("#Creator:").AppendLine(creator);
            // The file is line-based, so line breaks in the description become spaces to keep it
            // on its #Description line.
            sb.Append("#Description:").AppendLine((description ?? "").Replace('\n', ' ').Replace('\r', ' '));
            sb.Append("#Category:").AppendLine(category ?? "");
            sb.AppendLine("#SnapPoints");
            sb.AppendLine("#Terrain");
            sb.AppendLine("#Pieces");
            foreach (var p in pieces)
                sb.Append(p.Prefab).Append(';').Append(p.Category).Append(';')
                  .Append(F(p.Position.x)).Append(';').Append(F(p.Position.y)).Append(';').Append(F(p.Position.z)).Append(';')
                  .Append(F(p.Rotation.x)).Append(';').Append(F(p.Rotation.y)).Append(';').Append(F(p.Rotation.z)).Append(';').Append(F(p.Rotation.w)).Append(';')
                  .Append(';')
                  .Append(F(p.Scale.x)).Append(';').Append(F(p.Scale.y)).Append(';').AppendLine(F(p.Scale.z));
            // UTF-8 without a byte order mark, so the first line starts exactly with "#Name:".
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            return path;
        }
    }

    // One registered prefab per recording; when the game spawns an instance,
    // the recording is placed there and the stand-in removed.
    internal sealed class RecordingProxy : MonoBehaviour
    {
        public string Name;
        private void Awake()
        {
            // A proxy with no name does nothing, so an object without a recording name never
            // triggers a placement.
            if (string.IsNullOrEmpty(Name)) return;
            Compat.ProxySpawned(this);
        }
    }

    // ---- pickup of new pieces created by other tools (Harmony patches) ------
    internal static class CompatPatches
    {
        // a ZNetView that wakes up without a preset ZDO (and with init not
        // disabled) is a newly created object - report it (Compat.Fresh only
        // takes pieces near the recorded subject).
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        [HarmonyPrefix]
        private static void ViewPre(out bool __state)
        {
            // Awake consumes the preset ZDO, so it must be read in the prefix. Objects loaded from
            // the world or synced from the network arrive with a preset ZDO. Only a view without
            // one, with init not forced off and with a ZDO manager running, is a newly created
            // object.
            __state = ZNetView.m_initZDO == null && !ZNetView.m_forceDisableInit && ZDOMan.instance != null;
        }
        [HarmonyPatch(typeof(ZNetView), "Awake")]
        [HarmonyPostfix]
        private static void ViewPost(ZNetView __instance, bool __state)
        {
            // __state carries the prefix's verdict, because by now the static init fields no
            // longer show what this view started with.
            if (__state) Compat.Fresh(__instance);
        }

        // ZNetScene.Awake just rebuilt its prefab table (after prefab loading):
        // put the recordings' proxy prefabs in too
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void SceneAwake()
        {
            Compat.Inject();
        }

        // PlanBuild: a blueprint build is announced when any of the Blueprint
        // build methods runs
        internal static void PlanBuildStart()
        {
            Compat.ToolStarted("PlanBuild");
        }
    }
}
