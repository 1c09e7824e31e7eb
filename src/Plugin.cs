/*
 * Entry point of the BepInEx plugin and home of the settings and key handling that the rest of the
 * mod reads through static fields. Awake sets the logger and folders, reads the raw config file
 * into OldValues, binds every setting through Bind (which carries old values over), saves once if
 * anything moved, loads the recording library and applies the Harmony patches. Update first runs
 * the background ticks and then handles the open window's keys, scrubbing and the global
 * shortcuts, with at most one shortcut acted on per frame. LateUpdate samples recordings and keeps
 * some visuals correct even while the mod is off, and OnRenderObject and OnGUI draw path lines and
 * windows. Shortcut matching normalises left and right modifiers and rejects a press when extra
 * modifiers, or a longer binding of this mod, are also held.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// The attribute takes the three constants below, and BepInEx names the plugin's config file
    /// after the Guid, so Config.ConfigFilePath also depends on it.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id made in Awake. If it changes, BepInEx opens a config file under a
        /// new name, ReadOldConfig finds nothing from before, and UnpatchSelf in OnDestroy would no
        /// longer match patches made under the old id.
        /// </summary>
        public const string Guid = "Quariza.ContentTools";
        /// <summary>
        /// Same text as the Guid, passed to BepInPlugin as the display name.
        /// </summary>
        public const string Name = "Quariza.ContentTools";
        /// <summary>
        /// Written to the log as the first line of Awake.
        /// </summary>
        public const string Version = "1.1.0";
        /// <summary>
        /// Holds the same text as Version.
        /// </summary>
        public const string Label = Version;

        /// <summary>
        /// Assigned as the very first step of Awake. ReadOldConfig, Bind, Dbg, Warn and Toast
        /// callers all write through it, so nothing may log before Awake runs.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Static copy of the plugin's Config. AllSets walks its entries to learn every key
        /// binding, so it must be set before any shortcut check runs.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// The Recordings folder beside the dll, set in Awake from PluginDir. It matches the
        /// default of the recording folder setting, which can later point somewhere else.
        /// </summary>
        internal static string DataDir;
        /// <summary>
        /// The folder holding the dll, from Info.Location. When Path.GetDirectoryName gives null,
        /// BepInEx's plugin folder is used instead.
        /// </summary>
        internal static string PluginDir;

        /// <summary>
        /// A path string that defaults to the Recordings folder beside the dll.
        /// </summary>
        internal static ConfigEntry<string> RecordingFolder;
        /// <summary>
        /// TimeScaleOn gates the speed shortcuts in TimeScaleKeys, and RealTimePlayback chooses the
        /// clock used by PlayDt.
        /// </summary>
        internal static ConfigEntry<bool> TimeScaleOn, RealTimePlayback, UseSharedTimeScale, ShareRamps, WaitForMenu, FolderChangeOn;
        /// <summary>
        /// Plain on and off switches, each bound once in Awake.
        /// </summary>
        internal static ConfigEntry<bool> PageWheel, InvisiblePlayer;
        /// <summary>
        /// Clamped by its acceptable range to between 0.01 and 10.
        /// </summary>
        internal static ConfigEntry<float> TimeScaleStep;
        /// <summary>
        /// Checked through Down in TimeScaleKeys, so they fire only on a fresh press of the main
        /// key while exactly their keys are held.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> TimeScaleUpKey, TimeScaleDownKey;

        // The folder beside the dll for per computer notes that are never shared.
        internal static string LocalDir;

        // Config
        internal static ConfigEntry<bool> Enabled, RecordingOn, PlaybackOn, ActorOn, ToolsOn, CompatOn;
        /// <summary>
        /// Dbg and Warn test it for null, so messages sent before it is bound are still written.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;
        /// <summary>
        /// Bound in Awake. Like the other entries here, they are null until then.
        /// </summary>
        internal static ConfigEntry<bool> ImpactsOn, ToolPiecesOn, ActorEmotes, ActorVisitors, PoofByOthers;
        /// <summary>
        /// Number of values Bind carried over from old names in this start. Above zero, Awake saves
        /// the config once all settings are bound.
        /// </summary>
        static int _migrated;

        // Multiplayer
        internal static ConfigEntry<bool> AdminOptions, ServerSync, LockToAdmins;

        // Window sizes, changed with Ctrl + mouse wheel over each window (5 % a notch), shown in the config
        // file.
        internal static ConfigEntry<int> ControlsScale, SaveScale, ActorScale, MiniScale, NudgeScale, MessageScale;
        /// <summary>
        /// MakeRealOn only takes effect together with ToolsOn: Update ignores the Make Pieces Real
        /// shortcut unless both are on.
        /// </summary>
        internal static ConfigEntry<bool> MakeRealOn, NudgeOn, BlueprintOn;
        /// <summary>
        /// One switch for each area of compatibility with other mods, all bound under the same
        /// section.
        /// </summary>
        internal static ConfigEntry<bool> CompatPrefabs, CompatActions, CompatTools, CompatPlanBuild, CompatInfinity, CompatJere;
        /// <summary>
        /// Metres, clamped to between 5 and 1000.
        /// </summary>
        internal static ConfigEntry<float> ToolRadius;
        /// <summary>
        /// A single KeyCode, not a shortcut. Being a KeyCode entry that is not None, it still joins
        /// AllSets as a one key set.
        /// </summary>
        internal static ConfigEntry<KeyCode> NudgeHeightKey;
        /// <summary>
        /// Exported through Compat.ExportSelected when Down sees it pressed.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> BlueprintKey;
        /// <summary>
        /// One string holding several folders separated by semicolons, according to its
        /// description.
        /// </summary>
        internal static ConfigEntry<string> BlueprintFolders;
        /// <summary>
        /// Nudge distances in metres, each clamped to between 0.005 and 5.
        /// </summary>
        internal static ConfigEntry<float> NudgeStep, NudgeHeightStep;

        /// <summary>
        /// Update raises this only around its own reads of Input (Escape, window toggles, the
        /// wheel, the speed keys) and lowers it again straight after. Other code can read it to
        /// tell these reads apart from ordinary game input.
        /// </summary>
        internal static bool PassInput;
        /// <summary>
        /// Copy of Time.frameCount taken early in Update. FlushCloth, TimeScaleData.Tick and
        /// RecFolder.Tick run before the copy, so they still see last frame's number.
        /// </summary>
        internal static int Frame;

        // Keys
        internal static ConfigEntry<KeyCode> RecordKey, StopKey, MiniKey;
        /// <summary>
        /// Shortcuts matched with Down, so left and right modifiers count as the same key and extra
        /// modifiers block the press.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PlayPauseKey, RemoveAllKey, UndoKey, RedoKey, PaidActorKey, UnbecomeKey;
        /// <summary>
        /// While a ghost is active, BuildSwapKey toggles its build mode in Update. GhostPathKey is
        /// bound here, but this class never reads it.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> BuildSwapKey, GhostPathKey, ClearEffectsKey;
        /// <summary>
        /// Each is matched with Down in Update. ControlsKey is also checked inside the open
        /// windows' branches to close or maximise them.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ControlsKey, GroupKey, CharacterKey, MakeRealKey;

        // Timing
        internal static ConfigEntry<float> MaxSeconds, AutoSaveMinutes;

        // Playback
        internal static ConfigEntry<bool> PiecesOverTime, LoopRecordings;
        /// <summary>
        /// SnapMetres allows 0 to 4 and SnapDegrees 1 to 90, both by acceptable range.
        /// </summary>
        internal static ConfigEntry<bool> RelativePos, SnapPlacement; internal static ConfigEntry<float> SnapMetres, SnapDegrees;
        /// <summary>
        /// Both this and ZoomLimit are carried from the General section through MovedFrom when the
        /// file still has them there.
        /// </summary>
        internal static ConfigEntry<bool> ZoomOn;
        /// <summary>
        /// HoverDelay is clamped to 0 to 5 seconds and HoverTextSize to 50 to 250 percent.
        /// </summary>
        internal static ConfigEntry<bool> GhostRecordings, SnapToRealPieces, ClassicAnim, HoverTips; internal static ConfigEntry<float> HoverDelay; internal static ConfigEntry<int> HoverTextSize;
        /// <summary>
        /// At least 1 by its acceptable range, and only used when LoopRecordings is off, according
        /// to its description.
        /// </summary>
        internal static ConfigEntry<int> LoopCount;
        /// <summary>
        /// 0 to 500 recordings. Bind takes its value from the old General section through
        /// MovedFrom.
        /// </summary>
        internal static ConfigEntry<int> PrebuildPreviews;
        /// <summary>
        /// ZoomLimit 0 means no limit. PreloadMb is clamped to 0 to 100000 and SnapPieceRadius to
        /// 0.1 to 10.
        /// </summary>
        internal static ConfigEntry<float> ZoomLimit; internal static ConfigEntry<float> PreloadMb, SnapPieceRadius;
        /// <summary>
        /// Carried over from Playback / Make Real Only Selected when the file has the value only
        /// under that name.
        /// </summary>
        internal static ConfigEntry<bool> MakeRealSelected;
        /// <summary>
        /// ScrubStep multiplies each wheel notch in Update: a notch of +1 with the default 0.5
        /// moves recordings 0.5 seconds forward.
        /// </summary>
        internal static ConfigEntry<float> ScrubStep, ScrubRadius;
        /// <summary>
        /// ShowCharacter is also flipped by CharacterKey in Update, which writes the setting
        /// itself, so the change is saved and raises SettingChanged.
        /// </summary>
        internal static ConfigEntry<bool> ShowCharacter, ShowPaths;
        /// <summary>
        /// Takes the value sent in Net.Settings while that object exists and Admin.Sync is true.
        /// Otherwise it uses the local setting. Example: with sync on and the synced value false,
        /// pieces appear all at once even if the local switch is on.
        /// </summary>
        internal static bool UsePiecesOver { get { return (Net.Settings != null && Admin.Sync) ? Net.Settings.PiecesOverTime : PiecesOverTime.Value; } }
        /// <summary>
        /// Same choice as UsePiecesOver, for the merge window in seconds.
        /// </summary>
        internal static float UseMergeWindow { get { return (Net.Settings != null && Admin.Sync) ? Net.Settings.MergeWindow : MergeWindow.Value; } }
        /// <summary>
        /// Same synced-or-local choice, for whether numbered sequences start over.
        /// </summary>
        internal static bool UseSequenceLoops { get { return (Net.Settings != null && Admin.Sync) ? Net.Settings.SequenceLoops : SequenceLoops.Value; } }
        /// <summary>
        /// Same synced-or-local choice, for whether earlier numbers keep looping.
        /// </summary>
        internal static bool UseKeepLooping { get { return (Net.Settings != null && Admin.Sync) ? Net.Settings.KeepLooping : KeepLooping.Value; } }
        /// <summary>
        /// MergeWindow is 0 to 60 seconds, FarDistance 0 to 1000 metres with 0 meaning always
        /// animate, and MakeRealRadius 5 to 1000 metres.
        /// </summary>
        internal static ConfigEntry<float> MakeRealRadius, MergeWindow, FarDistance;
        /// <summary>
        /// Read through UseSequenceLoops and UseKeepLooping when synced settings may apply.
        /// </summary>
        internal static ConfigEntry<bool> SequenceLoops, KeepLooping;
        /// <summary>
        /// One number used for both undo and redo depth, from 1 to 10000.
        /// </summary>
        internal static ConfigEntry<int> UndoSteps;
        // Plays unpaused while the game is paused too (single player), using the unscaled clock.
        internal static float PlayDt
        {
            // Before Awake binds RealTimePlayback it is null, and the getter then takes the
            // unscaled branch.
            get
            {
                // With the setting off, this returns Time.deltaTime, which follows Time.timeScale
                // and is 0 while it is 0. With it on, the frame's real time is capped by
                // Time.maximumDeltaTime, so a long stall moves playback only by that cap. Example:
                // at a time scale of 0.5 and a 0.02 s frame, off gives 0.01 and on gives 0.02.
                return (RealTimePlayback != null && !RealTimePlayback.Value)
                    ? Time.deltaTime : Mathf.Min(Time.unscaledDeltaTime, Time.maximumDeltaTime);
            }
        }
        /// <summary>
        /// EffectRadius is carried from Recording / Record Effects Within Metres. PlaybackVolume is
        /// clamped to 0 to 4.
        /// </summary>
        internal static ConfigEntry<float> EffectRadius, PlaybackVolume;
        /// <summary>
        /// BuildSmoke only decides whether saved puffs are shown. ClothOn affects only new
        /// recordings, according to their descriptions.
        /// </summary>
        internal static ConfigEntry<bool> RecordSounds, PlaySounds, BuildSmoke, ClothOn;
        /// <summary>
        /// Carried from the Sounds section under the same key name when only the old entry exists.
        /// </summary>
        internal static ConfigEntry<float> PoofVolume;
        /// <summary>
        /// A prefab name string that defaults to sfx_raven_poof.
        /// </summary>
        internal static ConfigEntry<string> PoofSoundPrefab;
        /// <summary>
        /// StructureRadius is 0 to 500 metres and PieceSpeed 1 to 40, both taken from old Paid
        /// Actor keys when present.
        /// </summary>
        internal static ConfigEntry<float> StructureRadius, PieceSpeed;
        /// <summary>
        /// Carried from The Paid Actor / Remove Left-over Creatures, an older spelling of the key.
        /// </summary>
        internal static ConfigEntry<bool> CleanOrphans;
        /// <summary>
        /// MuteAllKey is matched with Down. ScrubKeys is held rather than pressed and is tested
        /// through KeysHeld in ScrubHeld.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> MuteAllKey, ScrubKeys;
        /// <summary>
        /// Single keys. Each one that is not None also becomes a one key set in AllSets.
        /// </summary>
        internal static ConfigEntry<KeyCode> FreezeClickKey, MuteClickKey, FlyDownKey;
        /// <summary>
        /// A shortcut that defaults to Shift+C.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> FlySpeedKeys;
        /// <summary>
        /// Checked with KeyHeld, not the exact test, so other modifiers held with it do not stop
        /// the middle click delete.
        /// </summary>
        internal static ConfigEntry<KeyCode> BuildMenuDeleteKey;
        /// <summary>
        /// Defaults to Left Control. KeyHeld treats the Command keys as Control, so on a Mac they
        /// also count.
        /// </summary>
        internal static ConfigEntry<KeyCode> ResizeKey;
        /// <summary>
        /// Only acted on while the Recording Controls are open, in Update's Controls branch.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> ExportSoundKey;

        /// <summary>
        /// Created in Awake and null before it, which is why OnDestroy checks it before unpatching.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// Filled by ReadOldConfig from the raw file before any Bind. The key is the section and
        /// key name joined by a newline, and the value is the raw text after the first '='. Bind
        /// reads it both to find old values and to see whether the new name already had one.
        /// </summary>
        static readonly Dictionary<string, string> OldValues = new Dictionary<string, string>();
        /// <summary>
        /// Settings whose key name stayed the same but whose section changed. Bind uses the old
        /// section from here when a call gives none.
        /// </summary>
        static readonly Dictionary<string, string> MovedFrom = new Dictionary<string, string>
        {
            { "Prebuild Previews Of Recordings", "General" },
            { "Preload Recordings Up To MB", "General" },
            { "Unlimited Zoom Out", "General" },
            { "Zoom Out Limit In Metres", "General" },
            { "Snap First Recording To The Build Grid", "Playing Recordings" },
            { "Snap Rotation Degrees", "Playing Recordings" },
            { "Snap Metres", "Playing Recordings" },
            { "Snap To Real Build Pieces", "Playing Recordings" },
            { "Snap Distance To Real Pieces", "Playing Recordings" },
        };

        internal static bool ScrubHeld { get { return KeysHeld(ScrubKeys.Value) && (GhostScrub.Active || (!PlacingPiece() && Instances.Any && Instances.AnyNear())); } }
        /// <summary>
        /// Folds right-hand modifiers onto their left twins, and both Command keys onto Left
        /// Control, so bindings written with either side compare equal as sets. Example: a shortcut
        /// saved with RightShift and one with LeftShift both hold LeftShift. Any other key is
        /// returned unchanged.
        /// </summary>
        static KeyCode Norm(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.RightControl: case KeyCode.RightCommand: case KeyCode.LeftCommand: return KeyCode.LeftControl;
            }
            return k;
        }
        static HashSet<KeyCode> SetOf(KeyboardShortcut ks)
        {
            HashSet<KeyCode> set = new HashSet<KeyCode>();
            if (ks.MainKey != KeyCode.None) set.Add(Norm(ks.MainKey));
            foreach (KeyCode m in ks.Modifiers) set.Add(Norm(m));
            return set;
        }
        /// <summary>
        /// Cache for AllSets. The SettingChanged handler from Awake sets it back to null after any
        /// setting change, so rebinding a key is seen on the next check.
        /// </summary>
        static List<HashSet<KeyCode>> _sets;
        /// <summary>
        /// Builds the key set of every KeyboardShortcut entry and every KeyCode entry that is not
        /// None in Cfg, once per cache life. This includes entries added by DevReference.Bind. A
        /// shortcut whose MainKey is None still adds its modifiers, or an empty set, and ExactHeld
        /// skips sets that are not larger than the one it tests.
        /// </summary>
        static List<HashSet<KeyCode>> AllSets()
        {
            if (_sets != null) return _sets;
            _sets = new List<HashSet<KeyCode>>();
            foreach (ConfigDefinition d in Cfg.Keys)
            {
                ConfigEntryBase e = Cfg[d];
                if (e.SettingType == typeof(KeyboardShortcut)) _sets.Add(SetOf((KeyboardShortcut)e.BoxedValue));
                else if (e.SettingType == typeof(KeyCode) && (KeyCode)e.BoxedValue != KeyCode.None)
                    _sets.Add(new HashSet<KeyCode> { Norm((KeyCode)e.BoxedValue) });
            }
            return _sets;
        }

        /// <summary>
        /// A held test, not a press test: true on every frame the keys stay down. A shortcut with
        /// MainKey None never counts, even if its modifiers are held.
        /// </summary>
        internal static bool KeysHeld(KeyboardShortcut ks)
        {
            if (ks.MainKey == KeyCode.None) return false;
            return ExactHeld(SetOf(ks));
        }

        // A single key held on its own: every other binding in the mod must be free too.
        internal static bool KeyHeldExact(KeyCode k)
        {
            // None never counts as held. Otherwise the single key must pass the same exact test as
            // a full shortcut.
            if (k == KeyCode.None) return false;
            return ExactHeld(new HashSet<KeyCode> { Norm(k) });
        }

        /// <summary>
        /// Tests three rules in order: all the given keys are down, no Shift, Alt or Control
        /// outside the set is down, and no longer binding that contains this whole set is fully
        /// held. Example: Remove All is Shift+Backspace. Holding Shift+Alt+Backspace fails the
        /// second rule, so only Clear All Effects responds.
        /// </summary>
        static bool ExactHeld(HashSet<KeyCode> keys)
        {
            foreach (KeyCode k in keys) if (!KeyHeld(k)) return false;
            // no modifier outside this binding may be held, on either side
            foreach (KeyCode k in new[] { KeyCode.LeftShift, KeyCode.LeftAlt, KeyCode.LeftControl })
            {
                // Modifiers that belong to the binding are allowed. KeyHeld on a Left key also
                // reports its Right twin, so one check covers both sides.
                if (keys.Contains(k)) continue;
                if (KeyHeld(k)) return false;
            }
            // another binding of this mod that adds keys to these and is fully held takes the press
            foreach (HashSet<KeyCode> other in AllSets())
            {
                // Sets of equal or smaller size are skipped, including the binding's own set. So
                // two bindings with the same keys, such as the freeze and mute click keys both on
                // LeftShift, never block each other.
                if (other.Count <= keys.Count || !other.IsSupersetOf(keys)) continue;
                bool all = true;
                // The longer binding only wins if all its keys are down. Merely containing the
                // tested keys is not enough.
                foreach (KeyCode k in other) if (!KeyHeld(k)) { all = false; break; }
                // Example: testing the scrub keys {LeftAlt, LeftShift} while Shift+Alt+Period is
                // held finds the speed up binding fully held, so scrubbing stays off.
                if (all) return false;
            }
            // Reached only when no rule above rejected the keys.
            return true;
        }

        // Just pressed now, with exactly these keys held (left and right modifiers count as the same).
        internal static bool Down(KeyboardShortcut ks)
        {
            // The press must come from the MainKey exactly as written, because GetKeyDown is given
            // the raw key, not the normalised one. The rest of the keys only need to be held,
            // through ExactHeld.
            if (ks.MainKey == KeyCode.None || !Input.GetKeyDown(ks.MainKey)) return false;
            // GetKeyDown is true on one frame only, so Down fires once per press even when checked
            // from several places in one frame.
            return ExactHeld(SetOf(ks));
        }

        /// <summary>
        /// The counterpart of Norm for reading: a key counts as held when it or its twin is down.
        /// Left Control also accepts either Command key. Right Control only accepts Left Control,
        /// not the Command keys. Any other key is just Input.GetKey.
        /// </summary>
        internal static bool KeyHeld(KeyCode k)
        {
            // Any key that is directly down wins at once, whatever its kind.
            if (Input.GetKey(k)) return true;
            switch (k)
            {
                case KeyCode.LeftShift: return Input.GetKey(KeyCode.RightShift);
                case KeyCode.RightShift: return Input.GetKey(KeyCode.LeftShift);
                case KeyCode.LeftAlt: return Input.GetKey(KeyCode.RightAlt);
                case KeyCode.RightAlt: return Input.GetKey(KeyCode.LeftAlt);
                // Matches Norm, which maps both Command keys to Left Control, so a normalised
                // Control in a set is held by Control or Command.
                case KeyCode.LeftControl: return Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
                case KeyCode.RightControl: return Input.GetKey(KeyCode.LeftControl);
                // Non-modifier keys have no twin, so a key that is not down is simply not held.
                default: return false;
            }
        }

        // Reads the config file as it was before binding, so values under old section or key names can be carried over.
        void ReadOldConfig()
        {
            // Any failure while reading is logged as a warning and leaves OldValues as far as it
            // got, so Bind then keeps the values BepInEx loaded.
            try
            {
                // On a first start there is no file, nothing is recorded, and every Bind keeps its
                // default.
                if (!File.Exists(Config.ConfigFilePath)) return;
                // Stays null until the first [section] header, so lines before any header are
                // skipped.
                string section = null;
                foreach (string raw in File.ReadAllLines(Config.ConfigFilePath))
                {
                    // Leading and trailing spaces are removed, so indented lines and lines with
                    // trailing spaces parse the same.
                    string line = raw.Trim();
                    // Blank lines and BepInEx's '#' description and default lines are ignored.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // A header such as [General] sets the section for the lines that follow it.
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    // Splits at the first '=', so a value that itself contains '=' keeps it.
                    int eq = line.IndexOf('=');
                    // eq > 0 rejects lines that start with '=' and lines without one. Example:
                    // "Debug = true" under [General] stores key "General\nDebug" with value
                    // "true". A later duplicate overwrites an earlier one.
                    if (section != null && eq > 0)
                        OldValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (System.Exception ex)
            {
                // Uses Log, which Awake set before calling this.
                Log.LogWarning("Config: the old settings could not be read: " + ex.Message);
            }
        }

        // Binds a setting and takes over its value from an older section or key name when there is one.
        ConfigEntry<T> Bind<T>(string section, string key, T def, string description, string oldSection = null, string oldKey = null, AcceptableValueBase range = null)
        {
            // Binds normally first. BepInEx has already filled the entry from the file if the new
            // section and key were present. A null range just means no acceptable values.
            ConfigEntry<T> entry = Config.Bind(section, key, def, new ConfigDescription(description, range));
            string moved;
            // Only a call that names no old section falls back to MovedFrom. An explicit
            // oldSection always wins over it.
            if (oldSection == null && MovedFrom.TryGetValue(key, out moved)) oldSection = moved;
            // Nothing to carry over: the entry is exactly what BepInEx read or its default.
            if (oldSection == null) return entry;
            // Without an oldKey, the old entry is looked up under the same key name in the old
            // section.
            string name = oldKey ?? key;
            // A value already under the new name wins: the old entry stays in the file and must not undo it.
            if ((oldSection == section && name == key) || OldValues.ContainsKey(section + "\n" + key)) return entry;
            string old;
            // No old entry in the file (a fresh install, or one already saved under new names)
            // leaves the bound value alone.
            if (OldValues.TryGetValue(oldSection + "\n" + name, out old))
            {
                try
                {
                    // Parses the raw old text the same way BepInEx parses its file. A value that
                    // cannot be converted ends in the catch below, and the entry keeps its bound
                    // value.
                    entry.SetSerializedValue(old);
                    // Counted only when the call returns without throwing. A count above zero
                    // makes Awake save once at the end.
                    _migrated++;
                }
                catch (System.Exception ex)
                {
                    // Names the old section and key so the lost value can be found in the file by
                    // hand.
                    Log.LogWarning("Config: the old value of " + oldSection + " / " + name + " could not be carried over: " + ex.Message);
                }
            }
            // Every path returns the bound entry, so callers can store the result without a null
            // check.
            return entry;
        }

        /// <summary>
        /// Unity calls this once when the plugin object is created. The order of steps matters:
        /// logging and folders first, then the raw file read, then all binds, one save, the
        /// recording library, and the patches last.
        /// </summary>
        void Awake()
        {
            // Set first, because ReadOldConfig and Bind already write warnings to Log.
            Log = Logger;
            // Uses Logger directly, though Log now refers to the same source.
            Logger.LogInfo("Content Tools " + Version);
            Cfg = Config;
            // Any change, key or not, drops the cached key sets. That includes values written by
            // Bind's migration and by shortcuts such as CharacterKey, so the next exact test
            // rebuilds them from the current bindings.
            Config.SettingChanged += (sender, args) => { _sets = null; };
            // Info.Location is the dll path. If it has no directory part, BepInEx's plugin folder
            // is used.
            PluginDir = Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath;
            // The default Recordings folder, not the configurable one held in RecordingFolder.
            DataDir = Path.Combine(PluginDir, "Recordings");
            LocalDir = Path.Combine(PluginDir, "Local - not for sharing");
            // A failure to create the folder is swallowed, so startup goes on without it.
            try { Directory.CreateDirectory(LocalDir); } catch { }
            // Runs after LocalDir is set and before any setting is bound.
            RecFolder.MigrateLocal();
            // Must come before the first Bind. Bind looks old values up in OldValues, which would
            // still be empty if this ran later.
            ReadOldConfig();

            // Each Bind call names the new section and key and, where given, the old section and
            // key that Bind takes the value from. Ranges are passed by name when the old names are
            // left out.
            Enabled = Bind("General", "Enable Mod", true, "The master switch. Off = the whole mod is off: no keys work and placed recordings are not shown. Takes effect at once.");
            RecordingOn = Bind("General", "Recording", true, "Category switch: being able to record yourself (or the creature you are) with the Start / Stop Recording keys. Off = the recording keys do nothing; saved recordings can still be placed and played.");
            PlaybackOn = Bind("General", "Placing And Playing Recordings", true, "Category switch: placing saved recordings in the world with the build hammer and playing them. Off = placed recordings are hidden and recordings cannot be placed (they stay saved).");
            ActorOn = Bind("General", "The Paid Actor", true, "Category switch: becoming a creature, a building piece or a flying visitor with the Paid Actor window. Off = the window and its shortcuts are disabled.");
            ToolsOn = Bind("General", "Building Tools", true, "Category switch: the tools that work on placed recordings: Make Pieces Real, nudging with the arrows, the path lines and exporting blueprints.");
            CompatOn = Bind("General", "Compatibility With Other Mods", true, "Category switch: everything that lets other mods (PlanBuild, Infinity Hammer, Tovi's mods and any mod that plugs into the Content Tools API) be recorded and use recordings.");
            // Old name General / Debug: its value is copied only when the file has no General /
            // Debug Log entry yet.
            DebugLog = Bind("General", "Debug Log", false, "Writes extra detail to the BepInEx log (placement, merging, missing meshes, what the compatibility layer found, emote bones). Leave off unless you are looking for a problem. Errors are always logged.", "General", "Debug");
            FolderChangeOn = Bind("Recording", "Allow Changing The Recording Folder", true, "On: the Set and Reset buttons of the recording folder (shortcut page of the Recording Controls) and typing a folder in the setting below work. Off: the recording folder stays as it is.");
            // The default is computed at start from PluginDir, so it follows wherever the dll is
            // installed.
            RecordingFolder = Bind("Recording", "Select Recording Folder Location", Path.Combine(PluginDir, "Recordings"), "The folder the recordings are kept in (also the Positioning Data and the exported sounds). Use the Set button in the Recording Controls (shortcut page, first row) to pick it in the system's folder window, or type a folder here: what is in the old folder is copied, checked and only then removed from it. Only files this mod made are ever touched. Reset in the same row goes back to the default (Recordings next to the mod's dll).");
            TimeScaleOn = Bind("Time Scale", "Enable Time Scale", true, "On: every placed recording can have its own speed (the TS box of the Recording Controls, forward or backwards, up to 10 times) and a speed ramp (double click a recording's name or TS box). Off: every recording plays at its own speed.");
            // Passed by name because this entry has no old section or key.
            TimeScaleStep = Bind("Time Scale", "Time Scale Shortcut Step", 0.25f, "How much the speed of the picked recording changes each time the speed shortcuts are pressed. The speed passes through 0 into backwards.", range: new AcceptableValueRange<float>(0.01f, 10f));
            RealTimePlayback = Bind("Time Scale", "Recordings Ignore The Game Time Scale", true, "On: placed recordings keep playing at their own speed while the game is paused or the world's time scale is changed (single player), like the free fly camera. Off: they follow the world's time.");
            UseSharedTimeScale = Bind("Time Scale", "Use Saved Time Scale Data For New Placements", false, "On: a recording you place takes a speed and ramp that are saved for it in the Time Scale Data file by another world or by whoever shared the file with you (the first placement takes the first one, and so on). Off: new placements start at normal speed.");
            ShareRamps = Bind("Time Scale", "Share Ramp Settings Between Recordings", false, "On: the drop-down of the speed ramp panel lists the saved ramps of every recording, and any of them can be put on the recording you are editing (stretched to its length). Off: it lists only the ramps saved for that recording. A ramp is saved every time you press Set (with the recording's name and a number).");
            WaitForMenu = Bind("Time Scale", "Wait For Menu Close", true, "On: playing a recording while the Recording Controls (Shift+Alt+O) or the Paid Actor window (Shift+Alt+P) is open makes it wait: it starts the moment those windows are closed (it shows Waiting). Pausing, scrubbing and recordings that already play are not held, and the minimised Recording Controls never hold anything.");
            // Shift+Alt+Period. Its set contains the scrub keys, so holding it also makes
            // ScrubHeld false through the longer binding rule.
            TimeScaleUpKey = Bind("Keyboard Shortcuts", "Increase Time Scale Of Picked Recording", new KeyboardShortcut(KeyCode.Period, KeyCode.LeftShift, KeyCode.LeftAlt), "Speeds up the picked recording of the Recording Controls by one step (see Time Scale Shortcut Step). Below 0 it plays backwards.");
            TimeScaleDownKey = Bind("Keyboard Shortcuts", "Decrease Time Scale Of Picked Recording", new KeyboardShortcut(KeyCode.Comma, KeyCode.LeftShift, KeyCode.LeftAlt), "Slows down the picked recording of the Recording Controls by one step. Below 0 it plays backwards.");
            PageWheel = Bind("General", "Mouse Wheel Changes Recording Controls Page", true, "On: turning the mouse wheel over the page numbers (top left of the Recording Controls window) jumps between the pages and loops around.");
            InvisiblePlayer = Bind("Playing Recordings", "Invisible Player Character", false, "On: your own character is invisible to you and to the free fly camera (other players still see it). A recording made meanwhile still records it as it is.");
            // Same key name, old section Keys. The value comes over only if the file lacks
            // Keyboard Shortcuts / Start Recording. As a KeyCode it is later read with
            // Input.GetKeyDown, not Down.
            RecordKey = Bind("Keyboard Shortcuts", "Start Recording", KeyCode.I, "Starts a new recording.", "Keys");
            StopKey = Bind("Keyboard Shortcuts", "Stop Recording", KeyCode.O, "Stops the recording and opens the Save window.", "Keys");
            // Old key Max Recording Seconds in the same section, so only the key name changed.
            MaxSeconds = Bind("Recording", "Longest Recording In Seconds", 3600f, "How long one recording may be (default one hour). Standing still costs almost nothing.", "Recording", "Max Recording Seconds");
            RelativePos = Bind("Playing Recordings", "Relative Positioning", false, "On: 'Place At Recording Start' puts every recording where it stood in relation to the recording that was placed first (it moves and turns with that one), and ignores where they were started in the world. That lets a set of recordings be lined up anywhere. Off: each recording goes back exactly where it was started in the world. The relations are kept in the shareable file 'Positioning Data.txt' next to the .record files (only recordings saved with this version or newer are in it).");
            // No old section is given, so MovedFrom supplies Playing Recordings for this key name.
            SnapPlacement = Bind("Snapping", "Snap First Recording To The Build Grid", true, "With Relative Positioning on, the first recording you place (the one the others line up with) is turned in steps of the build rotation (see Snap Rotation Degrees) from the direction it was recorded facing, and moved in steps of Snap Metres from where it was recorded. The whole set then keeps the same angle to your build pieces as it had where it was recorded, in any world.");
            SnapDegrees = Bind("Snapping", "Snap Rotation Degrees", 22.5f, "The turning step of the build grid (the hammer turns pieces in steps of 22.5 degrees).", range: new AcceptableValueRange<float>(1f, 90f));
            SnapMetres = Bind("Snapping", "Snap Metres", 0.5f, "The moving step of the build grid in metres (0 = do not move the recording, only turn it).", range: new AcceptableValueRange<float>(0f, 4f));
            SnapToRealPieces = Bind("Snapping", "Snap To Real Build Pieces", true, "The hammer's ghost of a recording snaps to the real build pieces of the world like a piece does: the snap points of the first piece the recording builds are put on the nearby snap points of real pieces (and the recording turns in quarter turns to match their angle). The same keys as the game's snap point cycling (the Previous / Next snap point buttons) choose which snap point of the recording's first piece is used. Works with or without Relative Positioning.");
            SnapPieceRadius = Bind("Snapping", "Snap Distance To Real Pieces", 0.5f, "How close (metres) the ghost's snap point has to be to a real snap point for it to snap (the game itself uses 0.5).", range: new AcceptableValueRange<float>(0.1f, 10f));
            // MovedFrom supplies General as the old section. The range keeps the carried value
            // between 0 and 500.
            PrebuildPreviews = Bind("Loading And Memory", "Prebuild Previews Of Recordings", 30, "How many recordings (newest first) get their hammer preview (the character and the pieces it builds) built while the world loads, so picking one and scrubbing with the mouse wheel never stutters. Each uses some memory. 0 = off.", range: new AcceptableValueRange<int>(0, 500));
            ClassicAnim = Bind("Animation", "Classic Animations", false, "Before the 1.0 update of the game the player character had a different walk, jog and run animation. On: your character uses those classic animations again (not with a hammer, torches and lanterns, or two-handed weapons, where the new ones look better). Recordings you make while it is on keep the classic animations. Only your own character is changed. If the Classic Walk mod is installed it does the same job and this setting is not used.");
            HoverTips = Bind("Hover Descriptions", "Show Descriptions", true, "On: holding the mouse over a button, switch or setting in my mod's windows shows a short description of it. Off: no descriptions.");
            HoverTextSize = Bind("Hover Descriptions", "Description Text Size In Percent", 100, "Size of the text in the descriptions. The box around it grows or shrinks with it.", range: new AcceptableValueRange<int>(50, 250));
            HoverDelay = Bind("Hover Descriptions", "Description Delay Seconds", 0.6f, "How long the mouse has to rest on something before its description appears.", range: new AcceptableValueRange<float>(0f, 5f));
            GhostRecordings = Bind("Playing Recordings", "Ghost Mode For Recordings", false, "On: creatures never target or attack placed recordings. You and creatures still walk through them, and hitting one with the hammer's remove button or a punch still pops it. (On a world with the Passive Mobs setting nothing targets recordings anyway.)");
            PreloadMb = Bind("Loading And Memory", "Preload Recordings Up To MB", 4000f, "Recording files are read in the background when the game starts (and when new ones appear in the Recordings folder), so a shared recording does not make the game stutter the first time you pick it. This is how many megabytes of files are read ahead in total (smallest first); the rest load when used. 0 = off.", range: new AcceptableValueRange<float>(0f, 100000f));
            ZoomOn = Bind("Camera", "Unlimited Zoom Out", true, "The camera can zoom out without the game's limit (mouse wheel): as your character, as a creature or building piece of The Paid Actor, and on a boat. Each wheel step is bigger the farther out the camera is.");
            ZoomLimit = Bind("Camera", "Zoom Out Limit In Metres", 0f, "The farthest the camera may go when Unlimited Zoom Out is on (0 = no limit).");
            UndoSteps = Bind("General", "Undo And Redo Steps", 100, "How many steps Undo (Shift+Alt+Z, ct_undo) remembers, and how many Redo (Shift+Alt+X, ct_redo) remembers. Type any number; the same number is used for both.", range: new AcceptableValueRange<int>(1, 10000));
            AutoSaveMinutes = Bind("Recording", "Auto Save Every Minutes", 30f, "While recording, the recording so far is saved quietly as a .RecordAutoSave file in the Recordings folder each time the game saves the world (so the small stutter of a save happens together and sounds stay in sync), or after twice this many minutes when the world has not saved (0 = off). It is deleted when the recording is saved. After a crash, rename it to .record to get it back.");
            // Moved from Recording to Effects under the same key name, which Bind handles by
            // passing the old section and key explicitly.
            EffectRadius = Bind("Effects", "Record Effects Within Metres", 8f, "Visual effects and sounds that happen on you, or within this many metres of you, become part of the recording.", "Recording", "Record Effects Within Metres");
            RecordSounds = Bind("Effects", "Record Sounds", true, "Also record the sounds of those effects. The click sounds of the build menu are never recorded.", "Recording", "Record Sounds");
            PlaybackVolume = Bind("Effects", "Playback Sound Volume", 1f, "How loud the sounds of placed recordings are compared to the game: 1 = as the game made them, 2 = twice as loud (a sound cannot get louder than the game's own maximum), 0.5 = half.", range: new AcceptableValueRange<float>(0f, 4f));
            PlaySounds = Bind("Effects", "Play Sounds", true, "On: placed recordings make their sounds. Off: every placed recording is silent (the shortcut Mute / Unmute All Recordings flips this). Record Sounds only decides what gets saved.");
            ClothOn = Bind("Effects", "Record Cape And Hair Movement", true, "Records the exact shape of capes and hair (the cloth of the game) frame by frame while recording, so they flow in the replay exactly as they did. This makes recordings bigger (roughly 40-60 MB per hour of constant running and flying). Off = a stiff cape. Only affects new recordings.");
            BuildSmoke = Bind("Effects", "Show Build Smoke And Dust", true, "The smoke and dust puffs of building (the placing effects of the hammer) are always saved in a recording; this decides whether they are shown when a recording plays. Off = pieces still appear, just without the puff. Does not change your own hammer.");
            ImpactsOn = Bind("Recording", "Record And Show Impacts Between Recordings", true, "Saves your swings and blasts in the recording. When two recordings are placed together and one swings at the other, the hit effects and sounds play where it lands (nothing is damaged). Older recordings need to be recorded again to have this.");
            ToolPiecesOn = Bind("Recording", "Record Pieces Made By Other Building Tools", true, "Counts every new building piece that appears near you while recording as placed by you, even when a tool other than the hammer made it (PlanBuild, Infinity Hammer and others).");
            ToolRadius = Bind("Recording", "Radius For Pieces From Other Tools", 100f, "Metres. New pieces from other building tools are only recorded within this distance of you.", range: new AcceptableValueRange<float>(5f, 1000f));
            PlayPauseKey = Bind("Keyboard Shortcuts", "Play / Pause", new KeyboardShortcut(KeyCode.I, KeyCode.LeftShift, KeyCode.LeftAlt), "Plays or pauses every placed recording. Placed recordings start paused.", "Keys");
            LoopRecordings = Bind("Playing Recordings", "Loop Recordings", false, "On = placed recordings play over and over without end. Off = each plays the number of times set in Number Of Loops and then pauses at its end. Takes effect at once.");
            LoopCount = Bind("Playing Recordings", "Number Of Loops", 1, "How many times each placed recording plays before it pauses (1 = it plays once and pauses). Used when Loop Recordings is off. Type any number.", range: new AcceptableValueRange<int>(1, 100000));
            PiecesOverTime = Bind("Playing Recordings", "Pieces Appear One By One", true, "On = each recorded building piece appears at the moment it was placed. Off = all pieces are there from the start (cheaper to draw).", "Playback", "Pieces Appear When Placed");
            // Old section, old key and range are all positional here, matching the order of Bind's
            // optional parameters.
            MergeWindow = Bind("Playing Recordings", "Group Nearby Pieces Within Seconds", 0f, "Only when pieces appear one by one: pieces placed within this many seconds of each other are joined into one mesh and appear together. 0 = every piece appears on its own. Doors, fires and crafting stations are never joined.", "Playback", "Merge Window Seconds", new AcceptableValueRange<float>(0f, 60f));
            FarDistance = Bind("Playing Recordings", "Animate Recordings Within Metres", 120f, "Recordings farther away than this stop drawing their animation (their time keeps going, so they are right when you return). 0 = always animate.", "Playback", "Animate Within Metres", new AcceptableValueRange<float>(0f, 1000f));
            SequenceLoops = Bind("Playing Recordings", "Numbered Sequence Repeats", true, "With order numbers: the whole sequence (no number, then 1, then 2...) starts over after the last group has played. Off = it plays once.", "Playback", "Numbered Sequence Loops");
            KeepLooping = Bind("Playing Recordings", "Earlier Numbers Keep Playing", false, "With order numbers: when the next number starts, the earlier ones keep looping instead of stopping after their pass.", "Playback", "Earlier Numbers Keep Looping");
            ShowCharacter = Bind("Playing Recordings", "Show Recorded Characters", true, "Shows the recorded character in replays. Off = the character, its gear and equipment effects are invisible; effects, pieces and everything else still play.", "Playback", "Show Recorded Character");
            ScrubStep = Bind("Playing Recordings", "Scrub Seconds Per Wheel Notch", 0.5f, "Hold the scrub keys (Shift+Alt by default) and turn the mouse wheel: every placed recording near you moves this many seconds per notch (up = forward, down = back).", "Playback", "Scrub Seconds Per Notch");
            ScrubRadius = Bind("Playing Recordings", "Scrub Only Recordings Within Metres", 4f, "Scrubbing only affects placed recordings whose character is within this distance of you.", "Playback", "Scrub Radius");
            ShowPaths = Bind("Playing Recordings", "Show Path Lines", false, "A white dotted line on the ground shows the way of every placed recording, so two of them can be lined up to meet. Off = no lines. Needs Building Tools on.", "Playback", "Show Path Lines");
            CharacterKey = Bind("Keyboard Shortcuts", "Toggle Recorded Character", new KeyboardShortcut(KeyCode.H, KeyCode.LeftShift, KeyCode.LeftAlt), "Shows or hides the recorded character of every placed recording (the same as Show Recorded Characters).", "Keys");
            ControlsKey = Bind("Keyboard Shortcuts", "Recording Controls", new KeyboardShortcut(KeyCode.O, KeyCode.LeftShift, KeyCode.LeftAlt), "Opens or closes the Recording Controls window (order numbers, reset and pause for each placed recording).", "Keys");
            GroupKey = Bind("Keyboard Shortcuts", "Group Play / Pause", new KeyboardShortcut(KeyCode.U, KeyCode.LeftShift, KeyCode.LeftAlt), "Plays or pauses the group whose number is typed in the Recording Controls window; with no group number it affects every placed recording.", "Keys");
            ClearEffectsKey = Bind("Keyboard Shortcuts", "Clear All Effects", new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftShift, KeyCode.LeftAlt), "Removes every effect my mod spawned (replay effects, attack leftovers of Paid Actor creatures). Recordings stay.", "Keys");
            // Shift+Backspace, one key short of Clear All Effects (Shift+Alt+Backspace). The exact
            // modifier rule in ExactHeld stops both from firing together.
            RemoveAllKey = Bind("Keyboard Shortcuts", "Remove All Recordings", new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftShift), "Removes every placed recording from the world, with a poof and the raven sound.", "Keys");
            UndoKey = Bind("Keyboard Shortcuts", "Undo", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftShift, KeyCode.LeftAlt), "Undoes the last thing my mod did, step by step (placing, removing or moving a recording, making pieces real, pieces a creature built, becoming a creature). The console command ct_undo does the same. With Tovi's mods, his undo command shares the same order.", "Keys");
            RedoKey = Bind("Keyboard Shortcuts", "Redo", new KeyboardShortcut(KeyCode.X, KeyCode.LeftShift, KeyCode.LeftAlt), "Does the last undone step again (the console command ct_redo does the same). Steps that cannot be done again (making pieces real, becoming a creature, pieces a creature built) are skipped with a message.", "Keys");
            // A KeyCode entry set to LeftAlt, so AllSets holds a one key set {LeftAlt} for it.
            // ExactHeld only lets larger sets block, so it never blocks a Shift+Alt shortcut.
            MiniKey = Bind("Keyboard Shortcuts", "Mini Controls Cursor Key", KeyCode.LeftAlt, "Hold this key to get the mouse cursor while the Recording Controls are minimised, to click or drag the small window. Without Shift, so it does not clash with the Shift+Alt shortcuts.", "Keys");
            PoofVolume = Bind("Effects", "Poof Sound Volume", 1f, "Volume of the raven sound when a recording is removed (any number, 0 = silent).", "Sounds", "Poof Sound Volume");
            PoofSoundPrefab = Bind("Effects", "Poof Sound Prefab", "sfx_raven_poof", "Name of the sound effect played with the poof.", "Sounds", "Poof Sound Prefab");
            PaidActorKey = Bind("Keyboard Shortcuts", "The Paid Actor", new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift, KeyCode.LeftAlt), "Opens or closes the Paid Actor window (become a creature, a building piece or a flying visitor).", "Keys");
            UnbecomeKey = Bind("Keyboard Shortcuts", "Un-become", new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift, KeyCode.LeftAlt), "Turns you back into your character, with the poof.", "Keys");
            StructureRadius = Bind("The Paid Actor", "Copy Buildings Within Metres", 60f, "Recording as a creature copies every player-built piece within this distance of where the recording starts into the recording, so you can remove the real building afterwards and still have the replay. 0 = off.", "The Paid Actor", "Structure Radius", new AcceptableValueRange<float>(0f, 500f));
            CleanOrphans = Bind("The Paid Actor", "Remove Leftover Creatures", true, "After a crash the creature you were is left standing in the world. With this on it is removed the next time you are in the world (only creatures my mod made for you).", "The Paid Actor", "Remove Left-over Creatures");
            PieceSpeed = Bind("The Paid Actor", "Flying Speed Of Pieces And Visitors", 6f, "Metres per second of a building piece or flying visitor you became (Run makes it 2.5 times faster). Hold Shift+C and turn the wheel to change it while playing.", "The Paid Actor", "Piece Speed", new AcceptableValueRange<float>(1f, 40f));
            ActorEmotes = Bind("The Paid Actor", "Emotes For Creatures", true, "Lets the creature you are use the emote wheel (T), even creatures that have no emote animations. Only you see these poses.");
            ActorVisitors = Bind("The Paid Actor", "Odin, Ravens And Valkyrie In The List", true, "Adds Odin (flying and walking), Hugin, Munin and the Valkyrie to the Paid Actor list.");
            PoofByOthers = Bind("The Paid Actor", "Others Can Poof You Out Of A Piece", true, "When you are a building piece, other players with my mod can hit you to poof you back to human. Creatures, Odin, ravens and the Valkyrie cannot be poofed this way.");
            MakeRealKey = Bind("Keyboard Shortcuts", "Make Pieces Real", new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift, KeyCode.LeftAlt), "Turns the building pieces shown by placed recordings near you, as they are right now, into real pieces of the world that stay when the recording is removed. Admins only.", "Keys");
            MakeRealOn = Bind("Building Tools", "Make Pieces Real", true, "Allows the Make Pieces Real shortcut.");
            MakeRealSelected = Bind("Building Tools", "Make Real Only The Selected Recording", false, "Off = Make Pieces Real uses every placed recording near you (a build made by several recordings becomes one build). On = only the selected recording (or the nearest one).", "Playback", "Make Real Only Selected");
            MakeRealRadius = Bind("Building Tools", "Make Real Within Metres", 100f, "Placed recordings within this distance of you are included by Make Pieces Real.", "Playback", "Make Real Radius", new AcceptableValueRange<float>(5f, 1000f));
            NudgeOn = Bind("Building Tools", "Nudge Panel", true, "Pressing Use (E) on a placed recording opens a small panel with arrows to move it after placement. Off = the panel is disabled.");
            NudgeStep = Bind("Building Tools", "Nudge Step In Metres", 0.1f, "How far one press of an arrow in the nudge panel moves the recording sideways or towards / away from the camera. Holding the arrow repeats.", "Nudge", "Nudge Step Metres", new AcceptableValueRange<float>(0.005f, 5f));
            NudgeHeightStep = Bind("Building Tools", "Nudge Height Step In Metres", 0.05f, "How far one press of the height key + Up / Down arrow raises or lowers the recording.", "Nudge", "Nudge Height Step Metres", new AcceptableValueRange<float>(0.005f, 5f));
            NudgeHeightKey = Bind("Building Tools", "Nudge Height Key", KeyCode.LeftShift, "Hold this key with the Up / Down arrows in the nudge panel to raise or lower the recording instead of moving it away from or towards the camera. The panel's text shows this key.");
            BuildSwapKey = Bind("Keyboard Shortcuts", "Swap Character And Build On Hammer Ghost", new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift, KeyCode.LeftAlt), "While a recording that has a build structure is on the build hammer (the ghost): switches between moving the recorded character and moving the build. With the build selected, the first piece the recording builds sits on the hammer's marker and snaps to the pieces of the world, which makes lining up a build that is far from the character easy.", "Keys");
            GhostPathKey = Bind("Keyboard Shortcuts", "Show Path On Hammer Ghost", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift, KeyCode.LeftAlt), "Hold this while a recording is on the build hammer (the ghost) to show the white dotted path it walks, so it can be lined up before placing. Let go to hide it again. Needs Building Tools on.", "Keys");
            MuteAllKey = Bind("Keyboard Shortcuts", "Mute / Unmute All Recordings", new KeyboardShortcut(KeyCode.M, KeyCode.LeftShift, KeyCode.LeftAlt), "Turns the sound of every placed recording off or on. It is the same as the Play Sounds switch in the settings.");
            // Shares LeftShift with the freeze and delete click keys. Their sets are equal, so
            // none of them blocks another.
            MuteClickKey = Bind("Keyboard Shortcuts", "Mute One Recording (Hold And Right Click)", KeyCode.LeftShift, "Hold this key and right click a name in the placed recordings list of the Recording Controls: that recording goes silent and its name turns light blue. Right click it the same way to hear it again.");
            FreezeClickKey = Bind("Keyboard Shortcuts", "Freeze One Recording (Hold And Left Click)", KeyCode.LeftShift, "Hold this key and left click a name in the placed recordings list of the Recording Controls: that recording freezes on its frame and its name turns red. Frozen recordings are left out of play, pause, scrubbing, groups, resets and Make Pieces Real. Click it the same way to let it go. Recordings should be seen but not heard.");
            FlySpeedKeys = Bind("Keyboard Shortcuts", "Flight Speed (Hold And Mouse Wheel)", new KeyboardShortcut(KeyCode.C, KeyCode.LeftShift), "While you steer a building piece or a flying visitor of The Paid Actor: hold these keys and turn the mouse wheel to change the flight speed.");
            FlyDownKey = Bind("Keyboard Shortcuts", "Fly Down", KeyCode.LeftControl, "While you steer a building piece or a flying visitor of The Paid Actor: hold this key to go down (the game's Jump key goes up).");
            BuildMenuDeleteKey = Bind("Keyboard Shortcuts", "Delete Recording In Build Menu (Hold And Middle Click)", KeyCode.LeftShift, "Hold this key and click the middle mouse button on a recording in the build menu to delete that recording.");
            ResizeKey = Bind("Keyboard Shortcuts", "Resize Windows (Hold And Mouse Wheel)", KeyCode.LeftControl, "Hold this key and turn the mouse wheel over any window of my UI design v5.0 to make it bigger or smaller. Each window keeps its own size.");
            // MainKey LeftAlt with modifier LeftShift gives the set {LeftAlt, LeftShift}. Every
            // Shift+Alt shortcut contains this set and wins over scrubbing while it is fully held.
            ScrubKeys = Bind("Keyboard Shortcuts", "Scrub With Mouse Wheel (Hold Keys)", new KeyboardShortcut(KeyCode.LeftAlt, KeyCode.LeftShift), "Hold these keys and turn the mouse wheel to move the placed recordings near you forward or back.");
            // Four keys: E, Shift, Control and Alt. Ghost Path (Shift+Alt+E) is refused while
            // Control is down, so this one gets the press.
            ExportSoundKey = Bind("Keyboard Shortcuts", "Export Sounds Of Picked Recording", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt), "Only works while the Recording Controls (Shift+Alt+O) are open: saves the sounds of the picked recording as one .wav file, as long as the recording, in a folder named like the recording's file inside the Recordings folder. It takes a few seconds.");
            BlueprintKey = Bind("Keyboard Shortcuts", "Export Recording As Blueprint", new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift, KeyCode.LeftAlt), "Saves the building pieces of the selected recording (or the nearest one) as a blueprint file that PlanBuild and Infinity Hammer can build.");
            BlueprintOn = Bind("Building Tools", "Export Recordings As Blueprints", true, "Allows turning the pieces of a recording into a blueprint file (see Compatibility With Other Mods for where it is saved).");
            CompatPrefabs = Bind("Compatibility With Other Mods", "Recordings Usable As Prefabs", true, "Lists every saved recording as a prefab (named QuarizaCT_Rec_<name>) that other mods can spawn like any game prefab; spawning one places the recording. They are hidden from the Paid Actor list.");
            CompatActions = Bind("Compatibility With Other Mods", "Record Actions From Other Mods", true, "Lets other mods add their custom actions, emotes and effects to a recording through the Content Tools API, and play them back.");
            CompatTools = Bind("Compatibility With Other Mods", "Record Pieces And Objects From Other Mods", true, "Lets other mods add their own building tools' pieces and custom prefabs to a recording through the Content Tools API.");
            CompatPlanBuild = Bind("Compatibility With Other Mods", "PlanBuild", true, "Records blueprints being built with PlanBuild (when PlanBuild is installed) and lets recordings become PlanBuild blueprints.");
            CompatInfinity = Bind("Compatibility With Other Mods", "Infinity Hammer", true, "Records what you build with Infinity Hammer (when installed), keeps recordings out of its tool menus and lets its remove tool take recordings away.");
            CompatJere = Bind("Compatibility With Other Mods", "Tovi Mods", true, "Compatibility with Tovi's mods such as Server Devcommands and World Edit Commands (when installed).", "Compatibility With Other Mods", "Jere Mods");
            BlueprintFolders = Bind("Compatibility With Other Mods", "Blueprint Folders", "BepInEx/config/PlanBuild/blueprints", "Where exported blueprints are saved. Several folders can be listed, separated by a semicolon; relative folders start in the Valheim folder. The default is PlanBuild's own folder; add Infinity Hammer's blueprint folder here if it uses another one.");
            // Carried from General / Admin Options when the new name is not in the file.
            AdminOptions = Bind("Multiplayer And Admin", "Use Admin Options", true, "On: only the host or admins of a multiplayer game place and control recordings (and the sharing below works). Off: everybody can do everything and nothing is shared. In single player you are always the admin.", "General", "Admin Options");
            ServerSync = Bind("Multiplayer And Admin", "Share Placed Recordings With Everyone", false, "On: the recordings an admin places (and how they play) are sent to everybody who has my mod, files included, so the whole server sees the same thing. Off: recordings stay on each player's own computer. Needs Use Admin Options. A plain server without my mod just relays the messages.", "Admin Options", "Server Sync");
            LockToAdmins = Bind("Multiplayer And Admin", "Only Admins Can Control Recordings", true, "On: only admins can place, remove and control recordings (and use their shortcuts); everybody else can still see them and use Go to Recording Location. Needs Use Admin Options.", "Admin Options", "Lock Settings To Admins");
            // Carried from Menu scale / Recording Controls Size. The other window sizes have no
            // old name.
            ControlsScale = Bind("Window Sizes", "Recording Controls Size In Percent", 100, "Size of the Recording Controls window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", "Menu scale", "Recording Controls Size", new AcceptableValueRange<int>(50, 200));
            MiniScale = Bind("Window Sizes", "Mini Recording Controls Size In Percent", 100, "Size of the Mini Recording Controls window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", range: new AcceptableValueRange<int>(50, 200));
            ActorScale = Bind("Window Sizes", "The Paid Actor Size In Percent", 100, "Size of The Paid Actor window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", range: new AcceptableValueRange<int>(50, 200));
            SaveScale = Bind("Window Sizes", "Save Recording Size In Percent", 100, "Size of the Save Recording window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", "Menu scale", "Save Recording Size", new AcceptableValueRange<int>(50, 200));
            NudgeScale = Bind("Window Sizes", "Placed Recording Panel Size In Percent", 100, "Size of the panel of one placed recording (nudge arrows). Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", range: new AcceptableValueRange<int>(50, 200));
            MessageScale = Bind("Window Sizes", "Message Window Size In Percent", 100, "Size of the small question and message windows. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", range: new AcceptableValueRange<int>(50, 200));
            // Runs after the plugin's own binds. Any key entries it adds are part of Cfg and so
            // also join AllSets.
            DevReference.Bind(Config);

            // Saves only when Bind carried something over, so the file gains the new names and the
            // next start has nothing to move. A failed save is swallowed.
            if (_migrated > 0)
            {
                try { Config.Save(); } catch { }
                // Goes through Dbg, so it appears only with Debug Log on.
                Dbg("Config: " + _migrated + " value(s) were carried over from the old settings names.");
            }

            // Runs after all settings are bound, so the folder setting already holds its
            // carried-over value.
            RecFolder.Startup();
            // Loads the recording library before it starts reading files in the background.
            Library.Load();
            Library.PreloadAsync();

            // UnpatchSelf in OnDestroy removes only patches made under this id.
            _harmony = new Harmony(Guid);
            // Each class is patched on its own, so one that fails does not stop the rest.
            System.Type[] patches =
            {
                typeof(RecordPatches), typeof(HammerPatches), typeof(MobPatches), typeof(DialogPatches),
                typeof(InputBlock), typeof(NetPatches), typeof(ObjectPatches), typeof(ActorPatches),
                typeof(ActorToolPatches), typeof(UndoPatches), typeof(ZoomPatches), typeof(CompatPatches)
            };
            // Order follows the array.
            foreach (System.Type t in patches)
            {
                // A failed class is logged as an error with its name, and the loop moves on to the
                // next class.
                try { _harmony.PatchAll(t); }
                catch (System.Exception ex) { Log.LogError("Patching " + t.Name + " failed: " + ex.Message); }
            }
            // Patched after the classes above, with the same Harmony instance, so UnpatchSelf
            // covers these patches too.
            Tele.Patch(_harmony);
            // Runs last in Awake, after every setting and patch is in place.
            Compat.Init(_harmony);
        }

        /// <summary>
        /// Removes the patches made under this plugin's id when the plugin object is destroyed.
        /// </summary>
        void OnDestroy()
        {
            // Skipped when Awake never got as far as creating the Harmony instance.
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// True only while a local player exists and is in build placement mode. ScrubHeld uses it
        /// so the wheel stays with the hammer then, unless a ghost is active.
        /// </summary>
        static bool PlacingPiece()
        {
            Player p = Player.m_localPlayer;
            return p != null && p.InPlaceMode();
        }

        /// <summary>
        /// Logs when DebugLog is on, and also while it is still unbound (null), so early startup
        /// messages are not lost.
        /// </summary>
        internal static void Dbg(string message) { if (DebugLog == null || DebugLog.Value) Log.LogInfo(message); }

        /// <summary>
        /// Same rule as Dbg, written at warning level.
        /// </summary>
        internal static void Warn(string message) { if (DebugLog == null || DebugLog.Value) Log.LogWarning(message); }

        /// <summary>
        /// Shown in the top left message area of the local player. With no local player, for
        /// example in the main menu, the text is dropped.
        /// </summary>
        internal static void Toast(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text);
        }

        /// <summary>
        /// True while any text or menu has the keyboard: the mod's own dialog, focused chat, the
        /// console, a text input box or the game menu. Update returns before the global shortcuts
        /// then, so typed letters do not trigger them.
        /// </summary>
        static bool Typing()
        {
            if (Dialog.Open) return true;
            if (Chat.instance != null && Chat.instance.HasFocus()) return true;
            if (Console.IsVisible() || TextInput.IsVisible()) return true;
            return Menu.IsVisible();
        }

        // The speed shortcuts for the picked recording of the Recording Controls.
        static bool TimeScaleKeys()
        {
            // Returns false without reading any keys when time scale is off, so Update goes on to
            // its other shortcuts.
            if (!TimeScaleOn.Value) return false;
            // Up wins when both fire in one frame. Down is only tested when up did not fire.
            bool up = Down(TimeScaleUpKey.Value), down = !up && Down(TimeScaleDownKey.Value);
            // False means nothing was pressed, so the caller may go on checking other shortcuts.
            if (!up && !down) return false;
            Placed p = ControlsUi.Sel;
            // The picked recording can be stale, for example after it was removed, so it must
            // still be in the placed list. The press is still consumed with a hint.
            if (p == null || !Instances.List.Contains(p)) { Toast("Pick a recording in the Recording Controls first"); return true; }
            // A refused press is also consumed (returns true), so no later shortcut acts on it.
            if (Admin.Deny()) return true;
            Plugin.Dbg("Time scale shortcut: " + (up ? "faster" : "slower") + " on '" + p.Rec.Meta.Name + "' (was " + p.Inst.TS + "x).");
            // Passes one step up or down. The step size and the pass through zero into backwards
            // are handled inside NudgeTS.
            Instances.NudgeTS(p, up ? +1 : -1);
            // InvariantCulture with "0.###" shows up to three decimals with a dot whatever the
            // system language: 1.25 shows as "1.25x", 2 as "2x" and -0.5 as "-0.5x".
            Toast("Speed of '" + p.Rec.Meta.Name + "': "
                + p.Inst.TS.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "x");
            // True tells Update the press was used.
            return true;
        }

        /// <summary>
        /// Runs every frame. The background ticks come first, then handling for the disabled mod,
        /// then the open window's keys, then scrubbing and at most one global shortcut.
        /// </summary>
        void Update()
        {
            // These three run even while the mod is switched off, before the Enabled check.
            Recorder.FlushCloth();
            TimeScaleData.Tick();
            RecFolder.Tick();
            Frame = Time.frameCount;
            // With the master switch off, each frame closes every window, ends any Paid Actor
            // form, cancels a recording and suspends the placed ones, then returns before any key
            // handling.
            if (!Enabled.Value)
            {
                if (Controls.Opened) Controls.Close();
                if (NudgePanel.Opened) NudgePanel.Close();
                if (ActorUi.Opened) ActorUi.Close();
                // The two false flags are passed to UnBecome here, while the Un-become shortcut
                // passes true for both.
                if (Actor.Active) Actor.UnBecome(false, false);
                // Cancel and Suspend run only when there is something to stop, so a disabled mod
                // does no work on quiet frames.
                if (Instances.Any || Recorder.Recording)
                {
                    Recorder.Cancel(false);
                    Instances.Suspend();
                }
                return;
            }
            Controls.Poll();
            Actor.Tick();
            ActorNet.Tick();
            GameUi.TickAnim();
            Dialog.Tick();
            Compat.Tick();
            // With playback switched off, the placed recordings are suspended instead of ticked.
            // The check repeats every frame, so the switch takes effect at once.
            if (PlaybackOn.Value) Instances.Tick();
            else if (Instances.Any) Instances.Suspend(); // setting switched off
            // Uses the game's scaled frame time, not PlayDt.
            Net.Tick(Time.deltaTime);
            Controls.Tick();

            // Only one window's keys are handled per frame, in this order of priority: nudge
            // panel, Recording Controls, Paid Actor window, then the dialog.
            if (NudgePanel.Opened)
            {
                NudgePanel.Tick();
                // PassInput is raised only for these reads and lowered before anything acts on
                // them.
                PassInput = true;
                bool esc = Input.GetKeyDown(KeyCode.Escape);
                // Ignores the toggle while the panel is taking text, so typing its keys does not
                // close it.
                bool tk = !NudgePanel.Typing && Down(Plugin.ControlsKey.Value);
                PassInput = false;
                if (esc || tk) NudgePanel.Close();
            }
            else if (Controls.IsOpen)
            {
                PassInput = true;
                bool esc = Input.GetKeyDown(KeyCode.Escape);
                bool tk = Down(ControlsKey.Value);
                bool exSound = Down(ExportSoundKey.Value);
                PassInput = false;
                // Export is ignored while the controls are waiting for a key to bind, and needs a
                // picked recording that is still placed.
                if (exSound && !ControlsUi.Listening)
                {
                    if (ControlsUi.Sel != null && Instances.List.Contains(ControlsUi.Sel)) SoundExport.Run(ControlsUi.Sel); else Toast("Pick a recording in the list first");
                }
                // The speed shortcuts also work while the controls are open, unless a key is being
                // captured.
                if (!ControlsUi.Listening) { PassInput = true; TimeScaleKeys(); PassInput = false; }
                // While capturing a key, Escape only cancels the capture. Otherwise Escape goes
                // first to the controls' own handling, then to an open ramp panel, and only then
                // closes the window. The toggle key maximises the mini view or closes the full
                // one. Return after Close ends the frame's handling.
                if (ControlsUi.Listening) { if (esc) ControlsUi.CancelListen(); }
                else if (esc && ControlsUi.EscapeHandled()) { }
                else if (RampUi.Active && esc) RampUi.Cancel();
                else if (tk) { if (Controls.Mini) Controls.Maximise(); else { Controls.Close(); return; } }
                else if (esc && !Controls.Mini) { Controls.Close(); return; }
            }
            else if (ActorUi.IsOpen)
            {
                // The window is ticked before its keys are read.
                ActorUi.Tick();
                PassInput = true;
                bool esc = Input.GetKeyDown(KeyCode.Escape);
                bool tk = Down(PaidActorKey.Value);
                PassInput = false;
                // As in the controls, Escape during key capture only cancels the capture.
                // Otherwise Escape or the window's own shortcut closes it.
                if (ActorUi.Listening) { if (esc) ActorUi.CancelListen(); }
                else if (esc || tk) ActorUi.Close();
            }
            else if (Dialog.Open && Dialog.GameMode)
            {
                PassInput = true;
                bool esc = Input.GetKeyDown(KeyCode.Escape);
                PassInput = false;
                if (esc) Dialog.Escape();
            }
            // Works with the build menu showing and no dialog open, and runs before the Typing
            // check. It uses the plain held test, so other modifiers do not stop it.
            if (!Dialog.Open && Input.GetMouseButtonDown(2) && KeyHeld(BuildMenuDeleteKey.Value) && Hud.IsPieceSelectionVisible())
                BuildMenu.TryDeleteHovered();
            // No global shortcut, scrubbing or recording key works without a local player or while
            // something has the keyboard.
            if (Player.m_localPlayer == null || Typing()) return;

            // Only acts while a hammer ghost is active.
            if (Down(BuildSwapKey.Value) && GhostScrub.Active) GhostScrub.ToggleBuildMode();
            bool modifier = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                         || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            // Checked every frame while the keys are held. Only frames where the wheel moved do
            // anything.
            if (ScrubHeld)
            {
                PassInput = true;
                float wheel = Input.mouseScrollDelta.y; // blocked wheels still expose their value
                PassInput = false;
                if (wheel != 0)
                {
                    // The wheel value times ScrubStep gives seconds: a notch of -1 with 0.5 moves
                    // 0.5 s back. The ghost preview scrubs without an admin check, while placed
                    // recordings need Admin.Deny to allow it.
                    if (GhostScrub.Active) GhostScrub.Step(wheel * ScrubStep.Value);
                    else if (!Admin.Deny()) Instances.Scrub(wheel * ScrubStep.Value);
                }
            }

            // From here on each matched shortcut returns, so at most one of them acts per frame,
            // in the order listed.
            if (Down(CharacterKey.Value))
            {
                // Writes the setting itself, so the change is saved with the config and clears the
                // key set cache through SettingChanged.
                ShowCharacter.Value = !ShowCharacter.Value;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ShowCharacter.Value ? "Recorded characters: visible" : "Recorded characters: hidden");
                return;
            }
            if (Down(MuteAllKey.Value)) { Instances.ToggleAllSound(); return; }
            if (Down(BlueprintKey.Value)) { Compat.ExportSelected(); return; }
            // Pressed while Building Tools or Make Pieces Real is off, the shortcut is used up
            // silently.
            if (Down(MakeRealKey.Value)) { if (!ToolsOn.Value || !MakeRealOn.Value) return; MakeReal.Run(); return; }
            // Used up silently when the Paid Actor category is off.
            if (Down(PaidActorKey.Value)) { if (!ActorOn.Value) return; ActorUi.Open(); return; }
            // Does nothing unless a form is currently taken.
            if (Down(UnbecomeKey.Value)) { if (!Actor.Active) return; Actor.UnBecome(true, true); return; }
            if (Down(ControlsKey.Value)) { Controls.Open(); return; }
            // TimeScaleKeys returns true whenever it handled a press, including a refusal, which
            // ends the chain.
            if (TimeScaleKeys()) { return; }
            // With no group number typed, the description says every placed recording is affected.
            if (Down(GroupKey.Value)) { if (!Admin.Deny()) Instances.GroupToggle(Controls.GroupSel); return; }
            if (Down(ClearEffectsKey.Value))
            {
                // The number returned is shown to the player in the toast.
                int n = Cleanup.ClearEffects();
                Toast("Cleared " + n + " effect(s)");
                return;
            }
            // Undo and Redo are open to everybody.
            if (Down(UndoKey.Value)) { Undo.Run(null); return; }
            if (Down(RedoKey.Value)) { Undo.Redo(null); return; }
            // Needs admin rights through Admin.Deny, but the press is used up either way.
            if (Down(RemoveAllKey.Value)) { if (!Admin.Deny()) Instances.StopAll(); return; }
            // Also checked through Admin.Deny, and also used up when refused.
            if (Down(PlayPauseKey.Value)) { if (!Admin.Deny()) Instances.TogglePlay(); return; }
            // Plain key checks with Input.GetKeyDown, not Down. Only the Shift and Alt test above
            // guards them.
            if (!modifier && Input.GetKeyDown(RecordKey.Value)) { Recorder.Start(); return; }
            // The last check in the chain, so it needs no return.
            if (!modifier && Input.GetKeyDown(StopKey.Value)) { Recorder.StopAndAsk(); }
        }

        /// <summary>
        /// Runs after every script's Update, so the state changed there is already in place when
        /// recordings are sampled.
        /// </summary>
        void LateUpdate()
        {
            // The invisible-player handling and the classic animations still tick while the mod is off, so they put the game's own back.
            if (!Enabled.Value) { Classic.Tick(); PlayerInvisible.Tick(); return; }
            // Work that only runs with the mod on. Unity evaluates animation between Update and
            // LateUpdate, so Sample reads the pose of the current frame.
            Actor.LateTick();
            Classic.Tick();
            Recorder.Sample();
            GhostScrub.LateTick();
            PlayerInvisible.Tick();
            // Both icon redraw and preview prebuilding wait until a local player exists.
            if (Player.m_localPlayer != null) Library.RedrawIcons(4d);
            if (Player.m_localPlayer != null) GhostScrub.PrebuildRun(3);
        }

        /// <summary>
        /// Path lines are drawn only when the mod, Building Tools and Placing And Playing
        /// Recordings are all on.
        /// </summary>
        void OnRenderObject() { if (Enabled.Value && ToolsOn.Value && PlaybackOn.Value) PathLines.Draw(); }
        /// <summary>
        /// With the mod off, none of its windows are drawn. Otherwise the dialog is drawn before
        /// the Recording Controls on each GUI event.
        /// </summary>
        void OnGUI() { if (!Enabled.Value) return; Dialog.Draw(); Controls.Draw(); }
    }
}
