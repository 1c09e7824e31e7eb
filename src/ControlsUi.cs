/*
 * Builds and drives the Recording Controls window as one static class. Build recreates the whole
 * window content through GameUi for the current page (1: the list and timelines, 2: settings, 3:
 * shortcuts) or for the mini layout. Tick runs each frame: it applies wheel scrubbing, polls
 * shortcut recording, rebuilds when the placed list or its group numbers change, handles the arrow
 * keys and Space, and ends in Refresh, which updates colours, labels and eased positions without
 * rebuilding. Picks live in Sel (the one recording the timelines follow) and Chosen (a multi-pick
 * set); Targets, SetOf and ForChosen turn them into the recordings an action touches. The list
 * order comes from a groups file beside the recordings: Sorted merges it with Instances.List,
 * MakeSlots turns the result into header and recording rows, and the drag handlers regroup
 * recordings or move whole groups and save the order back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using GUIFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Quariza.ContentTools
{
    // 'Recording Controls': a window for placed recordings. The top pick list
    // chooses one placed recording; everything below works on it. A fixed title
    // with the close button, and a thin strip on the right with a scroll thumb
    // that coasts the list more with each wheel notch.
    internal static class ControlsUi
    {
        /// <summary>
        /// Mirrors GameUi.Visible; the window keeps no visibility flag of its own.
        /// </summary>
        public static bool Shown { get { return GameUi.Visible; } }

        // True while the big Recording Controls page (page 1) is open: the Space key
        // only works there.
        internal static bool OnPageOne
        {
            // The mini window never counts as page one, even though _page still holds 1 while it
            // is shown: the mini build never changes _page.
            get { return _page == 1 && !Controls.Mini; }
        }

        const float MiniH = 381f;
        /// <summary>
        /// Stays null until the first mini build, which computes a start position. Every drag of
        /// the mini window overwrites it through the WindowDrag.Moved callback set in Build, so the
        /// mini window comes back where it was left.
        /// </summary>
        static Vector2? _miniPos;   // where the mini window was dragged to
        /// <summary>
        /// Height of one list row in window units. The list converts to screen units by multiplying
        /// by 0.55, so one row is 47.45 × 0.55 ≈ 26.1 on screen; _bodyH, the wheel step, Arrows and
        /// GroupDropPoint all use that conversion.
        /// </summary>
        const float RowH = 47.45f;
        /// <summary>
        /// Both timelines share this left edge and width. Refresh maps a 0–1 fraction f to a thumb
        /// x of f × TrackW − 27, which centres the 54-wide thumb on the point.
        /// </summary>
        const float TrackX = 610f;
        const float TrackW = 1358f;
        const float ListX = 32.6f;
        /// <summary>
        /// Gold colour code inserted as a rich-text colour tag, used to highlight key names and
        /// labels inside the help lines.
        /// </summary>
        const string Hi = "#F9B52A";

        /// <summary>
        /// Widgets of the current build that Refresh rewrites each frame. Build sets them to null
        /// on pages 2 and 3 and under the ramp editor, so Refresh skips them whenever they were not
        /// built.
        /// </summary>
        static TMP_Text _selName, _groupPause;
        static Image _dotLink, _dotMove, _thumbIcon, _marker;
        static RectTransform _thumb, _markerRt;
        static GuiInputField _groupField;
        static ScrollRect _scroll;

        // Text sizes, worked out once per build.
        static float _head, _body, _tog, _btn;

        /// <summary>
        /// The single picked recording that the timelines, Go To and Place At Start work on; it may
        /// be null. A recording can leave Instances.List at any time, so many uses check
        /// Instances.List.Contains(Sel) first, and Refresh sets Sel to null once it is gone.
        /// </summary>
        public static Placed Sel;
        /// <summary>
        /// When on and Sel has a group number, Targets, TogglePlayTargets and SpaceKey widen Sel to
        /// every placed recording of that group.
        /// </summary>
        public static bool GroupLink;

        // The pick list under the picked recording's name.
        static bool _drop;
        /// <summary>
        /// Index into _shown of the first recording in the pick list. The wheel changes it, and
        /// DropList clamps it so the last page of the list stays full.
        /// </summary>
        static int _dropOff;

        /// <summary>
        /// Shared by the TS column heading and every row's speed box, so both show the same help.
        /// </summary>
        const string TsTip = "Time scale of this recording: how fast it plays. 1 is the speed it was recorded at. Above 1 speeds it up, below 1 slows it down (0.5 is half speed). A positive number plays it forward, a negative number plays it backwards. Turn the mouse wheel or use the shortcuts to change it. Double click for the speed ramping. A purple box means a speed ramp exists: its numbers are then the speed and this box is only the speed the ramp starts from. Up to 10 forward or backwards.";

        // The placed recordings in the order the list shows them.
        static List<Placed> _shown = new List<Placed>();
        // The list as it was when the rows were built, to notice changes.
        static readonly List<Placed> _src = new List<Placed>();

        // Eased positions of the scrub thumb and the start marker. They glide to
        // where the recording is, so wheel scrubbing and playback slide instead of
        // jumping. -1 means not drawn yet.
        static float _thumbShown = -1f;
        /// <summary>
        /// Refresh passes these through Ease each frame; Build resets both to -1, so the first
        /// frame after a build places them directly.
        /// </summary>
        static float _markShown = -1f;

        // The scroll position the mouse wheel is heading for. The list glides there,
        // so each notch eases into the next one and a fast spin builds real speed.
        // -1 means nothing is scheduled.
        static float _scrollTarget = -1f;
        /// <summary>
        /// The normalized position this class last wrote to the ScrollRect. If the real position
        /// differs from it by more than 0.002, something else (the scrollbar, a clamp) moved the
        /// list, and Refresh cancels the glide.
        /// </summary>
        static float _scrollSet = -1f;

        // 1 = the recordings with their timelines, 2 = the settings, 3 = the
        // keyboard shortcuts.
        static int _page = 1;

        // The saved ramps pick list on the settings page.
        static bool _ramps;
        /// <summary>
        /// Index of the first saved-ramp row shown in the settings pick list; the wheel changes it
        /// and ManageRamps clamps it.
        /// </summary>
        static int _rampsOff;
        /// <summary>
        /// Layout of the saved ramps pick list, in the settings column's own units: its left edge,
        /// its width and the height of one row.
        /// </summary>
        const float RampsX = 330f;
        const float RampsW = 373f;
        const float RampsRow = 44f;
        const float RampsFit = 6f;
        // On: the lower timeline can move the starting frame of a locked recording.
        public static bool MoveLock = true;
        internal static readonly Color Violet = new Color(0.729f, 0.51f, 1f, 1f); // #BA82FF, TS ramp boxes

        /// <summary>
        /// Dark translucent fill drawn behind the panels of pages 2 and 3.
        /// </summary>
        internal static readonly Color PanelTint = new Color(0.020f, 0.014f, 0.010f, 0.55f);

        // Page 2: the settings.
        const float S2H = 1066f;   // visible height of the settings page, in the window's own units
        const float S2Pitch = 103f; // height of one setting row
        // Page 3 layout, in the window's own units.
        const float K3X = 33f;
        const float K3Y = 232f;
        const float K3W = 1915f;
        const float K3H = 1056f;
        const float K3Pitch = 96.6f;   // height of one shortcut row
        const float K3Top = 18f;       // first row starts below the column heads
        /// <summary>
        /// The scrolling row container and the scrollbar handle of page 3. BuildShortcuts replaces
        /// them on every build, and Refresh3 moves them.
        /// </summary>
        static RectTransform _k3Content, _k3Handle;
        static TMP_Text _k3Head;
        /// <summary>
        /// _k3Scroll is the offset now shown, _k3Target is where the wheel or the bar wants it, and
        /// _k3Max is the largest offset. Refresh3 eases the first toward the second.
        /// </summary>
        static float _k3Scroll, _k3Target, _k3Max;
        static float _k3MsgAt;       // when the last message appeared, so it can go back to the intro
        static string _k3Msg;        // last thing the player did: Saved / cancelled / error text
        static ConfigEntryBase _listen; // the shortcut being recorded, null when none
        static int _listenFrame;     // frame the recording started
        /// <summary>
        /// One entry per config-backed row on page 3, so Refresh3 can change a row's key text and
        /// colour without a rebuild.
        /// </summary>
        static readonly List<KeyRow> KeyRows = new List<KeyRow>();
        // Keys pressed so far while recording one shortcut, and the set that counts.
        static readonly List<KeyCode> Raw = new List<KeyCode>();
        static readonly List<KeyCode> ComboKeys = new List<KeyCode>();
        /// <summary>
        /// Every keyboard KeyCode below Mouse0 except None and Escape. PollKeys builds it on first
        /// use and keeps it for the rest of the session.
        /// </summary>
        static KeyCode[] _keyList;
        /// <summary>
        /// Shown in the page 3 heading whenever no recent message replaces it.
        /// </summary>
        const string K3Intro = "All of my mod's keybinds are listed here, for easily changing things.";

        internal static readonly HashSet<Placed> Chosen = new HashSet<Placed>(); // recordings picked together with Ctrl/Cmd+click or a dragged box

        // The recording folder shown in the first shortcut row, kept up to date by the refresh.
        static TMP_Text _folderText;

        // After a drag (mouse moved between rows) the click that follows must NOT also
        // pick a row: Unity sends a click even then. A click within this many frames of
        // a drop ending is ignored.
        static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// DragEnd stores Time.frameCount here, and JustDragged is true on that frame and the next
        /// two. The start value of -10 keeps JustDragged false before any drag has happened.
        /// </summary>
        static int _dragEndFrame = -10;

        /// <summary>
        /// GroupSig() as it was at the last Sorted. Changed compares against it, so a changed group
        /// number triggers a rebuild even when the list of recordings is the same.
        /// </summary>
        static int _groupSig;
        static Placed _dropRow;     // row the floating name is over: swap target
        static bool _overRow;       // the mouse is over a row (drops then do nothing outside a row)
        static int _dragMode;                  // 0 none, 1 list recording, 2 rectangle, 3 group header
        static List<Placed> _dragSet = new List<Placed>(); // recordings carried by the dragged name
        static RectTransform _listInner;       // the panel the floating name lives in
        static GameObject _ghost;              // the floating name
        static GameObject _rectGo;             // the drag rectangle
        static HashSet<Placed> _rectBase = new HashSet<Placed>(); // the selection a Ctrl drag extends
        static Vector2 _rectStart;             // drag rectangle start, in the panel's space
        static int _dropGroup;                 // group header the floating name is over
        static int _renaming;                  // group whose name is being typed, 0 when none
        static GuiInputField _renameField;
        static RectTransform _listBody;        // the moving rows
        /// <summary>
        /// The header hit by the previous click. A second click only counts as a double click when
        /// it lands on this same header within 0.4 s.
        /// </summary>
        static int _lastHeadGroup;
        /// <summary>
        /// LoadLayout rereads the file only when SidePath returns a different path from this one,
        /// so the same path keeps the layout held in memory.
        /// </summary>
        static string _layoutWorld;            // the groups file the layout was read from
        static int _dragGroup;                 // group carried by a header drag
        static GameObject _insLine;            // where a dragged group will land

        /// <summary>
        /// Translucent gold shown behind the row or group header under a dragged name.
        /// </summary>
        static readonly Color DropCol = new Color(0.976f, 0.71f, 0.165f, 0.28f);
        /// <summary>
        /// Group g &gt; 0 uses entry (g − 1) mod 8, so group 1 and group 9 share the first colour.
        /// GroupColor returns clear for group 0 and below.
        /// </summary>
        static readonly Color[] GroupCols =
        {
            new Color(0.976f, 0.71f, 0.165f, 1f),
            new Color(0.33f, 0.78f, 0.98f, 1f),
            new Color(0.55f, 0.88f, 0.4f, 1f),
            new Color(0.95f, 0.45f, 0.55f, 1f),
            new Color(0.729f, 0.51f, 1f, 1f),
            new Color(0.96f, 0.6f, 0.3f, 1f),
            new Color(0.4f, 0.9f, 0.8f, 1f),
            new Color(0.9f, 0.85f, 0.5f, 1f),
        };

        // The view is one fixed area; the recording rows and any extra space
        // below them live in their own object which the mask moves behind. When
        // nothing overflows it settles at one end and the bar and wheel do
        // nothing.
        // The visible area and the full height of the rows, in the screen's
        // units. The scroll wheel moves the rows one row per notch, clamped at
        // the very top and the very bottom.
        static float _viewH, _bodyH, _dropY, _rowSize, _numSize;
        /// <summary>
        /// Page 2's scroll state, handled the same way as page 3's: the content and handle, then
        /// the shown offset, the target and the maximum, eased by Refresh2.
        /// </summary>
        static RectTransform _s2Content, _s2Handle;
        static float _s2Scroll, _s2Target, _s2Max;
        static bool _dragScrub, _thumbPress;   // scrubbing with drag and wheel; clicking the round button starts or stops
        static float _pressFrac, _dragFrac, _scrubPend; // where a press on the scrub timeline landed; drag-held value the sliding thumb follows; wheel scrubbing not yet applied

        // What the timelines and the round button work on: the chosen set, else the
        // picked recording (with its group when linked), else every placed recording.
        static List<Placed> Targets()
        {
            // An empty list is returned when nothing is placed, so callers that loop over it
            // simply do nothing.
            List<Placed> l = new List<Placed>();
            // A non-empty Chosen wins. ChosenList keeps only recordings still in Instances.List,
            // so a set whose members were all removed falls through to Sel.
            if (Chosen.Count > 0)
            {
                l = ChosenList();
                if (l.Count > 0) return l;
            }
            // A Sel that was removed counts as no pick. With no valid pick the result is every
            // placed recording, which is how scrubbing with nothing picked moves everything.
            if (Sel != null && Instances.List.Contains(Sel))
            {
                if (GroupLink && Sel.Group != 0)
                {
                    foreach (Placed p in Instances.List) if (p.Group == Sel.Group) l.Add(p);
                }
                else l.Add(Sel);
            }
            else l.AddRange(Instances.List);
            return l;
        }

        // The recording the scrub thumb shows.
        static Placed Reference()
        {
            // The chosen set decides the thumb only when Sel is not part of it; when Sel is one of
            // the chosen, its own time is shown. ChosenList is in Instances.List order, so l[0] is
            // the first member of the set in that order.
            if (Chosen.Count > 0 && (Sel == null || !Chosen.Contains(Sel)))
            {
                List<Placed> l = ChosenList();
                if (l.Count > 0) return l[0];
            }
            if (Sel != null && Instances.List.Contains(Sel)) return Sel;
            return Instances.List.Count > 0 ? Instances.List[0] : null;
        }

        /// <summary>
        /// Stops at the first recording whose Inst.On is set. Refresh uses the result to show the
        /// Play or the Pause icon on the scrub thumb.
        /// </summary>
        static bool AnyPlaying(List<Placed> l)
        {
            foreach (Placed p in l) if (p.Inst.On) return true;
            return false;
        }

        static void TogglePlayTargets()
        {
            // Follows the same precedence as Targets, but each case has its own Instances call:
            // ToggleMany for the chosen set, TogglePlay with no valid pick, GroupToggle for a
            // linked group, and TogglePause for one recording. Without permission, or with nothing
            // placed, it does nothing.
            if (!Admin.CanChange || !Instances.Any) return;
            if (Chosen.Count > 0)
            {
                List<Placed> l = ChosenList();
                if (l.Count > 0) { Instances.ToggleMany(l); return; }
            }
            if (Sel == null || !Instances.List.Contains(Sel)) { Instances.TogglePlay(); return; }
            if (GroupLink && Sel.Group != 0) { Instances.GroupToggle(Sel.Group); return; }
            Instances.TogglePause(Sel);
        }

        /// <summary>
        /// f is a 0–1 fraction of the track, and each target seeks to that fraction of its own
        /// duration. With f = 0.25, a 10 s recording goes to 2.5 s and a 40 s one to 10 s.
        /// _dragFrac keeps f so the thumb can follow the cursor without waiting for the recordings.
        /// </summary>
        static void SeekFrac(float f)
        {
            _dragFrac = f;
            foreach (Placed p in Targets()) p.Inst.SeekTo(f * p.Inst.Duration);
        }

        /// <summary>
        /// Modifiers come first, each followed by "+", then the main key. LeftShift and LeftAlt
        /// with O give "Shift+Alt+o", because Key lower-cases single-character names.
        /// </summary>
        static string Combo(KeyboardShortcut ks)
        {
            string s = "";
            foreach (KeyCode k in ks.Modifiers) s = s + Key(k) + "+";
            return s + Key(ks.MainKey);
        }

        /// <summary>
        /// Left and right variants of a modifier share one name. Other keys use their enum name
        /// with the "Alpha" prefix of the top-row digits cut off.
        /// </summary>
        static string Key(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.RightShift:
                case KeyCode.LeftShift:
                    return "Shift";
                case KeyCode.RightAlt:
                case KeyCode.LeftAlt:
                    return "Alt";
                case KeyCode.RightControl:
                case KeyCode.LeftControl:
                    return "Ctrl";
                case KeyCode.RightCommand:
                case KeyCode.LeftCommand:
                    return "Cmd";
            }
            // Alpha5 becomes "5", A becomes "a", and longer names such as Space stay as they are.
            // KeyName upper-cases single characters again for page 3.
            string s = k.ToString();
            if (s.StartsWith("Alpha")) s = s.Substring(5);
            return s.Length != 1 ? s : s.ToLowerInvariant();
        }

        public static void Build()
        {
            // Sorted reads and rewrites the saved order. A picked or chosen recording that is no
            // longer shown is dropped here, so neither can point at a recording without a row.
            _shown = Sorted();
            if (Sel != null && !_shown.Contains(Sel)) Sel = null;
            Chosen.RemoveWhere(q => !_shown.Contains(q));
            // Must run after _shown is set and before BuildList, which sizes the rows area from
            // _slots.Count.
            MakeSlots();
            // BuildRow refills Rows. Clearing it here keeps Refresh from updating rows of the
            // previous build, and leaves it empty on pages without the list.
            Rows.Clear();
            bool mini = Controls.Mini;
            // Leaving page 3, or switching to the mini window, abandons a shortcut being recorded,
            // so PollKeys stops listening.
            if (_page != 3 || mini) _listen = null;
            // The mini and big windows each keep their own size setting. s is a percentage, as the
            // mini position formula (h × s / 100) shows.
            ConfigEntry<int> scale = mini ? Plugin.MiniScale : Plugin.ControlsScale;
            float s = scale.Value;
            float h = mini ? 209.55f : GameUi.H;
            Vector2? pos = null;
            if (mini)
            {
                // The first mini open puts it at x 0 and y = half the parent height − half the
                // scaled height − 40. With a parent 1080 high, h 209.55 and s 100, that is 540 −
                // 104.775 − 40 ≈ 395.2.
                if (!_miniPos.HasValue)
                {
                    Rect pr = GameUi.ParentRect;
                    _miniPos = new Vector2(0f, pr.height * 0.5f - h * s / 100f * 0.5f - 40f);
                }
                pos = _miniPos;
            }
            // pos stays null for the big window, so only the mini window uses the stored position.
            // The mini window alone gets the small background picture.
            GameUi.Begin(GameUi.W, h, s, mini ? Art.BgSmall : null, pos, scale, Build);
            GameUi.WindowDrag.Enabled = mini;
            // Each drag of the mini window stores where it ended, so later builds keep it there.
            GameUi.WindowDrag.Moved = v => _miniPos = v;
            Transform c = GameUi.Content;
            InitSizes();
            // Eased positions and the scroll glide restart at -1 on every build, so the first
            // Refresh snaps the thumb, the marker and the list to their true places instead of
            // easing from values of the previous widgets.
            _thumbShown = _markShown = _scrollTarget = _scrollSet = -1f;

            // The mini layout has only the title, the close button, the timelines moved up by 833
            // units and the pick list. It builds no page buttons, list, group controls or toggles.
            if (mini)
            {
                GameUi.Title(c, "MINI RECORDING CONTROLS", true, 110.4f);
                GameUi.CloseButton(c, Controls.Close, "+", Controls.Maximise, 28f, "Closes this window. The recordings keep playing.", "Makes this window big again.");
                BuildTimelines(c, -833f);
                DropList(c);
                Refresh();
                return;
            }

            GameUi.Title(c, "RECORDING CONTROLS", false, 82.4f);
            GameUi.CloseButton(c, Controls.Close, "-", Controls.Minimise, 0f, "Closes this window. The recordings keep playing.", "Makes this window small: it stays on top while you play, a pick list lets you choose a recording.");
            PageButtons(c);

            // Pages 2 and 3 clear the page-1 widget references, so Refresh, which still runs its
            // shared part on page 2, skips them. The recording pick list is closed as well.
            if (_page != 1)
            {
                _drop = false;
                _selName = null; _groupPause = null; _groupField = null;
                _marker = null; _thumbIcon = null; _dotMove = null; _dotLink = null;
                _markerRt = null; _thumb = null; _scroll = null;
                if (_page == 2) { BuildSettings(c); return; }
                BuildShortcuts(c);
                return;
            }

            // While the ramp editor is active it replaces the whole page-1 content, so the same
            // references are cleared for the same reason.
            if (RampUi.Active)
            {
                _selName = null; _groupPause = null; _groupField = null;
                _marker = null; _thumbIcon = null; _dotMove = null; _dotLink = null;
                _markerRt = null; _thumb = null; _scroll = null;
                RampUi.Build(c);
                return;
            }

            // The TS heading, its tooltip and each row's speed box exist only while the time scale
            // option is on; a missing config entry counts as off.
            bool ts = Plugin.TimeScaleOn != null && Plugin.TimeScaleOn.Value;
            GameUi.Put(c, "Recording Names", _head, GameUi.White, 33f, 182f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Delete", _head, GameUi.White, 861f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Invis", _head, GameUi.White, 972f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Lock", _head, GameUi.White, 1068f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            if (ts) GameUi.Put(c, "TS", _head, GameUi.White, 1177f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Group", _head, GameUi.White, 1294f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Delay", _head, GameUi.White, 1410f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Order", _head, GameUi.White, 1527f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(c, "Animation controls", _head, GameUi.White, 1769f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);

            // Invisible hover areas over each heading that carry its tooltip; the null action
            // means clicking them does nothing.
            GameUi.Hit(c, 33f, 150f, 300f, 46f, "The recordings placed in the world. Click one to pick it: the timelines below then work on it.", null);
            GameUi.Hit(c, 800f, 150f, 120f, 46f, "Pick a recording, then click the X in its row to remove it. The undo shortcut brings it back.", null);
            GameUi.Hit(c, 925f, 150f, 94f, 46f, "On: the recording plays but you cannot see it.", null);
            GameUi.Hit(c, 1024f, 150f, 88f, 46f, "On: the point you scrubbed to becomes the frame the recording starts from every time it plays.", null);
            if (ts) GameUi.Hit(c, 1120f, 150f, 114f, 46f, TsTip, null);
            GameUi.Hit(c, 1240f, 150f, 108f, 46f, "The group number of the recording. Recordings of one group can be played, paused and reset together.", null);
            GameUi.Hit(c, 1358f, 150f, 104f, 46f, "Seconds the recording waits before every pass.", null);
            GameUi.Hit(c, 1472f, 150f, 110f, 46f, "Play order. Recordings without a number start first, then 1, then 2 and so on, each when the one before has finished.", null);
            GameUi.Hit(c, 1590f, 150f, 360f, 46f, "Reset sends a recording back to its first frame. Play / Pause starts or stops it.", null);

            // Order matters. BuildList needs the slots made by MakeSlots, and DropList needs the
            // _dropY that DropButton sets inside BuildTimelines. DropList comes last, so its box
            // is the newest child and draws over the widgets built before it.
            BuildList(c);
            BuildGroupControls(c);
            BuildTimelines(c, 0f);
            BuildToggles(c);
            DropList(c);
            // Fills colours, texts and positions right away, so a new build never shows default
            // values for a frame.
            Refresh();
        }

        /// <summary>
        /// Expose the text sizes worked out by InitSizes to the rest of the assembly.
        /// </summary>
        internal static float HeadSize { get { return _head; } }
        internal static float BodySize { get { return _body; } }
        internal static float BtnSize { get { return _btn; } }
        internal static float NoteSize { get { return _tog; } }

        internal static void InitSizes()
        {
            // Each size is whatever makes its sample text fit the given width in window units, so
            // the four sizes follow the font in use and stay in proportion to each other.
            _head = GameUi.SizeFor("Recording Names", 275.5f, FontStyles.Normal, false);
            _body = GameUi.SizeFor("Lock: This will make the scrubbed point the new starting point.", 800f, FontStyles.Normal, false);
            _tog = GameUi.SizeFor("Turning this on will scrub the group", 457f, FontStyles.Normal, false);
            _btn = GameUi.SizeFor("Reset", 64.5f, FontStyles.Normal, false);
        }

        /// <summary>
        /// Thin wrapper that passes every argument on to GameUi.Rect.
        /// </summary>
        internal static GameObject Plain(Transform parent, string name, float x, float y, float w, float h, Color color, bool raycast)
        {
            return GameUi.Rect(parent, name, x, y, w, h, color, raycast);
        }

        // A text that wraps inside its width, top-left anchored.
        static TMP_Text Wrap(Transform c, string text, float x, float baseline, float w, float size)
        {
            // Put places a one-line text; the lines below turn it into a wrapping box whose
            // top-left corner is the anchor point.
            TMP_Text t = GameUi.Put(c, text, size, GameUi.White, x, baseline, TextAlignmentOptions.Left, FontStyles.Normal, false, w);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.alignment = TextAlignmentOptions.TopLeft;
            RectTransform rt = t.rectTransform;
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w * 0.55f, 49.5f);
            // Window units become screen units with × 0.55, and the top edge is lifted about one
            // font size above the baseline. For x 891 and baseline 1222 the anchored position is
            // (490.05, −(672.1 − 0.95 × size)).
            rt.anchoredPosition = new Vector2(x * 0.55f, -(baseline * 0.55f - size * 0.95f));
            return t;
        }

        static void BuildList(Transform c)
        {
            // An outer white rectangle holds an inner panel inset by GameUi.Stretch, which leaves
            // a thin frame. The inner panel takes raycasts, so clicks and drags on the empty part
            // of the list reach it.
            GameObject inner = Plain(Plain(c, "List", 31.5f, 203f, 1936f, 592f, GameUi.White, false).transform, "In", 0f, 0f, 1936f, 592f, GameUi.Panel, true);
            GameUi.Stretch((RectTransform)inner.transform, 1.1f, 1.1f, 1.1f, 1.1f);
            // Drag rectangles and the floating name are positioned in this panel's space. Its
            // ListPointer has no P and G 0, so a drag from empty space always starts a rectangle.
            _listInner = (RectTransform)inner.transform;
            inner.AddComponent<ListPointer>();
            // A black strip behind the scrollbar's place, drawn even when no scrollbar is made.
            Plain(inner.transform, "Strip", 1917f, 5f, 12f, 578f, GameUi.Black, false);

            // The view masks its children and is the ScrollRect viewport; the rows object below
            // hangs from its top edge.
            GameObject view = new GameObject("View", typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect));
            view.transform.SetParent(inner.transform, false);
            RectTransform vt = (RectTransform)view.transform;
            GameUi.Stretch(vt, 0f, 0f, 0f, 0f);

            GameObject rowsGo = new GameObject("Rows", typeof(RectTransform));
            rowsGo.transform.SetParent(view.transform, false);
            RectTransform rt = (RectTransform)rowsGo.transform;
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            // _viewH is the visible height in screen units. _bodyH is every slot plus 14 units of
            // padding, times 0.55: 20 slots give (20 × 47.45 + 14) × 0.55 = 529.65, which
            // overflows 323.4, while 10 slots give 268.675 and fit.
            _viewH = 323.4f;
            _bodyH = (_slots.Count * RowH + 14f) * 0.55f;
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, Mathf.Max(_bodyH, _viewH));

            ScrollRect sr = view.GetComponent<ScrollRect>();
            sr.viewport = vt;
            sr.content = rt;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            // Sensitivity 0 switches off the ScrollRect's own wheel handling; the AddWheel
            // callback below is the only wheel path.
            sr.scrollSensitivity = 0f;
            _scroll = sr;
            _listBody = rt;

            // A scrollbar is made only when the rows overflow; otherwise the list cannot scroll at
            // all.
            if (_bodyH > _viewH)
            {
                GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Scrollbar));
                bar.transform.SetParent(inner.transform, false);
                GameUi.PlaceD((RectTransform)bar.transform, 1917f, 5f, 12f, 578f);
                bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
                GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                handle.transform.SetParent(bar.transform, false);
                RectTransform ht = (RectTransform)handle.transform;
                GameUi.Stretch(ht, 1.375f, 1.375f, 1.375f, 1.375f);
                Image hi = handle.GetComponent<Image>();
                hi.color = GameUi.Gold;
                Scrollbar sb = bar.GetComponent<Scrollbar>();
                sb.handleRect = ht;
                sb.targetGraphic = hi;
                // Bottom-to-top matches the ScrollRect's vertical normalized position, where 1 is
                // the top.
                sb.direction = Scrollbar.Direction.BottomToTop;
                sr.verticalScrollbar = sb;
                sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            }
            // Each build starts at the top, and _scrollSet records that value so the first glide
            // check does not mistake it for a scroll from elsewhere.
            sr.verticalNormalizedPosition = 1f;
            _scrollSet = 1f;

            // One row per wheel notch, gliding there.
            float range = Mathf.Max(1f, _bodyH - _viewH);
            // range is the scrollable distance in screen units, kept at least 1 so the division
            // below can never be by zero.
            GameUi.AddWheel(vt, dir =>
            {
                if (_bodyH <= _viewH) return;
                // Each notch adds one row as a fraction of range, starting from the pending target
                // while a glide runs, so fast spins add up. With range 206.25, one notch is
                // 26.0975 / 206.25 ≈ 0.127; positive dir raises the normalized position and moves
                // the view up.
                _scrollTarget = Mathf.Clamp01((_scrollTarget >= 0f ? _scrollTarget : sr.verticalNormalizedPosition) + dir * (RowH * 0.55f) / range);
            });

            // A click on the empty part of the rows picks nothing.
            Button clear = inner.AddComponent<Button>();
            // No colour transition, so the panel's look does not change when it is pressed.
            clear.transition = Selectable.Transition.None;
            clear.onClick.AddListener(() =>
            {
                // A click that ends a drag is ignored, so finishing a rectangle or a move on empty
                // space does not wipe the pick it just made.
                if (JustDragged) return;
                Sel = null;
                Chosen.Clear();
            });

            // Each slot sits RowH below the one before, starting 10 units down; Arrows and
            // GroupDropPoint undo this placement with the same numbers.
            for (int i = 0; i < _slots.Count; i++)
            {
                // A slot without a recording is a group header.
                if (_slots[i].P == null) BuildHead(rowsGo.transform, _slots[i].G, 10f + i * RowH);
                else BuildRow(rowsGo.transform, _slots[i].P, 10f + i * RowH);
            }
        }

        // Shortcut clicks on a recording: the mute key with a right click, the freeze
        // key with a left click. True when the click is used up (a right click always is).
        static bool ListClick(Placed p, PointerEventData.InputButton button)
        {
            // Each shortcut needs its own button: the mute key counts only with a right click, the
            // freeze key only with a left click.
            if (button == PointerEventData.InputButton.Right && Plugin.KeyHeldExact(Plugin.MuteClickKey.Value))
            {
                Instances.ToggleMute(p);
                return true;
            }
            if (button == PointerEventData.InputButton.Left && Plugin.KeyHeldExact(Plugin.FreezeClickKey.Value))
            {
                Instances.ToggleStill(p);
                return true;
            }
            // A right click without the mute key still counts as used, so right clicks never pick
            // a row. A left click without the freeze key returns false and goes on as a normal
            // pick.
            return button == PointerEventData.InputButton.Right;
        }

        // Frozen names are red, muted ones blue, both pulse between the two.
        static Color NameColor(Placed p, bool picked)
        {
            // When a recording is both frozen and muted, a sine of unscaled time at 2.2 rad/s
            // swings the blend between 0 and 1, one full pulse about every 2.9 s (2π / 2.2).
            // Unscaled time keeps it pulsing while game time is slowed or stopped.
            if (p.Inst.Still && p.Inst.Muted)
                return Color.Lerp(GameUi.Frozen, GameUi.Muted, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f));
            if (p.Inst.Still) return GameUi.Frozen;
            if (p.Inst.Muted) return GameUi.Muted;
            return picked ? GameUi.Green : GameUi.White;
        }

        static void BuildRow(Transform body, Placed p, float y)
        {
            // The Row keeps references to this recording's widgets, so Refresh can update them
            // every frame without rebuilding.
            Row row = new Row { P = p };
            Rows.Add(row);

            // The clear background covers the whole row and takes raycasts; it carries the click,
            // double click and drag handlers.
            GameObject bg = Plain(body, "Row", 8f, y, 1900f, RowH, Color.clear, true);
            row.Bg = bg.GetComponent<Image>();
            ClickRelay relay = bg.AddComponent<ClickRelay>();
            relay.On = btn => ListRowClick(p, btn);
            // A double left click drops the chosen set, picks this recording and opens its ramp
            // editor. Like single clicks, it is ignored right after a drag.
            relay.Double = () =>
            {
                if (JustDragged) return;
                Chosen.Clear();
                Sel = p;
                OpenRamp(p);
            };
            // With P set, a drag from this row either moves the name or draws a rectangle;
            // DragBegin decides by where the press landed.
            bg.AddComponent<ListPointer>().P = p;

            GameObject bar = Plain(body, "GroupBar", 1f, y + 5f, 5f, 37.45f, Color.clear, false);
            row.Bar = bar.GetComponent<Image>();

            // Rich text is off so a name containing tags shows literally. The width is then cut to
            // 429 so long names end in an ellipsis before the other columns.
            row.Name = GameUi.Put(body, p.Rec.Meta.Name, _body, GameUi.White, 14f, y + 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, 840f);
            row.Name.richText = false;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            row.Name.rectTransform.sizeDelta = new Vector2(429f, row.Name.rectTransform.sizeDelta.y);

            GameObject del = Plain(body, "Delete", 788.4f, y, 80f, RowH, Color.clear, true);
            Button db = del.AddComponent<Button>();
            db.transition = Selectable.Transition.None;
            // Acts on SetOf(p): the whole chosen set when p belongs to it, else p alone. Each
            // recording leaves Sel and Chosen before RemoveUndoable, so neither keeps pointing at
            // a removed recording.
            db.onClick.AddListener(() =>
            {
                if (!Admin.CanChange) { Admin.Deny(); return; }
                foreach (Placed q in SetOf(p))
                {
                    if (Sel == q) Sel = null;
                    Chosen.Remove(q);
                    Instances.RemoveUndoable(q);
                }
            });
            GameUi.Put(del.transform, "X", _head * 0.8f, GameUi.Orange, 40f, 31f, TextAlignmentOptions.Center, FontStyles.Normal, false, 80f).fontStyle = FontStyles.Bold;
            // The fade flag ties the X to the NeedChange condition that Refresh passes to
            // GameUi.ApplyFades.
            GameUi.AddFade(del, GameUi.NeedChange);
            row.Del = del;
            GameUi.Tip(del.transform, "Removes this recording from the world. The undo shortcut brings it back.", 0f);
            GameUi.Tip(bg.transform, "Click to pick this recording: the timelines then work on it. Click again to pick none. Hold Ctrl (Cmd on a Mac) and click to pick several, or drag a box over the empty part of the rows: a setting changed on one of them changes all of them, and so do the timelines, Space and the buttons. Drag a name onto another recording to put them in one group (onto the empty part of the list to take them out of it). Hold Shift and left click to freeze it (red name). Hold Shift and right click to mute it (blue name). Do the same again to undo it.", 0f);

            // Both dots read p's value, flip it and give that one value to the whole set. A mixed
            // set therefore ends up all on or all off, rather than each member flipping its own
            // state.
            row.Invis = GameUi.DotButton(body, 939.4f, y + 23.725f, p.Invis, () =>
            {
                bool v = !p.Invis;
                ForChosen(p, q => Instances.SetInvis(q, v));
            }, 0, "On: this recording plays but you cannot see it.");
            row.Lock = GameUi.DotButton(body, 1035.4f, y + 23.725f, p.LoopFrom, () =>
            {
                bool v = !p.LoopFrom;
                ForChosen(p, q => Instances.SetLoopFrom(q, v));
            }, GameUi.NeedChange, "On: the point you scrubbed to becomes the frame this recording starts from every time it plays.");

            // Typed or wheeled changes of the group, delay and order boxes go through ForChosen,
            // so they reach every chosen recording when p is one of them.
            row.Group = NumberBox(body, 1214.4f, y + 4.75f, GameUi.Green, p.Group, n => ForChosen(p, q => Instances.SetGroup(q, n)), 93.5f, 38f, -1f);
            row.Delay = DelayBox(body, 1330.9f, y + 4.75f, p, 93.5f, 38f, -1f);
            row.Order = NumberBox(body, 1447.4f, y + 4.75f, GameUi.White, p.Tag, n => ForChosen(p, q => Instances.SetTag(q, n)), 93.5f, 38f, -1f);
            // The speed box is built only while the time scale option is on, in step with the TS
            // heading.
            if (Plugin.TimeScaleOn != null && Plugin.TimeScaleOn.Value) BuildTsBox(body, row, p, y);

            GameUi.Tip(row.Group.transform.parent, "The group this recording belongs to (0 or empty = none). Recordings of a group can be played, paused and reset together.", 0f);
            GameUi.Tip(row.Delay.transform.parent, "Seconds this recording waits before every pass.", 0f);
            GameUi.Tip(row.Order.transform.parent, "Play order. Recordings without a number start first, then 1, then 2 and so on, each when the one before has finished.", 0f);

            // The action runs only when Admin.Deny returns false, the same pattern the other
            // guarded buttons use.
            GameUi.OctButton(body, "Reset", 1564.4f, y + 4.75f, 160f, 38f, _btn * 1.05f, 27.5f, () =>
            {
                if (!Admin.Deny()) ForChosen(p, q => Instances.ResetOne(q));
            }, GameUi.NeedChange, null, FontStyles.Normal, "Sends this recording (and all the ones picked together with it) back to its first frame.");
            // Play/Pause toggles the whole SetOf(p) together with ToggleMany.
            GameUi.BoxRef pause = GameUi.OctButton(body, "Pause", 1732.4f, y + 4.75f, 177f, 38f, _btn * 1.05f, 27.5f, () =>
            {
                if (!Admin.Deny()) Instances.ToggleMany(SetOf(p));
            }, GameUi.NeedChange, null, FontStyles.Normal, "Plays or pauses this recording (and all the ones picked together with it).");
            // The button's own text is kept, so Refresh can change it to Waiting, Pause, Play or
            // Resume.
            row.PauseLabel = pause.Rt.GetComponentInChildren<TMP_Text>(true);
        }

        internal static string TsText(float v)
        {
            // At most three decimals and invariant culture, so 0.5 never shows as "0,5": 1.25
            // gives "1.25", 2 gives "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // The time scale box of a row: typed, wheeled, or double clicked for the ramp.
        static void BuildTsBox(Transform body, Row r, Placed p, float y)
        {
            // At most 7 characters; the Decimal validation below limits what can be typed.
            GuiInputField field = GameUi.Field(body, TsText(p.Inst.TS), "1", 7, 1097.4f, y + 4.75f, 93.5f, 38f, false, GameUi.White, _body, true, false, 33f, FontStyles.Italic, 1.2f);
            field.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            RectTransform box = (RectTransform)field.transform.parent;
            GameUi.AddFade(box.gameObject, GameUi.NeedChange);
            GameUi.Tip(box, TsTip, 0f);
            Transform border = box.Find("Border");
            r.TsBorder = border != null ? border.GetComponent<OctGraphic>() : null;
            r.Ts = field;
            field.onEndEdit.AddListener(v =>
            {
                // Without permission the box goes back to the current speed instead of keeping the
                // typed text.
                if (!Admin.CanChange) { field.text = TsText(p.Inst.TS); return; }
                float s;
                // Commas become points, so "0,5" reads as 0.5, and anything unparsable sets speed
                // 1. The box is then rewritten from p.Inst.TS, so it shows the value Instances
                // kept.
                if (!float.TryParse((v ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out s)) s = 1f;
                ForChosen(p, q => Instances.SetTS(q, s));
                field.text = TsText(p.Inst.TS);
            });
            // Each wheel notch goes through NudgeTS for every member of the set, and the box shows
            // p's result.
            GameUi.AddWheel(box, dir =>
            {
                if (!Admin.CanChange) return;
                ForChosen(p, q => Instances.NudgeTS(q, dir));
                field.text = TsText(p.Inst.TS);
            });
            // Only a double click is handled here; ClickRelay.On stays unset, so single clicks on
            // the field go to the text field itself.
            field.gameObject.AddComponent<ClickRelay>().Double = () =>
            {
                Sel = p;
                OpenRamp(p);
            };
        }

        internal static void OpenRamp(Placed p)
        {
            // The ramp editor exists only on page 1 of the big window; from the mini window or
            // another page nothing opens.
            if (Controls.Mini || _page != 1) return;
            RampUi.Open(p);
        }

        internal static GuiInputField NumberBox(Transform parent, float x, float y, Color border, int value, Action<int> set, float width = 173f, float height = 38f, float size = -1f)
        {
            // 0 shows as an empty box with "0" as placeholder text; at most 4 characters.
            GuiInputField field = GameUi.Field(parent, value == 0 ? "" : value.ToString(), "0", 4, x, y, width, height, false, border, size > 0f ? size : _body, true, true, 33f, FontStyles.Italic, 1.2f);
            RectTransform box = (RectTransform)field.transform.parent;
            GameUi.AddFade(box.gameObject, GameUi.NeedChange);
            field.onEndEdit.AddListener(v =>
            {
                // Without permission the typed text stays in the box; for list rows, Refresh puts
                // the stored value back once the box loses focus.
                if (!Admin.CanChange) return;
                int n;
                // NumberStyles.None accepts digits only, so "-3", "+3" or "3.5" all become 0. The
                // box is rewritten in the same empty-for-zero form.
                if (!int.TryParse((v ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)) n = 0;
                field.text = n == 0 ? "" : n.ToString();
                set(n);
            });
            // int.TryParse leaves n at 0 for an empty box, and the result is clamped to 0–9999, so
            // an empty box turned one notch up becomes 1.
            GameUi.AddWheel(box, dir =>
            {
                int n;
                int.TryParse(field.text, out n);
                n = Mathf.Clamp(n + dir, 0, 9999);
                field.text = n == 0 ? "" : n.ToString();
                set(n);
            });
            return field;
        }

        internal static string DelayText(float v)
        {
            // 0 and negative delays show as empty; otherwise up to two decimals, so 2.5 gives
            // "2.5" and 1.234 gives "1.23".
            return v <= 0f ? "" : v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static GuiInputField DelayBox(Transform parent, float x, float y, Placed p, float width = 120f, float height = 38f, float size = -1f)
        {
            GuiInputField field = GameUi.Field(parent, DelayText(p.Delay), "0", 6, x, y, width, height, false, GameUi.Gold, size > 0f ? size : _body, true, false, 33f, FontStyles.Italic, 1.2f);
            field.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            RectTransform box = (RectTransform)field.transform.parent;
            GameUi.AddFade(box.gameObject, GameUi.NeedChange);
            field.onEndEdit.AddListener(v =>
            {
                if (!Admin.CanChange) return;
                float s;
                // Negative or unparsable input becomes 0, and the value is capped at 3600 s.
                if (!float.TryParse((v ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out s) || s < 0f) s = 0f;
                s = Mathf.Min(s, 3600f);
                field.text = DelayText(s);
                ForChosen(p, q => Instances.SetDelay(q, s));
            });
            GameUi.AddWheel(box, dir =>
            {
                if (!Admin.CanChange) return;
                // The wheel first rounds p's delay to whole seconds, so 2.4 turned one notch up
                // gives 3, and every set member gets that same value.
                float s = Mathf.Clamp(Mathf.Round(p.Delay) + dir, 0f, 3600f);
                field.text = DelayText(s);
                ForChosen(p, q => Instances.SetDelay(q, s));
            });
            return field;
        }

        static void BuildGroupControls(Transform c)
        {
            // Key names are read from the config when the page is built; a shortcut changed on
            // page 3 shows here after the next build.
            GameUi.Put(c, "<color=" + Hi + ">Group Controls:</color> This will affect everything in the group when the shortcut key [<color=" + Hi + ">" + Combo(Plugin.GroupKey.Value) + "</color>] is used.", _body, GameUi.White, 33f, 843f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);
            GameUi.Put(c, "When there is no group this acts the same as the universal play/pause [<color=" + Hi + ">" + Combo(Plugin.PlayPauseKey.Value) + "</color>].", _body, GameUi.White, 33f, 877f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);
            GameUi.Hit(c, 33f, 815f, 1330f, 80f, "Group Controls: the group box, Reset and Play on the right work on every recording of that group. The shortcut keys are in the config.", null);
            GameUi.Hit(c, 33f, 910f, 900f, 46f, "Lock: when a recording's lock is on, the point you scrub to becomes its new starting point.", null);
            GameUi.Put(c, "<color=" + Hi + ">Lock:</color> This will make the scrubbed point the new starting point.", _body, GameUi.White, 33f, 942f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);

            // This box edits Controls.GroupSel, not a recording; the Reset and Play buttons next
            // to it act on that group number.
            _groupField = GameUi.Field(c, Controls.GroupSel == 0 ? "" : Controls.GroupSel.ToString(), "0", 4, 1378f, 815f, 192f, 78f, false, GameUi.Green, _head, true, true, 33f, FontStyles.Italic, 1.2f);
            GameUi.AddFade(_groupField.transform.parent.gameObject, GameUi.NeedChange | GameUi.NeedRecordings);
            GuiInputField gf = _groupField;
            gf.onEndEdit.AddListener(v =>
            {
                int n;
                // Same digits-only parse as NumberBox; an empty box means group 0.
                if (!int.TryParse((v ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)) n = 0;
                gf.text = n == 0 ? "" : n.ToString();
                Controls.GroupSel = n;
            });
            GameUi.AddWheel((RectTransform)gf.transform.parent, dir =>
            {
                // The wheel clamps the group number to 0–9999.
                int n = Mathf.Clamp(Controls.GroupSel + dir, 0, 9999);
                Controls.GroupSel = n;
                gf.text = n == 0 ? "" : n.ToString();
            });
            GameUi.Tip(_groupField.transform.parent, "The group number the two buttons next to it work on. Turn the mouse wheel over it to change it. With no group (empty) they work on all placed recordings.", 0f);

            GameUi.OctButton(c, "Reset", 1578f, 815f, 192f, 78f, _btn, 45f, () =>
            {
                if (!Admin.Deny()) Instances.GroupReset(Controls.GroupSel);
            }, GameUi.NeedChange | GameUi.NeedRecordings, null, FontStyles.Normal, "Sends every recording of the group back to its first frame.");
            // The label is kept so Refresh can write Play or Pause from GroupPlaying.
            _groupPause = GameUi.OctButton(c, "Play", 1777f, 815f, 191f, 78f, _btn, 45f, () =>
            {
                if (!Admin.Deny()) Instances.GroupToggle(Controls.GroupSel);
            }, GameUi.NeedChange | GameUi.NeedRecordings, null, FontStyles.Normal, "Plays or pauses every recording of the group together.").Rt.GetComponentInChildren<TMP_Text>(true);
        }

        // The picked recording's name with its pick list, the two place buttons, and the
        // two timelines: the scrub timeline on top, the start frame marker below.
        static void BuildTimelines(Transform c, float dy)
        {
            // dy shifts the whole block vertically: 0 on page 1 and −833 in the mini window, which
            // puts the same layout near the top of the smaller window.
            GameUi.BoxRef sel = GameUi.Box(c, 31f, 1004f + dy, 547f, 66f, GameUi.Panel, GameUi.Orange, false);
            _selName = GameUi.Put(sel.Rt, "", _head, GameUi.Green, 26f, 41f, TextAlignmentOptions.Left, FontStyles.Normal, false, 500f);
            _selName.richText = false;
            _selName.overflowMode = TextOverflowModes.Ellipsis;
            // Go To and Place At Start act on Sel only, never on the chosen set.
            GameUi.OctButton(c, "Go to Recording Location", 31f, 1085f + dy, 547f, 38f, _body, 27f, GoTo, GameUi.NeedSelection, null, FontStyles.Normal, "Takes you to the spot where the picked recording stands.");
            GameUi.OctButton(c, "Place At Recording Start", 31f, 1138f + dy, 547f, 38f, _body, 27f, PlaceAtStart, GameUi.NeedChange | GameUi.NeedSelection, null, FontStyles.Normal, "Puts the picked recording back where it started, on its first frame, ready to play again.");
            GameUi.Tip(sel.Rt, "The recording you picked. Click here to pick any placed recording from a list.", 0f);
            DropButton(c, sel, dy);

            GameObject start = new GameObject("StartTimeline", typeof(RectTransform));
            start.transform.SetParent(c, false);
            GameUi.PlaceD((RectTransform)start.transform, TrackX, 1017f + dy, TrackW, 140f);
            GameUi.AddFade(start, GameUi.NeedChange | GameUi.NeedRecordings | GameUi.NeedSelection);
            Plain(start.transform, "Track", 0f, 111f, TrackW, 6f, GameUi.Track, false);
            _marker = GameUi.Pic(start.transform, Art.FrameOff, 0f, 65f, 27f, 150f, false);
            _markerRt = _marker.rectTransform;
            // A press and each move call StartTo with a 0–1 fraction of the track; releasing saves
            // through Instances.Persist when anything is placed.
            GameObject startArea = Plain(start.transform, "Area", 0f, 92f, TrackW, 48f, Color.clear, true);
            GameUi.Tip(startArea.transform, "The starting frame of the picked recording (it needs its Lock on). Drag the marker, or turn the mouse wheel here.", 0f);
            GameUi.Drag startDrag = startArea.AddComponent<GameUi.Drag>();
            startDrag.Area = (RectTransform)startArea.transform;
            startDrag.Down = StartTo;
            startDrag.Move = StartTo;
            startDrag.Up = moved =>
            {
                // Saving once on release, not on every move, keeps a drag from writing many times.
                if (Instances.Any) Instances.Persist();
            };
            // The wheel moves the start of each locked target by ScrubStep seconds per notch.
            // Unlike StartTo it does not require Sel to be locked, and it passes true as the last
            // SetStartFrame argument where drags pass false.
            GameUi.AddWheel((RectTransform)startArea.transform, dir =>
            {
                if (!MoveLock) return;
                foreach (Placed p in Targets())
                {
                    if (!p.LoopFrom) continue;
                    // Clamped to 0 … duration − 0.001: with step 0.5, a start of 9.8 in a 10 s
                    // recording turned up becomes 9.999.
                    float t = Mathf.Clamp(p.StartT + dir * Plugin.ScrubStep.Value, 0f, Mathf.Max(0f, p.Inst.Duration - 0.001f));
                    Instances.SetStartFrame(p, t, true);
                }
            });

            GameObject scrub = new GameObject("ScrubTimeline", typeof(RectTransform));
            scrub.transform.SetParent(c, false);
            GameUi.PlaceD((RectTransform)scrub.transform, TrackX, 1016f + dy, TrackW, 76f);
            GameUi.AddFade(scrub, GameUi.NeedChange | GameUi.NeedRecordings);
            Plain(scrub.transform, "Track", 0f, 34f, TrackW, 6f, GameUi.Track, false);
            GameObject area = Plain(scrub.transform, "Area", 0f, 10f, TrackW, 54f, Color.clear, true);
            // A 54 × 54 box with the play or pause icon; Refresh moves it along the track each
            // frame.
            GameUi.BoxRef thumb = GameUi.Box(scrub.transform, 0f, 10f, 54f, 54f, GameUi.Panel, GameUi.White, false);
            _thumb = thumb.Rt;
            _thumbIcon = GameUi.Pic(thumb.Rt, Art.Pause, 27f, 27f, 28f, 27f, false);
            GameUi.Tip(area.transform, "Scrub: drag, or turn the mouse wheel, to move the picked recording (or all of them) through time. Click the round button to play or pause.", 0f);
            GameUi.Drag drag = area.AddComponent<GameUi.Drag>();
            drag.Area = (RectTransform)area.transform;
            // A press may turn out to be a click on the thumb (play or pause) or the start of a
            // drag.
            drag.Down = f =>
            {
                // A press on the round button may become a click (play/pause) or a drag.
                _dragScrub = true;
                _pressFrac = f;
                Placed rv = Reference();
                float at = rv != null && rv.Inst.Duration > 0f ? rv.Inst.Now / rv.Inst.Duration : 0f;
                // at is the reference recording's time as a fraction. A press within 0.02388218 of
                // it counts as on the thumb and does not seek. With at = 0.5, a press at 0.51 is a
                // thumb press, while one at 0.6 seeks to 0.6 at once.
                _thumbPress = Mathf.Abs(f - at) < 0.02388218f;
                if (!_thumbPress) { SeekFrac(f); return; }
                _dragFrac = at;
            };
            drag.Move = f =>
            {
                // During a thumb press, moves closer than 0.002945508 to the press point are
                // ignored, so a shaky click still counts as a click. A larger move turns it into a
                // normal scrub from then on.
                if (_thumbPress && Mathf.Abs(f - _pressFrac) < 0.002945508f) return;
                _thumbPress = false;
                SeekFrac(f);
            };
            // Toggles only when the press stayed on the thumb and GameUi.Drag reports no movement.
            // Both flags reset, so Refresh goes back to easing the thumb.
            drag.Up = moved =>
            {
                if (_thumbPress && !moved) TogglePlayTargets();
                _thumbPress = false;
                _dragScrub = false;
            };
            // The wheel only adds seconds to _scrubPend; ApplyScrub spends them over the next
            // frames.
            GameUi.AddWheel((RectTransform)area.transform, dir =>
            {
                _scrubPend += dir * Plugin.ScrubStep.Value;
            });
        }

        // Wheel scrubbing is spread over a few frames so it slides.
        static void ApplyScrub()
        {
            // Leftovers under 0.0005 s are dropped so the slide ends. Without permission the whole
            // pending amount is dropped.
            if (Mathf.Abs(_scrubPend) < 0.0005f) { _scrubPend = 0f; return; }
            if (!Admin.CanChange) { _scrubPend = 0f; return; }
            // Below 0.04 s the rest is applied at once; above it, a share of 1 − e^(−20·dt) per
            // frame. At 60 fps that share is about 0.283, so 1 s pending moves 0.283 s this frame
            // and leaves 0.717 s.
            float step = Mathf.Abs(_scrubPend) < 0.04f ? _scrubPend : _scrubPend * (1f - Mathf.Exp(-20f * Time.unscaledDeltaTime));
            _scrubPend -= step;
            // Scrub gets a relative step, not a target time, so every target moves by the same
            // number of seconds.
            foreach (Placed p in Targets()) p.Inst.Scrub(step);
        }

        static void StartTo(float f)
        {
            // Needs Sel locked, MoveLock on and permission. Then every locked target moves to f of
            // its own duration, and unlocked ones are skipped.
            if (Sel == null || !Sel.LoopFrom || !MoveLock || !Admin.CanChange) return;
            foreach (Placed p in Targets())
                if (p.LoopFrom) Instances.SetStartFrame(p, f * p.Inst.Duration, false);
        }

        static void Lines(Transform c, float x, string first, string second)
        {
            // Two text lines at fixed baselines in the toggle text size, shared by the three notes
            // below the timelines.
            GameUi.Put(c, first, _tog, GameUi.White, x, 1246f, TextAlignmentOptions.Left, FontStyles.Normal, false, 900f);
            GameUi.Put(c, second, _tog, GameUi.White, x, 1279f, TextAlignmentOptions.Left, FontStyles.Normal, false, 900f);
        }

        static void BuildToggles(Transform c)
        {
            // Clicking the label area toggles only while a recording is picked; the dot itself
            // toggles either way and is faded by NeedSelection.
            GameUi.Hit(c, 101f, 1212f, 520f, 86f, "On: scrubbing and the play button work on the whole group of the picked recording, not just on it.", () =>
            {
                if (Sel != null) GroupLink = !GroupLink;
            });
            _dotLink = GameUi.DotButton(c, 61f, 1255f, GroupLink, () => { GroupLink = !GroupLink; }, GameUi.NeedSelection, "On: scrubbing and the play button work on the whole group of the picked recording, not just on it.");
            Lines(c, 101f, "Turning this on will scrub the group", "of the selected recording");

            GameUi.Hit(c, 695f, 1212f, 470f, 86f, "On: the starting frame of a locked recording can be moved with the lower timeline. Off: it is kept where it is.", () =>
            {
                if (Sel != null) MoveLock = !MoveLock;
            });
            _dotMove = GameUi.DotButton(c, 655f, 1255f, MoveLock, () => { MoveLock = !MoveLock; }, GameUi.NeedSelection, "On: the starting frame of a locked recording can be moved with the lower timeline. Off: it is kept where it is.");
            Lines(c, 695f, "Move the scrub lock to change", "the starting frame");

            // A tooltip-only area over the note, with no action.
            GameUi.Hit(c, 1203f, 1212f, 765f, 86f, "With no recording picked, scrubbing affects every recording and the Lock controls are switched off.", null);
            Lines(c, 1203f, "When no item on the list is selected scrubbing will affect", "everything & Lock controls will be disabled.");
        }

        static void SetPage(int n)
        {
            // Choosing the page already shown does not rebuild.
            if (_page == n) return;
            _page = n;
            // Switching pages closes both pick lists and cancels shortcut recording before the new
            // page is built.
            _drop = false;
            _ramps = false;
            _listen = null;
            Build();
        }

        static void PageButtons(Transform c)
        {
            // The current page's button is orange, the other two grey.
            GameUi.OctButton(c, "1", 32.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(1), 0, _page == 1 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold, "Page 1: the placed recordings, their timelines and the group buttons.");
            GameUi.OctButton(c, "2", 97.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(2), 0, _page == 2 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold, "Page 2: the settings for how recordings are shown, snapped and played. They are also in the config.");
            GameUi.OctButton(c, "3", 162.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(3), 0, _page == 3 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold, "Page 3: every shortcut of my mod in one list, to look up or change.");
            // A missing config entry counts as off, so no wheel area is made.
            if (Plugin.PageWheel != null && Plugin.PageWheel.Value)
            {
                // The wheel over the page numbers goes round the three pages.
                GameUi.AddWheel((RectTransform)Plain(c, "PageWheel", 25f, 25f, 200f, 65f, Color.clear, false).transform, dir =>
                {
                    // The double modulo keeps the page in 1–3. Page 1 with dir +1 gives ((−1) % 3
                    // + 3) % 3 + 1 = 3; page 3 with dir −1 gives (3 % 3 + 3) % 3 + 1 = 1.
                    int next = ((_page - 1 - dir) % 3 + 3) % 3 + 1;
                    Plugin.Dbg("Recording Controls: wheel over the page numbers, page " + _page + " to " + next + ".");
                    SetPage(next);
                });
            }
        }

        static void DropButton(Transform c, GameUi.BoxRef sel, float dy)
        {
            // Records the top of the picked-name box so DropList can open 66 + 4 units below it.
            _dropY = 1004f + dy;
            GameUi.Pic(sel.Rt, Art.Dropdown, 518f, 34f, 27f, 28f, false);
            GameObject hit = Plain(sel.Rt, "Drop", 0f, 0f, 547f, 66f, Color.clear, true);
            Button b = hit.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() =>
            {
                // With nothing placed the list never opens. Opening or closing it rebuilds the
                // window, and it always reopens at the top.
                if (_shown.Count == 0) return;
                _drop = !_drop;
                _dropOff = 0;
                Build();
            });
            GameUi.Tip(hit.transform, "Pick any placed recording from a list, without searching the big list.", 0f);
        }

        static void DropList(Transform c)
        {
            if (!_drop || _shown.Count == 0) return;
            // The corner padding is taken from the full height of all rows, while the box itself
            // only holds the rows that fit.
            float pad = GameUi.CornerPad(_shown.Count * 44f + 24f);
            // The mini window shows up to 9 rows and the big one 5; the wheel scrolls through the
            // rest.
            int fit = Controls.Mini ? 9 : 5;
            int rows = Mathf.Min(_shown.Count, fit);
            // Keeps the last page full: with 12 recordings and 5 rows, the offset stays within
            // 0–7.
            _dropOff = Mathf.Clamp(_dropOff, 0, Mathf.Max(0, _shown.Count - rows));
            float h = rows * 44f + pad * 2f;
            float top = _dropY + 66f + 4f;
            GameUi.BoxRef box = GameUi.Box(c, 31f, top, 547f, h, GameUi.Panel, GameUi.Orange, true);
            GameUi.AddWheel(box.Rt, dir =>
            {
                // A positive dir moves the offset toward the top of the list, and each notch
                // rebuilds.
                _dropOff = Mathf.Clamp(_dropOff - dir, 0, Mathf.Max(0, _shown.Count - rows));
                Build();
            });
            for (int i = 0; i < rows; i++)
            {
                Placed p = _shown[_dropOff + i];
                // The picked recording's item gets a black background, like the picked row in the
                // big list.
                GameObject item = Plain(box.Rt, "Item", pad, pad + i * 44f, 547f - pad * 2f, 44f, p == Sel ? Color.black : Color.clear, true);
                item.AddComponent<ClickRelay>().On = btn =>
                {
                    // A mute or freeze click rebuilds so the name shows its new colour and keeps
                    // the list open; any right click also only rebuilds. A left click picks and
                    // closes the list.
                    if (ListClick(p, btn)) { Build(); return; }
                    if (btn != PointerEventData.InputButton.Left) return;
                    Sel = p;
                    _drop = false;
                    Build();
                };
                TMP_Text t = GameUi.Put(item.transform, p.Rec.Meta.Name, _body, NameColor(p, p == Sel), 8f, 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, 500f);
                t.richText = false;
                t.overflowMode = TextOverflowModes.Ellipsis;
            }
        }

        static string Num(float v)
        {
            // At least one and at most two decimals: 0.5 gives "0.5", 3 gives "3.0", 1.234 gives
            // "1.23".
            return v.ToString("0.0#", CultureInfo.InvariantCulture);
        }

        // A settings row with an on/off dot bound to a config entry.
        static void Switch(Transform c, float labelX, float dotX, float cy, string label, string tip, ConfigEntry<bool> e)
        {
            // dot is declared before toggle because toggle captures it. The label area and the dot
            // share one toggle, which flips the config entry and swaps the dot's sprite at once,
            // without a rebuild.
            Image dot = null;
            Action toggle = () =>
            {
                e.Value = !e.Value;
                if (dot != null) dot.sprite = e.Value ? Art.LockOn : Art.LockOff;
            };
            GameUi.Hit(c, labelX - 8f, cy - 34f, dotX - labelX + 52f, 68f, tip, toggle);
            GameUi.Put(c, label, _rowSize, GameUi.White, labelX, cy + 9f, TextAlignmentOptions.Left, FontStyles.Normal, false, dotX - labelX);
            dot = GameUi.DotButton(c, dotX, cy, e.Value, () => toggle(), 0, tip);
        }

        static void NumberSetting(Transform c, float labelX, float boxX, float cy, string label, string tip, string start, Action<string> apply, Func<string> read)
        {
            GameUi.Hit(c, labelX - 8f, cy - 34f, boxX - labelX + 130f, 68f, tip, null);
            GameUi.Put(c, label, _rowSize, GameUi.White, labelX, cy + 9f, TextAlignmentOptions.Left, FontStyles.Normal, false, boxX - labelX);
            GuiInputField field = GameUi.Field(c, start, "0", 7, boxX, cy - 23f, 114f, 46f, false, GameUi.Green, _numSize, true, false, 33f, FontStyles.Italic, 1.2f);
            field.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            field.onEndEdit.AddListener(v =>
            {
                apply((v ?? "").Trim().Replace(',', '.'));
                // The box is rewritten from read() after apply, so a rejected or clamped entry
                // shows the value actually stored.
                field.text = read();
            });
            GameUi.Tip(field.transform.parent, tip, 0f);
        }

        static void FloatSetting(Transform c, float labelX, float boxX, float cy, string label, string tip, ConfigEntry<float> e, float min, float max)
        {
            NumberSetting(c, labelX, boxX, cy, label, tip, Num(e.Value), s =>
            {
                float v;
                // Unparsable input keeps the old value, and parsed input is clamped: ScrubStep
                // typed as 700 becomes 600.
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) e.Value = Mathf.Clamp(v, min, max);
            }, () => Num(e.Value));
        }

        static void IntSetting(Transform c, float labelX, float boxX, float cy, string label, string tip, ConfigEntry<int> e, int min, int max)
        {
            NumberSetting(c, labelX, boxX, cy, label, tip, e.Value.ToString(), s =>
            {
                float v;
                // The text is parsed as a float and rounded, so "2.6" gives 3; Mathf.RoundToInt
                // rounds halves to even, so "2.5" gives 2.
                if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) e.Value = Mathf.Clamp(Mathf.RoundToInt(v), min, max);
            }, () => e.Value.ToString());
        }

        static void Heading(Transform c, string text, float cx, float baseline, Color? color = null)
        {
            GameUi.Put(c, text, _rowSize * 1.12f, color.HasValue ? color.Value : GameUi.White, cx, baseline, TextAlignmentOptions.Center, FontStyles.Normal, false, 900f);
        }

        static void BuildSettings(Transform c)
        {
            // Setting labels fit the ghost mode label's width, and number boxes use text slightly
            // smaller than the body text.
            _rowSize = GameUi.SizeFor("Ghost Mode for Recordings:", 418f, FontStyles.Normal, false);
            _numSize = _body * 0.9f;
            Plain(c, "PanelPlay", 856f, 215f, 1112f, 818f, PanelTint, false);
            Plain(c, "PanelLeft", 33f, 215f, 792f, S2H, PanelTint, false);
            // The scroll range depends on S2ContentH, which grows while the saved ramps list is
            // open: 1440 − 1066 = 374 closed and 1790 − 1066 = 724 open. Both offsets are
            // re-clamped, so closing the list never leaves the view past the end.
            _s2Max = Mathf.Max(0f, S2ContentH - S2H);
            _s2Scroll = Mathf.Clamp(_s2Scroll, 0f, _s2Max);
            _s2Target = Mathf.Clamp(_s2Target, 0f, _s2Max);

            // The left column scrolls inside its own mask.
            GameObject view = new GameObject("SettingsView", typeof(RectTransform), typeof(RectMask2D));
            view.transform.SetParent(c, false);
            GameUi.PlaceD((RectTransform)view.transform, 33f, 215f, 760f, S2H);
            GameObject rows = new GameObject("SettingsRows", typeof(RectTransform));
            rows.transform.SetParent(view.transform, false);
            _s2Content = (RectTransform)rows.transform;
            _s2Content.anchorMin = _s2Content.anchorMax = new Vector2(0f, 1f);
            _s2Content.pivot = new Vector2(0f, 1f);
            // Height and offset are converted to screen units with × 0.55; a positive offset moves
            // the rows up.
            _s2Content.sizeDelta = new Vector2(418f, Mathf.Max(S2ContentH, S2H) * 0.55f);
            _s2Content.anchoredPosition = new Vector2(0f, _s2Scroll * 0.55f);
            RectTransform left = _s2Content;
            Color gold = GameUi.Gold;

            // Rows sit at fixed heights in window units, mostly 103 apart, matching the S2Pitch
            // wheel step.
            Heading(left, "Display Related", 396f, 52f, gold);
            Switch(left, 33f, 703f, 118f, "Ghost Mode for Recordings:", "Creatures never target or attack placed recordings. You and creatures still walk through them, and hitting one with the hammer's remove button or a punch still pops it.", Plugin.GhostRecordings);
            Switch(left, 33f, 703f, 221f, "Pieces Appear One by One:", "Each recorded building piece shows up at the moment it was placed. Off: all pieces are there from the start, which is cheaper to draw.", Plugin.PiecesOverTime);
            Switch(left, 33f, 703f, 324f, "Show Recorded Characters:", "Shows the recorded character in replays. Off: the character and its gear are invisible, while effects, pieces and everything else still play.", Plugin.ShowCharacter);
            Switch(left, 33f, 703f, 427f, "Invisible Player Character:", "Hides your own character from you and from the free fly camera, so you can film without being in the picture. A recording you make still records the character as visible. It does not hide a creature you are playing.", Plugin.InvisiblePlayer);

            Heading(left, "Snapping Related", 396f, 530f, gold);
            Switch(left, 33f, 703f, 606f, "Snap Recordings To The Build Grid:", "With Relative Positioning on, the first recording you place is turned and moved in steps of the build grid, so the whole set keeps the same angle to your build pieces as where it was recorded.", Plugin.SnapPlacement);
            FloatSetting(left, 33f, 646f, 709f, "Snap Distance to Real Pieces:", "How close (in metres) a recorded piece's snap point has to be to a real piece's snap point for it to snap. The game itself uses 0.5.", Plugin.SnapPieceRadius, 0.1f, 10f);
            Switch(left, 33f, 703f, 812f, "Snap To Real Build Pieces:", "While you place a recording, its ghost build pieces snap to real pieces nearby, and the character turns with them to fix small angle errors. Hold Shift to place without snapping.", Plugin.SnapToRealPieces);

            Heading(left, "Animation Related", 396f, 920f, gold);
            string classicTip = "Before the 1.0 update of the game the player character had a different walk, run and sprint animation. Turn this on to bring those classic animations back. Recordings you make while it is on keep them. A hammer, torches, lanterns and two-handed weapons keep the new animations.";
            if (Classic.Clash)
                classicTip += " Right now another animation mod is changing the same animations, so this is switched off to keep that mod working. Turn it off and on again to try once more.";
            Switch(left, 33f, 703f, 996f, "Pre 1.0 Character Animations:", classicTip, Plugin.ClassicAnim);

            Heading(left, "Time Scale Related", 396f, 1104f, gold);
            Switch(left, 33f, 703f, 1180f, "Share Ramp Settings Between Recordings:", "On: the drop-down of the speed ramp panel lists the saved ramps of every recording, and any of them can be put on the recording you are editing (stretched to its length). Off: it lists only the ramps saved for that recording.", Plugin.ShareRamps);
            Switch(left, 33f, 703f, 1256f, "Wait For Menu Close:", "On: playing a recording while the Recording Controls (Shift+Alt+O) or the Paid Actor window (Shift+Alt+P) is open makes it wait until those windows are closed. Scrubbing still moves the recordings but does not start them. The minimised Recording Controls never hold anything.", Plugin.WaitForMenu);
            ManageRamps(left, 33f, 1332f);

            // The handle is hidden when nothing scrolls; Refresh2 gives it its size and place.
            _s2Handle = (RectTransform)Plain(Plain(c, "SettingsStrip", 807f, 224f, 12f, 1050f, GameUi.Black, false).transform, "Handle", 1.5f, 0f, 9f, 60f, GameUi.Gold, false).transform;
            _s2Handle.gameObject.SetActive(_s2Max > 0f);
            GameObject barHit = Plain(c, "SettingsBarHit", 799f, 224f, 28f, 1050f, Color.clear, true);
            GameUi.VDrag vd = barHit.AddComponent<GameUi.VDrag>();
            vd.Area = (RectTransform)barHit.transform;
            // VDrag gives a 0–1 fraction down the bar; the scroll jumps straight there, with no
            // easing.
            vd.Set = f => { _s2Scroll = _s2Target = f * _s2Max; };
            GameUi.AddWheel((RectTransform)view.transform, dir =>
            {
                // A positive dir scrolls the target up by one row pitch (103), and Refresh2 eases
                // toward it.
                _s2Target = Mathf.Clamp(_s2Target - dir * S2Pitch, 0f, _s2Max);
            });

            // The right column is built straight into the window and does not scroll.
            Heading(c, "Playback and Scrubbing", 1398f, 187f, gold);
            float note = _body * 0.98f;
            GameUi.Hit(c, 883f, 1086f, 1085f, 40f, "Most of the settings are in this window. The rest, such as sizes and key combinations of other windows, are in the config file, which a config manager (a mod, or Thunderstore's) shows in the game.", null);
            GameUi.Put(c, "A few finer settings can only be changed with a config manager.", note, GameUi.White, 891f, 1118f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1070f);
            GameUi.Hit(c, 883f, 1138f, 1085f, 40f, "Hold the resize key (Ctrl by default) and turn the mouse wheel over any window of my UI design v5.0 to make it bigger or smaller. Each window keeps its own size.", null);
            // The resize key is read when the page is built.
            GameUi.Put(c, "Every window of my UI design v5.0 can be resized with [<color=" + Hi + ">" + Show(Plugin.ResizeKey.Value) + "+Mouse Scroll Wheel</color>].", note, GameUi.White, 891f, 1170f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1070f);
            GameUi.Hit(c, 883f, 1190f, 1085f, 84f, "Blueprints are not the main job of my mod. Infinity Hammer and PlanBuild have far better tools for building and sharing them.", null);
            Wrap(c, "For blueprints, Infinity Hammer and PlanBuild will always give you better control. My mod can make blueprints, but that is not its main job.", 891f, 1222f, 1070f, note).richText = false;

            Switch(c, 890f, 1843f, 265f, "Earlier Numbers Keep Playing:", "With order numbers: when the next number starts, the earlier ones keep looping instead of stopping after their pass.", Plugin.KeepLooping);
            Switch(c, 890f, 1843f, 367f, "Numbered Sequence Repeats:", "With order numbers: the whole sequence (no number, then 1, then 2...) starts over after the last group has played. Off: it plays once.", Plugin.SequenceLoops);
            Switch(c, 890f, 1843f, 470f, "Loop Recordings:", "Placed recordings play over and over without end. Off: each plays the number of times set below and then pauses at its end.", Plugin.LoopRecordings);
            IntSetting(c, 890f, 1787f, 573f, "Number of Playbacks/Loops:", "How many times each placed recording plays before it pauses (1 = once). Used when Loop Recordings is off.", Plugin.LoopCount, 1, 100000);
            Switch(c, 890f, 1843f, 675f, "Relative Positioning:", "On: 'Place At Recording Start' puts every recording where it stood in relation to the first one placed, so a set can be lined up anywhere. Off: each goes back exactly where it was started in the world.", Plugin.RelativePos);
            FloatSetting(c, 890f, 1787f, 778f, "Scrub Recordings Within Meters:", "Scrubbing with the mouse wheel only affects placed recordings whose character is within this many metres of you.", Plugin.ScrubRadius, 0.1f, 1000f);
            FloatSetting(c, 890f, 1787f, 881f, "Scrub Seconds Per Wheel Notch:", "Hold the scrub keys (Shift+Alt by default) and turn the mouse wheel: every recording near you moves this many seconds per notch.", Plugin.ScrubStep, 0.01f, 600f);
            Switch(c, 890f, 1843f, 984f, "Show Path Lines on Placed Recording:", "A white dotted line on the ground shows the way of every placed recording, so two of them can be lined up to meet.", Plugin.ShowPaths);
        }

        internal static bool Listening { get { return _listen != null; } }

        internal static void CancelListen()
        {
            // With nothing being recorded there is nothing to cancel, so no message is shown.
            if (_listen == null) return;
            _listen = null;
            Say("Cancelled. The shortcut stays as it was.");
            Refresh3();
        }

        static void Say(string text)
        {
            // The time stamp lets Refresh3 replace the message with the intro 6 s later.
            _k3Msg = text;
            _k3MsgAt = Time.unscaledTime;
        }

        internal static void Tell(string text)
        {
            // Used from outside this class: shows the text in the page 3 heading at once.
            Say(text);
            Refresh3();
        }

        static string KeyName(KeyCode k)
        {
            // Upper-cases what Key lower-cased, so A shows as "A" on page 3.
            string s = Key(k);
            return s.Length != 1 ? s : s.ToUpperInvariant();
        }

        internal static string Show(object v)
        {
            if (v is KeyboardShortcut ks)
            {
                // A shortcut without a main key shows "None" whatever modifiers it has; values of
                // any other type give an empty text.
                if (ks.MainKey == KeyCode.None) return "None";
                string s = "";
                foreach (KeyCode k in ks.Modifiers) s = s + KeyName(k) + "+";
                return s + KeyName(ks.MainKey);
            }
            if (v is KeyCode key) return key != KeyCode.None ? KeyName(key) : "None";
            return "";
        }

        // The same keys in any order give the same text, to find a shortcut already in use.
        static string Signature(object v)
        {
            // Modifier names are sorted, so Alt then Shift with O and Shift then Alt with O both
            // give "LeftAlt+LeftShift|O". A plain KeyCode O gives "|O", the same as a shortcut O
            // without modifiers.
            List<string> mods = new List<string>();
            KeyCode main = KeyCode.None;
            if (v is KeyboardShortcut ks)
            {
                main = ks.MainKey;
                foreach (KeyCode k in ks.Modifiers) mods.Add(k.ToString());
            }
            else if (v is KeyCode key) main = key;
            // Sorting is what makes the press order of modifiers irrelevant to the comparison.
            mods.Sort();
            return string.Join("+", mods.ToArray()) + "|" + main;
        }

        // Every key setting of the config, the "Keyboard Shortcuts" section first.
        static List<ConfigEntryBase> ShortcutEntries()
        {
            List<ConfigEntryBase> first = new List<ConfigEntryBase>();
            List<ConfigEntryBase> rest = new List<ConfigEntryBase>();
            // Every config entry of type KeyboardShortcut or KeyCode counts; within each part the
            // order of Plugin.Cfg.Keys is kept.
            foreach (ConfigDefinition d in Plugin.Cfg.Keys)
            {
                ConfigEntryBase e = Plugin.Cfg[d];
                if (e.SettingType == typeof(KeyboardShortcut) || e.SettingType == typeof(KeyCode))
                    (d.Section == "Keyboard Shortcuts" ? first : rest).Add(e);
            }
            first.AddRange(rest);
            return first;
        }

        // Keys that are listed but not set here: name, key, tip.
        static string[][] FixedKeys()
        {
            // "E" stays when the game's input object is missing, returns an empty name or throws.
            string use = "E";
            try
            {
                if (ZInput.instance != null)
                {
                    string s = ZInput.instance.GetBoundKeyString("Use", true);
                    if (!string.IsNullOrEmpty(s)) use = s;
                }
            }
            catch (Exception)
            {
                // the game's input is not ready: the default name stays
            }
            return new[]
            {
                new[] { "Interact With A Placed Recording", use, "The game's Use key (it follows your game settings). Look at a placed recording and press it to type that recording's play order number." },
                new[] { "Pick Previous / Next In Lists", "Up / Down", "The arrow keys move through the lists of my UI design v5.0 (placed recordings, creatures and so on)." },
            };
        }

        static void BuildShortcuts(Transform c)
        {
            KeyRows.Clear();
            _k3Head = GameUi.Put(c, K3Intro, _head, GameUi.White, 1000f, 187f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1700f);
            _k3Head.richText = false;
            Plain(c, "PanelKeys", K3X, 215f, 1935f, 1078f, PanelTint, false);
            List<ConfigEntryBase> entries = ShortcutEntries();
            float rowSize = GameUi.SizeFor("Kerybing title here for what the keybind is for.", 501f, FontStyles.Normal, false);
            float keySize = GameUi.SizeFor("Shift+Alt+O", 128f, FontStyles.Normal, false);
            string[][] fixedKeys = FixedKeys();
            // count is the folder row, one row per config entry and the fixed rows. With 20
            // entries and 2 fixed keys: 18 + 23 × 96.6 + 8 − 1056 = 1191.8 is the largest scroll
            // offset.
            int count = 1 + entries.Count + fixedKeys.Length;
            _k3Max = Mathf.Max(0f, K3Top + count * K3Pitch + 8f - K3H);
            _k3Scroll = Mathf.Clamp(_k3Scroll, 0f, _k3Max);
            _k3Target = Mathf.Clamp(_k3Target, 0f, _k3Max);

            GameObject view = new GameObject("KeyView", typeof(RectTransform), typeof(RectMask2D));
            view.transform.SetParent(c, false);
            GameUi.PlaceD((RectTransform)view.transform, K3X, K3Y, K3W, K3H);
            GameObject rows = new GameObject("KeyRows", typeof(RectTransform));
            rows.transform.SetParent(view.transform, false);
            _k3Content = (RectTransform)rows.transform;
            _k3Content.anchorMin = _k3Content.anchorMax = new Vector2(0f, 1f);
            _k3Content.pivot = new Vector2(0f, 1f);
            // The content is sized in screen units (× 0.55), matching how Refresh3 places it.
            _k3Content.sizeDelta = new Vector2(1053.25f, (K3Top + count * K3Pitch + 8f) * 0.55f);
            _k3Content.anchoredPosition = Vector2.zero;

            // The folder row takes the first slot at K3Top, so config rows start one pitch lower.
            BuildFolderRow(keySize, rowSize);

            for (int i = 0; i < entries.Count; i++)
            {
                ConfigEntryBase entry = entries[i];
                KeyRow row = new KeyRow { E = entry, Label = entry.Definition.Key, Single = entry.SettingType == typeof(KeyCode) };
                KeyRows.Add(row);
                // Config row i sits at K3Top + (i + 1) × K3Pitch, just after the folder row.
                float y = K3Top + (i + 1) * K3Pitch;
                string desc = entry.Description != null ? entry.Description.Description : "";
                // A warning line goes in front of the tooltips of the sound export key only; it is
                // picked by reference, not by name.
                string warn = ReferenceEquals(entry, Plugin.ExportSoundKey) ? "<color=#DC143C>Warning: exporting sounds is loud. Turn your volume down before you export.</color>\n" : "";
                GameUi.Hit(_k3Content, 33f, y - 14f, 1050f, 78f, warn + desc, null);
                TMP_Text label = GameUi.Put(_k3Content, row.Label, rowSize, GameUi.White, 54f, y + 33f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
                label.richText = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                string how = "Click, then press the keys you want" + (row.Single ? " (this one takes a single key)" : ", up to four together (for example Shift, Alt and a letter)") + ". Esc cancels. ";
                GameUi.BoxRef box = GameUi.Box(_k3Content, 1115f, y, 500f, 50f, GameUi.Panel, GameUi.Green, true);
                Button b = box.Rt.gameObject.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                // Clicking the key box and clicking Set both start recording this entry.
                b.onClick.AddListener(() => StartListen(entry));
                GameUi.Tip(box.Rt, warn + how + desc, 0f);
                // The key text is kept in the KeyRow so Refresh3 can show the keys pressed so far
                // or the new value.
                row.KeyText = GameUi.Put(box.Rt, Show(entry.BoxedValue), keySize, GameUi.White, 250f, 33f, TextAlignmentOptions.Center, FontStyles.Normal, false, 490f);
                row.KeyText.richText = false;
                GameUi.OctButton(_k3Content, "Set", 1623f, y, 120f, 50f, keySize, 33f, () => StartListen(entry), 0, GameUi.White, FontStyles.Normal, warn + how + desc);
                // The default shown in the tooltip is read at build time.
                GameUi.OctButton(_k3Content, "Reset", 1751f, y, 120f, 50f, keySize, 33f, () => ResetKey(entry), 0, null, FontStyles.Normal, "Puts this shortcut back to its default, " + Show(entry.DefaultValue) + ".");
            }

            // Fixed rows come after every config row, in grey, and have no buttons.
            for (int i = 0; i < fixedKeys.Length; i++)
            {
                float y = K3Top + (1 + entries.Count + i) * K3Pitch;
                string[] fk = fixedKeys[i];
                GameUi.Hit(_k3Content, 33f, y - 14f, 1050f, 78f, fk[2], null);
                TMP_Text label = GameUi.Put(_k3Content, fk[0], rowSize, GameUi.White, 54f, y + 33f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
                label.richText = false;
                label.overflowMode = TextOverflowModes.Ellipsis;
                GameUi.BoxRef box = GameUi.Box(_k3Content, 1115f, y, 500f, 50f, GameUi.Panel, GameUi.Grey, true);
                GameUi.Tip(box.Rt, fk[2], 0f);
                GameUi.Put(box.Rt, fk[1], keySize, GameUi.Grey, 250f, 33f, TextAlignmentOptions.Center, FontStyles.Normal, false, 490f).richText = false;
                GameUi.Put(_k3Content, "Cannot be changed here", keySize, GameUi.Grey, 1632f, y + 33f, TextAlignmentOptions.Left, FontStyles.Normal, false, 290f).richText = false;
            }

            _k3Handle = (RectTransform)Plain(Plain(c, "KeyStrip", 1950f, 224f, 12f, 1060f, GameUi.Black, false).transform, "Handle", 1.5f, 0f, 9f, 60f, GameUi.Gold, false).transform;
            _k3Handle.gameObject.SetActive(_k3Max > 0f);
            GameObject barHit = Plain(c, "KeyBarHit", 1942f, 224f, 28f, 1060f, Color.clear, true);
            GameUi.VDrag vd = barHit.AddComponent<GameUi.VDrag>();
            vd.Area = (RectTransform)barHit.transform;
            vd.Set = f => { _k3Scroll = _k3Target = f * _k3Max; };
            GameUi.AddWheel((RectTransform)view.transform, dir =>
            {
                _k3Target = Mathf.Clamp(_k3Target - dir * K3Pitch, 0f, _k3Max);
            });
            // Fills the heading with the current message or the intro and places the scroll
            // content.
            Refresh3();
        }

        // The first shortcut row: the recording folder, picked in the system's folder window.
        static void BuildFolderRow(float keySize, float rowSize)
        {
            float y = K3Top;
            string tip = "Where the recordings are kept, together with the Positioning Data and the exported sounds. Set opens the folder window of your system (Windows Explorer or the Mac Finder) to pick another folder: the files this mod made are copied there, checked, and only then taken out of the old folder. Nothing that this mod did not make is ever touched. Reset goes back to the default folder next to the mod's dll. The same setting is in the config (Recording > Select Recording Folder Location).";
            GameUi.Hit(_k3Content, 33f, y - 14f, 1050f, 78f, tip, null);
            TMP_Text label = GameUi.Put(_k3Content, "Select Recording Folder Location", rowSize, GameUi.White, 54f, y + 33f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
            label.richText = false;
            label.overflowMode = TextOverflowModes.Ellipsis;
            GameUi.BoxRef box = GameUi.Box(_k3Content, 1115f, y, 500f, 50f, GameUi.Panel, GameUi.Green, true);
            Button b = box.Rt.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // Clicking the box and clicking Set both open RecFolder.Pick.
            b.onClick.AddListener(() => RecFolder.Pick());
            // The tooltip shows the full path as it was at build time, while Refresh3 keeps the
            // box text current.
            GameUi.Tip(box.Rt, "The recording folder now:\n" + Plugin.DataDir + "\n\n" + tip, 0f);
            _folderText = GameUi.Put(box.Rt, FolderShort(Plugin.DataDir), keySize, GameUi.White, 250f, 33f, TextAlignmentOptions.Center, FontStyles.Normal, false, 490f);
            _folderText.richText = false;
            GameUi.OctButton(_k3Content, "Set", 1623f, y, 120f, 50f, keySize, 33f, () => RecFolder.Pick(), 0, GameUi.White, FontStyles.Normal, "Choose a new recording folder in the system's folder window.\n" + tip);
            GameUi.OctButton(_k3Content, "Reset", 1751f, y, 120f, 50f, keySize, 33f, () => RecFolder.ResetToDefault(), 0, null, FontStyles.Normal, "Back to the default recording folder: " + RecFolder.DefaultDir);
        }

        static string FolderShort(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            // A path longer than 34 characters keeps its last 31 after "...", so the shown text is
            // at most 34 characters.
            if (p.Length > 34) return "..." + p.Substring(p.Length - 31);
            return p;
        }

        static void StartListen(ConfigEntryBase e)
        {
            _listen = e;
            // The start frame is stored so PollKeys ignores that frame's input.
            _listenFrame = Time.frameCount;
            // Clearing both lists starts the new recording with no keys.
            Raw.Clear();
            ComboKeys.Clear();
            Say("Press the keys you want for \"" + e.Definition.Key + "\" and let go. Esc cancels.");
            Refresh3();
        }

        static void ResetKey(ConfigEntryBase e)
        {
            _listen = null;
            // The default is written through BoxedValue without the duplicate check that Finish
            // makes.
            e.BoxedValue = e.DefaultValue;
            Say("\"" + e.Definition.Key + "\" is back to its default: " + Show(e.DefaultValue) + ".");
            Refresh3();
        }

        // Right and left modifier keys count as one.
        static KeyCode Normal(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.RightCommand: return KeyCode.LeftCommand;
                default: return k;
            }
        }

        // While a shortcut is being recorded: collect the keys pressed, and finish once
        // every key is let go.
        static void PollKeys()
        {
            // Nothing happens when no shortcut is being recorded, or on the frame recording began.
            if (_listen == null || Time.frameCount <= _listenFrame) return;
            if (_keyList == null)
            {
                List<KeyCode> keys = new List<KeyCode>();
                foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                {
                    if (k == KeyCode.None || k == KeyCode.Escape) continue;
                    // Codes from Mouse0 upward are left out, so mouse buttons never enter a
                    // shortcut; the Contains check keeps each value only once. Escape is left out
                    // so it can never become part of a shortcut.
                    if (k < KeyCode.Mouse0 && !keys.Contains(k)) keys.Add(k);
                }
                _keyList = keys.ToArray();
            }
            bool anyHeld = false;
            // PassInput is raised around the key reads and cleared in finally, even if a read
            // throws.
            Plugin.PassInput = true;
            try
            {
                foreach (KeyCode k in _keyList)
                {
                    if (Input.GetKeyDown(k) && !Raw.Contains(k)) Raw.Add(k);
                    // anyHeld looks at every key, including ones already down before recording
                    // began, so recording only finishes when the keyboard is fully released.
                    if (Input.GetKey(k)) anyHeld = true;
                }
            }
            finally
            {
                Plugin.PassInput = false;
            }
            ComboKeys.Clear();
            // Left and right modifiers merge and each key counts once. At most the first four
            // distinct keys are kept, in the order they were pressed. Raw keeps every key of this
            // recording, so ComboKeys is rebuilt from it on each frame.
            foreach (KeyCode k in Raw)
            {
                KeyCode n = Normal(k);
                if (!ComboKeys.Contains(n) && ComboKeys.Count < 4) ComboKeys.Add(n);
            }
            // Finishes only when at least one key was pressed and nothing is held. Pressing Shift,
            // Alt and O and releasing all of them leaves Raw as LeftShift, LeftAlt, O.
            if (ComboKeys.Count > 0 && !anyHeld) Finish();
        }

        static void Finish()
        {
            ConfigEntryBase entry = _listen;
            _listen = null;
            bool single = entry.SettingType == typeof(KeyCode);
            // The last distinct key pressed becomes the main key and the earlier ones the
            // modifiers, in press order. Ctrl then K gives K with Ctrl, while K then Ctrl gives
            // LeftControl with K as modifier.
            KeyCode main = ComboKeys[ComboKeys.Count - 1];
            object value;
            // A single-key setting keeps only the main key; the message below says so when more
            // were pressed.
            if (single) value = main;
            else
            {
                KeyCode[] mods = new KeyCode[ComboKeys.Count - 1];
                for (int i = 0; i < mods.Length; i++) mods[i] = ComboKeys[i];
                value = new KeyboardShortcut(main, mods);
            }
            // Compared with every other shortcut entry. On a clash the entry stays unchanged and
            // the heading names the setting that already uses those keys.
            string sig = Signature(value);
            foreach (ConfigEntryBase other in ShortcutEntries())
            {
                if (other != entry && Signature(other.BoxedValue) == sig)
                {
                    Say(Show(value) + " is already used by \"" + other.Definition.Key + "\". Pick other keys, or change that one first.");
                    Refresh3();
                    return;
                }
            }
            // Writing BoxedValue stores the new value in the config entry.
            entry.BoxedValue = value;
            Say("\"" + entry.Definition.Key + "\" is now " + Show(value) + (single && ComboKeys.Count > 1 ? " (this one takes a single key, so only the last key you pressed counts)." : "."));
            Refresh3();
        }

        static void Refresh2()
        {
            if (_s2Content == null) return;
            // Eases by a share of 1 − e^(−16·dt) per frame and snaps once the gap is under 0.5.
            if (!Mathf.Approximately(_s2Scroll, _s2Target))
                _s2Scroll = Mathf.Abs(_s2Scroll - _s2Target) < 0.5f ? _s2Target : Mathf.Lerp(_s2Scroll, _s2Target, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
            _s2Content.anchoredPosition = new Vector2(0f, _s2Scroll * 0.55f);
            if (_s2Handle != null && _s2Max > 0f)
            {
                float track = 1050f;
                // The handle length is proportional to the visible share, at least 40: with a
                // maximum of 374 it is 1050 × 1066 / 1440 ≈ 777.3.
                float size = Mathf.Max(40f, track * S2H / (S2H + _s2Max));
                // The handle's top moves across the track minus its own length as the scroll goes
                // from 0 to the maximum.
                GameUi.PlaceD(_s2Handle, 1.5f, _s2Scroll / _s2Max * (track - size), 9f, size);
            }
        }

        static void Refresh3()
        {
            // Works only on page 3 once its heading exists, so calls from elsewhere before that do
            // nothing.
            if (_page != 3 || _k3Head == null) return;
            foreach (KeyRow row in KeyRows)
            {
                if (row.KeyText == null) continue;
                // The row being recorded shows the keys so far followed by "..." in gold; other
                // rows show their stored value.
                string want = _listen == row.E
                    ? (ComboKeys.Count > 0 ? ComboText() + "..." : "Press the keys...")
                    : Show(row.E.BoxedValue);
                // Texts and colours are written only when they change, not every frame.
                if (row.KeyText.text != want) row.KeyText.text = want;
                Color col = _listen == row.E ? GameUi.Gold : GameUi.White;
                if (row.KeyText.color != col) row.KeyText.color = col;
            }
            if (_folderText != null)
            {
                string f = FolderShort(Plugin.DataDir);
                if (_folderText.text != f) _folderText.text = f;
            }
            // A message clears 6 s after it appeared, but never while a shortcut is being
            // recorded, so the instruction stays up.
            if (_k3Msg != null && _listen == null && Time.unscaledTime - _k3MsgAt > 6f) _k3Msg = null;
            string head = _k3Msg ?? K3Intro;
            if (_k3Head.text != head) _k3Head.text = head;
            Color hc = _k3Msg != null ? GameUi.Gold : GameUi.White;
            if (_k3Head.color != hc) _k3Head.color = hc;

            if (_k3Content != null)
            {
                if (!Mathf.Approximately(_k3Scroll, _k3Target))
                    _k3Scroll = Mathf.Abs(_k3Scroll - _k3Target) < 0.5f ? _k3Target : Mathf.Lerp(_k3Scroll, _k3Target, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
                _k3Content.anchoredPosition = new Vector2(0f, _k3Scroll * 0.55f);
                if (_k3Handle != null && _k3Max > 0f)
                {
                    float track = 1060f;
                    // Same handle formula as page 2, with a track of 1060.
                    float size = Mathf.Max(40f, track * K3H / (K3H + _k3Max));
                    GameUi.PlaceD(_k3Handle, 1.5f, _k3Scroll / _k3Max * (track - size), 9f, size);
                }
            }
        }

        static string ComboText()
        {
            string s = "";
            // LeftShift and O give "Shift+O".
            foreach (KeyCode k in ComboKeys) s = s + (s.Length > 0 ? "+" : "") + KeyName(k);
            return s;
        }

        static void PlaceAtStart()
        {
            if (Sel == null || !Instances.List.Contains(Sel)) return;
            if (!Admin.CanChange) { Admin.Deny(); return; }
            // Instances.PlaceAtStart may return a different Placed; Sel follows it so the pick
            // stays on the moved recording.
            Placed moved = Instances.PlaceAtStart(Sel);
            if (moved != null) Sel = moved;
        }

        // Takes the free fly camera, or else the player, to the picked recording.
        static void GoTo()
        {
            if (Sel == null || !Instances.List.Contains(Sel)) return;
            Vector3 pos = Sel.Inst.Position;
            try
            {
                // In free fly, the camera moves 4 units back along its current facing and 1.5 up,
                // keeping its rotation.
                if (GameCamera.instance != null && GameCamera.InFreeFly())
                {
                    Transform cam = GameCamera.instance.transform;
                    cam.position = pos - cam.forward * 4f + Vector3.up * 1.5f;
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null) return;
                // Otherwise the local player is sent 0.3 above the recording; any exception is
                // logged as a warning.
                Tele.Go(player, pos + Vector3.up * 0.3f);
            }
            catch (Exception e)
            {
                Plugin.Warn("Go to Recording Location failed: " + e.Message);
            }
        }

        static string PauseText(Placed p)
        {
            // Checked in order: Waiting wins, a running recording shows Pause, a frozen one that
            // has not started or is done shows Play, and a frozen one part way through shows
            // Resume.
            if (p.Inst.Waiting) return "Waiting";
            if (!p.Inst.Frozen) return "Pause";
            if (!p.Inst.Started || p.Inst.Done) return "Play";
            return "Resume";
        }

        static void Arrows()
        {
            // Arrow keys: down moves to the next recording below, up to the one above.
            // The list only glides when the rows can scroll (when everything already
            // fits there is nothing to bring into view).
            if (_visible.Count == 0) return;
            // Nothing happens unless ListNav.Step reports a direction this frame.
            int dir = ListNav.Step();
            if (dir == 0) return;
            int cur = Sel == null ? -1 : _visible.IndexOf(Sel);
            // With no pick, down starts at the first visible recording and up at the last;
            // otherwise the move is clamped at the ends without wrapping. Recordings of folded
            // groups are not in _visible, so the arrows skip them.
            int next = cur < 0
                ? (dir > 0 ? 0 : _visible.Count - 1)
                : Mathf.Clamp(cur + dir, 0, _visible.Count - 1);
            Sel = _visible[next];

            // The slot index counts group headers, and row positions follow slots.
            next = Mathf.Max(0, SlotOf(Sel)); // the row to bring into view, grouped or not

            // Bring the picked row into view: glide the list the smallest amount
            // that puts the whole row on the screen. Nothing moves when it is
            // already fully visible.
            if (_scroll == null || _bodyH <= _viewH) return;
            float room = _bodyH - _viewH;
            // at is the current distance from the top in screen units; a normalized position of 1
            // means the top.
            float at = (1f - _scroll.verticalNormalizedPosition) * room;
            float top = (10f + next * RowH) * 0.55f;
            float bottom = top + RowH * 0.55f;
            // With room 206.25, at 0 and the row in slot 15: top = (10 + 711.75) × 0.55 ≈ 396.96
            // and bottom ≈ 423.06 > 323.4, so at becomes 99.66.
            if (top < at) at = top;
            else if (bottom > at + _viewH) at = bottom - _viewH;
            // Continuing the example, the target is 1 − 99.66 / 206.25 ≈ 0.517, and Refresh glides
            // there.
            _scrollTarget = Mathf.Clamp01(1f - at / room);
        }

        public static void Refresh()
        {
            // A hidden window is left alone.
            if (!GameUi.Visible) return;
            // Page 3 needs only its own refresh. Page 2 eases its scroll, then runs the shared
            // part, where Rows is empty and the page-1 references are null.
            if (_page == 3 && !Controls.Mini) { Refresh3(); return; }
            if (_page == 2 && !Controls.Mini) Refresh2();
            // A Sel that left the placed list becomes null before anything reads it.
            if (Sel != null && !Instances.List.Contains(Sel)) Sel = null;

            foreach (Row r in Rows)
            {
                // The row under a dragged name gets the drop colour; the picked
                // recording and the chosen ones get a dark row and a green name.
                bool hit = r.P == Sel || Chosen.Contains(r.P);
                // The drop colour beats the pick colour while a dragged name hovers over the row.
                r.Bg.color = r.P == _dropRow ? DropCol : (hit ? Color.black : Color.clear);
                if (r.Bar != null) { Color gc = GroupColor(r.P.Group); if (r.Bar.color != gc) r.Bar.color = gc; }
                r.Name.color = NameColor(r.P, hit);
                bool sel = (r.P == Sel);
                // Only the picked row shows its X.
                if (r.Del != null && r.Del.activeSelf != sel) r.Del.SetActive(sel);
                Sprite l = r.P.LoopFrom ? Art.LockOn : Art.LockOff;
                if (r.Lock.sprite != l) r.Lock.sprite = l;
                Sprite iv = r.P.Invis ? Art.LockOn : Art.LockOff;
                if (r.Invis != null && r.Invis.sprite != iv) r.Invis.sprite = iv;
                // The label is written every frame from PauseText.
                if (r.PauseLabel != null) r.PauseLabel.text = PauseText(r.P);
                Sync(r.Group, r.P.Group);
                Sync(r.Order, r.P.Tag);
                // Delay and speed texts are not overwritten while their box has focus, so typing
                // is never undone mid-edit.
                if (r.Delay != null && !r.Delay.isFocused && r.Delay.text != DelayText(r.P.Delay))
                    r.Delay.text = DelayText(r.P.Delay);
                if (r.Ts != null)
                {
                    if (!r.Ts.isFocused && r.Ts.text != TsText(r.P.Inst.TS)) r.Ts.text = TsText(r.P.Inst.TS);
                    // This recording's own speed: purple border and text, in the colour
                    // of the move-lock toggles, instead of the white of the other fields.
                    bool hr = r.P.Inst.Ramp != null && r.P.Inst.Ramp.Any;
                    Color bc = hr ? Violet : GameUi.White;
                    if (r.TsBorder != null && r.TsBorder.color != bc) r.TsBorder.color = bc;
                    if (r.Ts.textComponent != null && r.Ts.textComponent.color != bc) r.Ts.textComponent.color = bc;
                }
            }

            RefreshHeads();

            // The group Play button follows whether Controls.GroupSel's group is playing.
            if (_groupPause != null)
                _groupPause.text = Instances.GroupPlaying(Controls.GroupSel) ? "Pause" : "Play";
            Sync(_groupField, Controls.GroupSel);
            if (_selName != null) _selName.text = Sel != null ? Sel.Rec.Meta.Name : "";
            if (_dotLink != null) _dotLink.sprite = GroupLink ? Art.LockOn : Art.LockOff;
            if (_dotMove != null) _dotMove.sprite = MoveLock ? Art.LockOn : Art.LockOff;

            // The scrub thumb and the start marker glide toward the recording. While
            // you drag the scrub timeline the thumb follows at once; in any other
            // case they ease over a few frames, and a step that moves the recording
            // more than half the way across is left to jump.
            List<Placed> targets = Targets();
            // Targets and Reference are worked out once per frame: Targets for the thumb icon,
            // Reference for its position.
            Placed rv = Reference();
            if (_thumb != null)
            {
                // During a real drag the thumb sits at _dragFrac; otherwise it shows the reference
                // recording's time fraction, and a zero duration shows the start.
                float tf = _dragScrub && !_thumbPress ? _dragFrac : (rv != null && rv.Inst.Duration > 0f ? Mathf.Clamp01(rv.Inst.Now / rv.Inst.Duration) : 0f);
                _thumbShown = Ease(_thumbShown, tf, _dragScrub && !_thumbPress);
                // The −27 centres the 54-wide box on the point.
                GameUi.PlaceD(_thumb, _thumbShown * ControlsUi.TrackW - 27f, 10f, 54f, 54f);
                Sprite ic = AnyPlaying(targets) ? Art.Play : Art.Pause;
                if (_thumbIcon != null && _thumbIcon.sprite != ic) _thumbIcon.sprite = ic;
            }
            if (_markerRt != null)
            {
                // The marker shows its on picture only while Sel is locked.
                Sprite fr = (Sel != null && Sel.LoopFrom) ? Art.FrameOn : Art.FrameOff;
                if (_marker.sprite != fr) _marker.sprite = fr;
                float tf = Sel != null && Sel.Inst.Duration > 0f ? Mathf.Clamp01(Sel.StartT / Sel.Inst.Duration) : 0f;
                _markShown = Ease(_markShown, tf, false);
                // The marker is placed in screen units (× 0.55), while the thumb goes through
                // PlaceD in window units: a fraction of 0.5 puts the marker at 1358 × 0.5 × 0.55 =
                // 373.45.
                _markerRt.anchoredPosition = new Vector2(_markShown * ControlsUi.TrackW * 0.55f, -35.75f);
            }

            // Glide the list toward the scheduled position, so every wheel notch
            // eases into the next one. Any other scroll (the bar, a clamp after the
            // list closes) cancels the glide, so it never fights the player.
            if (_scroll != null && _scrollTarget >= 0f)
            {
                float cur = _scroll.verticalNormalizedPosition;
                // A position that no longer matches the last value written means something else
                // scrolled, so the glide stops.
                if (_scrollSet >= 0f && Mathf.Abs(cur - _scrollSet) > 0.002f) _scrollTarget = -1f;
                else
                {
                    // Snaps within 0.0015; otherwise it moves a 1 − e^(−16·dt) share of the gap,
                    // about 0.234 per frame at 60 fps.
                    float nx = Mathf.Abs(cur - _scrollTarget) < 0.0015f
                        ? _scrollTarget
                        : Mathf.Lerp(cur, _scrollTarget, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
                    _scroll.verticalNormalizedPosition = nx;
                    // The value is read back because the ScrollRect may clamp what was written.
                    _scrollSet = _scroll.verticalNormalizedPosition;
                    if (nx == _scrollTarget) _scrollTarget = -1f;
                }
            }

            // Fades every marked widget by three conditions: changes allowed, anything placed, and
            // a recording picked.
            GameUi.ApplyFades(Admin.CanChange, Instances.Any, Sel != null);
        }

        static float Ease(float shown, float target, bool direct)
        {
            // Snaps on the first draw (−1), in direct mode, or when the jump is over half the
            // track, so a loop from 0.95 back to 0.05 jumps instead of sliding backwards.
            if (shown < 0f || direct || Mathf.Abs(shown - target) > 0.5f) return target;
            if (Mathf.Abs(shown - target) < 0.0005f) return target;
            // Otherwise moves a 1 − e^(−22·dt) share of the gap, about 0.307 per frame at 60 fps.
            return Mathf.Lerp(shown, target, 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime));
        }

        static void Sync(GuiInputField f, int value)
        {
            // A focused box is never overwritten, and 0 shows as empty.
            if (f == null || f.isFocused) return;
            string want = value == 0 ? "" : value.ToString();
            if (f.text != want) f.text = want;
        }

        public static void Tick()
        {
            // The wheel is handled every frame in the big window, but in the mini window only
            // while Controls.Held is set.
            if (!Controls.Mini || Controls.Held) GameUi.TickWheel();
            // Runs every frame, so wheel scrubbing keeps sliding after the wheel stops.
            ApplyScrub();
            Tele.Tick();
            RampUi.Tick();
            // Make the ramp thumbnails of the picked recording, a step per frame.
            if (OnPageOne && !RampUi.Active && Sel != null && Plugin.TimeScaleOn != null && Plugin.TimeScaleOn.Value && Instances.List.Contains(Sel))
            {
                // Ramp thumbnails grow one step per frame, only while page 1 is shown with the
                // ramp editor closed, the time scale option on and Sel still placed.
                RampThumbs.Set thumbs = RampThumbs.Get(Sel.Rec);
                if (thumbs != null && !thumbs.Done) RampThumbs.Step(Sel.Rec, 1);
            }
            // Shortcut keys are polled before any rebuild, so a recording in progress sees every
            // frame.
            PollKeys();
            // A changed placed list or changed group numbers rebuild page 1 or the mini window.
            // Build ends in Refresh, so the rest of Tick is skipped for that frame.
            if ((_page == 1 || Controls.Mini) && !RampUi.Active && Changed())
            {
                Build();
                return;
            }
            // Arrow keys work in the big window, and in the mini window only while Controls.Held
            // is set; never under the ramp editor.
            if ((!Controls.Mini || Controls.Held) && !RampUi.Active) Arrows();
            SpaceKey();
            Refresh();
        }

        internal static Color GroupColor(int g)
        {
            // Group 10 gives (10 − 1) mod 8 = 1, the second colour.
            return g > 0 ? GroupCols[(g - 1) % GroupCols.Length] : Color.clear;
        }

        static bool JustDragged
        {
            // True on the frame a drag ended and the next two.
            get { return Time.frameCount - _dragEndFrame <= 2; }
        }

        internal static bool ModHeld()
        {
            Plugin.PassInput = true;
            // Either Ctrl or either Cmd counts; PassInput is raised only around the reads.
            bool held = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            Plugin.PassInput = false;
            return held;
        }

        // The list rows: a header before each group, then its recordings unless it is folded.
        static void MakeSlots()
        {
            _slots.Clear();
            _visible.Clear();
            Heads.Clear();
            // Folded groups that no longer exist are forgotten, so a reused group number starts
            // unfolded.
            HashSet<int> live = new HashSet<int>();
            foreach (Placed p in _shown) if (p.Group > 0) live.Add(p.Group);
            _collapsed.RemoveWhere(g => !live.Contains(g));
            int last = 0;
            foreach (Placed p in _shown)
            {
                int g = p.Group > 0 ? p.Group : 0;
                // A header is added whenever the group differs from the previous recording's.
                // Sorted keeps each group's recordings together, so each group gets one header.
                if (g != 0 && g != last) _slots.Add(new Slot { G = g, Key = "G:" + g });
                last = g;
                // A folded group keeps only its header; its recordings get no slot and are left
                // out of _visible.
                if (g == 0 || !_collapsed.Contains(g))
                {
                    // Grouped recordings share the "G:n" key and single ones have a "P:" key;
                    // GroupDropPoint uses these keys to find layout entries.
                    _slots.Add(new Slot { P = p, Key = KeyOf(p) });
                    _visible.Add(p);
                }
            }
        }

        static int SlotOf(Placed p)
        {
            // Returns −1 when the recording has no slot, for example inside a folded group.
            for (int i = 0; i < _slots.Count; i++) if (_slots[i].P == p) return i;
            return -1;
        }

        // A group header: click folds it, double click renames it, drag moves the group.
        static void BuildHead(Transform body, int g, float y)
        {
            bool folded = _collapsed.Contains(g);
            Color col = GroupColor(g);
            GameObject bg = Plain(body, "GroupHead", 8f, y, 1900f, RowH, Color.clear, true);
            Heads.Add(new Head { G = g, Bg = bg.GetComponent<Image>() });
            bg.AddComponent<ListPointer>().G = g;
            bg.AddComponent<ClickRelay>().On = btn =>
            {
                if (JustDragged || btn != PointerEventData.InputButton.Left || _renaming != 0) return;
                // A double click is a second click on the same header within 0.4 s, and never
                // while a rename is open or right after a drag.
                bool twice = _lastHeadGroup == g && Time.unscaledTime - _lastHeadClick < 0.4f;
                // After a double click the time is set to −10, so a third click starts a new pair.
                _lastHeadClick = twice ? -10f : Time.unscaledTime;
                _lastHeadGroup = g;
                if (!twice && !_collapsed.Remove(g)) _collapsed.Add(g);
                if (twice)
                {
                    // the first click folded it: undo that, then rename
                    if (!_collapsed.Remove(g)) _collapsed.Add(g);
                    // Renaming needs permission; a refused double click still leaves the fold as
                    // it was.
                    if (Admin.Deny()) return;
                    _renaming = g;
                }
                // The rebuild creates the rename field, which is then given the keyboard.
                Build();
                if (twice && _renameField != null)
                {
                    _renameField.ActivateInputField();
                    _renameField.Select();
                }
            };
            Plain(body, "GroupBar", 1f, y + 5f, 5f, 37.45f, col, false);
            GameUi.Put(body, folded ? "+" : "-", _head * 0.9f, col, 30f, y + 31f, TextAlignmentOptions.Center, FontStyles.Bold, false, 40f).raycastTarget = false;
            string name = GroupName(g);
            if (_renaming == g)
            {
                // The default name shows as an empty field with "Group" as placeholder; at most 30
                // characters.
                GuiInputField field = GameUi.Field(body, name == "Group" ? "" : name, "Group", 30, 60f, y + 1.75f, 520f, 38f, false, col, _body, false, false, 16f, FontStyles.Italic, 1.2f);
                _renameField = field;
                field.onEndEdit.AddListener(v =>
                {
                    // Esc is read inside onEndEdit. Its frame is kept so EscapeHandled can report
                    // it on the same frame, and the old name stays.
                    bool esc = Input.GetKeyDown(KeyCode.Escape);
                    if (esc) _renameEscFrame = Time.frameCount;
                    _renaming = 0;
                    _renameField = null;
                    if (!esc) SetGroupName(g, v);
                    Build();
                });
                // The group number is shown outside the field, so it cannot be edited.
                GameUi.Put(body, "(" + g + ")", _body, col, 600f, y + 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, 200f).raycastTarget = false;
            }
            else
            {
                TMP_Text t = GameUi.Put(body, name + " (" + g + ")", _body, col, 68f, y + 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
                t.richText = false;
                t.raycastTarget = false;
            }
            GameUi.Tip(bg.transform, "Click to fold or unfold this group. Double click to rename it (the number in brackets always stays). Drag it up or down to move the whole group. Drop recordings on it to put them in this group.", 0f);
        }

        static void RefreshHeads()
        {
            foreach (Head h in Heads)
            {
                if (h.Bg == null) continue;
                // Only the header under a dragged name is tinted.
                Color c = _dropGroup == h.G ? DropCol : Color.clear;
                if (h.Bg.color != c) h.Bg.color = c;
            }
        }

        static int GroupSig()
        {
            int sig = Instances.List.Count;
            // A rolling hash of the count and each group number in list order: groups 1 and 0 give
            // (2 × 31 + 1) × 31 + 0 = 1953. Overflow wraps, which C# allows by default.
            foreach (Placed p in Instances.List) sig = sig * 31 + p.Group;
            return sig;
        }

        static string KeyOf(Placed p)
        {
            // Every recording of group 3 shares the key "G:3"; ungrouped ones get their own key.
            return p.Group <= 0 ? SingleKey(p) : "G:" + p.Group;
        }

        static string SingleKey(Placed p)
        {
            // The Pid is used when set, otherwise "u" plus the Uid, for example "P:u12".
            return "P:" + (string.IsNullOrEmpty(p.Pid) ? "u" + p.Uid : p.Pid);
        }

        internal static string GroupName(int g)
        {
            string n;
            // A missing or blank name reads as "Group".
            if (!_names.TryGetValue(g, out n) || string.IsNullOrWhiteSpace(n)) return "Group";
            return n;
        }

        static void SetGroupName(int g, string v)
        {
            // "|" and line breaks become spaces, so a name cannot break the one-line-per-entry
            // file format. An empty name removes the entry.
            v = (v ?? "").Replace("|", " ").Replace("\n", " ").Trim();
            if (v.Length == 0) _names.Remove(g);
            else _names[g] = v;
            SaveLayout();
        }

        // The groups file: "L|key" lines give the list order, "N|group|name" the names.
        static void LoadLayout()
        {
            string path = Instances.SidePath("groups");
            // A null path does nothing, and the same path keeps the layout already in memory.
            if (path == null || path == _layoutWorld) return;
            _layoutWorld = path;
            _layout.Clear();
            _names.Clear();
            // Cleared first, then set to what was read, so an unchanged layout is not written
            // back.
            _layoutSaved = "";
            try
            {
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path))
                {
                    // Only "L|key" lines and "N|number|name" lines with a non-empty name are used;
                    // any other line is skipped.
                    string[] parts = line.Split('|', StringSplitOptions.None);
                    if (parts.Length >= 2 && parts[0] == "L") _layout.Add(parts[1]);
                    else if (parts.Length >= 3 && parts[0] == "N" && int.TryParse(parts[1], out int g) && parts[2].Length > 0)
                        _names[g] = parts[2];
                }
                _layoutSaved = LayoutText();
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not read the group names and order: " + e.Message);
            }
        }

        static string LayoutText()
        {
            StringBuilder sb = new StringBuilder();
            // Order lines first, in list order, then name lines sorted by group number.
            foreach (string key in _layout) sb.Append("L|").Append(key).Append('\n');
            List<int> groups = new List<int>(_names.Keys);
            groups.Sort();
            foreach (int g in groups) sb.Append("N|").Append(g).Append('|').Append(_names[g]).Append('\n');
            return sb.ToString();
        }

        static void SaveLayout()
        {
            string path = Instances.SidePath("groups");
            if (path == null) return;
            string text = LayoutText();
            // Nothing is written when the text matches what was last read or saved.
            if (text == _layoutSaved) return;
            _layoutSaved = text;
            try
            {
                // When Admin.Follower is set nothing is written, yet the text above already counts
                // as saved.
                if (Admin.Follower) return;
                Directory.CreateDirectory(Plugin.DataDir);
                // An empty layout deletes the file instead of writing an empty one.
                if (text.Length == 0)
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                else File.WriteAllText(path, text);
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not save the group names and order: " + e.Message);
            }
        }

        // The placed recordings in the saved order: each group together, in the place
        // of its layout entry; new entries at the end.
        static List<Placed> Sorted()
        {
            _src.Clear();
            _src.AddRange(Instances.List);
            _groupSig = GroupSig();
            LoadLayout();
            // byKey collects the recordings of each key, found keeps keys in first-seen order, and
            // groupOfSingle maps a grouped recording's single key to its group key.
            Dictionary<string, List<Placed>> byKey = new Dictionary<string, List<Placed>>();
            List<string> found = new List<string>();
            Dictionary<string, string> groupOfSingle = new Dictionary<string, string>();
            foreach (Placed p in _src)
            {
                string key = KeyOf(p);
                if (!byKey.TryGetValue(key, out List<Placed> l))
                {
                    l = new List<Placed>();
                    byKey[key] = l;
                    found.Add(key);
                }
                l.Add(p);
                if (p.Group > 0) groupOfSingle[SingleKey(p)] = key;
            }

            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string key in _layout)
            {
                // A recording that joined a group since brings its group to its place.
                string k = key;
                // Example: the layout is P:a, P:b, and b has joined group 2. P:b has no bucket but
                // maps to G:2, and G:2 is not yet in the layout, so the group takes b's place. If
                // G:2 is already listed, it keeps its own place.
                if (!byKey.ContainsKey(key) && groupOfSingle.TryGetValue(key, out string gk) && !_layout.Contains(gk)) k = gk;
                // seen stops a key from being listed twice.
                if (byKey.ContainsKey(k) && seen.Add(k)) order.Add(k);
            }
            // Keys not in the saved layout go to the end, in Instances.List order.
            foreach (string key in found) if (seen.Add(key)) order.Add(key);
            // The layout is replaced by the merged order, so keys of removed recordings drop out.
            _layout.Clear();
            _layout.AddRange(order);

            List<int> gone = new List<int>();
            // Names of groups that no longer exist are forgotten before saving.
            foreach (int g in _names.Keys) if (!byKey.ContainsKey("G:" + g)) gone.Add(g);
            foreach (int g in gone) _names.Remove(g);
            SaveLayout();

            List<Placed> result = new List<Placed>();
            // Every recording sits in exactly one bucket, so each appears once, grouped together.
            foreach (string key in _layout) result.AddRange(byKey[key]);
            return result;
        }

        public static bool Changed()
        {
            IList<Placed> list = Instances.List;
            // Compares by reference, element by element, so a reordering also counts as a change.
            if (list.Count != _src.Count) return true;
            for (int i = 0; i < list.Count; i++) if (list[i] != _src[i]) return true;
            return GroupSig() != _groupSig;
        }

        static int NextFreeGroup()
        {
            // The smallest positive group number no placed recording uses: with groups 1, 2 and 4
            // in use it returns 3.
            int g = 1;
            while (true)
            {
                bool used = false;
                foreach (Placed p in Instances.List) if (p.Group == g) { used = true; break; }
                if (!used) return g;
                g++;
            }
        }

        internal static List<Placed> SetOf(Placed p)
        {
            List<Placed> l = new List<Placed>();
            // The whole chosen set in Instances.List order when p belongs to it, otherwise p
            // alone; a null p gives an empty list.
            if (p != null && Chosen.Contains(p))
            {
                foreach (Placed q in Instances.List) if (Chosen.Contains(q)) l.Add(q);
            }
            else if (p != null) l.Add(p);
            return l;
        }

        // Run an action on the whole set, one recording at a time.
        internal static void ForChosen(Placed p, Action<Placed> a)
        {
            foreach (Placed q in SetOf(p)) a(q);
        }

        static List<Placed> ChosenList()
        {
            // In Instances.List order, with removed recordings left out.
            List<Placed> l = new List<Placed>();
            foreach (Placed p in Instances.List) if (Chosen.Contains(p)) l.Add(p);
            return l;
        }

        // A click on a recording's row: picks it, or with Ctrl/Cmd held adds it to or
        // takes it out of the pick set.
        static void ListRowClick(Placed p, PointerEventData.InputButton button)
        {
            if (JustDragged) return;                    // the release of a drag, not a click
            if (ListClick(p, button)) return;
            // Only the left (primary) button changes anything in the list.
            if (button != PointerEventData.InputButton.Left) return;
            if (ModHeld())
            {
                // Ctrl+click: build the pick set, one recording per click. If
                // nothing is chosen yet, the recording already picked is the
                // start of the set, so clicking a second one does not lose the
                // first.
                if (Chosen.Count == 0 && Sel != null && Sel != p && Instances.List.Contains(Sel))
                    Chosen.Add(Sel);
                if (Chosen.Remove(p))
                {
                    // It was part of the set: leave it, and if it was the one
                    // the timelines were working on, pass that on to another
                    // chosen recording (or none).
                    if (Sel == p)
                    {
                        Sel = null;
                        foreach (Placed q in Instances.List)
                            if (Chosen.Contains(q)) { Sel = q; break; }
                    }
                }
                else
                {
                    Chosen.Add(p); // another recording joins the set
                    Sel = p;       // and becomes the one the timelines work on, too
                }
                Plugin.Dbg("Recording list: " + Chosen.Count + " recording(s) picked together.");
            }
            else
            {
                // A plain click picks exactly one recording, so a stale set from
                // before never lingers: clicking the picked one again drops it
                // altogether, clicking another replaces it.
                Chosen.Clear();
                Sel = Sel == p ? null : p;
            }
        }

        // --- Dragging inside the list --------------------------------------
        // Drag a recording's name onto another recording to put them in one group,
        // onto a group header to join that group, or onto the empty part of the rows
        // to take them out of their group. The whole pick set goes along. Dragging
        // from anywhere else draws a rectangle that picks every recording it crosses.

        // The point under the cursor inside the list body, in the body's own units.
        static Vector2 InnerPoint(Vector2 screen, Camera cam)
        {
            // The point is clamped to the panel, so a drag that leaves the list still gives a
            // position on its edge.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_listInner, screen, cam, out Vector2 p);
            Rect r = _listInner.rect;
            return new Vector2(Mathf.Clamp(p.x, r.xMin, r.xMax), Mathf.Clamp(p.y, r.yMin, r.yMax));
        }

        static void DragBegin(Placed p, RectTransform rt, PointerEventData e)
        {
            _dragMode = 0;
            if (e.button != PointerEventData.InputButton.Left || _listInner == null) return;
            bool own = false;
            if (p != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.pressPosition, e.pressEventCamera, out Vector2 lp))
                own = (lp.x - rt.rect.xMin) < 440f; // grabbed on the name, not the delete button
            // Ctrl or Cmd turns any drag into a rectangle, even one grabbed on a name, and keeps
            // the current pick as its base.
            bool apart = ModHeld();
            if (p != null && own && !apart)
            {
                // Move mode: this recording and the rest of the pick set it is
                // part of follow the cursor.
                _dragMode = 1;
                _dragSet = SetOf(p);
                _dropRow = null;
                _dropGroup = 0;
                _overRow = true;
                // The floating name shows the count when several recordings are carried.
                MakeGhost(_dragSet.Count > 1 ? _dragSet.Count + " recordings" : p.Rec.Meta.Name);
                Plugin.Dbg("Recording list: dragging " + _dragSet.Count + " recording(s).");
            }
            else
            {
                // Any other drag starts right here (the name itself included)
                // and draws a selection rectangle over the rows it crosses.
                _dragMode = 2;
                // Without a modifier the rectangle starts from an empty pick.
                _rectBase = apart ? new HashSet<Placed>(Chosen) : new HashSet<Placed>();
                _rectStart = InnerPoint(e.pressPosition, e.pressEventCamera);
                MakeRect();
            }
        }

        static void DragMove(PointerEventData e)
        {
            if (_dragMode == 0 || _listInner == null) return;
            // The pointer position is taken in the list panel's space, clamped to it.
            Vector2 p = InnerPoint(e.position, e.pressEventCamera);
            Rect ir = _listInner.rect;

            if (_dragMode == 3)
            {
                // Dragging a group header: the floating name follows the cursor,
                // and the slot under the cursor shows where the group will go
                // when the mouse is let go.
                if (_ghost != null)
                    ((RectTransform)_ghost.transform).anchoredPosition = new Vector2(p.x - ir.xMin + 14f, -(ir.yMax - p.y));
                GroupDropPoint(e);
                return;
            }

            if (_dragMode == 1)
            {
                // Move mode: the floating name follows the cursor, and the group
                // header or row under it is where the set goes when the mouse is
                // let go.
                if (_ghost != null)
                    ((RectTransform)_ghost.transform).anchoredPosition = new Vector2(p.x - ir.xMin + 14f, -(ir.yMax - p.y));

                _dropRow = null;
                _dropGroup = 0;
                _overRow = false;
                // Headers are checked before rows, so a header under the cursor wins.
                foreach (Head h in Heads)
                {
                    if (h.Bg == null) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(h.Bg.rectTransform, e.position, e.pressEventCamera))
                    {
                        _overRow = true;
                        _dropGroup = h.G; // dropping here adds the recording to the group
                        break;
                    }
                }
                // Rows are only checked while no header was hit.
                foreach (Row r in Rows)
                {
                    if (_overRow) break;
                    if (r.Bg == null) continue;
                    if (RectTransformUtility.RectangleContainsScreenPoint(r.Bg.rectTransform, e.position, e.pressEventCamera))
                    {
                        _overRow = true;
                        if (!_dragSet.Contains(r.P)) _dropRow = r.P; // over itself or the set: nothing to group with
                        break;
                    }
                }
                return;
            }

            // Rectangle mode: the selection is rebuilt on every move from the set
            // it started with (kept only with Ctrl held) plus the rows the
            // rectangle crosses.
            Vector2 lo = Vector2.Min(_rectStart, p);
            // lo and hi are the rectangle's corners whatever way the mouse was dragged.
            Vector2 hi = Vector2.Max(_rectStart, p);
            if (_rectGo != null)
            {
                RectTransform rt = (RectTransform)_rectGo.transform;
                // The rectangle is anchored at the panel's top-left, so y is minus the distance
                // from the top to its upper edge.
                rt.anchoredPosition = new Vector2(lo.x - ir.xMin, -(ir.yMax - hi.y));
                rt.sizeDelta = new Vector2(hi.x - lo.x, hi.y - lo.y);
            }

            // The pick is rebuilt from the base on every move, so rows the rectangle stops
            // crossing leave the pick again.
            Chosen.Clear();
            foreach (Placed q in _rectBase) Chosen.Add(q);
            var corners = new Vector3[4];
            foreach (Row r in Rows)
            {
                if (r.Bg == null) continue;
                r.Bg.rectTransform.GetWorldCorners(corners);
                // The row's bottom-left and top-right corners go into the panel's space. Only
                // vertical overlap is tested, so the rectangle's width does not matter.
                Vector3 a = _listInner.InverseTransformPoint(corners[0]);
                Vector3 b = _listInner.InverseTransformPoint(corners[2]);
                float rlo = Mathf.Min(a.y, b.y), rhi = Mathf.Max(a.y, b.y);
                if (rhi < lo.y || rlo > hi.y) continue; // the row lies wholly below or above the rectangle
                Chosen.Add(r.P);
            }
            // The crossed recordings are what the timelines, Space and the
            // buttons work on.
            if (Chosen.Count > 0 && (Sel == null || !Chosen.Contains(Sel)))
                foreach (Placed q in Instances.List)
                    if (Chosen.Contains(q)) { Sel = q; break; }
        }

        static void DragEnd(PointerEventData e)
        {
            int mode = _dragMode;
            _dragMode = 0;
            // Stored so the click Unity sends after the drag is ignored through JustDragged.
            _dragEndFrame = Time.frameCount;
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            if (_rectGo != null) UnityEngine.Object.Destroy(_rectGo);
            _rectGo = null;
            _ghost = null;
            // The drop targets are copied before the fields are cleared.
            Placed d = _dropRow;
            int dg = _dropGroup;
            _dropGroup = 0;
            // Dropped on the empty part of the rows, rather than on a name or
            // a group header: a move-mode drop there takes the whole set out
            // of its group.
            bool off = mode == 1 && d == null && !_overRow && _listInner != null &&
                RectTransformUtility.RectangleContainsScreenPoint(_listInner, e.position, e.pressEventCamera);
            _dropRow = null;
            if (mode == 3) { FinishGroupDrag(); return; }
            if (mode == 2) { Plugin.Dbg("Recording list: " + Chosen.Count + " recording(s) picked with a rectangle."); return; }
            if (mode != 1) return;
            // A header drop wins over a row drop, and a row drop over a drop on empty space.
            if (dg > 0) { JoinGroup(_dragSet, dg); return; }
            if (d != null) GroupOnto(d, _dragSet);
            else if (off) Ungroup(_dragSet);
        }

        static void MakeRect()
        {
            if (_rectGo != null) UnityEngine.Object.Destroy(_rectGo);
            _rectGo = new GameObject("PickRect", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Outline));
            _rectGo.transform.SetParent(_listInner, false);
            RectTransform rt = (RectTransform)_rectGo.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f); // top-left corner, so positions are body coords with down negative
            rt.pivot = new Vector2(0f, 1f);
            Image im = _rectGo.GetComponent<Image>();
            // A faint gold fill with a gold outline.
            Color c = GameUi.Gold; c.a = 0.16f;
            im.color = c;
            im.raycastTarget = false; // it must not steal the drag
            Outline o = _rectGo.GetComponent<Outline>();
            o.effectColor = GameUi.Gold;
            o.effectDistance = new Vector2(1.5f, -1.5f);
        }

        static void MakeGhost(string text)
        {
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
            _ghost = new GameObject("DragGhost", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            _ghost.transform.SetParent(_listInner, false);
            Image bg = _ghost.GetComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.9f);
            bg.raycastTarget = false;
            RectTransform gt = (RectTransform)_ghost.transform;
            gt.anchorMin = gt.anchorMax = new Vector2(0f, 1f);
            gt.pivot = new Vector2(0f, 0.5f);
            gt.sizeDelta = new Vector2(236.5f, 24.2f);

            GameObject to = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            to.transform.SetParent(_ghost.transform, false);
            TextMeshProUGUI t = to.GetComponent<TextMeshProUGUI>();
            // Takes the font, material and size from the first row's name so the floating name
            // matches; with no rows, TMP defaults stay.
            if (Rows.Count > 0 && Rows[0].Name != null) { t.font = Rows[0].Name.font; t.fontSharedMaterial = Rows[0].Name.fontSharedMaterial; t.fontSize = Rows[0].Name.fontSize; }
            t.text = text;
            t.richText = false;
            t.color = GameUi.Green;
            t.alignment = TextAlignmentOptions.MidlineLeft;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            RectTransform tt = (RectTransform)to.transform;
            tt.anchorMin = Vector2.zero; tt.anchorMax = Vector2.one;
            // Small side insets keep the text off the box edges.
            tt.offsetMin = new Vector2(11f * 0.6f, 0f); tt.offsetMax = new Vector2(-11f * 0.4f, 0f);
        }

        // Drop the picked set onto the recording under the cursor: they all
        // become one group, the target's group, else the first group found in
        // the set, else a fresh one. The group takes the target's place in the list.
        static void GroupOnto(Placed target, List<Placed> set)
        {
            if (!Admin.CanChange) { Admin.Deny(); return; }
            int g = target.Group;
            if (g <= 0) foreach (Placed q in set) if (q.Group > 0) { g = q.Group; break; }
            if (g <= 0) g = NextFreeGroup();
            int joined = 0;
            if (target.Group != g)
            {
                // The group key takes the target's place in the layout, after any earlier place of
                // that group is removed. Layout P:a, G:2, P:b with the set in group 2, dropped
                // onto b, becomes P:a, G:2.
                string oldKey = KeyOf(target), newKey = "G:" + g;
                _layout.Remove(newKey); // the target moves into the group, so the group takes its place
                int i = _layout.IndexOf(oldKey);
                if (i >= 0) _layout[i] = newKey;
                Instances.SetGroup(target, g);
                joined++;
            }
            foreach (Placed q in set)
            {
                // The target and members already in the group are skipped.
                if (q == target || q.Group == g) continue;
                Instances.SetGroup(q, g);
                joined++;
            }

            Plugin.Dbg("Recording list: " + set.Count + " recording(s) dropped on '" + target.Rec.Meta.Name + "': group " + g + ".");
            if (joined > 0) Plugin.Toast((set.Count + 1) + " recordings are in group " + g);
        }

        // --- Dragging a whole group by its header ---------------------------

        static void DragBeginGroup(int g, PointerEventData e)
        {
            _dragMode = 0;
            // No header drag while a group is being renamed.
            if (e.button != PointerEventData.InputButton.Left || _listInner == null || _renaming != 0) return;
            _dragMode = 3;
            _dragGroup = g;
            // −1 means no drop point yet, so a release without any move leaves the group where it
            // was.
            _insNode = -1;
            MakeGhost(GroupName(g) + " (" + g + ")");
            Plugin.Dbg("Recording list: dragging group " + g + ".");
        }

        // Where a dragged group lands: before the slot nearest the cursor, shown by
        // a line across the list.
        static void GroupDropPoint(PointerEventData e)
        {
            if (_listBody == null || _slots.Count == 0) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_listBody, e.position, e.pressEventCamera, out Vector2 lp)) return;
            // vr is the slot position under the cursor. lp.y = −100 gives (100 / 0.55 − 10) /
            // 47.45 ≈ 3.62, and since the fraction is 0.5 or more the insert point is slot 4.
            float vr = (-lp.y / 0.55f - 10f) / RowH;
            int i = Mathf.Clamp(Mathf.FloorToInt(vr), 0, _slots.Count - 1) +
                (vr - Mathf.Floor(vr) < 0.5f || vr < 0f ? 0 : 1);
            // Past the last slot the group goes to the end.
            if (vr >= _slots.Count) i = _slots.Count;
            // The group goes in front of the layout entry of that slot; past the
            // last slot, at the end.
            int node = _layout.Count;
            int row = _slots.Count; // the list slot the drop point falls on, for the line
            if (i < _slots.Count)
            {
                // A group's recordings share their header's key, so a drop point inside a group
                // goes before the whole group.
                node = _layout.IndexOf(_slots[i].Key);
                if (node < 0) node = _layout.Count;
                // The line is drawn at the first slot holding that key, its header.
                for (int j = 0; j < _slots.Count; j++) if (_slots[j].Key == _slots[i].Key) { row = j; break; }
            }
            _insNode = node;
            // The insert line is made once per drag and moved after that.
            if (_insLine == null)
            {
                _insLine = new GameObject("GroupDropLine", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                _insLine.transform.SetParent(_listBody, false);
                _insLine.GetComponent<Image>().raycastTarget = false;
                _insLine.GetComponent<Image>().color = GameUi.Gold;
            }
            // The line sits at the top edge of that slot, in window units.
            GameUi.PlaceD((RectTransform)_insLine.transform, 8f, 10f + row * RowH - 2f, 1900f, 4f);
        }

        static void FinishGroupDrag()
        {
            if (_insLine != null) UnityEngine.Object.Destroy(_insLine);
            _insLine = null;
            int g = _dragGroup;
            _dragGroup = 0;
            if (_insNode < 0) return; // dropped outside the list: stays where it was
            if (Admin.Deny()) return;
            string key = "G:" + g;
            int from = _layout.IndexOf(key);
            if (from < 0) return;
            int node = _insNode;
            _layout.RemoveAt(from);
            if (from < node) node--; // removing an item in front shifts the rest up one
            // Clamped so an index past the end inserts at the end.
            node = Mathf.Clamp(node, 0, _layout.Count);
            _layout.Insert(node, key);
            _insNode = -1;
            SaveLayout();
            Plugin.Dbg("Recording list: group " + g + " moved to place " + (node + 1) + ".");
            // Rebuilds so the list shows the new order.
            Build();
        }

        // Drop the whole pick set onto a group header: every recording joins
        // that group.
        static void JoinGroup(List<Placed> set, int g)
        {
            if (!Admin.CanChange) { Admin.Deny(); return; }
            int joined = 0;
            foreach (Placed q in set)
            {
                if (q.Group == g) continue;
                Instances.SetGroup(q, g);
                joined++;
            }
            Plugin.Dbg("Recording list: " + set.Count + " recording(s) dropped on the header of group " + g + ".");
            if (joined > 0) Plugin.Toast(joined + (joined == 1 ? " recording joined" : " recordings joined") + " group " + g);
        }

        // Drop the picked set on the empty part of the rows: every recording
        // that had a group leaves it.
        static void Ungroup(List<Placed> set)
        {
            // When nobody in the set has a group, nothing happens: no permission prompt and no
            // message.
            bool any = false;
            foreach (Placed p in set) if (p.Group != 0) any = true;
            if (!any) return;
            if (!Admin.CanChange) { Admin.Deny(); return; }
            foreach (Placed p in set) Instances.SetGroup(p, 0);
            Plugin.Dbg("Recording list: " + set.Count + " recording(s) taken out of their group.");
            Plugin.Toast(set.Count + " recording(s) are out of their group");
        }

        static bool TypingNow()
        {
            // True while a text box has the keyboard, so Space types instead of
            // playing.
            EventSystem es = EventSystem.current;
            GameObject go = es != null ? es.currentSelectedGameObject : null;
            if (go == null) return false;
            // Only a focused TMP input field counts as typing.
            TMP_InputField f = go.GetComponent<TMP_InputField>();
            return f != null && f.isFocused;
        }

        static void SpaceKey()
        {
            // Space, only on the big Recording Controls page and not while the ramp
            // editor is open: plays or pauses the picked recordings.
            if (!OnPageOne || RampUi.Active) return;
            Plugin.PassInput = true;
            // PassInput is raised only around reading Space.
            bool space = Input.GetKeyDown(KeyCode.Space);
            Plugin.PassInput = false;
            if (!space || TypingNow()) return;
            if (Admin.Deny()) return;
            // The chosen set first, else Sel or its linked group. Unlike TogglePlayTargets, Space
            // never falls back to every placed recording.
            List<Placed> set = ChosenList();
            if (set.Count == 0 && Sel != null && Instances.List.Contains(Sel))
            {
                if (GroupLink && Sel.Group != 0)
                {
                    foreach (Placed p in Instances.List) if (p.Group == Sel.Group) set.Add(p);
                }
                else set.Add(Sel);
            }
            // With nothing picked, Space only shows a hint.
            if (set.Count == 0) { Plugin.Toast("Pick a recording first (hold Ctrl or Cmd and click, or drag a box over the rows, to pick several)"); return; }
            Plugin.Dbg("Recording list: space bar on " + set.Count + " recording(s).");
            Instances.ToggleMany(set);
        }

        // Height of the settings column, taller while the saved ramps list is open.
        static float S2ContentH
        {
            // The open saved ramps list adds 350 units to the settings column.
            get { return _ramps ? 1790f : 1440f; }
        }

        // The saved ramps of every recording, in a pick list: Delete All first, then
        // one row per ramp with an x to delete it.
        static void ManageRamps(Transform left, float lx, float cy)
        {
            List<TimeScaleData.Saved> saved = TimeScaleData.SavedFor(null, true);
            GameUi.Put(left, "Saved Ramps:", _rowSize, GameUi.White, lx, cy + 9f, TextAlignmentOptions.Left, FontStyles.Normal, false, RampsX - lx - 8f);
            float top = cy - 33f;
            float h = 66f;
            GameUi.BoxRef box = GameUi.Box(left, RampsX, top, RampsW, h, GameUi.Panel, GameUi.Orange, true);
            GameUi.Put(box.Rt, "Saved ramps (" + saved.Count + ")", _body, GameUi.White, 22f, 43f, TextAlignmentOptions.Left, FontStyles.Normal, false, 293f).raycastTarget = false;
            GameUi.Pic(box.Rt, Art.Dropdown, 344f, h * 0.5f + 1f, 27f, 28f, false);
            GameObject hit = Plain(box.Rt, "Drop", 0f, 0f, RampsW, h, Color.clear, true);
            Button b = hit.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() =>
            {
                _ramps = !_ramps;
                _rampsOff = 0;
                Build();
            });
            GameUi.Tip(hit.transform, "Every saved ramp of every recording. Delete one with the x at the right of its row, or all of them with Delete All (it asks first).", 0f);
            if (!_ramps) return;

            // One row for Delete All plus one per saved ramp; with none, one "No saved ramps" row.
            // At most 6 rows show.
            int total = saved.Count > 0 ? saved.Count + 1 : 1;
            int rows = Mathf.Min(total, 6);
            // With 10 saved ramps there are 11 rows, 6 shown, so the offset stays within 0–5.
            _rampsOff = Mathf.Clamp(_rampsOff, 0, Mathf.Max(0, total - rows));
            float pad = GameUi.CornerPad(rows * RampsRow + 20f);
            float listH = rows * RampsRow + pad * 2f;
            GameUi.BoxRef list = GameUi.Box(left, RampsX, top + h + 4f, RampsW, listH, GameUi.Panel, GameUi.Orange, true);
            GameUi.AddWheel(list.Rt, dir =>
            {
                _rampsOff = Mathf.Clamp(_rampsOff - dir, 0, Mathf.Max(0, total - rows));
                Build();
            });
            float w = RampsW - pad * 2f;
            for (int i = 0; i < rows; i++)
            {
                // Index 0 is Delete All, and index k shows saved[k − 1].
                int index = _rampsOff + i;
                GameObject item = Plain(list.Rt, "Item", pad, pad + i * RampsRow, w, RampsRow, Color.clear, true);
                if (saved.Count == 0)
                {
                    GameUi.Put(item.transform, "No saved ramps", _body, GameUi.White, 10f, 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, w - 20f).raycastTarget = false;
                    continue;
                }
                RampRowHover hover = item.AddComponent<RampRowHover>();
                hover.Bg = item.GetComponent<Image>();
                hover.Lit = Color.black;
                hover.TxtIdle = GameUi.White;
                hover.TxtLit = GameUi.Green;
                Button ib = item.AddComponent<Button>();
                ib.transition = Selectable.Transition.None;
                if (index == 0)
                {
                    TMP_Text t = GameUi.Put(item.transform, "Delete All", _body, GameUi.Orange, 10f, 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, w - 20f);
                    t.raycastTarget = false;
                    hover.Txt = t;
                    hover.TxtIdle = GameUi.Orange;
                    ib.onClick.AddListener(AskDeleteAllRamps);
                    GameUi.Tip(item.transform, "Deletes every saved ramp of every recording. It asks first.", 0f);
                }
                else
                {
                    TimeScaleData.Saved sv = saved[index - 1];
                    TMP_Text t = GameUi.Put(item.transform, sv.Label, _body, GameUi.White, 10f, 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, w - 80f);
                    t.richText = false;
                    t.overflowMode = TextOverflowModes.Ellipsis;
                    t.raycastTarget = false;
                    hover.Txt = t;
                    GameObject del = Plain(item.transform, "Delete", w - 62f, 3f, 56f, 38f, Color.clear, true);
                    GameUi.Put(del.transform, "x", _body * 1.1f, GameUi.Orange, 28f, 31f, TextAlignmentOptions.Center, FontStyles.Normal, false, 56f).raycastTarget = false;
                    Button db = del.AddComponent<Button>();
                    db.transition = Selectable.Transition.None;
                    // The x deletes that one ramp and rebuilds the list.
                    db.onClick.AddListener(() =>
                    {
                        TimeScaleData.RemoveSaved(sv);
                        Build();
                    });
                    GameUi.Tip(del.transform, "Deletes '" + sv.Label + "' from the list for good.", 0f);
                    del.SetActive(false); // shown while the row is hovered
                    hover.Delete = del;
                    GameUi.Tip(item.transform, sv.Label + ": " + sv.Ramp.P.Count + " point(s), speed " + sv.TS.ToString("0.###", CultureInfo.InvariantCulture) + ", made on a recording " + sv.Dur.ToString("0.##", CultureInfo.InvariantCulture) + " s long.", 0f);
                }
            }
        }

        static void AskDeleteAllRamps()
        {
            if (Admin.Deny()) return;
            // The list closes and the window rebuilds before the question is asked.
            _ramps = false;
            Build();
            // AskChoice, since Ask refuses while this window is open; NO brings the window back.
            Dialog.AskChoice("DELETE ALL SAVED RAMPS?", "Every saved ramp of every recording is deleted for good. The speed ramps already on placed recordings stay as they are.", () =>
            {
                TimeScaleData.ClearSaved();
                Plugin.Toast("All saved ramps deleted");
                // After deleting, the window is rebuilt only if it is open.
                if (Controls.IsOpen) Build();
            }, Build);
        }

        // Esc while a group is being renamed ends the rename instead of closing the window.
        internal static bool EscapeHandled()
        {
            // True when a rename is open or Esc ended one this frame; the rename is cleared and
            // the window rebuilt.
            if (_renaming == 0 && _renameEscFrame != Time.frameCount) return false;
            _renaming = 0;
            _renameField = null;
            Build();
            return true;
        }

        /// <summary>
        /// One entry per list line, recording or group header, in display order.
        /// </summary>
        static readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Recordings that have a visible row, the ones the arrow keys move through.
        /// </summary>
        static readonly List<Placed> _visible = new List<Placed>();
        /// <summary>
        /// Group numbers whose recordings are folded away.
        /// </summary>
        static readonly HashSet<int> _collapsed = new HashSet<int>();
        /// <summary>
        /// One entry per group header of the current build, for drop tinting and drop detection.
        /// </summary>
        static readonly List<Head> Heads = new List<Head>();
        static int _renameEscFrame = -1; // the frame Esc dismissed the rename field, so the window is not closed too

        static float _lastHeadClick = -10f; // time of the last click on any group header, for double-click detection
        /// <summary>
        /// Layout keys in list order; Sorted rebuilds it, and group drags reorder it.
        /// </summary>
        static readonly List<string> _layout = new List<string>();

        // Group names. Missing or blank means "Group". Saved beside the
        // recordings, together with the group order.
        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        static string _layoutSaved = "";
        /// <summary>
        /// The layout index a dragged group will be inserted before; −1 when there is none.
        /// </summary>
        static int _insNode = -1;

        /// <summary>
        /// Widgets of one recording row that Refresh updates each frame.
        /// </summary>
        sealed class Row
        {
            public Placed P;
            public Image Bg;        // picked/drop highlight
            public Image Lock;
            public Image Invis;
            public TMP_Text Name;
            public TMP_Text PauseLabel; // the button changes between Play and Pause, so the button's own text
            public GameObject Del;  // the small x button
            public GuiInputField Group;
            public GuiInputField Order;
            public GuiInputField Delay;
            public GuiInputField Ts;
            public OctGraphic TsBorder; // the border of the speed box, purple while the recording has its own ramp
            public Image Bar;       // the group colour strip at the left edge (clear = no group)
        }

        // A click on a list item, passed on with its button; a double left click
        // has its own action when one is set.
        sealed class ClickRelay : MonoBehaviour, IPointerClickHandler
        {
            public System.Action<PointerEventData.InputButton> On;
            public System.Action Double;
            public void OnPointerClick(PointerEventData e)
            {
                // Double-clicking a recording name opens its time scale surface, for
                // every recording whether its own speed ramp exists or not.
                if (Double != null && e.clickCount >= 2 && e.button == PointerEventData.InputButton.Left) { Double.Invoke(); return; }
                // The first click of a double click still reaches On, since it arrives with
                // clickCount 1.
                if (On != null) On.Invoke(e.button);
            }
        }

        /// <summary>
        /// One page 3 row bound to a config entry.
        /// </summary>
        sealed class KeyRow
        {
            public ConfigEntryBase E;
            public string Label;
            public TMP_Text KeyText;
            public bool Single;     // a single key setting rather than a combination
        }

        // One line of the list: a recording (P) or a group header (G).
        sealed class Slot
        {
            public Placed P;
            public int G;
            /// <summary>
            /// The layout key of the line: "G:n" for a header or a grouped recording, "P:…" for a
            /// single one.
            /// </summary>
            public string Key;
        }

        sealed class Head
        {
            public int G;
            public Image Bg;
        }

        // Drag events on a list row, a group header (G) or the list's empty part.
        sealed class ListPointer : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
        {
            public Placed P;
            public int G;
            /// <summary>
            /// A header (G &gt; 0) starts a group drag; otherwise DragBegin gets P, which is null
            /// for the list's empty part.
            /// </summary>
            public void OnBeginDrag(PointerEventData e) { if (G > 0) DragBeginGroup(G, e); else DragBegin(P, (RectTransform)transform, e); }
            public void OnDrag(PointerEventData e) { DragMove(e); }
            public void OnEndDrag(PointerEventData e) { DragEnd(e); }
        }
    }
}
