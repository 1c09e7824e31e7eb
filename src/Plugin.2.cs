/*
 * Sets up the plugin and drives it frame by frame. Awake reads the existing config file into a
 * lookup, then binds every setting through Bind, which carries values over from older section or
 * key names. It then creates the Recordings folders, loads the recording library and applies the
 * Harmony patch classes one at a time. Each enabled frame, Update ticks the mod's subsystems,
 * handles the keys of whichever mod window is open, and then turns shortcut presses into actions.
 * The shortcut check treats left and right modifiers as one and fires a shortcut only when exactly
 * its keys are held. LateUpdate, OnRenderObject and OnGUI do nothing while the master switch is
 * off, and Update then only shuts the running features down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so UnpatchSelf in OnDestroy removes only the
        /// patches made under this id.
        /// </summary>
        public const string Guid = "Quariza.ContentTools";
        public const string Name = "Quariza.ContentTools";
        public const string Version = "1.0.0";
        public const string Label = "1.0.0";

        /// <summary>
        /// Must be assigned before the first Bind call, because Bind writes its migration warnings
        /// through it.
        /// </summary>
        internal static ManualLogSource Log;                   // set in Awake; used as the log target everywhere
        /// <summary>
        /// Static copy of the instance's Config, so static code such as AllSets can walk every
        /// entry without a plugin instance.
        /// </summary>
        internal static ConfigFile Cfg;
        /// <summary>
        /// A folder named Recordings beside the plugin assembly, or inside the BepInEx plugin
        /// folder when the assembly path yields no directory. Both it and LocalDir are created in
        /// Awake, and a failure there is ignored.
        /// </summary>
        internal static string DataDir;
        internal static string LocalDir;

        /// <summary>
        /// Read at the top of Update, LateUpdate, OnRenderObject and OnGUI. While it is off, Update
        /// closes the windows, un-becomes the actor and cancels recording, each step guarded by its
        /// own state check.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;              // master switch: off = mod fully off
        /// <summary>
        /// In the update loop shown here, PlaybackOn gates Instances.Tick and the path lines,
        /// ActorOn gates the Paid Actor key, and ToolsOn gates the Make Pieces Real key and the
        /// path lines.
        /// </summary>
        internal static ConfigEntry<bool> RecordingOn;          // category switches (off = keys and behaviour for it do nothing)
        internal static ConfigEntry<bool> PlaybackOn;
        internal static ConfigEntry<bool> ActorOn;
        internal static ConfigEntry<bool> ToolsOn;
        internal static ConfigEntry<bool> CompatOn;
        internal static ConfigEntry<bool> ImpactsOn;           // record + show impacts between recordings
        internal static ConfigEntry<bool> ToolPiecesOn;        // record pieces from other tools like PlanBuild
        internal static ConfigEntry<bool> ActorEmotes;         // emote wheel for creatures you are
        internal static ConfigEntry<bool> ActorVisitors;       // Odin/Hugin/Munin/Valkyrie in the list
        internal static ConfigEntry<bool> PoofByOthers;        // others can poof you out of a piece
        /// <summary>
        /// Make Pieces Real runs only when this and ToolsOn are both on.
        /// </summary>
        internal static ConfigEntry<bool> MakeRealOn;
        internal static ConfigEntry<bool> NudgeOn;
        internal static ConfigEntry<bool> BlueprintOn;
        internal static ConfigEntry<bool> CompatPrefabs;
        internal static ConfigEntry<bool> CompatActions;
        internal static ConfigEntry<bool> CompatTools;
        internal static ConfigEntry<bool> CompatPlanBuild;
        internal static ConfigEntry<bool> CompatInfinity;
        internal static ConfigEntry<bool> CompatJere;
        /// <summary>
        /// Clamped to 5 to 1000 metres by the range given when it is bound.
        /// </summary>
        internal static ConfigEntry<float> ToolRadius;
        internal static ConfigEntry<KeyCode> NudgeHeightKey;
        internal static ConfigEntry<KeyboardShortcut> BlueprintKey;
        internal static ConfigEntry<string> BlueprintFolders;

        /// <summary>
        /// Bind increments this after each successful carry. When it is above zero once all options
        /// are bound, Awake saves the file once.
        /// </summary>
        static int _migrated;       // options carried over from an earlier version's settings names

        // ---- logging ---------------------------------------------------------------------

        internal static ConfigEntry<bool> DebugLog;

        internal static ConfigEntry<bool> AdminOptions;
        internal static ConfigEntry<bool> ServerSync;
        internal static ConfigEntry<bool> LockToAdmins;

        // window sizes in percent (50-200): Ctrl + mouse wheel over a window changes its size and the value is saved here
        internal static ConfigEntry<int> ControlsScale, SaveScale, ActorScale, MiniScale, NudgeScale, MessageScale;

        /// <summary>
        /// Set to true only around a few Input reads in Update (window keys and the scrub wheel)
        /// and set back to false right after. Within a frame it is therefore true only for those
        /// reads.
        /// </summary>
        internal static bool PassInput;
        /// <summary>
        /// Copy of Time.frameCount, refreshed first thing in every Update, even when the mod is
        /// switched off.
        /// </summary>
        internal static int Frame;

        /// <summary>
        /// Each Use* property takes the value shared over the network when settings have arrived
        /// and Admin.Sync is on, and the player's own entry otherwise. For example, while
        /// Net.Settings is still null, UseMergeWindow is simply MergeWindow.Value.
        /// </summary>
        internal static bool UsePiecesOver => (Net.Settings != null && Admin.Sync) ? Net.Settings.PiecesOverTime : PiecesOverTime.Value;
        internal static float UseMergeWindow => (Net.Settings != null && Admin.Sync) ? Net.Settings.MergeWindow : MergeWindow.Value;
        internal static bool UseSequenceLoops => (Net.Settings != null && Admin.Sync) ? Net.Settings.SequenceLoops : SequenceLoops.Value;
        internal static bool UseKeepLooping => (Net.Settings != null && Admin.Sync) ? Net.Settings.KeepLooping : KeepLooping.Value;

        // True while the mouse wheel scrubs recordings: held keys, pointer mode, nearby recordings.
        // While the hammer ghost holds a recording the same keys and wheel move it on the ghost
        // instead (see GhostScrub.Step).
        internal static bool ScrubHeld => KeysHeld(ScrubKeys.Value) && (GhostScrub.Active || (!PlacingPiece() && Instances.Any && Instances.AnyNear()));

        // recordings

        internal static ConfigEntry<KeyCode> RecordKey, StopKey;
        /// <summary>
        /// Every KeyboardShortcut and KeyCode entry bound in Awake also becomes one key set in
        /// AllSets. That is how a longer combination keeps a shorter one that it contains from
        /// firing at the same time.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> PlayPauseKey, RemoveAllKey, UndoKey, RedoKey, BuildSwapKey, ClearEffectsKey;
        internal static ConfigEntry<float> MaxSeconds;          // limit of one recording
        internal static ConfigEntry<float> AutoSaveMinutes;
        internal static ConfigEntry<bool> RelativePos, ZoomOn, GhostRecordings, SnapPlacement;
        internal static ConfigEntry<float> SnapMetres, SnapDegrees, PreloadMb, SnapPieceRadius;
        internal static ConfigEntry<bool> SnapToRealPieces;
        internal static ConfigEntry<bool> ClassicAnim;
        internal static ConfigEntry<bool> HoverTips;
        internal static ConfigEntry<float> HoverDelay;
        internal static ConfigEntry<int> HoverTextSize;
        internal static ConfigEntry<int> PrebuildPreviews;
        internal static ConfigEntry<float> ZoomLimit;
        internal static ConfigEntry<int> UndoSteps;
        internal static ConfigEntry<float> EffectRadius;         // effects and sounds from this far away are recorded
        internal static ConfigEntry<bool> RecordSounds, PlaySounds;
        internal static ConfigEntry<bool> BuildSmoke;            // smoke and dust puffs of building
        internal static ConfigEntry<bool> ClothOn;               // capes and hair recorded frame by frame
        internal static ConfigEntry<float> PlaybackVolume;
        internal static ConfigEntry<KeyboardShortcut> MuteAllKey, ScrubKeys, ExportSoundKey;
        /// <summary>
        /// As KeyCode entries, each of these lands in AllSets as a one-key set, which can never
        /// block another shortcut. BuildMenuDeleteKey is tested with KeyHeld, so other modifiers
        /// may be down as well.
        /// </summary>
        internal static ConfigEntry<KeyCode> FreezeClickKey, MuteClickKey, FlyDownKey, BuildMenuDeleteKey, ResizeKey;
        internal static ConfigEntry<KeyboardShortcut> FlySpeedKeys;
        internal static ConfigEntry<bool> PiecesOverTime;        // pieces appear one by one
        internal static ConfigEntry<bool> LoopRecordings;        // replay over and over
        internal static ConfigEntry<int> LoopCount;              // plays per placed recording when not looping
        internal static ConfigEntry<bool> MakeRealSelected;
        internal static ConfigEntry<float> MakeRealRadius;
        internal static ConfigEntry<float> MergeWindow;          // pieces this close in time become one piece
        internal static ConfigEntry<float> FarDistance;          // animation by the camera only when closer
        internal static ConfigEntry<bool> SequenceLoops;
        internal static ConfigEntry<bool> KeepLooping;
        internal static ConfigEntry<KeyboardShortcut> ControlsKey, GroupKey;
        internal static ConfigEntry<float> ScrubStep;
        internal static ConfigEntry<bool> ShowCharacter;         // recorded characters visible
        internal static ConfigEntry<KeyboardShortcut> CharacterKey;  // the Show Character switch
        internal static ConfigEntry<float> ScrubRadius;          // only recordings whose character is this close scrub

        // structures

        internal static ConfigEntry<float> StructureRadius;      // buildings copied around a structure recording
        internal static ConfigEntry<bool> CleanOrphans;
        internal static ConfigEntry<float> PieceSpeed;
        internal static ConfigEntry<KeyboardShortcut> PaidActorKey, UnbecomeKey;
        internal static ConfigEntry<KeyCode> MiniKey;            // hold + mouse: screen cursor for the minimised window
        internal static ConfigEntry<bool> ShowPaths;             // dotted path lines on the ground
        internal static ConfigEntry<KeyboardShortcut> MakeRealKey;   // admin-only
        internal static ConfigEntry<KeyboardShortcut> GhostPathKey;  // show path lines while holding the ghost
        internal static ConfigEntry<float> NudgeStep, NudgeHeightStep;  // metres
        internal static ConfigEntry<float> PoofVolume;           // the removal sound
        internal static ConfigEntry<string> PoofSoundPrefab;

        // ---- config section migration ----
        // These tables move an old value from the previously used section to the new one, so an
        // existing setup keeps its settings.
        static readonly Dictionary<string, string> OldValues = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the current key name. When a Bind call names no old section, this table
        /// supplies it, and the value is then looked up under the same key in that old section.
        /// Nine keys move this way; OldValues above holds every value of the file as it was at
        /// startup.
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

        /// <summary>
        /// Parses the existing config file as plain INI text into OldValues before any option is
        /// bound. Each entry is keyed by section, a newline and key, so the same key in two
        /// sections stays apart. A missing file leaves the table empty. A read error is logged as a
        /// warning, and whatever was read before it stays in the table.
        /// </summary>
        void ReadOldConfig()
        {
            try
            {
                if (!File.Exists(Config.ConfigFilePath)) return;
                string section = null;
                foreach (string raw in File.ReadAllLines(Config.ConfigFilePath))
                {
                    string line = raw.Trim();
                    // Blank lines and '#' comment lines carry no value.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // The brackets are cut off but the inner text is kept as it is, so the
                        // section name must match the Bind section exactly.
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    // Lines before the first section header are skipped. So is any line whose '='
                    // is missing (-1) or comes first (no key).
                    if (section == null || eq <= 0) continue;
                    // Key and value are trimmed, so 'Debug = true' and 'Debug=true' both store
                    // 'true' under General plus Debug. A key repeated in one section keeps its
                    // last value.
                    OldValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Config: the old settings could not be read: " + e.Message);
            }
        }

        /// <summary>
        /// Binds one entry with BepInEx and copies over a value saved under an older section or
        /// key. The old place is the given oldSection and oldKey, or, for keys in MovedFrom, that
        /// table's section with the same key. The copy happens only when the place really differs,
        /// the new name is not already in the file (a value saved under the new name wins), and the
        /// old place holds a value. Example: Debug Log with old General / Debug, where the file has
        /// Debug = true but no Debug Log, ends up true.
        /// </summary>
        ConfigEntry<T> Bind<T>(string section, string key, T def, string description, string oldSection = null, string oldKey = null, AcceptableValueBase range = null)
        {
            // When a range is given, BepInEx clamps the entry's values to it, including a value
            // carried over below.
            ConfigDescription cd = range == null ? new ConfigDescription(description) : new ConfigDescription(description, range);
            // Config.Bind already picks up a value stored under the new name, so the carry below
            // only fills in a value that is missing.
            ConfigEntry<T> entry = Config.Bind(section, key, def, cd);
            string oldSec, oldValue;
            // An explicit oldSection always wins over the MovedFrom table.
            if (oldSection == null && MovedFrom.TryGetValue(key, out oldSec)) oldSection = oldSec;
            // carry the old value over only when the option really moved to another section or key
            if (oldSection != null && (oldSection != section || (oldKey ?? key) != key)
                && !OldValues.ContainsKey(section + "\n" + key)
                && OldValues.TryGetValue(oldSection + "\n" + (oldKey ?? key), out oldValue))
            {
                // SetSerializedValue parses the old text as the entry's type. If it throws, the
                // old place is logged and the value is not counted in _migrated.
                try { entry.SetSerializedValue(oldValue); _migrated++; }
                catch (Exception e) { Log.LogWarning("Config: the old value of " + oldSection + " / " + (oldKey ?? key) + " could not be carried over: " + e.Message); }
            }
            return entry;
        }

        /// <summary>
        /// Runs once when BepInEx loads the plugin, and the order of its steps matters. Log comes
        /// first because Bind logs through it, then the folders, then ReadOldConfig because Bind
        /// needs OldValues. After that come every Bind, the optional save, the library, and last
        /// the patches.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Logger.LogInfo("Content Tools " + Version);

            Cfg = Config;
            // Fires for a change to any entry, not only key entries. Clearing the cache makes
            // AllSets rebuild the key sets on its next call.
            Config.SettingChanged += delegate
            {
                sets = null;     // a key changed in the settings: shortcut combinations are read again
            };
            // Info.Location is the path of the plugin assembly. When GetDirectoryName gives null,
            // the BepInEx plugin folder is used as the parent.
            DataDir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? Paths.PluginPath, "Recordings");
            LocalDir = Path.Combine(DataDir, "Local");
            // A failure here leaves the folders missing, but Awake still goes on to bind the
            // options and apply the patches.
            try { Directory.CreateDirectory(DataDir); Directory.CreateDirectory(LocalDir); } catch { }
            // Must come before the first Bind, which looks up old values in OldValues.
            ReadOldConfig();

            // From here on, every option goes through Bind, so each can pick up a value saved
            // under an older name. The section and key strings are the names written in the file,
            // so renaming one moves where its value is stored.
            Enabled = Bind("General", "Enable Mod", true, "The master switch. Off = the whole mod is off: no keys work and placed recordings are not shown. Takes effect at once.");
            RecordingOn = Bind("General", "Recording", true, "Category switch: being able to record yourself (or the creature you are) with the Start / Stop Recording keys. Off = the recording keys do nothing; saved recordings can still be placed and played.");
            PlaybackOn = Bind("General", "Placing And Playing Recordings", true, "Category switch: placing saved recordings in the world with the build hammer and playing them. Off = placed recordings are hidden and recordings cannot be placed (they stay saved).");
            ActorOn = Bind("General", "The Paid Actor", true, "Category switch: becoming a creature, a building piece or a flying visitor with the Paid Actor window. Off = the window and its shortcuts are disabled.");
            ToolsOn = Bind("General", "Building Tools", true, "Category switch: the tools that work on placed recordings: Make Pieces Real, nudging with the arrows, the path lines and exporting blueprints.");
            CompatOn = Bind("General", "Compatibility With Other Mods", true, "Category switch: everything that lets other mods (PlanBuild, Infinity Hammer, Jere's mods and any mod that plugs into the Content Tools API) be recorded and use recordings.");
            // The old name General / Debug differs only in the key, which is enough for the value
            // to be carried over.
            DebugLog = Bind("General", "Debug Log", false, "Writes extra detail to the BepInEx log (placement, merging, missing meshes, what the compatibility layer found, emote bones). Leave off unless you are looking for a problem. Errors are always logged.", "General", "Debug");

            // Keys from the old Keys section move to Keyboard Shortcuts with the same key name.
            RecordKey = Bind("Keyboard Shortcuts", "Start Recording", KeyCode.I, "Starts a new recording.", "Keys");
            StopKey = Bind("Keyboard Shortcuts", "Stop Recording", KeyCode.O, "Stops the recording and opens the Save window.", "Keys");

            // Section unchanged but key renamed: the old Recording / Max Recording Seconds value
            // fills the new key.
            MaxSeconds = Bind("Recording", "Longest Recording In Seconds", 3600f, "How long one recording may be (default one hour). Standing still costs almost nothing.", "Recording", "Max Recording Seconds");
            RelativePos = Bind("Playing Recordings", "Relative Positioning", false,
                "On: 'Place At Recording Start' puts every recording where it stood in relation to the recording that was placed first (it moves and turns with that one), and ignores where they were started in the world. That lets a set of recordings be lined up anywhere. Off: each recording goes back exactly where it was started in the world. The relations are kept in the shareable file 'Positioning Data.txt' next to the .record files (only recordings saved with this version or newer are in it).");
            // No old place is passed, so MovedFrom supplies Playing Recordings as the old section
            // for this key.
            SnapPlacement = Bind("Snapping", "Snap First Recording To The Build Grid", true,
                "With Relative Positioning on, the first recording you place (the one the others line up with) is turned in steps of the build rotation (see Snap Rotation Degrees) from the direction it was recorded facing, and moved in steps of Snap Metres from where it was recorded. The whole set then keeps the same angle to your build pieces as it had where it was recorded, in any world.");
            // The range keeps the turning step between 1 and 90 degrees, so a step of 0 is clamped
            // up to 1.
            SnapDegrees = Bind("Snapping", "Snap Rotation Degrees", 22.5f, "The turning step of the build grid (the hammer turns pieces in steps of 22.5 degrees).", null, null, new AcceptableValueRange<float>(1f, 90f));
            // Unlike the rotation step, 0 is inside this range.
            SnapMetres = Bind("Snapping", "Snap Metres", 0.5f, "The moving step of the build grid in metres (0 = do not move the recording, only turn it).", null, null, new AcceptableValueRange<float>(0f, 4f));
            SnapToRealPieces = Bind("Snapping", "Snap To Real Build Pieces", true,
                "The hammer's ghost of a recording snaps to the real build pieces of the world like a piece does: the snap points of the first piece the recording builds are put on the nearby snap points of real pieces (and the recording turns in quarter turns to match their angle). The same keys as the game's snap point cycling (the Previous / Next snap point buttons) choose which snap point of the recording's first piece is used. Works with or without Relative Positioning.");
            SnapPieceRadius = Bind("Snapping", "Snap Distance To Real Pieces", 0.5f, "How close (metres) the ghost's snap point has to be to a real snap point for it to snap (the game itself uses 0.5).", null, null, new AcceptableValueRange<float>(0.1f, 10f));
            // The old place, General, comes from MovedFrom. Zero is allowed, and so is any count
            // up to 500.
            PrebuildPreviews = Bind("Loading And Memory", "Prebuild Previews Of Recordings", 30,
                "How many recordings (newest first) get their hammer preview (the character and the pieces it builds) built while the world loads, so picking one and scrubbing with the mouse wheel never stutters. Each uses some memory. 0 = off.", null, null, new AcceptableValueRange<int>(0, 500));
            ClassicAnim = Bind("Animation", "Classic Animations", false,
                "Before the 1.0 update of the game the player character had a different walk, jog and run animation. On: your character uses those classic animations again (not with a hammer, torches and lanterns, or two-handed weapons, where the new ones look better). Recordings you make while it is on keep the classic animations. Only your own character is changed. If the Classic Walk mod is installed it does the same job and this setting is not used.");
            HoverTips = Bind("Hover Descriptions", "Show Descriptions", true, "On: holding the mouse over a button, switch or setting in my mod's windows shows a short description of it. Off: no descriptions.");
            HoverTextSize = Bind("Hover Descriptions", "Description Text Size In Percent", 100, "Size of the text in the descriptions. The box around it grows or shrinks with it.", null, null, new AcceptableValueRange<int>(50, 250));
            HoverDelay = Bind("Hover Descriptions", "Description Delay Seconds", 0.6f, "How long the mouse has to rest on something before its description appears.", null, null, new AcceptableValueRange<float>(0f, 5f));
            GhostRecordings = Bind("Playing Recordings", "Ghost Mode For Recordings", false,
                "On: creatures never target or attack placed recordings. You and creatures still walk through them, and hitting one with the hammer's remove button or a punch still pops it. (On a world with the Passive Mobs setting nothing targets recordings anyway.)");
            PreloadMb = Bind("Loading And Memory", "Preload Recordings Up To MB", 4000f,
                "Recording files are read in the background when the game starts (and when new ones appear in the Recordings folder), so a shared recording does not make the game stutter the first time you pick it. This is how many megabytes of files are read ahead in total (smallest first); the rest load when used. 0 = off.", null, null, new AcceptableValueRange<float>(0f, 100000f));
            ZoomOn = Bind("Camera", "Unlimited Zoom Out", true,
                "The camera can zoom out without the game's limit (mouse wheel): as your character, as a creature or building piece of The Paid Actor, and on a boat. Each wheel step is bigger the farther out the camera is.");
            ZoomLimit = Bind("Camera", "Zoom Out Limit In Metres", 0f, "The farthest the camera may go when Unlimited Zoom Out is on (0 = no limit).");
            // One number bounds both the undo and the redo history. The range keeps it at 1 or
            // more.
            UndoSteps = Bind("General", "Undo And Redo Steps", 100, "How many steps Undo (Shift+Alt+Z, ct_undo) remembers, and how many Redo (Shift+Alt+X, ct_redo) remembers. Type any number; the same number is used for both.", null, null, new AcceptableValueRange<int>(1, 10000));

            AutoSaveMinutes = Bind("Recording", "Auto Save Every Minutes", 30f,
                "While recording, the recording so far is saved quietly as a .RecordAutoSave file in the Recordings folder each time the game saves the world (so the small stutter of a save happens together and sounds stay in sync), or after twice this many minutes when the world has not saved (0 = off). It is deleted when the recording is saved. After a crash, rename it to .record to get it back.");
            // Moves from Recording to Effects with the same key, so the different section alone
            // makes it a move.
            EffectRadius = Bind("Effects", "Record Effects Within Metres", 8f, "Visual effects and sounds that happen on you, or within this many metres of you, become part of the recording.", "Recording", "Record Effects Within Metres");
            RecordSounds = Bind("Effects", "Record Sounds", true, "Also record the sounds of those effects. The click sounds of the build menu are never recorded.", "Recording", "Record Sounds");
            // No old place and not listed in MovedFrom, so nothing is carried over for this key.
            MuteAllKey = Bind("Keyboard Shortcuts", "Mute / Unmute All Recordings", new KeyboardShortcut(KeyCode.M, KeyCode.LeftShift, KeyCode.LeftAlt), "Turns the sound of every placed recording off or on. It is the same as the Play Sounds switch in the settings.");
            // MuteClickKey and FreezeClickKey both default to Left Shift. What tells them apart is
            // the mouse button (right or left), not the key.
            MuteClickKey = Bind("Keyboard Shortcuts", "Mute One Recording (Hold And Right Click)", KeyCode.LeftShift, "Hold this key and right click a name in the placed recordings list of the Recording Controls: that recording goes silent and its name turns light blue. Right click it the same way to hear it again.");
            FreezeClickKey = Bind("Keyboard Shortcuts", "Freeze One Recording (Hold And Left Click)", KeyCode.LeftShift, "Hold this key and left click a name in the placed recordings list of the Recording Controls: that recording freezes on its frame and its name turns red. Frozen recordings are left out of play, pause, scrubbing, groups, resets and Make Pieces Real. Click it the same way to let it go. Recordings should be seen but not heard.");
            FlySpeedKeys = Bind("Keyboard Shortcuts", "Flight Speed (Hold And Mouse Wheel)", new KeyboardShortcut(KeyCode.C, KeyCode.LeftShift), "While you steer a building piece or a flying visitor of The Paid Actor: hold these keys and turn the mouse wheel to change the flight speed.");
            FlyDownKey = Bind("Keyboard Shortcuts", "Fly Down", KeyCode.LeftControl, "While you steer a building piece or a flying visitor of The Paid Actor: hold this key to go down (the game's Jump key goes up).");
            BuildMenuDeleteKey = Bind("Keyboard Shortcuts", "Delete Recording In Build Menu (Hold And Middle Click)", KeyCode.LeftShift, "Hold this key and click the middle mouse button on a recording in the build menu to delete that recording.");
            ResizeKey = Bind("Keyboard Shortcuts", "Resize Windows (Hold And Mouse Wheel)", KeyCode.LeftControl, "Hold this key and turn the mouse wheel over any window of my UI design v5.0 to make it bigger or smaller. Each window keeps its own size.");
            PlaySounds = Bind("Effects", "Play Sounds", true,
                "On: placed recordings make their sounds. Off: every placed recording is silent (the shortcut Mute / Unmute All Recordings flips this). Record Sounds only decides what gets saved.");
            ClothOn = Bind("Effects", "Record Cape And Hair Movement", true,
                "Records the exact shape of capes and hair (the cloth of the game) frame by frame while recording, so they flow in the replay exactly as they did. This makes recordings bigger (roughly 40-60 MB per hour of constant running and flying). Off = a stiff cape. Only affects new recordings.");
            BuildSmoke = Bind("Effects", "Show Build Smoke And Dust", true,
                "The smoke and dust puffs of building (the placing effects of the hammer) are always saved in a recording; this decides whether they are shown when a recording plays. Off = pieces still appear, just without the puff. Does not change your own hammer.");
            PlaybackVolume = Bind("Effects", "Playback Sound Volume", 1f, "How loud the sounds of placed recordings are compared to the game: 1 = as the game made them, 2 = twice as loud (a sound cannot get louder than the game's own maximum), 0.5 = half.", null, null, new AcceptableValueRange<float>(0f, 4f));
            ImpactsOn = Bind("Recording", "Record And Show Impacts Between Recordings", true,
                "Saves your swings and blasts in the recording. When two recordings are placed together and one swings at the other, the hit effects and sounds play where it lands (nothing is damaged). Older recordings need to be recorded again to have this.");
            ToolPiecesOn = Bind("Recording", "Record Pieces Made By Other Building Tools", true, "Counts every new building piece that appears near you while recording as placed by you, even when a tool other than the hammer made it (PlanBuild, Infinity Hammer and others).");
            ToolRadius = Bind("Recording", "Radius For Pieces From Other Tools", 100f, "Metres. New pieces from other building tools are only recorded within this distance of you.", null, null, new AcceptableValueRange<float>(5f, 1000f));
            PlayPauseKey = Bind("Keyboard Shortcuts", "Play / Pause", new KeyboardShortcut(KeyCode.I, KeyCode.LeftShift, KeyCode.LeftAlt), "Plays or pauses every placed recording. Placed recordings start paused.", "Keys");

            LoopRecordings = Bind("Playing Recordings", "Loop Recordings", false,
                "On = placed recordings play over and over without end. Off = each plays the number of times set in Number Of Loops and then pauses at its end. Takes effect at once.");
            LoopCount = Bind("Playing Recordings", "Number Of Loops", 1, "How many times each placed recording plays before it pauses (1 = it plays once and pauses). Used when Loop Recordings is off. Type any number.", null, null, new AcceptableValueRange<int>(1, 100000));

            // Old place Playback / Pieces Appear When Placed. When server settings are in sync,
            // UsePiecesOver returns the shared value instead of this one.
            PiecesOverTime = Bind("Playing Recordings", "Pieces Appear One By One", true, "On = each recorded building piece appears at the moment it was placed. Off = all pieces are there from the start (cheaper to draw).", "Playback", "Pieces Appear When Placed");
            // Both an old place and a range are passed here. When synced, UseMergeWindow returns
            // the shared value, while the local one stays within 0 to 60 seconds.
            MergeWindow = Bind("Playing Recordings", "Group Nearby Pieces Within Seconds", 0f,
                "Only when pieces appear one by one: pieces placed within this many seconds of each other are joined into one mesh and appear together. 0 = every piece appears on its own. Doors, fires and crafting stations are never joined.", "Playback", "Merge Window Seconds", new AcceptableValueRange<float>(0f, 60f));
            FarDistance = Bind("Playing Recordings", "Animate Recordings Within Metres", 120f, "Recordings farther away than this stop drawing their animation (their time keeps going, so they are right when you return). 0 = always animate.", "Playback", "Animate Within Metres", new AcceptableValueRange<float>(0f, 1000f));
            SequenceLoops = Bind("Playing Recordings", "Numbered Sequence Repeats", true, "With order numbers: the whole sequence (no number, then 1, then 2...) starts over after the last group has played. Off = it plays once.", "Playback", "Numbered Sequence Loops");
            KeepLooping = Bind("Playing Recordings", "Earlier Numbers Keep Playing", false, "With order numbers: when the next number starts, the earlier ones keep looping instead of stopping after their pass.", "Playback", "Earlier Numbers Keep Looping");
            ShowCharacter = Bind("Playing Recordings", "Show Recorded Characters", true, "Shows the recorded character in replays. Off = the character, its gear and equipment effects are invisible; effects, pieces and everything else still play.", "Playback", "Show Recorded Character");
            // Multiplied by the wheel delta in Update. With 0.5, one notch up moves the recordings
            // by +0.5 seconds and one notch down by -0.5.
            ScrubStep = Bind("Playing Recordings", "Scrub Seconds Per Wheel Notch", 0.5f, "Hold the scrub keys (Shift+Alt by default) and turn the mouse wheel: every placed recording near you moves this many seconds per notch (up = forward, down = back).", "Playback", "Scrub Seconds Per Notch");
            ScrubRadius = Bind("Playing Recordings", "Scrub Only Recordings Within Metres", 4f, "Scrubbing only affects placed recordings whose character is within this distance of you.", "Playback", "Scrub Radius");
            ShowPaths = Bind("Playing Recordings", "Show Path Lines", false, "A white dotted line on the ground shows the way of every placed recording, so two of them can be lined up to meet. Off = no lines. Needs Building Tools on.", "Playback", "Show Path Lines");
            CharacterKey = Bind("Keyboard Shortcuts", "Toggle Recorded Character", new KeyboardShortcut(KeyCode.H, KeyCode.LeftShift, KeyCode.LeftAlt), "Shows or hides the recorded character of every placed recording (the same as Show Recorded Characters).", "Keys");
            ControlsKey = Bind("Keyboard Shortcuts", "Recording Controls", new KeyboardShortcut(KeyCode.O, KeyCode.LeftShift, KeyCode.LeftAlt), "Opens or closes the Recording Controls window (order numbers, reset and pause for each placed recording).", "Keys");
            GroupKey = Bind("Keyboard Shortcuts", "Group Play / Pause", new KeyboardShortcut(KeyCode.U, KeyCode.LeftShift, KeyCode.LeftAlt), "Plays or pauses the group whose number is typed in the Recording Controls window; with no group number it affects every placed recording.", "Keys");
            // This key (Shift+Alt+Backspace) and Remove All (Shift+Backspace) share Backspace.
            // ExactHeld rejects Remove All while Alt is also down, so the two never act on the
            // same press.
            ClearEffectsKey = Bind("Keyboard Shortcuts", "Clear All Effects", new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftShift, KeyCode.LeftAlt), "Removes every effect my mod spawned (replay effects, attack leftovers of Paid Actor creatures). Recordings stay.", "Keys");
            RemoveAllKey = Bind("Keyboard Shortcuts", "Remove All Recordings", new KeyboardShortcut(KeyCode.Backspace, KeyCode.LeftShift), "Removes every placed recording from the world, with a poof and the raven sound.", "Keys");
            UndoKey = Bind("Keyboard Shortcuts", "Undo", new KeyboardShortcut(KeyCode.Z, KeyCode.LeftShift, KeyCode.LeftAlt), "Undoes the last thing my mod did, step by step (placing, removing or moving a recording, making pieces real, pieces a creature built, becoming a creature). The console command ct_undo does the same. With Jere's mods, his undo command shares the same order.", "Keys");
            RedoKey = Bind("Keyboard Shortcuts", "Redo", new KeyboardShortcut(KeyCode.X, KeyCode.LeftShift, KeyCode.LeftAlt), "Does the last undone step again (the console command ct_redo does the same). Steps that cannot be done again (making pieces real, becoming a creature, pieces a creature built) are skipped with a message.", "Keys");
            MiniKey = Bind("Keyboard Shortcuts", "Mini Controls Cursor Key", KeyCode.LeftAlt,
                "Hold this key to get the mouse cursor while the Recording Controls are minimised, to click or drag the small window. Without Shift, so it does not clash with the Shift+Alt shortcuts.", "Keys");

            PoofVolume = Bind("Effects", "Poof Sound Volume", 1f, "Volume of the raven sound when a recording is removed (any number, 0 = silent).", "Sounds", "Poof Sound Volume");
            PoofSoundPrefab = Bind("Effects", "Poof Sound Prefab", "sfx_raven_poof", "Name of the sound effect played with the poof.", "Sounds", "Poof Sound Prefab");

            PaidActorKey = Bind("Keyboard Shortcuts", "The Paid Actor", new KeyboardShortcut(KeyCode.P, KeyCode.LeftShift, KeyCode.LeftAlt), "Opens or closes the Paid Actor window (become a creature, a building piece or a flying visitor).", "Keys");
            UnbecomeKey = Bind("Keyboard Shortcuts", "Un-become", new KeyboardShortcut(KeyCode.B, KeyCode.LeftShift, KeyCode.LeftAlt), "Turns you back into your character, with the poof.", "Keys");
            StructureRadius = Bind("The Paid Actor", "Copy Buildings Within Metres", 60f, "Recording as a creature copies every player-built piece within this distance of where the recording starts into the recording, so you can remove the real building afterwards and still have the replay. 0 = off.", "The Paid Actor", "Structure Radius", new AcceptableValueRange<float>(0f, 500f));
            CleanOrphans = Bind("The Paid Actor", "Remove Leftover Creatures", true, "After a crash the creature you were is left standing in the world. With this on it is removed the next time you are in the world (only creatures my mod made for you).", "The Paid Actor", "Remove Left-over Creatures");
            PieceSpeed = Bind("The Paid Actor", "Flying Speed Of Pieces And Visitors", 6f, "Metres per second of a building piece or flying visitor you became (Run makes it 2.5 times faster). Hold Shift+C and turn the wheel to change it while playing.", "The Paid Actor", "Piece Speed", new AcceptableValueRange<float>(1f, 40f));

            ActorEmotes = Bind("The Paid Actor", "Emotes For Creatures", true,
                "Lets the creature you are use the emote wheel (T), even creatures that have no emote animations. Only you see these poses.");
            ActorVisitors = Bind("The Paid Actor", "Odin, Ravens And Valkyrie In The List", true,
                "Adds Odin (flying and walking), Hugin, Munin and the Valkyrie to the Paid Actor list.");
            PoofByOthers = Bind("The Paid Actor", "Others Can Poof You Out Of A Piece", true,
                "When you are a building piece, other players with my mod can hit you to poof you back to human. Creatures, Odin, ravens and the Valkyrie cannot be poofed this way.");
            // Update runs Make Pieces Real on this key only when ToolsOn and MakeRealOn are both
            // on.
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
            // Its set is {LeftAlt, LeftShift}. ScrubHeld tests it with KeysHeld, so while
            // Play/Pause (Shift+Alt+I) is fully held, that larger superset makes scrubbing not
            // count.
            ScrubKeys = Bind("Keyboard Shortcuts", "Scrub With Mouse Wheel (Hold Keys)", new KeyboardShortcut(KeyCode.LeftAlt, KeyCode.LeftShift), "Hold these keys and turn the mouse wheel to move the placed recordings near you forward or back.");
            // Update reads this only while the Recording Controls are open. Because it includes
            // Control, Show Path On Hammer Ghost (Shift+Alt+E) cannot match at the same time,
            // since an extra modifier rejects that one.
            ExportSoundKey = Bind("Keyboard Shortcuts", "Export Sounds Of Picked Recording", new KeyboardShortcut(KeyCode.E, KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt), "Only works while the Recording Controls (Shift+Alt+O) are open: saves the sounds of the picked recording as one .wav file, as long as the recording, in a folder named like the recording's file inside the Recordings folder. It takes a few seconds.");
            BlueprintKey = Bind("Keyboard Shortcuts", "Export Recording As Blueprint", new KeyboardShortcut(KeyCode.K, KeyCode.LeftShift, KeyCode.LeftAlt), "Saves the building pieces of the selected recording (or the nearest one) as a blueprint file that PlanBuild and Infinity Hammer can build.");
            BlueprintOn = Bind("Building Tools", "Export Recordings As Blueprints", true, "Allows turning the pieces of a recording into a blueprint file (see Compatibility With Other Mods for where it is saved).");

            CompatPrefabs = Bind("Compatibility With Other Mods", "Recordings Usable As Prefabs", true, "Lists every saved recording as a prefab (named QuarizaCT_Rec_<name>) that other mods can spawn like any game prefab; spawning one places the recording. They are hidden from the Paid Actor list.");
            CompatActions = Bind("Compatibility With Other Mods", "Record Actions From Other Mods", true, "Lets other mods add their custom actions, emotes and effects to a recording through the Content Tools API, and play them back.");
            CompatTools = Bind("Compatibility With Other Mods", "Record Pieces And Objects From Other Mods", true, "Lets other mods add their own building tools' pieces and custom prefabs to a recording through the Content Tools API.");
            CompatPlanBuild = Bind("Compatibility With Other Mods", "PlanBuild", true, "Records blueprints being built with PlanBuild (when PlanBuild is installed) and lets recordings become PlanBuild blueprints.");
            CompatInfinity = Bind("Compatibility With Other Mods", "Infinity Hammer", true, "Records what you build with Infinity Hammer (when installed), keeps recordings out of its tool menus and lets its remove tool take recordings away.");
            CompatJere = Bind("Compatibility With Other Mods", "Jere Mods", true, "Compatibility with Jere's mods such as Server Devcommands and World Edit Commands (when installed).");
            BlueprintFolders = Bind("Compatibility With Other Mods", "Blueprint Folders", "BepInEx/config/PlanBuild/blueprints",
                "Where exported blueprints are saved. Several folders can be listed, separated by a semicolon; relative folders start in the Valheim folder. The default is PlanBuild's own folder; add Infinity Hammer's blueprint folder here if it uses another one.");

            // Old place General / Admin Options. The next two options come from the Admin Options
            // section under other key names.
            AdminOptions = Bind("Multiplayer And Admin", "Use Admin Options", true, "On: only the host or admins of a multiplayer game place and control recordings (and the sharing below works). Off: everybody can do everything and nothing is shared. In single player you are always the admin.", "General", "Admin Options");
            ServerSync = Bind("Multiplayer And Admin", "Share Placed Recordings With Everyone", false, "On: the recordings an admin places (and how they play) are sent to everybody who has my mod, files included, so the whole server sees the same thing. Off: recordings stay on each player's own computer. Needs Use Admin Options. A plain server without my mod just relays the messages.", "Admin Options", "Server Sync");
            LockToAdmins = Bind("Multiplayer And Admin", "Only Admins Can Control Recordings", true, "On: only admins can place, remove and control recordings (and use their shortcuts); everybody else can still see them and use Go to Recording Location. Needs Use Admin Options.", "Admin Options", "Lock Settings To Admins");

            // ControlsScale and SaveScale come from the old Menu scale section. The other window
            // sizes give no old place and are not in MovedFrom, so nothing is carried over for
            // them.
            ControlsScale = Bind("Window Sizes", "Recording Controls Size In Percent", 100, "Size of the Recording Controls window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", "Menu scale", "Recording Controls Size", new AcceptableValueRange<int>(50, 200));
            MiniScale = Bind("Window Sizes", "Mini Recording Controls Size In Percent", 100, "Size of the Mini Recording Controls window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", null, null, new AcceptableValueRange<int>(50, 200));
            ActorScale = Bind("Window Sizes", "The Paid Actor Size In Percent", 100, "Size of The Paid Actor window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", null, null, new AcceptableValueRange<int>(50, 200));
            SaveScale = Bind("Window Sizes", "Save Recording Size In Percent", 100, "Size of the Save Recording window. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", "Menu scale", "Save Recording Size", new AcceptableValueRange<int>(50, 200));
            NudgeScale = Bind("Window Sizes", "Placed Recording Panel Size In Percent", 100, "Size of the panel of one placed recording (nudge arrows). Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", null, null, new AcceptableValueRange<int>(50, 200));
            MessageScale = Bind("Window Sizes", "Message Window Size In Percent", 100, "Size of the small question and message windows. Hold Ctrl and turn the mouse wheel over the window to change this size (5 % a notch); it is saved here.", null, null, new AcceptableValueRange<int>(50, 200));

            DevReference.Bind(Config);

            // Saves once so the carried values are written under their new names, and a failed
            // save is ignored. Dbg can honour the Debug Log switch by now, since it is already
            // bound.
            if (_migrated > 0)
            {
                try { Config.Save(); } catch { }
                Dbg("Config: " + _migrated + " value(s) were carried over from the old settings names.");
            }

            Library.Load();
            Library.PreloadAsync();

            // A single Harmony instance created under the plugin Guid. Everything patched through
            // it is undone together in OnDestroy.
            _harmony = new Harmony(Guid);
            // one patch class at a time, so one bad patch (a Valheim version change, say) never
            // takes the others down with it, and the log names the one that failed
            foreach (Type t in new[] { typeof(RecordPatches), typeof(HammerPatches), typeof(MobPatches), typeof(DialogPatches), typeof(InputBlock), typeof(NetPatches), typeof(ObjectPatches), typeof(ActorPatches), typeof(ActorToolPatches), typeof(UndoPatches), typeof(ZoomPatches), typeof(CompatPatches) })
            {
                try { _harmony.PatchAll(t); } catch (Exception e) { Log.LogError("Patching " + t.Name + " failed: " + e.Message); }
            }
            Tele.Patch(_harmony);
            Compat.Init(_harmony);
        }

        /// <summary>
        /// Stays null until Awake reaches the patching step, which is why OnDestroy checks it.
        /// </summary>
        Harmony _harmony;

        /// <summary>
        /// Unity calls this when the plugin's object is destroyed. UnpatchSelf removes only the
        /// patches made under this instance's id.
        /// </summary>
        void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        /// <summary>
        /// ScrubHeld is false while this is true, unless the hammer ghost holds a recording.
        /// </summary>
        static bool PlacingPiece()
        {
            Player p = Player.m_localPlayer;
            return p != null && p.InPlaceMode();
        }

        /// <summary>
        /// Before DebugLog is bound it is null and every message is logged; after that, only when
        /// Debug Log is on.
        /// </summary>
        internal static void Dbg(string message)
        {
            if (DebugLog == null || DebugLog.Value) Log.LogInfo(message);
        }

        // Ordinary warnings (fallbacks, missing pieces, and the like) belong to the detailed log
        // too. Errors still always get through.
        internal static void Warn(string message)
        {
            // Same rule as Dbg: warnings raised before DebugLog is bound always appear.
            if (DebugLog == null || DebugLog.Value) Log.LogWarning(message);
        }

        /// <summary>
        /// Shows the text in the local player's top-left message area. When there is no player, as
        /// in the main menu, the text is dropped.
        /// </summary>
        internal static void Toast(string text)
        {
            Player p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, text);
        }

        // ---- keyboard ---------------------------------------------------------------------
        // A shortcut counts when all keys of its combination are down and no other modifier is
        // held: shortcuts with different modifiers never collide, each behaves as if the others
        // did not exist.

        // left and right modifier keys count as one; the Command keys count as Control
        static KeyCode Norm(KeyCode k)
        {
            // Maps every modifier to the left-hand key that the other checks compare against. For
            // example, RightAlt+K and LeftAlt+K give the same set.
            switch (k)
            {
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.RightControl:
                case KeyCode.RightCommand:
                case KeyCode.LeftCommand: return KeyCode.LeftControl;
                default: return k;
            }
        }

        static HashSet<KeyCode> SetOf(KeyboardShortcut ks)
        {
            HashSet<KeyCode> s = new HashSet<KeyCode>();
            if (ks.MainKey != KeyCode.None) s.Add(Norm(ks.MainKey));
            foreach (KeyCode k in ks.Modifiers) s.Add(Norm(k));
            return s;
        }

        // the shortcuts marked in the settings (cached, rebuilt when a key changes there; checked
        // every frame): a keyboard key has one job, so pressing one combination of a combined
        // shortcut must not also fire the mod's other shortcut with a smaller combination
        static List<HashSet<KeyCode>> sets;

        /// <summary>
        /// Builds the list on first use and again after any setting change. It adds one set per
        /// KeyboardShortcut entry and one single-key set per KeyCode entry that is not None, across
        /// every entry in the config file. A shortcut whose main key is None still adds its
        /// modifiers as a set.
        /// </summary>
        static List<HashSet<KeyCode>> AllSets()
        {
            if (sets != null) return sets;
            sets = new List<HashSet<KeyCode>>();
            // Uses Cfg rather than Config because this method is static.
            foreach (ConfigDefinition def in Cfg.Keys)
            {
                ConfigEntryBase entry = Cfg[def];
                if (entry.SettingType == typeof(KeyboardShortcut)) sets.Add(SetOf((KeyboardShortcut)entry.BoxedValue));
                else if (entry.SettingType == typeof(KeyCode) && (KeyCode)entry.BoxedValue != KeyCode.None) sets.Add(new HashSet<KeyCode> { Norm((KeyCode)entry.BoxedValue) });
            }
            return sets;
        }

        /// <summary>
        /// A shortcut without a main key never counts as held. Unlike Down, the main key here only
        /// has to be held, not pressed this frame.
        /// </summary>
        internal static bool KeysHeld(KeyboardShortcut ks) => ks.MainKey != KeyCode.None && ExactHeld(SetOf(ks));

        // one key on its own (the mini cursor key, for example)
        internal static bool KeyHeldExact(KeyCode k) => k != KeyCode.None && ExactHeld(new HashSet<KeyCode> { Norm(k) });

        // exactly these keys are down: none of the other modifiers (left and right count as one)
        // and no other mod shortcut whose keys are all held besides this one
        static bool ExactHeld(HashSet<KeyCode> keys)
        {
            // First test: every key of the set must be down, and KeyHeld accepts either side of a
            // modifier.
            foreach (KeyCode k in keys) if (!KeyHeld(k)) return false;
            // Second test: a Shift, Control or Alt that is down but not part of the set rejects
            // it. For example, Shift+Backspace does not count while Alt is also held.
            foreach (KeyCode m in new[] { KeyCode.LeftShift, KeyCode.LeftControl, KeyCode.LeftAlt })
                if (!keys.Contains(m) && KeyHeld(m)) return false;
            foreach (HashSet<KeyCode> s in AllSets())
            {
                // Sets of equal or smaller size are skipped, including the set itself and every
                // one-key KeyCode set, so a shortcut never blocks itself.
                if (s.Count <= keys.Count || !s.IsSupersetOf(keys)) continue;
                bool all = true;
                foreach (KeyCode k in s) if (!KeyHeld(k)) { all = false; break; }
                if (all) return false;
            }
            return true;
        }

        // the full shortcut, with the main key pressed now
        internal static bool Down(KeyboardShortcut ks) => ks.MainKey != KeyCode.None && Input.GetKeyDown(ks.MainKey) && ExactHeld(SetOf(ks));

        // Left and right keys count as each other; Left Control is also held by either Command key.
        internal static bool KeyHeld(KeyCode k)
        {
            // The key itself is tried first, then its partner. LeftControl also accepts
            // RightControl and both Command keys, while RightControl accepts only LeftControl. Any
            // other key with no match gives false.
            if (Input.GetKey(k)) return true;
            switch (k)
            {
                case KeyCode.LeftShift: return Input.GetKey(KeyCode.RightShift);
                case KeyCode.RightShift: return Input.GetKey(KeyCode.LeftShift);
                case KeyCode.LeftAlt: return Input.GetKey(KeyCode.RightAlt);
                case KeyCode.RightAlt: return Input.GetKey(KeyCode.LeftAlt);
                case KeyCode.LeftControl: return Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
                case KeyCode.RightControl: return Input.GetKey(KeyCode.LeftControl);
                default: return false;
            }
        }

        // a text field, chat, console or menu has the keyboard
        static bool Typing()
        {
            // Any one of these is enough. Update stops before the scrub wheel and the shortcut
            // chain when it is true, while the window keys above that point still work.
            return Dialog.Open || (Chat.instance != null && Chat.instance.HasFocus()) || global::Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();
        }

        /// <summary>
        /// Runs every frame in three stages. First comes the shutdown when the master switch is
        /// off. Then come the subsystem ticks and the keys of the open mod window. Last, when a
        /// player exists and nothing has the keyboard, come the scrub wheel and the shortcut chain.
        /// </summary>
        void Update()
        {
            Frame = Time.frameCount;
            // These shutdown steps run every frame while the switch is off. Each is guarded by a
            // state check, so once everything is closed they do nothing.
            if (!Enabled.Value)
            {
                if (Controls.Opened) Controls.Close();
                if (NudgePanel.Opened) NudgePanel.Close();
                if (ActorUi.Opened) ActorUi.Close();
                if (Actor.Active) Actor.UnBecome(false, false);
                // Cancel and Suspend run together whenever recordings are placed or a recording is
                // running.
                if (Instances.Any || Recorder.Recording)
                {
                    Recorder.Cancel(false);
                    Instances.Suspend();
                }
                return;
            }

            // These ticks run every enabled frame, before any key is read.
            Controls.Poll();
            Actor.Tick();
            ActorNet.Tick();
            GameUi.TickAnim();
            Dialog.Tick();
            Compat.Tick();
            // With playback off, placed recordings are suspended rather than ticked.
            if (PlaybackOn.Value) Instances.Tick(); else if (Instances.Any) Instances.Suspend();
            // Gets the frame's delta time, so its timing follows the game clock.
            Net.Tick(Time.deltaTime);

            Controls.Tick();

            // while one of the mod's windows is open, Esc and its own shortcut close it
            if (NudgePanel.Opened)
            {
                // Only the first open window in the order nudge panel, Recording Controls, Paid
                // Actor window, game-mode dialog has its keys handled this frame.
                NudgePanel.Tick();
                PassInput = true;
                // While NudgePanel.Typing is true, the Controls key is not read, so only Esc
                // closes the panel then.
                bool esc = Input.GetKeyDown(KeyCode.Escape), ctrl = !NudgePanel.Typing && Down(ControlsKey.Value);
                PassInput = false;
                if (esc || ctrl) NudgePanel.Close();
            }
            else if (Controls.IsOpen)
            {
                PassInput = true;
                bool esc = Input.GetKeyDown(KeyCode.Escape), ctrl = Down(ControlsKey.Value), export = Down(ExportSoundKey.Value);
                PassInput = false;
                // The sound export runs only when the list is not waiting for a key. The picked
                // recording must still be among the placed ones, otherwise a hint is shown
                // instead.
                if (export && !ControlsUi.Listening)
                {
                    if (ControlsUi.Sel != null && Instances.List.Contains(ControlsUi.Sel)) SoundExport.Run(ControlsUi.Sel);
                    else Toast("Pick a recording in the list first");
                }
                // While the list listens for a key, Esc only cancels that. Otherwise the Controls
                // key maximises the mini window or closes the full one, and Esc closes only the
                // full one. After a close Update returns, so the same press cannot reach
                // Controls.Open in the shortcut chain below.
                if (ControlsUi.Listening) { if (esc) ControlsUi.CancelListen(); }
                else if (ctrl) { if (Controls.Mini) Controls.Maximise(); else { Controls.Close(); return; } }
                else if (esc && !Controls.Mini) { Controls.Close(); return; }
            }
            else if (ActorUi.IsOpen)
            {
                ActorUi.Tick();
                PassInput = true;
                // Esc or the Paid Actor key closes the window. While it listens for a key, Esc
                // only cancels the listening.
                bool esc = Input.GetKeyDown(KeyCode.Escape), ctrl = Down(PaidActorKey.Value);
                PassInput = false;
                if (ActorUi.Listening) { if (esc) ActorUi.CancelListen(); }
                else if (esc || ctrl) ActorUi.Close();
            }
            else if (Dialog.Open && Dialog.GameMode)
            {
                PassInput = true;
                // Esc is passed to Dialog.Escape only for dialogs in game mode.
                bool esc = Input.GetKeyDown(KeyCode.Escape);
                PassInput = false;
                if (esc) Dialog.Escape();
            }

            // build menu deletion: hold the key set in the settings (Left Shift by default) and middle click a recording
            if (!Dialog.Open && Input.GetMouseButtonDown(2) && KeyHeld(BuildMenuDeleteKey.Value) && Hud.IsPieceSelectionVisible()) BuildMenu.TryDeleteHovered();

            // Checked after the window keys and the build menu deletion, so those still work while
            // chat, the console or a menu has the keyboard. Everything below needs a local player.
            if (Player.m_localPlayer == null || Typing()) return;

            // move the recorded character (the hammer ghost's marker) aside and back, without losing the ghost
            if (Down(BuildSwapKey.Value) && GhostScrub.Active) GhostScrub.ToggleBuildMode();

            // Only Shift and Alt, on either side, are checked; Control is not. This guards the
            // plain Start and Stop Recording keys at the end of the chain.
            bool modifier = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            // scrub placed recordings: hold the scrub keys and use the mouse wheel. On the hammer
            // ghost the same keys and wheel move the recording's ghost instead
            if (ScrubHeld)
            {
                PassInput = true;
                float scroll = Input.mouseScrollDelta.y;
                PassInput = false;
                // The hammer ghost is stepped with no admin check. Placed recordings are scrubbed
                // only when Admin.Deny() returns false, and only when the wheel actually moved.
                if (scroll != 0)
                {
                    if (GhostScrub.Active) GhostScrub.Step(scroll * ScrubStep.Value);
                    else if (!Admin.Deny()) Instances.Scrub(scroll * ScrubStep.Value);
                }
            }

            // An else-if chain: at most one shortcut acts per frame, the first here whose Down is
            // true. Because ExactHeld rejects extra modifiers and fully held supersets,
            // combinations sharing a main key compete only when exactly the same keys are held.
            if (Down(CharacterKey.Value))
            {
                // Writing the entry raises SettingChanged, which clears the cached key sets. They
                // are rebuilt at the next shortcut check.
                ShowCharacter.Value = !ShowCharacter.Value;
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, ShowCharacter.Value ? "Recorded characters: visible" : "Recorded characters: hidden");
            }
            else if (Down(MuteAllKey.Value)) Instances.ToggleAllSound();
            else if (Down(BlueprintKey.Value)) Compat.ExportSelected();
            else if (Down(MakeRealKey.Value)) { if (ToolsOn.Value && MakeRealOn.Value) MakeReal.Run(); }
            else if (Down(PaidActorKey.Value)) { if (ActorOn.Value) ActorUi.Open(); }
            else if (Down(UnbecomeKey.Value)) { if (Actor.Active) Actor.UnBecome(true, true); }
            else if (Down(ControlsKey.Value)) Controls.Open();
            else if (Down(GroupKey.Value))
            {
                // Acts only when Admin.Deny() returns false, on the group number picked in the
                // Recording Controls.
                if (!Admin.Deny()) Instances.GroupToggle(Controls.GroupSel);
            }
            else if (Down(ClearEffectsKey.Value))
            {
                // Reports the number removed, for example 'Cleared 3 effect(s)', including when it
                // is 0.
                int n = Cleanup.ClearEffects();
                Toast("Cleared " + n + " effect(s)");
            }
            else if (Down(UndoKey.Value)) Undo.Run(null);
            else if (Down(RedoKey.Value)) Undo.Redo(null);
            // remove everything (admins only): Shift+Backspace keeps Shift+Alt+Backspace for the effects
            else if (Down(RemoveAllKey.Value)) { if (!Admin.Deny()) Instances.StopAll(); }
            else if (Down(PlayPauseKey.Value)) { if (!Admin.Deny()) Instances.TogglePlay(); }
            // starting and stopping only without Shift or Alt held
            else if (!modifier && Input.GetKeyDown(RecordKey.Value)) Recorder.Start();
            else if (!modifier && Input.GetKeyDown(StopKey.Value)) Recorder.StopAndAsk();
        }

        /// <summary>
        /// Unity runs this after every Update of the frame and after animation has been evaluated,
        /// so Recorder.Sample reads this frame's pose. The icon redraw and the preview prebuild run
        /// only when a local player exists.
        /// </summary>
        void LateUpdate()
        {
            if (!Enabled.Value) return;
            Actor.LateTick();
            Classic.Tick();
            Recorder.Sample();
            GhostScrub.LateTick();
            if (Player.m_localPlayer != null) Library.RedrawIcons(4.0);
            if (Player.m_localPlayer != null) GhostScrub.PrebuildRun(3.0);
        }

        /// <summary>
        /// Unity calls this after a camera renders the scene. Path lines are drawn only when
        /// Building Tools and playback are both on.
        /// </summary>
        void OnRenderObject()
        {
            if (!Enabled.Value) return;
            if (ToolsOn.Value && PlaybackOn.Value) PathLines.Draw();
        }

        /// <summary>
        /// Unity can call this several times per frame, once per GUI event. The dialog is drawn
        /// first, then the Recording Controls.
        /// </summary>
        void OnGUI()
        {
            if (!Enabled.Value) return;
            Dialog.Draw();
            Controls.Draw();
        }
    }
}
