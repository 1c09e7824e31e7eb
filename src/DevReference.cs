/*
 * Builds a read-only "Developer Reference" section in the BepInEx config and, on request, exports
 * the same texts as files. Each reference text is bound as an entry whose default value and
 * description are that text, and it is rewritten if the stored value differs. The last entry draws
 * a button through a custom drawer instead of showing its value. Clicking it calls Export, which
 * copies two embedded resources into the Developer Support folder. It also writes a README whose
 * cheat sheet is assembled from the same constants plus the current recording prefab names.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;

namespace Quariza.ContentTools
{
    internal static class DevReference
    {
        /// <summary>
        /// Every entry below is bound under this one section name, so ConfigurationManager groups
        /// them together.
        /// </summary>
        internal const string Section = "Developer Reference";

        /// <summary>
        /// The reference texts are shared by the config entries and the README cheat sheet, so
        /// editing one constant changes both places.
        /// </summary>
        internal const string PrefabText =
            "QuarizaCT_Rec_<recording name>: every saved recording is listed in the game's prefab table under this name (spaces become underscores), " +
            "so anything that spawns prefabs by name (Infinity Hammer, console commands, Expand World Prefabs rules) can place a recording. " +
            "The object it creates places the recording, paused, at its own position and turn, then removes itself. Turn this off with 'Recordings Usable As Prefabs'.";

        internal const string TagText =
            "QuarizaCT_Puppet (a networked value on every creature a player became with The Paid Actor); " +
            "network messages QuarizaCT_Hello, QuarizaCT_Snap, QuarizaCT_State, QuarizaCT_Need, QuarizaCT_Data (shared recordings between admins), " +
            "QuarizaCT_Piece and QuarizaCT_Poof (what other players see of a Paid Actor creature).";

        internal const string EwpTriggerText =
            "ct_placed = a recording was placed in the world. ct_removed = a recording was removed. " +
            "Both are sent to Expand World Prefabs as custom triggers at the recording's position, with the recording's name as the extra argument.";

        internal const string EwpFunctionText =
            "<ct_recordings> = how many recordings are placed right now. <ct_recording_names> = the names of the placed recordings, separated by commas.";

        internal const string ApiText =
            "Class Quariza.ContentTools.ContentToolsAPI in Quariza.ContentTools.dll (public and static, version 1; it can also be found by name without a DLL reference). " +
            "IsReady, IsRecording, IsModDetected, GetDetectedMods, GetRecordingPrefabNames, GetRecordingPrefab, PlaceRecording, " +
            "RegisterActionHandler, RecordAction, RecordActionAt, RecordEffect, RecordPiece, RecordPieceAt, RecordObject, " +
            "ExportBlueprint, RegisterBlueprintExporter, BeginBlueprintBuild, EndBlueprintBuild. The files in the Developer Support folder " +
            "(next to Recordings) document it, and ContentToolsClient.cs lets another mod use it without a DLL reference.";

        internal const string CommandText =
            "ct_undo, ct_redo (the same as the undo and redo shortcuts) and ct_export_api (the same as the export button below: saves the Developer Support files).";

        /// <summary>
        /// Only the README header; Write appends the cheat sheet sections after it.
        /// </summary>
        private const string ReadmeText =
            "DEVELOPER SUPPORT - Quariza.ContentTools\r\n\r\n" +
            "These files are for people who write Expand World Prefabs rules, other mods or want to design add-ons that work together with Content Tools. " +
            "Nothing here is needed to play.\r\n" +
            "They are saved only when you ask for them: the Export Reference Files button in the config (Developer Reference) or the console command ct_export_api.\r\n\r\n" +
            "FILES\r\n\r\n" +
            "README.txt\r\n  This file: what each file is, plus a plain-text cheat sheet (below) with the prefab names, tags, " +
            "Expand World Prefabs triggers and functions, console commands and your saved recordings.\r\n\r\n" +
            "ContentToolsAPI.cs\r\n  The documented source of the public API: what every call does and when to use it. A reference to read. " +
            "It only compiles inside Content Tools itself;\r\n  to use the API directly, add Quariza.ContentTools.dll as a reference to your project and call Quariza.ContentTools.ContentToolsAPI.\r\n\r\n" +
            "ContentToolsClient.cs\r\n  A file to copy into your own mod. It offers the same calls without any reference to Content Tools: it finds my mod while the game runs, " +
            "and does nothing\r\n  (returns false or an empty list) when Content Tools is not installed. Your mod works with or without it. Start with ContentToolsClient.IsReady.\r\n\r\n";

        internal static string Folder
        {
            // The folder is a sibling of Plugin.DataDir, because GetDirectoryName yields its
            // parent: a DataDir of A/B/Recordings gives A/B/Developer Support. When
            // GetDirectoryName returns null, for a root or null path, the BepInEx plugin path is
            // used instead.
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Plugin.DataDir) ?? BepInEx.Paths.PluginPath, "Developer Support"); }
        }

        // The texts are written again on every start.
        internal static void Bind(ConfigFile cfg)
        {
            // The Order values run from 0 down to -7. ConfigurationManager lists higher values
            // first, so the entries appear in their numbered sequence.
            Text(cfg, "1. About This Section",
                "For people who write Expand World Prefabs rules, other mods or add-ons. Nothing in this section changes how my mod behaves, and the texts are written again on every start.", 0);
            Text(cfg, "2. Recording Prefabs", PrefabText, -1);
            Text(cfg, "3. Prefab And Network Tags", TagText, -2);
            Text(cfg, "4. Expand World Prefabs Triggers", EwpTriggerText, -3);
            Text(cfg, "5. Expand World Prefabs Functions", EwpFunctionText, -4);
            Text(cfg, "6. Mod API", ApiText, -5);
            Text(cfg, "7. Console Commands", CommandText, -6);
            // The boolean value carries no meaning. The custom drawer replaces the value editor
            // with a button, and HideDefaultButton removes the reset control. Setting Value back
            // to false keeps a stray true from persisting in the file.
            cfg.Bind(Section, "8. Export Reference Files", false,
                new ConfigDescription(
                    "Click the button to save the developer files in the plugin folder, in a folder called Developer Support (next to Recordings): " +
                    "README.txt (with a cheat sheet), ContentToolsAPI.cs and ContentToolsClient.cs. The folder only appears once you click this; the console command ct_export_api does the same.",
                    null, new ConfigurationManagerAttributes { CustomDrawer = Draw, HideDefaultButton = true, Order = -7 }))
                .Value = false;
        }

        static void Text(ConfigFile cfg, string key, string text, int order)
        {
            // The text serves as both default and description, and ReadOnly stops it from being
            // edited in the manager.
            var entry = cfg.Bind(Section, key, text,
                new ConfigDescription(text, null, new ConfigurationManagerAttributes { ReadOnly = true, Order = order }));
            // For an existing config file, Bind returns the saved value, which may be an older or
            // edited text. The entry is overwritten only when it differs from the current
            // constant.
            if (entry.Value != text) entry.Value = text;
        }

        static void Draw(ConfigEntryBase entry)
        {
            // ConfigurationManager calls this on each GUI pass. GUILayout.Button returns true only
            // on the pass in which it is clicked, so Export runs once per click.
            if (UnityEngine.GUILayout.Button("Export reference files", UnityEngine.GUILayout.ExpandWidth(true))) Export();
        }

        internal static string Export()
        {
            // The announcing variant. The returned string is the same message that was logged and
            // toasted.
            return Write(true);
        }

        static string Write(bool announce)
        {
            // With announce false, every outcome returns an empty string and nothing is logged or
            // shown.
            try
            {
                var folder = Folder;
                System.IO.Directory.CreateDirectory(folder);
                foreach (var file in new[] { "ContentToolsAPI.cs", "ContentToolsClient.cs" })
                {
                    // The resources are looked up as "Api." plus the file name. If one is missing,
                    // the method returns at once, so the README is not written and any file copied
                    // before it stays in the folder.
                    using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Api." + file))
                    {
                        if (stream == null) return announce ? Report("The file " + file + " is not part of this build.") : "";
                        using (var output = System.IO.File.Create(System.IO.Path.Combine(folder, file))) stream.CopyTo(output);
                    }
                }
                // The cheat sheet sections follow the same order as the numbered config entries.
                var text = new System.Text.StringBuilder(ReadmeText);
                text.AppendLine("CHEAT SHEET - Quariza.ContentTools " + Plugin.Version);
                text.AppendLine();
                text.AppendLine("RECORDING PREFABS");
                text.AppendLine(PrefabText);
                text.AppendLine();
                text.AppendLine("PREFAB AND NETWORK TAGS");
                text.AppendLine(TagText);
                text.AppendLine();
                text.AppendLine("EXPAND WORLD PREFABS TRIGGERS");
                text.AppendLine(EwpTriggerText);
                text.AppendLine();
                text.AppendLine("EXPAND WORLD PREFABS FUNCTIONS");
                text.AppendLine(EwpFunctionText);
                text.AppendLine();
                text.AppendLine("MOD API");
                text.AppendLine(ApiText);
                text.AppendLine();
                text.AppendLine("CONSOLE COMMANDS");
                text.AppendLine(CommandText);
                text.AppendLine();
                text.AppendLine("YOUR SAVED RECORDINGS AS PREFABS");
                var names = ContentToolsAPI.GetRecordingPrefabNames();
                // An empty prefab name list gets a placeholder line so the section is never blank.
                if (names.Length == 0) text.AppendLine("(none yet, or 'Recordings Usable As Prefabs' is off)");
                foreach (var name in names) text.AppendLine(name);
                System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "README.txt"), text.ToString());
                if (!announce) return "";
                // Opening the folder in the system file browser is best effort. A failure there is
                // swallowed so the save is still reported as done.
                try { UnityEngine.Application.OpenURL("file://" + folder); } catch { }
                return Report("Saved the developer files in " + folder);
            }
            catch (Exception e)
            {
                // Any exception, such as a permission or disk error, becomes a reported message
                // instead of escaping into the config GUI or the console command.
                return announce ? Report("The developer files could not be saved: " + e.Message) : "";
            }
        }

        /// <summary>
        /// Logs and toasts the message, then returns it unchanged so callers can pass it on.
        /// </summary>
        static string Report(string text)
        {
            Plugin.Log.LogInfo(text);
            Plugin.Toast(text);
            return text;
        }

        // Read by BepInEx's ConfigurationManager by reflection.
        internal sealed class ConfigurationManagerAttributes
        {
            /// <summary>
            /// ConfigurationManager matches these fields by name, so they must keep these names.
            /// The nullable types let unset fields fall back to the manager's defaults.
            /// </summary>
            public Action<ConfigEntryBase> CustomDrawer;
            public bool? ReadOnly;
            public bool? HideDefaultButton;
            public int? Order;
        }
    }
}
