/*
 * Builds and updates a window that controls the placed recordings. Page 1 has a row per recording
 * with its own controls, group controls and two timelines. Page 2 binds config entries to toggles
 * and number boxes. Page 3 records new key combinations for the config's shortcuts. Build throws
 * the window away and recreates it through GameUi.Begin, taking a snapshot of Instances.List into
 * _shown and storing the widgets it needs later in static fields. Tick runs every frame: it turns
 * wheel scrubs, key recording and arrow keys into state, calls Build when the placed recordings no
 * longer match the snapshot, and otherwise calls Refresh, which only changes colors, sprites,
 * texts and positions. The static Sel, GroupLink and MoveLock decide what Targets and Reference
 * return, so every timeline action reads the same selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using GUIFramework;
using Object = UnityEngine.Object;

namespace Quariza.ContentTools {
// The player's controls for the recordings: which of them do things, play, pause,
// reset, the small invis / lock / group / delay / order boxes, and the two timelines.
internal static class ControlsUi
{
    const float MiniH = 381f;
    /// <summary>
    /// Rows are laid out in design units, and the scroll math multiplies by 0.55 to get the
    /// content's own units, so one row is 47.45 * 0.55 = 26.0975 content units. The list wheel and
    /// Arrows both use that figure.
    /// </summary>
    const float RowH = 47.45f;           // one row of the recording list
    /// <summary>
    /// Both timelines span TrackW from TrackX. A fraction f of a recording's length maps to f *
    /// TrackW along the track, and Refresh subtracts 27 to centre the 54-wide thumb on that point.
    /// </summary>
    const float TrackX = 610f;           // the two timelines
    const float TrackW = 1358f;
    const float ListX = 32.6f;
    const string Hi = "#F9B52A";         // the highlight color of shortcut texts

    /// <summary>
    /// Null until the first small-window Build works out a default. It is static, so the position
    /// lasts across rebuilds and across switching between the big and small window.
    /// </summary>
    static Vector2? _miniPos;            // where the small window was last moved to

    // Which placed recording the timelines work on (null: unset, so they work on all of them)
    public static Placed Sel;
    // On: the lower timeline moves the start of a locked recording
    public static bool MoveLock = true;
    // When on, every timeline control works on the whole group of the selected recording
    // instead of on that one recording.
    public static bool GroupLink;
    /// <summary>
    /// One Row per entry of _shown, refilled by Build and read by Refresh every frame to recolor
    /// and relabel the rows without rebuilding.
    /// </summary>
    static readonly List<Row> Rows = new List<Row>();
    /// <summary>
    /// The snapshot the rows and the pick list index into. Changed compares it with Instances.List
    /// by reference and order, so any add, remove or reorder leads to a fresh Build.
    /// </summary>
    static List<Placed> _shown = new List<Placed>();

    // Smoothed position of the two timeline pieces; negative = not drawn yet
    static float _thumbShown = -1f, _markShown = -1f;
    /// <summary>
    /// A value of -1 in either field means no wheel or arrow glide is pending, or nothing has been
    /// written yet. Refresh moves the scroll view toward _scrollTarget and remembers the value it
    /// wrote in _scrollSet.
    /// </summary>
    static float _scrollTarget = -1f, _scrollSet = -1f;   // easing of the record list scroll
    static bool _drop = false;           // the pick list is open
    static int _dropOff = 0;             // which row of it is at the top
    /// <summary>
    /// The top of the picked-name box in design units, recorded by DropButton. DropList opens the
    /// pick list 70 units below it (66 box height plus a 4 unit gap).
    /// </summary>
    static float _dropY;                 // its closed button
    // The Controls window's pages: 1 what the player does, 2 the settings,
    // 3 the shortcuts. The small version always shows page 1's controls.
    static int _page = 1;
    static float _rowSize, _numSize;    // fitted text sizes of page 2
    internal static readonly Color PanelTint = new Color(0.02f, 0.014f, 0.01f, 0.55f);  // page 2 panels

    /// <summary>
    /// Mirrors GameUi.Visible, the same flag Refresh checks before doing any work.
    /// </summary>
    public static bool Shown { get { return GameUi.Visible; } }
    // Every shared control works on all placed recordings, or the whole group of the
    // selected one when GroupLink is on.
    static List<Placed> Targets()
    {
        // A fresh list on every call, so callers may keep or change it without touching
        // Instances.List.
        List<Placed> t = new List<Placed>();
        // A Sel that is no longer placed counts as no selection, which falls through to every
        // placed recording.
        if (Sel != null && Instances.List.Contains(Sel))
        {
            // Example: with Sel in group 3 and GroupLink on, every placed recording whose Group is
            // 3, Sel included. Group 0 means no group, so Sel then stands alone even with
            // GroupLink on.
            if (GroupLink && Sel.Group != 0) { foreach (Placed p in Instances.List) if (p.Group == Sel.Group) t.Add(p); }
            else t.Add(Sel);
        }
        else t.AddRange(Instances.List);
        return t;
    }

    // The recording the timelines describe: the selected one, or otherwise the first one placed
    static Placed Reference()
    {
        // Same validity test as Targets, so both agree on whether a selection exists.
        if (Sel != null && Instances.List.Contains(Sel)) return Sel;
        // Null when nothing is placed. The thumb and timeline code check for null before reading
        // Duration.
        return Instances.List.Count > 0 ? Instances.List[0] : null;
    }

    /// <summary>
    /// True as soon as one recording is not frozen. An empty list gives false, so Refresh shows the
    /// Pause sprite.
    /// </summary>
    static bool AnyPlaying(List<Placed> l) { foreach (Placed p in l) if (!p.Inst.Frozen) return true; return false; }
    static void TogglePlayTargets()
    {
        // Does nothing without change rights or with nothing placed, the same conditions the scrub
        // timeline's fade reflects.
        if (!Admin.CanChange || !Instances.Any) return;
        // With no valid selection the play toggle works on everything, matching what Targets
        // returns in that case.
        if (Sel == null || !Instances.List.Contains(Sel)) { Instances.TogglePlay(); return; }
        // The group case goes through Instances.GroupToggle rather than a loop, so the group plays
        // or pauses as one.
        if (GroupLink && Sel.Group != 0) Instances.GroupToggle(Sel.Group); else Instances.TogglePause(Sel);
    }

    // Scrubbing onto a point: every target recording jumps to that share of its length.
    static void SeekFrac(float f)
    {
        // Remembered so that Refresh draws the thumb where the pointer is during a drag, not at
        // the reference recording's own time.
        _dragFrac = f;
        // Each target uses its own Duration. Example: f = 0.5 moves a 10 s recording to 5 s and a
        // 4 s one to 2 s.
        foreach (Placed p in Targets()) p.Inst.SeekTo(f * p.Inst.Duration);
    }

    // A keyboard shortcut as the player would read it ("Shift+Alt+o", single keys alone)
    static string Combo(KeyboardShortcut ks)
    {
        // Modifiers come first in their stored order, each followed by "+". Example: Shift and Alt
        // with O give "Shift+Alt+o".
        string s = "";
        foreach (KeyCode m in ks.Modifiers) s += Key(m) + "+";
        return s + Key(ks.MainKey);
    }
    // A key's short name ("Shift", "Alt", "Ctrl", "Cmd" for left and right alike)
    static string Key(KeyCode k)
    {
        if (k == KeyCode.LeftShift || k == KeyCode.RightShift) return "Shift";
        if (k == KeyCode.LeftAlt || k == KeyCode.RightAlt) return "Alt";
        if (k == KeyCode.LeftControl || k == KeyCode.RightControl) return "Ctrl";
        if (k == KeyCode.LeftCommand || k == KeyCode.RightCommand) return "Cmd";
        // Any other key uses its enum name. Digit keys drop their "Alpha" prefix (Alpha1 becomes
        // "1") and one-character names are lowercased, so O shows as "o" while Space stays
        // "Space".
        string n = k.ToString();
        if (n.StartsWith("Alpha")) n = n.Substring(5);
        return n.Length == 1 ? n.ToLowerInvariant() : n;
    }

    // Rebuilds the Controls window
    public static void Build()
    {
        // The list snapshot the buttons act on
        _shown = new List<Placed>(Instances.List);
        // A selection removed since the last snapshot is dropped before any widget reads it.
        if (Sel != null && !_shown.Contains(Sel)) Sel = null;
        Rows.Clear();
        bool mini = Controls.Mini;
        // Leaving page 3, or switching to the small window, stops any shortcut being recorded,
        // since the key boxes it writes to are gone.
        if (_page != 3 || mini) _listen = null;
        // The small and big window keep separate scale entries. The scale is used as a percentage
        // in the position math (baseH * scale / 100).
        ConfigEntry<int> sc = mini ? Plugin.MiniScale : Plugin.ControlsScale;
        float scale = sc.Value;
        float baseH = mini ? 209.55f : 728f;
        // The small window opens where the player last moved it, by default a little
        // above the middle of the screen
        Vector2? at = null;
        if (mini)
        {
            // Example: a parent 1080 high at scale 100 gives y = 540 - 104.775 - 40 = 395.225, so
            // the window's centre sits a little above the screen's middle.
            if (!_miniPos.HasValue) { Rect r = GameUi.ParentRect; _miniPos = new Vector2(0f, r.height * 0.5f - baseH * scale / 100f * 0.5f - 40f); }
            at = _miniPos;
        }
        GameUi.Begin(1100, baseH, scale, mini ? Art.BgSmall : null, at, sc, Build);
        // Only the small window can be dragged. Moved stores each new position so the next Build
        // reopens it there.
        GameUi.WindowDrag.Enabled = mini;
        GameUi.WindowDrag.Moved = v => { _miniPos = v; };
        Transform c = GameUi.Content;
        // The text sizes must exist before any widget below is made, since every Put and Field
        // reads them.
        InitSizes();
        // The new widgets start with no eased position, so the first Refresh places the thumb,
        // marker and scroll view directly instead of gliding from the old window's values.
        _scrollSet = -1f; _scrollTarget = -1f; _markShown = -1f; _thumbShown = -1f;
        if (mini)
        {
            // The small window holds only the title, the close and maximise buttons, the timelines
            // and the pick list. Rows stays empty, so Refresh skips the row loop.
            GameUi.Title(c, "MINI RECORDING CONTROLS", true, 110.4f);
            GameUi.CloseButton(c, Controls.Close, "+", Controls.Maximise, 28f,
                "Closes this window. The recordings keep playing.", "Makes this window big again.");
            // An offset of -833 moves the timeline block from design y 1004 up to 171, just under
            // the small window's title.
            BuildTimelines(c, -833f);
            DropList(c);
            Refresh();
            return;
        }
        GameUi.Title(c, "RECORDING CONTROLS", false, 82.4f);
        GameUi.CloseButton(c, Controls.Close, "-", Controls.Minimise, 0f,
            "Closes this window. The recordings keep playing.", "Makes this window small: it stays on top while you play, a pick list lets you choose a recording.");
        // The page buttons between the title bar and the content
        PageButtons(c);
        // Pages 2 and 3 clear every page-1 widget field, so Refresh's null checks skip the
        // timelines and group box that no longer exist. The pick list is closed too.
        if (_page != 1)
        {
            _drop = false;
            _selName = null; _groupPause = null; _groupField = null; _marker = null;
            _thumbIcon = null; _dotMove = null; _dotLink = null; _markerRt = null; _thumb = null; _scroll = null;
            if (_page == 2) BuildSettings(c);
            else BuildShortcuts(c);
            return;
        }
        // The column headings sit at baseline 182. Their x positions line up with the row widgets
        // BuildRow places.
        GameUi.Put(c, "Recording Names", _head, GameUi.White, 33f, 182f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Delete", _head, GameUi.White, 975f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Invis", _head, GameUi.White, 1093f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Lock", _head, GameUi.White, 1189f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Group", _head, GameUi.White, 1294f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Delay", _head, GameUi.White, 1410f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Order", _head, GameUi.White, 1527f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        GameUi.Put(c, "Animation controls", _head, GameUi.White, 1769f, 182f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
        // These hit areas carry only a tooltip (no action), each covering one heading.
        GameUi.Hit(c, 33f, 150f, 300f, 46f, "The recordings placed in the world. Click one to pick it: the timelines below then work on it.", null);
        GameUi.Hit(c, 900f, 150f, 150f, 46f, "Pick a recording, then click the X in its row to remove it. The undo shortcut brings it back.", null);
        GameUi.Hit(c, 1050f, 150f, 86f, 46f, "On: the recording plays but you cannot see it.", null);
        GameUi.Hit(c, 1146f, 150f, 86f, 46f, "On: the point you scrubbed to becomes the frame the recording starts from every time it plays.", null);
        GameUi.Hit(c, 1240f, 150f, 108f, 46f, "The group number of the recording. Recordings of one group can be played, paused and reset together.", null);
        GameUi.Hit(c, 1358f, 150f, 104f, 46f, "Seconds the recording waits before every pass.", null);
        GameUi.Hit(c, 1472f, 150f, 110f, 46f, "Play order. Recordings without a number start first, then 1, then 2 and so on, each when the one before has finished.", null);
        GameUi.Hit(c, 1590f, 150f, 360f, 46f, "Reset sends a recording back to its first frame. Play / Pause starts or stops it.", null);
        // The pick list is added last so, as the latest sibling, it is drawn over the rows and
        // timelines under it.
        BuildList(c);
        BuildGroupControls(c);
        BuildTimelines(c, 0f);
        BuildToggles(c);
        DropList(c);
        Refresh();
    }

    // The fitted text sizes of the window, made by InitSizes
    static float _head, _body, _tog, _btn;
    /// <summary>
    /// Other windows read the fitted sizes through these properties. The values are only current
    /// after InitSizes has run.
    /// </summary>
    internal static float HeadSize { get { return _head; } }
    internal static float BodySize { get { return _body; } }
    internal static float BtnSize { get { return _btn; } }
    internal static float NoteSize { get { return _tog; } }
    // The window's text sizes, fitted to the widest of its lines
    internal static void InitSizes()
    {
        // Each size is fitted to a sample line and width: the heading to 275.5 units, body text to
        // 800, the toggle notes to 457 and button labels to 64.5.
        _head = GameUi.SizeFor("Recording Names", 275.5f, FontStyles.Normal, false);
        _body = GameUi.SizeFor("Lock: This will make the scrubbed point the new starting point.", 800f, FontStyles.Normal, false);
        _tog = GameUi.SizeFor("Turning this on will scrub the group", 457f, FontStyles.Normal, false);
        _btn = GameUi.SizeFor("Reset", 64.5f, FontStyles.Normal, false);
    }

    // A plain (un-skinned) colored rectangle
    static GameObject Plain(Transform parent, string name, float x, float y, float w, float h, Color color, bool raycast)
    {
        return GameUi.Rect(parent, name, x, y, w, h, color, raycast);
    }
    // A text block that wraps at word boundaries, its first line at the given baseline
    static TMP_Text Wrap(Transform c, string text, float x, float baseline, float w, float size)
    {
        // Put lays text out on one line. The lines below switch it to word wrap and re-anchor the
        // block at its top left.
        TMP_Text t = GameUi.Put(c, text, size, GameUi.White, x, baseline, TextAlignmentOptions.Left, FontStyles.Normal, false, w);
        t.textWrappingMode = TextWrappingModes.Normal;
        t.alignment = TextAlignmentOptions.TopLeft;
        RectTransform rt = t.rectTransform;
        rt.pivot = new Vector2(0f, 1f);
        // 0.55 turns design units into the canvas's units. The height is fixed at 49.5, which is
        // 90 design units.
        rt.sizeDelta = new Vector2(w * 0.55f, 49.5f);
        // The top edge is put 0.95 of the font size above the given baseline, so the first wrapped
        // line lands about where Put would have drawn it.
        rt.anchoredPosition = new Vector2(x * 0.55f, -(baseline * 0.55f - size * 0.95f));
        return t;
    }

    // Every placed recording as one row. Rows past the window's visible part can be
    // scrolled with the mouse (solid thumb on the right).
    static void BuildList(Transform c)
    {
        // A white rectangle with a panel-colored one stretched over it 1.1 units in on each side,
        // which leaves a thin white frame.
        GameObject list = Plain(Plain(c, "List", 31.5f, 203f, 1936f, 592f, GameUi.White,
            false).transform, "In", 0f, 0f, 1936f, 592f, GameUi.Panel, true);
        GameUi.Stretch((RectTransform)list.transform, 1.1f, 1.1f, 1.1f, 1.1f);
        // A black strip where the scrollbar goes. It is drawn even when the list is short and no
        // bar is made.
        Plain(list.transform, "Strip", 1917f, 5f, 12f, 578f, GameUi.Black, false);
        // RectMask2D clips the rows to the view, and ScrollRect moves the Rows content inside it.
        GameObject vp = new GameObject("View", new Type[] { typeof(RectTransform), typeof(RectMask2D), typeof(ScrollRect) });
        vp.transform.SetParent(list.transform, false);
        RectTransform view = (RectTransform)vp.transform;
        GameUi.Stretch(view, 0f, 0f, 0f, 0f);
        GameObject rows = new GameObject("Rows", new Type[] { typeof(RectTransform) });
        rows.transform.SetParent(vp.transform, false);
        RectTransform content = (RectTransform)rows.transform;
        // Anchored and pivoted at the top, so the content grows downward and position zero shows
        // the first row.
        content.anchorMin = new Vector2(0f, 1f); content.anchorMax = new Vector2(1f, 1f); content.pivot = new Vector2(0f, 1f);
        _viewH = 323.4f;
        // Content height in canvas units. Example: 10 rows give (474.5 + 14) * 0.55 = 268.675,
        // under the 323.4 view, so no bar. 13 rows give 346.9675, which gets a bar.
        _bodyH = (_shown.Count * RowH + 14f) * 0.55f;
        content.anchoredPosition = Vector2.zero;
        // The content is never shorter than the view, so a short list cannot be dragged out of
        // place by the clamped ScrollRect.
        content.sizeDelta = new Vector2(0f, Mathf.Max(_bodyH, _viewH));
        ScrollRect sr = vp.GetComponent<ScrollRect>();
        sr.viewport = view; sr.content = content;
        sr.horizontal = false; sr.vertical = true; sr.movementType = ScrollRect.MovementType.Clamped;
        sr.scrollSensitivity = 0f;      // the wheel steps one row at a time (Refresh), not ScrollRect
        _scroll = sr;
        // The bar and its gold handle are built only when the rows overflow the view.
        if (_bodyH > _viewH)
        {
            GameObject bar = new GameObject("Bar",
                new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Scrollbar) });
            bar.transform.SetParent(list.transform, false);
            GameUi.PlaceD((RectTransform)bar.transform, 1917f, 5f, 12f, 578f);
            bar.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            GameObject handle = new GameObject("Handle",
                new Type[] { typeof(RectTransform), typeof(CanvasRenderer), typeof(Image) });
            handle.transform.SetParent(bar.transform, false);
            RectTransform hr = (RectTransform)handle.transform;
            GameUi.Stretch(hr, 1.375f, 1.375f, 1.375f, 1.375f);
            Image hi = handle.GetComponent<Image>();
            hi.color = GameUi.Gold;
            Scrollbar s = bar.GetComponent<Scrollbar>();
            s.handleRect = hr; s.targetGraphic = hi; s.direction = Scrollbar.Direction.BottomToTop;
            sr.verticalScrollbar = s; sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        }
        // A normalized position of 1 is the top of the list.
        sr.verticalNormalizedPosition = 1f;
        _scrollSet = 1f;        // what this first scrolled view already shows
        // The range is fixed at build time. Max with 1 keeps the division finite, although the
        // wheel handler returns early when nothing overflows.
        float range = Mathf.Max(1f, _bodyH - _viewH);
        // One notch moves one row: 26.0975 content units divided by the scrollable range. Example:
        // a range of 100 moves 0.260975 per notch. Notches during a glide add to its target
        // instead of to the current position.
        GameUi.AddWheel(view, dir => { if (_bodyH <= _viewH) return; _scrollTarget = Mathf.Clamp01((_scrollTarget >= 0f ? _scrollTarget : sr.verticalNormalizedPosition) + dir * 26.0975f / range); });
        // Clicking the empty space under the rows picks none
        Button lb = list.AddComponent<Button>();
        // The whole panel is a button so a click on empty space clears the selection.
        lb.transition = Selectable.Transition.None;
        lb.onClick.AddListener(() => { Sel = null; });
        // Row i starts 10 units below the top plus i row heights, the same offset Arrows uses to
        // scroll a row into view.
        for (int idx = 0; idx < _shown.Count; idx++)
            BuildRow(rows.transform, _shown[idx], 10f + idx * RowH);
    }

    // The freeze / mute keys held while clicking a placed recording toggle those states;
    // a right click alone is used up too
    static bool ListClick(Placed p, PointerEventData.InputButton button)
    {
        // Returns true when the click was used up: a right click with the mute key mutes, a left
        // click with the freeze key freezes, and any other right click is swallowed. A plain left
        // click returns false so the caller can select.
        if (button == PointerEventData.InputButton.Right && Plugin.KeyHeldExact(Plugin.MuteClickKey.Value)) { Instances.ToggleMute(p); return true; }
        if (button == PointerEventData.InputButton.Left && Plugin.KeyHeldExact(Plugin.FreezeClickKey.Value)) { Instances.ToggleStill(p); return true; }
        return button == PointerEventData.InputButton.Right;
    }
    static Color NameColor(Placed p, bool picked)
    {
        // Frozen and muted at once: the color swings between the two with a sine of unscaled time,
        // going from one color to the other and back about every 2.86 s (2π / 2.2).
        if (p.Inst.Still && p.Inst.Muted) return Color.Lerp(GameUi.Frozen, GameUi.Muted, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 2.2f));
        if (p.Inst.Still) return GameUi.Frozen; if (p.Inst.Muted) return GameUi.Muted;
        // Green marks the picked recording when no state color applies.
        return picked ? GameUi.Green : GameUi.White;
    }

    // One row: the name, the delete X, the invis and lock dots, the Group, Delay and Order
    // boxes, and the Reset/Play buttons. p.Tag is play order.
    static void BuildRow(Transform body, Placed p, float y)
    {
        // The row is added before its widgets are made. Refresh later fills in its colors and
        // sprites.
        Row row = new Row { P = p };
        Rows.Add(row);
        GameObject rowGo = Plain(body, "Row", 8f, y, 1900f, RowH, Color.clear, true);
        row.Bg = rowGo.GetComponent<Image>();
        // A left click not used by ListClick toggles the selection: clicking the picked row again
        // picks none.
        rowGo.AddComponent<ClickRelay>().On = btn => { if (!ListClick(p, btn) && btn == PointerEventData.InputButton.Left) Sel = ReferenceEquals(Sel, p) ? null : p; };
        row.Name = GameUi.Put(body, p.Rec.Meta.Name, _body, GameUi.White, 14f,
            y + 31f, TextAlignmentOptions.Left, FontStyles.Normal, false, 840f);
        // Rich text is off so recording names show literally even if they contain tags. Long names
        // end in an ellipsis.
        row.Name.richText = false;
        row.Name.overflowMode = TextOverflowModes.Ellipsis;
        // The row's X removes the recording from the world
        GameObject del = Plain(body, "Delete", 902.4f, y, 80f, RowH, Color.clear, true);
        Button dl = del.AddComponent<Button>(); dl.transition = Selectable.Transition.None;
        // Without change rights Admin.Deny is called and nothing happens. The selection is cleared
        // before the removal so Sel never points at a removed recording.
        dl.onClick.AddListener(() => { if (!Admin.CanChange) { Admin.Deny(); return; } if (ReferenceEquals(Sel, p)) Sel = null; Instances.RemoveUndoable(p); });   // undoable
        GameUi.Put(del.transform, "X", _head * 0.8f, GameUi.Orange, 40f, 31f,
            TextAlignmentOptions.Center, FontStyles.Normal, false, 80f).fontStyle = FontStyles.Bold;
        // The X is registered with the NeedChange flag for GameUi.ApplyFades, which Refresh calls
        // with Admin.CanChange.
        GameUi.AddFade(del, GameUi.NeedChange);
        // Refresh shows this X only on the picked row.
        row.Del = del;
        GameUi.Tip(del.transform, "Removes this recording from the world. The undo shortcut brings it back.");
        GameUi.Tip(rowGo.transform, "Click to pick this recording: the timelines then work on it. Click again to pick none. Hold Shift and left click to freeze it (red name). Hold Shift and right click to mute it (blue name). Do the same again to undo it.");
        // The invis dot has no fade flag, unlike the lock dot below. Both flip the stored state
        // through Instances, and Refresh swaps their sprites.
        row.Invis = GameUi.DotButton(body, 1060.4f, y + 23.725f, p.Invis,
            () => Instances.SetInvis(p, !p.Invis), 0,
            "On: this recording plays but you cannot see it.");
        row.Lock = GameUi.DotButton(body, 1156.4f, y + 23.725f, p.LoopFrom,
            () => Instances.SetLoopFrom(p, !p.LoopFrom), GameUi.NeedChange,
            "On: the point you scrubbed to becomes the frame this recording starts from every time it plays.");
        // The group and order boxes share NumberBox's rules: 0 is shown empty and the wheel is
        // clamped to 0 to 9999. Order edits Placed.Tag.
        row.Group = NumberBox(body, 1214.4f, y + 4.75f, GameUi.Green, p.Group,
            n => Instances.SetGroup(p, n), 93.5f, 38f);
        row.Delay = DelayBox(body, 1330.9f, y + 4.75f, p, 93.5f, 38f);
        row.Order = NumberBox(body, 1447.4f, y + 4.75f, GameUi.White, p.Tag,
            n => Instances.SetTag(p, n), 93.5f, 38f);
        GameUi.Tip(row.Group.transform.parent, "The group this recording belongs to (0 or empty = none). Recordings of a group can be played, paused and reset together.");
        GameUi.Tip(row.Delay.transform.parent, "Seconds this recording waits before every pass.");
        GameUi.Tip(row.Order.transform.parent, "Play order. Recordings without a number start first, then 1, then 2 and so on, each when the one before has finished.");
        GameUi.OctButton(body, "Reset", 1564.4f, y + 4.75f, 160f,
            38f, _btn * 1.05f, 27.5f, () =>
        { if (!Admin.Deny()) Instances.ResetOne(p); }, GameUi.NeedChange, default, FontStyles.Normal,
            "Sends this recording back to its first frame.");
        GameUi.BoxRef pl = GameUi.OctButton(body, "Pause", 1732.4f, y + 4.75f, 177f,
            38f, _btn * 1.05f, 27.5f, () => { if (!Admin.Deny()) Instances.TogglePause(p); },
            GameUi.NeedChange, default, FontStyles.Normal, "Plays or pauses this recording.");
        // The label is kept so Refresh can switch it between Pause, Play and Resume every frame.
        row.PauseLabel = pl.Rt.GetComponentInChildren<TMP_Text>(true);
    }

    // A number box for an int (type and press enter, or turn the mouse wheel over it)
    internal static GUIFramework.GuiInputField NumberBox(Transform parent, float x, float y, Color border,
        int value, Action<int> set, float width = 173f, float height = 38f, float size = -1f)
    {
        // A value of 0 is shown as an empty box with "0" as the placeholder, the same rule Sync
        // follows.
        var field = GameUi.Field(parent, value == 0 ? "" : value.ToString(), "0", 4, x, y,
            width, height, false, border, size > 0f ? size : _body, true, true, 33f, FontStyles.Italic, 1.2f);
        RectTransform box = (RectTransform)field.transform.parent;
        GameUi.AddFade(box.gameObject, GameUi.NeedChange);
        field.onEndEdit.AddListener(v =>
        {
            // Edits without change rights are dropped. For the row boxes, Refresh's Sync puts the
            // stored value back once focus leaves.
            if (!Admin.CanChange) return;
            int n;
            // NumberStyles.None accepts digits only, so "-3", "1,000" or "abc" all become 0, which
            // clears the box. Surrounding spaces are trimmed first.
            if (!int.TryParse((v ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)) n = 0;
            field.text = n == 0 ? "" : n.ToString();
            set(n);
        });
        GameUi.AddWheel(box, dir =>
        {
            // An empty or unreadable box counts as 0, so one notch up from empty gives 1.
            int n; int.TryParse(field.text, out n);
            n = Mathf.Clamp(n + dir, 0, 9999);
            field.text = n == 0 ? "" : n.ToString();
            set(n);
        });
        return field;
    }

    // The delay box text. The culture invariant "." decimal, trailing zeros dropped.
    internal static string DelayText(float v)
    {
        // Examples: 1.50 shows as "1.5" and 2 as "2". Zero and negative values show as an empty
        // box.
        return v > 0f ? v.ToString("0.##", CultureInfo.InvariantCulture) : "";
    }

    // The delay box: committed on End Edit, the mouse wheel steps by whole seconds,
    // range 0 - 3600 seconds
    internal static GUIFramework.GuiInputField DelayBox(Transform parent, float x, float y, Placed p,
        float width = 120f, float height = 38f, float size = -1f)
    {
        var field = GameUi.Field(parent, DelayText(p.Delay), "0", 6, x, y, width, height, false, GameUi.Gold,
            size > 0f ? size : _body, true, false, 33f, FontStyles.Italic, 1.2f);
        // Decimal validation limits typing to a number with one separator.
        field.characterValidation = TMP_InputField.CharacterValidation.Decimal;
        RectTransform box = (RectTransform)field.transform.parent;
        GameUi.AddFade(box.gameObject, GameUi.NeedChange);
        field.onEndEdit.AddListener(v =>
        {
            if (!Admin.CanChange) return;
            float d;
            // A comma is read as the decimal point, so "1,5" becomes 1.5. Unreadable or negative
            // input becomes 0, and anything over 3600 is cut to 3600 on the next line.
            if (!float.TryParse((v ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d < 0f) d = 0f;
            d = Mathf.Min(d, 3600f);
            field.text = DelayText(d);
            Instances.SetDelay(p, d);
        });
        GameUi.AddWheel(box, dir =>
        {
            if (!Admin.CanChange) return;
            // The wheel rounds to whole seconds before stepping: 2.4 up one notch gives 3, and 2.6
            // down one gives 2.
            float d = Mathf.Clamp(Mathf.Round(p.Delay) + dir, 0f, 3600f);
            field.text = DelayText(d);
            Instances.SetDelay(p, d);
        });
        return field;
    }

    // The section under the list: the group texts, the group box, and Reset and Play of that group
    static void BuildGroupControls(Transform c)
    {
        // The key names are taken from the config when the window is built. A shortcut changed on
        // page 3 shows here after the next Build of page 1.
        GameUi.Put(c, "<color=" + Hi + ">Group Controls:</color> This will affect everything in the group when the shortcut key [<color="
            + Hi + ">" + Combo(Plugin.GroupKey.Value) + "</color>] is used.", _body, GameUi.White, 33f, 843f,
            TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);
        GameUi.Put(c, "When there is no group this acts the same as the universal play/pause [<color="
            + Hi + ">" + Combo(Plugin.PlayPauseKey.Value) + "</color>].", _body, GameUi.White, 33f, 877f,
            TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);
        GameUi.Hit(c, 33f, 815f, 1330f, 80f, "Group Controls: the group box, Reset and Play on the right work on every recording of that group. The shortcut keys are in the config.", null);
        GameUi.Hit(c, 33f, 910f, 900f, 46f, "Lock: when a recording's lock is on, the point you scrub to becomes its new starting point.", null);
        GameUi.Put(c, "<color=" + Hi + ">Lock:</color> This will make the scrubbed point the new starting point.", _body, GameUi.White, 33f, 942f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1330f);
        // This box edits Controls.GroupSel, the group the two buttons to its right act on. It is
        // not tied to any one recording.
        _groupField = GameUi.Field(c, Controls.GroupSel == 0 ? "" : Controls.GroupSel.ToString(),
            "0", 4, 1378f, 815f, 192f, 78f, false, GameUi.Green, _head, true, true, 33f, FontStyles.Italic, 1.2f);
        // Faded when changes are not allowed or when nothing is placed.
        GameUi.AddFade(_groupField.transform.parent.gameObject, GameUi.NeedChange | GameUi.NeedRecordings);
        GuiInputField gf = _groupField;
        gf.onEndEdit.AddListener(v =>
        {
            int g;
            // The same digits-only parse as NumberBox: anything else becomes 0, which means no
            // group.
            if (!int.TryParse((v ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out g)) g = 0;
            gf.text = g == 0 ? "" : g.ToString();
            Controls.GroupSel = g;
        });
        GameUi.AddWheel((RectTransform)gf.transform.parent, dir =>
        {
            // The wheel is clamped to 0 to 9999 like the row boxes.
            int g = Mathf.Clamp(Controls.GroupSel + dir, 0, 9999);
            Controls.GroupSel = g;
            gf.text = g == 0 ? "" : g.ToString();
        });
        GameUi.Tip(_groupField.transform.parent, "The group number the two buttons next to it work on. Turn the mouse wheel over it to change it. With no group (empty) they work on all placed recordings.");
        GameUi.OctButton(c, "Reset", 1578f, 815f, 192f, 78f, _btn, 45f,
            () => { if (!Admin.Deny()) Instances.GroupReset(Controls.GroupSel); }, GameUi.NeedChange | GameUi.NeedRecordings, default, FontStyles.Normal,
            "Sends every recording of the group back to its first frame.");
        GameUi.BoxRef gBox = GameUi.OctButton(c, "Play", 1777f, 815f, 191f, 78f, _btn, 45f,
            () => { if (!Admin.Deny()) Instances.GroupToggle(Controls.GroupSel); }, GameUi.NeedChange | GameUi.NeedRecordings, default, FontStyles.Normal,
            "Plays or pauses every recording of the group together.");
        // Refresh sets this label to Pause while the selected group plays and to Play otherwise.
        _groupPause = gBox.Rt.GetComponentInChildren<TMP_Text>(true);
    }

    // The controls under the list: the picked recording's name box with its pick list,
    // the Go to and Place buttons, the start (lock) timeline and the scrub timeline.
    static TMP_Text _selName;
    static TMP_Text _groupPause;
    static Image _dotLink, _dotMove;
    static Image _thumbIcon, _marker;
    static RectTransform _thumb, _markerRt;
    static GuiInputField _groupField;   // the player's "choose a group to work on" box
    static ScrollRect _scroll;          // the recording list's mouse wheel scroll view
    static float _viewH, _bodyH;        // ... with its view and content heights
    static bool _dragScrub;              // a left press is scrubbing the selected recording (or all of them)
    static bool _thumbPress;             // ... and it didn't leave the round button
    static float _pressFrac;             // ... where it started
    static float _dragFrac;              // the last picked moment while scrubbing
    static float _scrubPend;             // mouse notches not yet turned into a glide

    static void BuildTimelines(Transform c, float dy)
    {
        GameUi.BoxRef sel = GameUi.Box(c, 31f, 1004f + dy, 547f, 66f, GameUi.Panel, GameUi.Orange, false);
        // Empty at first. Refresh writes the picked recording's name here every frame.
        _selName = GameUi.Put(sel.Rt, "", _head, GameUi.Green, 26f, 41f, TextAlignmentOptions.Left, FontStyles.Normal, false, 500f);
        _selName.richText = false;
        _selName.overflowMode = TextOverflowModes.Ellipsis;
        // Both buttons are faded without a selection, and Place also without change rights. Their
        // handlers check the selection again before acting.
        GameUi.OctButton(c, "Go to Recording Location", 31f, 1085f + dy, 547f, 38f, _body, 27f, GoTo, GameUi.NeedSelection, default, FontStyles.Normal,
            "Takes you to the spot where the picked recording stands.");
        GameUi.OctButton(c, "Place At Recording Start", 31f, 1138f + dy, 547f, 38f, _body, 27f, PlaceAtStart, GameUi.NeedChange | GameUi.NeedSelection, default, FontStyles.Normal,
            "Puts the picked recording back where it started, on its first frame, ready to play again.");
        GameUi.Tip(sel.Rt, "The recording you picked. Click here to pick any placed recording from a list.");
        // The whole name box becomes the pick list's open/close button.
        DropButton(c, sel, dy);

        // The start timeline: its marker is the picked recording's starting frame
        GameObject st = new GameObject("StartTimeline", new Type[] { typeof(RectTransform) });
        st.transform.SetParent(c, false);
        // The start timeline is 140 units tall starting at design y 1017, so it overlaps the scrub
        // timeline placed at 1016 below.
        GameUi.PlaceD((RectTransform)st.transform, TrackX, 1017f + dy, TrackW, 140f);
        // Faded unless changes are allowed, recordings exist and one is picked.
        GameUi.AddFade(st, GameUi.NeedChange | GameUi.NeedRecordings | GameUi.NeedSelection);
        Plain(st.transform, "Track", 0f, 111f, TrackW, 6f, GameUi.Track, false);
        // The marker starts at x 0. Refresh moves it to the picked recording's start frame.
        _marker = GameUi.Pic(st.transform, Art.FrameOff, 0f, 65f, 27f, 150f, false);
        _markerRt = _marker.rectTransform;
        GameObject startArea = Plain(st.transform, "Area", 0f, 92f, TrackW, 48f, Color.clear, true);
        GameUi.Tip(startArea.transform, "The starting frame of the picked recording (it needs its Lock on). Drag the marker, or turn the mouse wheel here.");
        GameUi.Drag startDrag = startArea.AddComponent<GameUi.Drag>();
        startDrag.Area = (RectTransform)startArea.transform;
        // Press and drag both move the start frame to the pointer's fraction of the track. Release
        // saves the placed recordings once, if any exist.
        startDrag.Down = StartTo;
        startDrag.Move = StartTo;
        startDrag.Up = moved => { if (Instances.Any) Instances.Persist(); };
        GameUi.AddWheel((RectTransform)startArea.transform, dir =>
        {
            // The wheel works only while MoveLock is on. Unlike StartTo it does not need a
            // selection: with none, Targets gives every placed recording, and each one's own Lock
            // is checked.
            if (!MoveLock) return;
            foreach (Placed p in Targets())
            {
                if (!p.LoopFrom) continue;
                // Steps by the config's ScrubStep seconds and stays between 0 and just under the
                // end. Example: a 10 s recording at 9.9 stepped up 0.5 stops at 9.999.
                float t = Mathf.Clamp(p.StartT + dir * Plugin.ScrubStep.Value, 0f, Mathf.Max(0f, p.Inst.Duration - 0.001f));
                Instances.SetStartFrame(p, t, true);
            }
        });

        // The scrub timeline with the round play button as its thumb
        GameObject sc = new GameObject("ScrubTimeline", new Type[] { typeof(RectTransform) });
        sc.transform.SetParent(c, false);
        GameUi.PlaceD((RectTransform)sc.transform, TrackX, 1016f + dy, TrackW, 76f);
        GameUi.AddFade(sc, GameUi.NeedChange | GameUi.NeedRecordings);
        Plain(sc.transform, "Track", 0f, 34f, TrackW, 6f, GameUi.Track, false);
        GameObject scrubArea = Plain(sc.transform, "Area", 0f, 10f, TrackW, 54f, Color.clear, true);
        // The round thumb starts at x 0 and is moved by Refresh to the reference recording's
        // current point.
        GameUi.BoxRef thumb = GameUi.Box(sc.transform, 0f, 10f, 54f, 54f, GameUi.Panel, GameUi.White, false);
        _thumb = thumb.Rt;
        _thumbIcon = GameUi.Pic(thumb.Rt, Art.Pause, 27f, 27f, 28f, 27f, false);
        GameUi.Tip(scrubArea.transform, "Scrub: drag, or turn the mouse wheel, to move the picked recording (or all of them) through time. Click the round button to play or pause.");
        GameUi.Drag scrub = scrubArea.AddComponent<GameUi.Drag>();
        scrub.Area = (RectTransform)scrubArea.transform;
        scrub.Down = f =>
        {
            _dragScrub = true;
            _pressFrac = f;
            Placed r = Reference();
            float now = r != null && r.Inst.Duration > 0f ? r.Inst.Now / r.Inst.Duration : 0f;
            // A press within 0.02388218 of the track (about 32 design units of the 1358) of the
            // thumb counts as pressing the round button, not as a seek.
            _thumbPress = Mathf.Abs(f - now) < 0.02388218f;
            // Anywhere else the targets jump to the pressed point at once.
            if (!_thumbPress) { SeekFrac(f); return; }
            // On the button the thumb stays put at the current time until the pointer really
            // moves.
            _dragFrac = now;
        };
        scrub.Move = f =>
        {
            // Small wobble while pressing the button is ignored: 0.002945508 of the track is 4
            // design units.
            if (_thumbPress && Mathf.Abs(f - _pressFrac) < 0.002945508f) return;
            // Once the pointer leaves that margin the press turns into an ordinary scrub for the
            // rest of the drag.
            _thumbPress = false;
            SeekFrac(f);
        };
        scrub.Up = moved =>
        {
            // A press on the button that was released without moving toggles play, through the
            // same three cases as TogglePlayTargets.
            if (_thumbPress && !moved) TogglePlayTargets();
            _thumbPress = false;
            _dragScrub = false;
        };
        // The wheel only adds seconds to _scrubPend. ApplyScrub spends them over the next frames
        // as a glide.
        GameUi.AddWheel((RectTransform)scrubArea.transform, dir => { _scrubPend += dir * Plugin.ScrubStep.Value; });
    }

    // Turns the pending wheel scrub into a short glide, one part per frame
    static void ApplyScrub()
    {
        // Leftovers under half a millisecond are dropped so the glide ends.
        if (Mathf.Abs(_scrubPend) < 0.0005f) { _scrubPend = 0f; return; }
        // Without change rights the pending amount is thrown away rather than kept for later.
        if (!Admin.CanChange) { _scrubPend = 0f; return; }
        // Amounts under 0.04 s are applied at once. Larger ones move a frame-rate-independent
        // share: at 60 fps that is 1 - e^-0.333, about 28%, so 1 s pending moves about 0.28 s in
        // the first frame.
        float step = Mathf.Abs(_scrubPend) < 0.04f ? _scrubPend : _scrubPend * (1f - Mathf.Exp(-20f * Time.unscaledDeltaTime));
        _scrubPend -= step;
        // Scrub is given the relative step, not a target time, so each target moves by the same
        // seconds from where it is.
        foreach (Placed p in Targets()) p.Inst.Scrub(step);
    }

    // Moves the starting frame of the locked targets to a point of the start timeline
    static void StartTo(float f)
    {
        // Needs a picked recording with its Lock on, MoveLock on and change rights. The move then
        // reaches every locked target, including the rest of the group when GroupLink is on.
        if (Sel == null || !Sel.LoopFrom || !MoveLock || !Admin.CanChange) return;
        foreach (Placed p in Targets())
            if (p.LoopFrom) Instances.SetStartFrame(p, f * p.Inst.Duration, false);
    }

    // Two lines of text beside a toggle
    static void Lines(Transform c, float x, string first, string second)
    {
        // The two lines sit at baselines 1246 and 1279, beside the dot at 1255.
        GameUi.Put(c, first, _tog, GameUi.White, x, 1246f, TextAlignmentOptions.Left, FontStyles.Normal, false, 900f);
        GameUi.Put(c, second, _tog, GameUi.White, x, 1279f, TextAlignmentOptions.Left, FontStyles.Normal, false, 900f);
    }

    // The group link and move lock toggles at the bottom of page 1
    static void BuildToggles(Transform c)
    {
        // Clicking the label toggles only when something is picked. The dot itself is faded
        // without a selection by its NeedSelection flag.
        GameUi.Hit(c, 101f, 1212f, 520f, 86f, "On: scrubbing and the play button work on the whole group of the picked recording, not just on it.",
            () => { if (Sel != null) GroupLink = !GroupLink; });
        _dotLink = GameUi.DotButton(c, 61f, 1255f, GroupLink, () => { GroupLink = !GroupLink; }, GameUi.NeedSelection,
            "On: scrubbing and the play button work on the whole group of the picked recording, not just on it.");
        Lines(c, 101f, "Turning this on will scrub the group", "of the selected recording");
        // Same pattern for MoveLock: the label needs a selection, the dot is faded without one.
        GameUi.Hit(c, 695f, 1212f, 470f, 86f, "On: the starting frame of a locked recording can be moved with the lower timeline. Off: it is kept where it is.",
            () => { if (Sel != null) MoveLock = !MoveLock; });
        _dotMove = GameUi.DotButton(c, 655f, 1255f, MoveLock, () => { MoveLock = !MoveLock; }, GameUi.NeedSelection,
            "On: the starting frame of a locked recording can be moved with the lower timeline. Off: it is kept where it is.");
        Lines(c, 695f, "Move the scrub lock to change", "the starting frame");
        // A tooltip-only area over the third note, which has no toggle.
        GameUi.Hit(c, 1203f, 1212f, 765f, 86f, "With no recording picked, scrubbing affects every recording and the Lock controls are switched off.", null);
        Lines(c, 1203f, "When no item on the list is selected scrubbing will affect", "everything & Lock controls will be disabled.");
    }

    static void SetPage(int n)
    {
        // Clicking the current page does nothing. A change closes the pick list, stops shortcut
        // recording and rebuilds the window.
        if (_page == n) return;
        _page = n;
        _drop = false;
        _listen = null;
        Build();
    }

    // The page buttons between the title bar and the content
    static void PageButtons(Transform c)
    {
        // The current page's button is orange and the others grey. None of them fade, since their
        // flag is 0.
        GameUi.OctButton(c, "1", 32.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(1), 0,
            _page == 1 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold,
            "Page 1: the placed recordings, their timelines and the group buttons.");
        GameUi.OctButton(c, "2", 97.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(2), 0,
            _page == 2 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold,
            "Page 2: the settings for how recordings are shown, snapped and played. They are also in the config.");
        GameUi.OctButton(c, "3", 162.5f, 30.8f, 54.1f, 53.6f, _head * 0.8f, 40.5f, () => SetPage(3), 0,
            _page == 3 ? GameUi.Orange : GameUi.EscGrey, FontStyles.Bold,
            "Page 3: every shortcut of my mod in one list, to look up or change.");
    }

    // The name box opens and closes the pick list
    static void DropButton(Transform c, GameUi.BoxRef sel, float dy)
    {
        // The offset lets the small window's shifted timelines open the pick list in the right
        // place.
        _dropY = 1004f + dy;
        GameUi.Pic(sel.Rt, Art.Dropdown, 518f, 34f, 27f, 28f, false);
        GameObject drop = Plain(sel.Rt, "Drop", 0f, 0f, 547f, 66f, Color.clear, true);
        Button b = drop.AddComponent<Button>();
        b.transition = Selectable.Transition.None;
        b.onClick.AddListener(() =>
        {
            // With nothing placed the button does nothing.
            if (_shown.Count == 0) return;
            _drop = !_drop;
            // Opening or closing starts the list at its first entry. The rebuild is what draws or
            // removes it, since DropList runs only inside Build.
            _dropOff = 0;
            Build();
        });
        GameUi.Tip(drop.transform, "Pick any placed recording from a list, without searching the big list.");
    }

    // The open pick list under the name box, scrolled with the mouse wheel
    static void DropList(Transform c)
    {
        // Only drawn while open and while there is something to pick.
        if (!_drop || _shown.Count == 0) return;
        int max = Controls.Mini ? 9 : 5;
        int rows = Mathf.Min(_shown.Count, max);
        // Example: 12 recordings in the big window show 5 rows, so the offset stays between 0 and
        // 7.
        _dropOff = Mathf.Clamp(_dropOff, 0, Mathf.Max(0, _shown.Count - rows));
        // 44 units per entry plus 24 for the padding: 5 rows make a 244-unit box.
        float h = rows * 44f + 24f;
        float top = _dropY + 66f + 4f;
        GameUi.BoxRef box = GameUi.Box(c, 31f, top, 547f, h, GameUi.Panel, GameUi.Orange, true);
        GameUi.AddWheel(box.Rt, dir =>
        {
            // A positive wheel step lowers the offset toward the first entries, the same direction
            // in which the list's wheel raises its normalized position toward the top.
            _dropOff = Mathf.Clamp(_dropOff - dir, 0, Mathf.Max(0, _shown.Count - rows));
            Build();
        });
        for (int i = 0; i < rows; i++)
        {
            Placed p = _shown[_dropOff + i];
            GameObject item = Plain(box.Rt, "Item", 12f, 12f + i * 44f, 523f, 44f, ReferenceEquals(p, Sel) ? Color.black : Color.clear, true);
            item.AddComponent<ClickRelay>().On = btn =>
            {
                // A freeze or mute click is used up, and the list is rebuilt so the name's color
                // changes. Other right clicks end here too.
                if (ListClick(p, btn)) { Build(); return; }
                if (btn != PointerEventData.InputButton.Left) return;
                // A left click picks the recording and closes the list.
                Sel = p;
                _drop = false;
                Build();
            };
            // The names use the same state colors as the main list, with the picked one in green.
            TMP_Text t = GameUi.Put(item.transform, p.Rec.Meta.Name, _body, NameColor(p, ReferenceEquals(p, Sel)), 8f, 31f,
                TextAlignmentOptions.Left, FontStyles.Normal, false, 500f);
            t.richText = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
        }
    }

    /// <summary>
    /// Examples: 2 shows as "2.0" and 1.25 as "1.25".
    /// </summary>
    static string Num(float v) { return v.ToString("0.0#", CultureInfo.InvariantCulture); }

    // A page 2 toggle: its label, and a dot that switches the config entry
    static void Switch(Transform c, float labelX, float dotX, float cy, string label, string tip, ConfigEntry<bool> e)
    {
        // The toggle closure reads dot, which is only assigned after the label hit area that
        // shares the closure is made. The null check covers that gap.
        Image dot = null;
        Action toggle = () =>
        {
            e.Value = !e.Value;
            // The sprite is swapped right away, since Refresh does not track page 2's dots.
            if (dot != null) dot.sprite = e.Value ? Art.LockOn : Art.LockOff;
        };
        // The hit area reaches from just left of the label to past the dot, so a click anywhere on
        // the line toggles.
        GameUi.Hit(c, labelX - 8f, cy - 34f, dotX - labelX + 52f, 68f, tip, toggle);
        GameUi.Put(c, label, _rowSize, GameUi.White, labelX, cy + 9f, TextAlignmentOptions.Left, FontStyles.Normal, false, dotX - labelX);
        dot = GameUi.DotButton(c, dotX, cy, e.Value, () => toggle(), 0, tip);
    }

    // A page 2 number: its label and a number box on the same middle line
    static void NumberSetting(Transform c, float labelX, float boxX, float cy, string label,
        string tip, string start, Action<string> apply, Func<string> read)
    {
        GameUi.Hit(c, labelX - 8f, cy - 34f, boxX - labelX + 130f, 68f, tip, null);
        GameUi.Put(c, label, _rowSize, GameUi.White, labelX, cy + 9f, TextAlignmentOptions.Left,
            FontStyles.Normal, false, boxX - labelX);
        GuiInputField f = GameUi.Field(c, start, "0", 7, boxX, cy - 23f,
            114f, 46f, false, GameUi.Green, _numSize, true, false, 33f, FontStyles.Italic, 1.2f);
        f.characterValidation = TMP_InputField.CharacterValidation.Decimal;
        // After applying, the box is rewritten from the stored value, so rejected input reverts
        // and clamped input shows its clamp.
        f.onEndEdit.AddListener(v => { apply((v ?? "").Trim().Replace(',', '.')); f.text = read(); });
        GameUi.Tip(f.transform.parent, tip);
    }
    static void FloatSetting(Transform c, float labelX, float boxX, float cy, string label, string tip, ConfigEntry<float> e, float min, float max)
    {
        NumberSetting(c, labelX, boxX, cy, label, tip, Num(e.Value),
            s => { float v; if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) e.Value = Mathf.Clamp(v, min, max); },
            () => Num(e.Value));
    }
    static void IntSetting(Transform c, float labelX, float boxX, float cy, string label, string tip, ConfigEntry<int> e, int min, int max)
    {
        NumberSetting(c, labelX, boxX, cy, label, tip, e.Value.ToString(),
            s => { float v; if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) e.Value = Mathf.Clamp(Mathf.RoundToInt(v), min, max); },
            () => e.Value.ToString());
    }

    static void Heading(Transform c, string text, float cx, float baseline)
    {
        // Headings are centred on cx and 12% larger than the row labels.
        GameUi.Put(c, text, _rowSize * 1.12f, GameUi.White, cx, baseline, TextAlignmentOptions.Center, FontStyles.Normal, false, 900f);
    }

    // Page 2: the settings in boxed panels (display, snapping, animation on the left;
    // playback and scrubbing on the right, with notes under it)
    static void BuildSettings(Transform c)
    {
        // Page 2's own label size, fitted to a sample label in 418 units. Number boxes use 90% of
        // the body size.
        _rowSize = GameUi.SizeFor("Ghost Mode for Recordings:", 418f, FontStyles.Normal, false);
        _numSize = _body * 0.9f;
        // The tinted panels are made first so the headings and controls after them draw on top.
        Plain(c, "PanelDisplay", 33f, 215f, 792f, 322f, PanelTint, false);
        Plain(c, "PanelSnap", 33f, 650f, 792f, 322f, PanelTint, false);
        Plain(c, "PanelAnim", 33f, 1078f, 792f, 203f, PanelTint, false);
        Plain(c, "PanelPlay", 856f, 215f, 1112f, 818f, PanelTint, false);
        Heading(c, "Display Related", 429f, 187f);
        Switch(c, 66f, 736f, 273f, "Ghost Mode for Recordings:",
            "Creatures never target or attack placed recordings. You and creatures still walk through them, and hitting one with the hammer's remove button or a punch still pops it.", Plugin.GhostRecordings);
        Switch(c, 66f, 736f, 376f, "Pieces Appear One by One:",
            "Each recorded building piece shows up at the moment it was placed. Off: all pieces are there from the start, which is cheaper to draw.", Plugin.PiecesOverTime);
        Switch(c, 66f, 736f, 478f, "Show Recorded Characters:",
            "Shows the recorded character in replays. Off: the character and its gear are invisible, while effects, pieces and everything else still play.", Plugin.ShowCharacter);
        Heading(c, "Snapping Related", 429f, 617f);
        Switch(c, 66f, 736f, 707f, "Snap Recordings To The Build Grid:",
            "With Relative Positioning on, the first recording you place is turned and moved in steps of the build grid, so the whole set keeps the same angle to your build pieces as where it was recorded.", Plugin.SnapPlacement);
        FloatSetting(c, 66f, 679f, 810f, "Snap Distance to Real Pieces:",
            "How close (in metres) a recorded piece's snap point has to be to a real piece's snap point for it to snap. The game itself uses 0.5.", Plugin.SnapPieceRadius, 0.1f, 10f);
        Switch(c, 66f, 736f, 912f, "Snap To Real Build Pieces:",
            "While you place a recording, its ghost build pieces snap to real pieces nearby, and the character turns with them to fix small angle errors. Hold Shift to place without snapping.", Plugin.SnapToRealPieces);
        Heading(c, "Animation Related", 429f, 1046f);
        string anim = "Before the 1.0 update of the game the player character had a different walk, run and sprint animation. Turn this on to bring those classic animations back. Recordings you make while it is on keep them. A hammer, torches, lanterns and two-handed weapons keep the new animations.";
        // The extra note is added only while Classic.Clash is set when the page is built.
        if (Classic.Clash) anim += " Right now another animation mod is changing the same animations, so this is switched off to keep that mod working. Turn it off and on again to try once more.";
        Switch(c, 66f, 736f, 1179f, "Pre 1.0 Character Animations:", anim, Plugin.ClassicAnim);
        // Notes, under the playback panel
        float noteSize = _body * 0.98f;
        GameUi.Hit(c, 883f, 1086f, 1085f, 40f, "Most of the settings are in this window. The rest, such as sizes and key combinations of other windows, are in the config file, which a config manager (a mod, or Thunderstore's) shows in the game.", null);
        GameUi.Put(c, "A few finer settings can only be changed with a config manager.", noteSize,
            GameUi.White, 891f, 1118f, TextAlignmentOptions.Left,
            FontStyles.Normal, false, 1070f);
        GameUi.Hit(c, 883f, 1138f, 1085f, 40f, "Hold the resize key (Ctrl by default) and turn the mouse wheel over any window of my UI design v5.0 to make it bigger or smaller. Each window keeps its own size.", null);
        GameUi.Put(c, "Every window of my UI design v5.0 can be resized with [<color=" + Hi + ">" + Show(Plugin.ResizeKey.Value) + "+Mouse Scroll Wheel</color>].", noteSize,
            GameUi.White, 891f, 1170f, TextAlignmentOptions.Left,
            FontStyles.Normal, false, 1070f);
        GameUi.Hit(c, 883f, 1190f, 1085f, 84f, "Blueprints are not the main job of my mod. Infinity Hammer and PlanBuild have far better tools for building and sharing them.", null);
        TMP_Text n3 = Wrap(c, "For blueprints, Infinity Hammer and PlanBuild will always give you better control. My mod can make blueprints, but that is not its main job.", 891f,
            1222f, 1070f, noteSize);
        n3.richText = false;
        Heading(c, "Playback and Scrubbing", 1398f, 187f);
        Switch(c, 890f, 1843f, 265f, "Earlier Numbers Keep Playing:",
            "With order numbers: when the next number starts, the earlier ones keep looping instead of stopping after their pass.", Plugin.KeepLooping);
        Switch(c, 890f, 1843f, 367f, "Numbered Sequence Repeats:",
            "With order numbers: the whole sequence (no number, then 1, then 2...) starts over after the last group has played. Off: it plays once.", Plugin.SequenceLoops);
        Switch(c, 890f, 1843f, 470f, "Loop Recordings:",
            "Placed recordings play over and over without end. Off: each plays the number of times set below and then pauses at its end.", Plugin.LoopRecordings);
        // Clamped to 1 to 100000 through IntSetting.
        IntSetting(c, 890f, 1787f, 573f, "Number of Playbacks/Loops:",
            "How many times each placed recording plays before it pauses (1 = once). Used when Loop Recordings is off.", Plugin.LoopCount, 1, 100000);
        Switch(c, 890f, 1843f, 675f, "Relative Positioning:",
            "On: 'Place At Recording Start' puts every recording where it stood in relation to the first one placed, so a set can be lined up anywhere. Off: each goes back exactly where it was started in the world.",
            Plugin.RelativePos);
        FloatSetting(c, 890f, 1787f, 778f, "Scrub Recordings Within Meters:",
            "Scrubbing with the mouse wheel only affects placed recordings whose character is within this many metres of you.", Plugin.ScrubRadius, 0.1f, 1000f);
        FloatSetting(c, 890f, 1787f, 881f, "Scrub Seconds Per Wheel Notch:",
            "Hold the scrub keys (Shift+Alt by default) and turn the mouse wheel: every recording near you moves this many seconds per notch.", Plugin.ScrubStep, 0.01f, 600f);
        Switch(c, 890f, 1843f, 984f, "Show Path Lines on Placed Recording:",
            "A white dotted line on the ground shows the way of every placed recording, so two of them can be lined up to meet.", Plugin.ShowPaths);
    }

    // Page 3 ("Keyboard Shortcuts"): every shortcut of the config in a scrolled list
    const float K3X = 33f;
    /// <summary>
    /// Page 3 measures its rows in design units: K3Top is the gap above the first row and K3Pitch
    /// the spacing from one row to the next.
    /// </summary>
    const float K3Y = 232f;
    const float K3W = 1915f;
    const float K3H = 1056f;
    const float K3Pitch = 96.6f;
    const float K3Top = 18f;
    const string K3Intro = "All of my mod's keybinds are listed here, for easily changing things.";
    static RectTransform _k3Content;
    static RectTransform _k3Handle;
    static TMP_Text _k3Head;
    /// <summary>
    /// The shown scroll, the wanted scroll and the largest scroll, all in design units. Refresh3
    /// eases the first toward the second.
    /// </summary>
    static float _k3Scroll, _k3Target, _k3Max;
    static float _k3MsgAt;               // when the message was shown
    static string _k3Msg;                // a message shown instead of the intro line
    static ConfigEntryBase _listen;      // the shortcut being recorded
    static int _listenFrame;             // the frame recording began
    /// <summary>
    /// Built once, on the first poll, and kept.
    /// </summary>
    static KeyCode[] _keyList;           // every key that can be polled
    static readonly List<KeyRow> KeyRows = new List<KeyRow>();
    static readonly List<KeyCode> Raw = new List<KeyCode>();      // the keys pressed so far, in order
    static readonly List<KeyCode> ComboKeys = new List<KeyCode>();   // ... as left-hand keys, at most four

    internal static bool Listening { get { return _listen != null; } }   // a keyboard shortcut is being recorded
    internal static void CancelListen()
    {
        // Does nothing when no shortcut is being recorded.
        if (_listen == null) return;
        _listen = null;
        Say("Cancelled. The shortcut stays as it was.");
        Refresh3();
    }
    // Shows a message in place of the intro line for a while
    static void Say(string text) { _k3Msg = text; _k3MsgAt = Time.unscaledTime; }
    // A key's short name, single letters in capitals
    static string KeyName(KeyCode k)
    {
        // Example: KeyCode.O gives "o" from Key and is shown as "O". Multi-letter names stay as
        // they are.
        string s = Key(k);
        return s.Length == 1 ? s.ToUpperInvariant() : s;
    }
    // A shortcut value as the player reads it ("Shift+Alt+O", "None")
    internal static string Show(object v)
    {
        if (v is KeyboardShortcut)
        {
            KeyboardShortcut ks = (KeyboardShortcut)v;
            // A shortcut with no main key shows as "None", whatever its modifiers.
            if (ks.MainKey == KeyCode.None) return "None";
            string s = "";
            foreach (KeyCode m in ks.Modifiers) s += KeyName(m) + "+";
            return s + KeyName(ks.MainKey);
        }
        if (v is KeyCode)
            return (KeyCode)v != KeyCode.None ? KeyName((KeyCode)v) : "None";
        // Values of any other type show as an empty string.
        return "";
    }
    // A shortcut value compared regardless of the order of its modifiers
    static string Signature(object v)
    {
        List<string> mods = new List<string>();
        KeyCode main = KeyCode.None;
        if (v is KeyboardShortcut)
        {
            KeyboardShortcut ks = (KeyboardShortcut)v;
            main = ks.MainKey;
            foreach (KeyCode m in ks.Modifiers) mods.Add(m.ToString());
        }
        else if (v is KeyCode) main = (KeyCode)v;
        // Sorting makes the modifier order irrelevant: Shift+Alt+O and Alt+Shift+O both give
        // "LeftAlt+LeftShift|O". A single KeyCode O gives "|O", the same as a shortcut O with no
        // modifiers, so the two types are compared as well.
        mods.Sort();
        return string.Join("+", mods.ToArray()) + "|" + main.ToString();
    }
    // Every shortcut entry of the config, the "Keyboard Shortcuts" section first
    static List<ConfigEntryBase> ShortcutEntries()
    {
        List<ConfigEntryBase> first = new List<ConfigEntryBase>();
        List<ConfigEntryBase> rest = new List<ConfigEntryBase>();
        // Entries keep the config's order within each of the two parts.
        foreach (ConfigDefinition d in Plugin.Cfg.Keys)
        {
            ConfigEntryBase e = Plugin.Cfg[d];
            if (e.SettingType == typeof(KeyboardShortcut) || e.SettingType == typeof(KeyCode))
                (d.Section == "Keyboard Shortcuts" ? first : rest).Add(e);
        }
        first.AddRange(rest);
        return first;
    }
    // The game's keys the page lists but cannot change ("Use" follows the game's own binding)
    static string[][] FixedKeys()
    {
        // "E" is used when the game's input is not ready, gives no string, or throws. Any
        // exception from that lookup is swallowed.
        string k = "E";
        try { if (ZInput.instance != null) { string u = ZInput.instance.GetBoundKeyString("Use", true); if (!string.IsNullOrEmpty(u)) k = u; } } catch (Exception) { }
        return new string[][] {
            // label | key name | description
            new string[]{ "Interact With A Placed Recording", k,
                "The game's Use key (it follows your game settings). Look at a placed recording and press it to type that recording's play order number." },
            new string[]{ "Pick Previous / Next In Lists", "Up / Down",
                "The arrow keys move through the lists of my UI design v5.0 (placed recordings, creatures and so on)." }
        };
    }
    static void BuildShortcuts(Transform c)
    {
        // KeyRows is refilled for Refresh3 to update.
        KeyRows.Clear();
        _k3Head = GameUi.Put(c, K3Intro, _head, GameUi.White, 1000f, 187f,
            TextAlignmentOptions.Center, FontStyles.Normal, false, 1700f);
        _k3Head.richText = false;
        Plain(c, "PanelKeys", K3X, 215f, 1935f, 1078f, PanelTint, false);
        List<ConfigEntryBase> entries = ShortcutEntries();
        // Labels and key texts each get one size fitted to a sample string, so every row matches.
        float k3LabelSize = GameUi.SizeFor("Kerybing title here for what the keybind is for.", 501f, FontStyles.Normal, false);
        float k3NameSize = GameUi.SizeFor("Shift+Alt+O", 128f, FontStyles.Normal, false);
        string[][] use = FixedKeys();
        // The scrollable rows: the named keys, then the game keys that cannot be changed
        int k3Total = entries.Count + use.Length;
        // Example: 20 entries and 2 fixed keys give 18 + 22 * 96.6 + 8 = 2151.2 units, so with a
        // 1056-unit view the largest scroll is 1095.2. Fewer rows than fit give 0.
        _k3Max = Mathf.Max(0f, K3Top + k3Total * K3Pitch + 8f - K3H);
        // Both scroll values persist across rebuilds and are clamped here, so a shorter list
        // cannot be left scrolled past its end.
        _k3Scroll = Mathf.Clamp(_k3Scroll, 0f, _k3Max);
        _k3Target = Mathf.Clamp(_k3Target, 0f, _k3Max);
        GameObject kvp = new GameObject("KeyView", new Type[] { typeof(RectTransform), typeof(RectMask2D) });
        kvp.transform.SetParent(c, false);
        GameUi.PlaceD((RectTransform)kvp.transform, K3X, K3Y, K3W, K3H);
        GameObject krows = new GameObject("KeyRows", new Type[] { typeof(RectTransform) });
        krows.transform.SetParent(kvp.transform, false);
        _k3Content = (RectTransform)krows.transform;
        _k3Content.anchorMin = _k3Content.anchorMax = new Vector2(0f, 1f);
        _k3Content.pivot = new Vector2(0f, 1f);
        // 1053.25 is the view's 1915 design units times 0.55. The height uses the same row formula
        // as _k3Max, also times 0.55.
        _k3Content.sizeDelta = new Vector2(1053.25f, (K3Top + k3Total * K3Pitch + 8f) * 0.55f);
        _k3Content.anchoredPosition = Vector2.zero;
        // The config file's own keyboard shortcut entries: label, key box, Set and Reset
        for (int i = 0; i < entries.Count; i++)
        {
            ConfigEntryBase e = entries[i];
            // Single marks KeyCode entries, which take one key only.
            KeyRow row = new KeyRow { E = e, Label = e.Definition.Key, Single = e.SettingType == typeof(KeyCode) };
            KeyRows.Add(row);
            float top = K3Top + i * K3Pitch;
            string text = e.Description != null ? e.Description.Description : "";
            // Only the sound export entry gets the red warning, put before its tooltip texts.
            string warn = ReferenceEquals(e, Plugin.ExportSoundKey)
                ? "<color=#DC143C>Warning: exporting sounds is loud. Turn your volume down before you export.</color>\n" : "";
            ConfigEntryBase entry = e;
            GameUi.Hit(_k3Content, K3X, top - 14f, 1050f, 78f, warn + text, null);
            TMP_Text name = GameUi.Put(_k3Content, row.Label, k3LabelSize, GameUi.White,
                54f, top + K3X, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
            name.richText = false;
            name.overflowMode = TextOverflowModes.Ellipsis;
            string how = "Click, then press the keys you want" + (row.Single
                ? " (this one takes a single key)" : ", up to four together (for example Shift, Alt and a letter)") + ". Esc cancels. ";
            // Clicking the key box and clicking Set both start recording for this entry.
            GameUi.BoxRef change = GameUi.Box(_k3Content, 1115f, top, 500f, 50f, GameUi.Panel, GameUi.Green, true);
            Button cb = change.Rt.gameObject.AddComponent<Button>();
            cb.transition = Selectable.Transition.None;
            cb.onClick.AddListener(() => StartListen(entry));
            GameUi.Tip(change.Rt, warn + how + text);
            // Refresh3 keeps this text in step with the entry and with the keys being recorded.
            row.KeyText = GameUi.Put(change.Rt, Show(e.BoxedValue), k3NameSize, GameUi.White,
                250f, K3X, TextAlignmentOptions.Center, FontStyles.Normal, false, 490f);
            row.KeyText.richText = false;
            GameUi.OctButton(_k3Content, "Set", 1623f, top, 120f, 50f, k3NameSize, K3X,
                () => StartListen(entry), 0, GameUi.White, FontStyles.Normal, warn + how + text);
            GameUi.OctButton(_k3Content, "Reset", 1751f, top, 120f, 50f, k3NameSize, K3X,
                () => ResetKey(entry), 0, default, FontStyles.Normal,
                "Puts this shortcut back to its default, " + Show(e.DefaultValue) + ".");
        }
        // The game's own keys the page cannot change
        for (int i = 0; i < use.Length; i++)
        {
            // The fixed game keys continue the row sequence after the config entries.
            float top = K3Top + (entries.Count + i) * K3Pitch;
            string name = use[i][0], key = use[i][1], desc = use[i][2];
            GameUi.Hit(_k3Content, K3X, top - 14f, 1050f, 78f, desc, null);
            TMP_Text rn = GameUi.Put(_k3Content, name, k3LabelSize, GameUi.White, 54f,
                top + K3X, TextAlignmentOptions.Left, FontStyles.Normal, false, 1000f);
            rn.richText = false;
            rn.overflowMode = TextOverflowModes.Ellipsis;
            GameUi.BoxRef ch = GameUi.Box(_k3Content, 1115f, top, 500f, 50f, GameUi.Panel, GameUi.Grey, true);
            GameUi.Tip(ch.Rt, desc);
            GameUi.Put(ch.Rt, key, k3NameSize, GameUi.Grey, 250f, K3X, TextAlignmentOptions.Center, FontStyles.Normal, false, 490f).richText = false;
            GameUi.Put(_k3Content, "Cannot be changed here", k3NameSize, GameUi.Grey, 1632f,
                top + K3X, TextAlignmentOptions.Left, FontStyles.Normal, false, 290f).richText = false;
        }
        // The keys' own scrollbar: the gold handle's height is its share of the content,
        // its place the scroll position
        _k3Handle = (RectTransform)Plain(Plain(c, "KeyStrip", 1950f, 224f, 12f, 1060f, GameUi.Black,
            false).transform, "Handle", 1.5f, 0f, 9f, 60f, GameUi.Gold, false).transform;
        // Without anything to scroll, the handle is hidden and Refresh3 does not place it.
        _k3Handle.gameObject.SetActive(_k3Max > 0f);
        // The drag area is 28 units wide, wider than the 12-unit strip, to make it easier to grab.
        GameObject khit = Plain(c, "KeyBarHit", 1942f, 224f, 28f, 1060f, Color.clear, true);
        GameUi.VDrag kdrag = khit.AddComponent<GameUi.VDrag>();
        kdrag.Area = (RectTransform)khit.transform;
        // The drag gives a fraction of the bar's height. Setting both values skips the glide so
        // the list follows the pointer directly.
        kdrag.Set = f => { _k3Scroll = _k3Target = f * _k3Max; };   // dragging the bar follows at once
        // One notch scrolls one row. A positive step scrolls toward the top.
        GameUi.AddWheel((RectTransform)kvp.transform, dir => _k3Target = Mathf.Clamp(_k3Target - dir * K3Pitch, 0f, _k3Max));
        Refresh3();
    }
    // Clicking a key's Change control: the next keys pressed become the binding
    static void StartListen(ConfigEntryBase e)
    {
        _listen = e;
        // The frame is stored so PollKeys skips the frame of the click itself.
        _listenFrame = Time.frameCount;
        // Keys from an earlier recording are cleared.
        Raw.Clear();
        ComboKeys.Clear();
        Say("Press the keys you want for \"" + e.Definition.Key + "\" and let go. Esc cancels.");
        Refresh3();
    }
    static void ResetKey(ConfigEntryBase e)
    {
        // Resetting also stops any recording in progress, so the reset value cannot be overwritten
        // by keys still being pressed.
        _listen = null;
        e.BoxedValue = e.DefaultValue;
        Say("\"" + e.Definition.Key + "\" is back to its default: " + Show(e.DefaultValue) + ".");
        Refresh3();
    }
    // Right-hand modifiers count as their left-hand twins
    static KeyCode Normal(KeyCode k)
    {
        if (k == KeyCode.RightShift) return KeyCode.LeftShift;
        if (k == KeyCode.RightAlt) return KeyCode.LeftAlt;
        if (k == KeyCode.RightControl) return KeyCode.LeftControl;
        if (k == KeyCode.RightCommand) return KeyCode.LeftCommand;
        return k;
    }
    // Records the pressed keys while a shortcut is being changed; letting go of all of them commits
    static void PollKeys()
    {
        // Nothing happens unless a shortcut is being recorded, and nothing on the frame recording
        // began.
        if (_listen == null || Time.frameCount <= _listenFrame) return;
        if (_keyList == null)
        {
            List<KeyCode> keys = new List<KeyCode>();
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // Escape is never polled, so it can never become part of a combination.
                if (k == KeyCode.None || k == KeyCode.Escape) continue;
                // Only values below Mouse0, which leaves out mouse and joystick buttons. The
                // Contains check keeps each value once.
                if (k < KeyCode.Mouse0 && !keys.Contains(k)) keys.Add(k);
            }
            _keyList = keys.ToArray();
        }
        bool held = false;
        // Plugin.PassInput is on only for the polling loop, and the finally block turns it off
        // even if a call throws.
        Plugin.PassInput = true;
        try
        {
            foreach (KeyCode k in _keyList)
            {
                // Raw records each key once, in the order first pressed. held says whether any key
                // is still down this frame.
                if (Input.GetKeyDown(k) && !Raw.Contains(k)) Raw.Add(k);
                if (Input.GetKey(k)) held = true;
            }
        }
        finally { Plugin.PassInput = false; }
        // ComboKeys is rebuilt from Raw every frame: right-hand modifiers become left-hand ones,
        // repeats merge, and only the first four keys count. Example: RightShift, LeftShift, O
        // becomes LeftShift, O.
        ComboKeys.Clear();
        foreach (KeyCode k in Raw)
        {
            KeyCode n = Normal(k);
            if (!ComboKeys.Contains(n) && ComboKeys.Count < 4) ComboKeys.Add(n);
        }
        // The combination is committed on the first frame when keys were pressed and none is held.
        if (ComboKeys.Count > 0 && !held) Finish();
    }
    // Stores the recorded keys, unless another shortcut already uses them
    static void Finish()
    {
        ConfigEntryBase e = _listen;
        // Recording stops before any check, so a rejected combination also ends it.
        _listen = null;
        bool single = e.SettingType == typeof(KeyCode);
        // The last key pressed is the main key and every earlier one a modifier. Example: Shift,
        // then Alt, then O gives the shortcut O with Shift and Alt.
        KeyCode main = ComboKeys[ComboKeys.Count - 1];
        object value;
        if (single) value = main;
        else
        {
            KeyCode[] mods = new KeyCode[ComboKeys.Count - 1];
            for (int i = 0; i < mods.Length; i++) mods[i] = ComboKeys[i];
            value = new KeyboardShortcut(main, mods);
        }
        string sig = Signature(value);
        foreach (ConfigEntryBase other in ShortcutEntries())
        {
            // Any other shortcut entry with the same signature blocks the change, and the entry
            // keeps its old value.
            if (!ReferenceEquals(other, e) && Signature(other.BoxedValue) == sig)
            {
                Say(Show(value) + " is already used by \"" + other.Definition.Key + "\". Pick other keys, or change that one first.");
                Refresh3();
                return;
            }
        }
        e.BoxedValue = value;
        // For a single-key entry pressed with more keys, the message explains that only the last
        // key was kept.
        Say("\"" + e.Definition.Key + "\" is now " + Show(value) + (single && ComboKeys.Count > 1 ? " (this one takes a single key, so only the last key you pressed counts)." : "."));
        Refresh3();
    }
    // Redraws page 3: the key texts, the message line and the scroll position
    static void Refresh3()
    {
        // Runs only while page 3's widgets exist.
        if (_page != 3 || _k3Head == null) return;
        foreach (KeyRow row in KeyRows)
        {
            if (row.KeyText == null) continue;
            // The row being recorded shows the keys pressed so far with "...", or a prompt before
            // the first key. It turns gold while recording.
            string t = ReferenceEquals(_listen, row.E) ? (ComboKeys.Count > 0 ? ComboText() + "..." : "Press the keys...") : Show(row.E.BoxedValue);
            if (row.KeyText.text != t) row.KeyText.text = t;
            Color col = ReferenceEquals(_listen, row.E) ? GameUi.Gold : GameUi.White;
            if (row.KeyText.color != col) row.KeyText.color = col;
        }
        // A message expires 6 s after Say, but never while a recording is in progress, so the
        // instructions stay up.
        if (_k3Msg != null && _listen == null && Time.unscaledTime - _k3MsgAt > 6f) _k3Msg = null;
        string head = _k3Msg ?? K3Intro;
        if (_k3Head.text != head) _k3Head.text = head;
        Color headCol = _k3Msg != null ? GameUi.Gold : GameUi.White;
        if (_k3Head.color != headCol) _k3Head.color = headCol;
        if (_k3Content != null)
        {
            if (!Mathf.Approximately(_k3Scroll, _k3Target))
                _k3Scroll = Mathf.Abs(_k3Scroll - _k3Target) < 0.5f ? _k3Target : Mathf.Lerp(_k3Scroll, _k3Target, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
            // The scroll is in design units, and 0.55 converts it to the content's canvas units.
            _k3Content.anchoredPosition = new Vector2(0f, _k3Scroll * 0.55f);
            if (_k3Handle != null && _k3Max > 0f)
            {
                float track = 1060f;
                // The handle's height is the visible share of the bar, but never under 40 units.
                // Example: with _k3Max 1095.2 it is 1060 * 1056 / 2151.2, about 520.
                float h = Mathf.Max(40f, track * K3H / (K3H + _k3Max));
                // The handle moves over the bar's free length in proportion to the scroll, so a
                // full scroll puts it at the bottom.
                GameUi.PlaceD(_k3Handle, 1.5f, _k3Scroll / _k3Max * (track - h), 9f, h);
            }
        }
    }
    // The keys recorded so far ("Shift+Alt+O")
    static string ComboText()
    {
        string s = "";
        // "+" is put only between keys, and single letters are capitalised by KeyName.
        foreach (KeyCode k in ComboKeys) s += (s.Length > 0 ? "+" : "") + KeyName(k);
        return s;
    }

    static void PlaceAtStart()
    {
        // Needs a selection that is still placed. Change rights are checked next.
        if (Sel == null || !Instances.List.Contains(Sel)) return;
        if (!Admin.CanChange) { Admin.Deny(); return; }
        Placed placed = Instances.PlaceAtStart(Sel);
        // PlaceAtStart can return a different Placed. The selection follows it, and a null result
        // leaves Sel as it was.
        if (placed != null) Sel = placed;
    }
    // Moves the free camera, or else the player, to the picked recording
    static void GoTo()
    {
        if (Sel == null || !Instances.List.Contains(Sel)) return;
        Vector3 pos = Sel.Inst.Position;
        try
        {
            // In free fly the camera is put 4 units behind the recording along its own view
            // direction and 1.5 up, and the player is not moved.
            if (GameCamera.instance != null && GameCamera.InFreeFly())
            {
                Transform cam = GameCamera.instance.transform;
                cam.position = pos - cam.forward * 4f + Vector3.up * 1.5f;
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Otherwise the local player is teleported 0.3 above the recording. Without a player
            // nothing happens.
            Tele.Go(player, pos + Vector3.up * 0.3f);
        }
        catch (Exception ex)
        {
            // Any exception is logged as a warning instead of being passed on.
            Plugin.Warn("Go to Recording Location failed: " + ex.Message);
        }
    }
    static string PauseText(Placed p)
    {
        // Playing recordings offer Pause. Paused ones offer Play when they have not started or
        // have finished, and Resume when they stopped part way.
        if (!p.Inst.Frozen) return "Pause";
        if (!p.Inst.Started || p.Inst.Done) return "Play";
        return "Resume";
    }
    // True when the placed recordings differ from the ones the window shows
    public static bool Changed()
    {
        IList<Placed> list = Instances.List;
        // A different count, or a different recording at any index, counts as a change, so a
        // reorder alone also rebuilds.
        if (list.Count != _shown.Count) return true;
        for (int i = 0; i < list.Count; i++) if (!ReferenceEquals(list[i], _shown[i])) return true;
        return false;
    }
    // The arrow keys pick the previous / next recording and scroll it into view
    static void Arrows()
    {
        if (_shown == null || _shown.Count == 0) return;
        int step = ListNav.Step();
        if (step == 0) return;
        // With no selection, Down picks the first row and Up the last. Otherwise the step is
        // clamped so it stops at either end.
        int at = Sel == null ? -1 : _shown.IndexOf(Sel);
        int i = at < 0 ? (step > 0 ? 0 : _shown.Count - 1) : Mathf.Clamp(at + step, 0, _shown.Count - 1);
        Sel = _shown[i];
        // Scrolling is only needed when the rows overflow the view.
        if (_scroll == null || _bodyH <= _viewH) return;
        float range = _bodyH - _viewH;
        // The view's top in content units. Normalized 1 is the top, so 0.5 with a range of 100
        // puts the top at 50.
        float top = (1f - _scroll.verticalNormalizedPosition) * range;
        // Example: row 3 starts at (10 + 3 * 47.45) * 0.55 = 83.79 and ends 26.0975 lower. The
        // view moves only as far as needed to show the whole row.
        float rowTop = (10f + i * RowH) * 0.55f;
        float rowBottom = rowTop + 26.0975f;
        if (rowTop < top) top = rowTop;
        else if (rowBottom > top + _viewH) top = rowBottom - _viewH;
        // The target is turned back into a normalized position, and the glide in Refresh carries
        // it out.
        _scrollTarget = Mathf.Clamp01(1f - top / range);
    }
    // Brings the shown states up to date; called every frame while the window is open
    public static void Refresh()
    {
        if (!GameUi.Visible) return;
        // Page 3 needs only Refresh3. The small window always shows page 1's widgets, so it goes
        // on.
        if (_page == 3 && !Controls.Mini) { Refresh3(); return; }
        // Clears a selection removed by other code since the last frame.
        if (Sel != null && !Instances.List.Contains(Sel)) Sel = null;
        foreach (Row row in Rows)
        {
            bool picked = ReferenceEquals(row.P, Sel);
            row.Bg.color = picked ? Color.black : Color.clear;
            row.Name.color = NameColor(row.P, picked);
            // The X is shown only on the picked row, as its heading tooltip says.
            if (row.Del != null && row.Del.activeSelf != picked) row.Del.SetActive(picked);
            Sprite lockSprite = row.P.LoopFrom ? Art.LockOn : Art.LockOff;
            if (row.Lock.sprite != lockSprite) row.Lock.sprite = lockSprite;
            Sprite invisSprite = row.P.Invis ? Art.LockOn : Art.LockOff;
            if (row.Invis != null && row.Invis.sprite != invisSprite) row.Invis.sprite = invisSprite;
            if (row.PauseLabel != null) row.PauseLabel.text = PauseText(row.P);
            Sync(row.Group, row.P.Group);
            Sync(row.Order, row.P.Tag);
            // The delay box is not overwritten while the player is typing in it. Sync applies the
            // same rule to the number boxes.
            if (row.Delay != null && !row.Delay.isFocused && row.Delay.text != DelayText(row.P.Delay))
                row.Delay.text = DelayText(row.P.Delay);
        }
        if (_groupPause != null) _groupPause.text = Instances.GroupPlaying(Controls.GroupSel) ? "Pause" : "Play";
        Sync(_groupField, Controls.GroupSel);
        if (_selName != null) _selName.text = Sel != null ? Sel.Rec.Meta.Name : "";
        if (_dotLink != null) _dotLink.sprite = GroupLink ? Art.LockOn : Art.LockOff;
        if (_dotMove != null) _dotMove.sprite = MoveLock ? Art.LockOn : Art.LockOff;
        List<Placed> targets = Targets();
        Placed r = Reference();
        if (_thumb != null)
        {
            // During a real drag the thumb shows the pointer's point. Otherwise it shows the
            // reference recording's time as a share of its length, and 0 without a usable length.
            float at = _dragScrub && !_thumbPress ? _dragFrac
                : r != null && r.Inst.Duration > 0f ? Mathf.Clamp01(r.Inst.Now / r.Inst.Duration) : 0f;
            // A drag moves the thumb directly. Other changes ease toward the new point.
            _thumbShown = Ease(_thumbShown, at, _dragScrub && !_thumbPress);
            GameUi.PlaceD(_thumb, _thumbShown * TrackW - 27f, 10f, 54f, 54f);
            // The icon looks at all targets, so a group with one playing member shows the Play
            // sprite.
            Sprite icon = AnyPlaying(targets) ? Art.Play : Art.Pause;
            if (_thumbIcon != null && _thumbIcon.sprite != icon) _thumbIcon.sprite = icon;
        }
        if (_markerRt != null)
        {
            // The marker reads only Sel, not Reference, so it sits at 0 and shows the off frame
            // without a selection.
            Sprite frame = Sel != null && Sel.LoopFrom ? Art.FrameOn : Art.FrameOff;
            if (_marker.sprite != frame) _marker.sprite = frame;
            float start = Sel != null && Sel.Inst.Duration > 0f ? Mathf.Clamp01(Sel.StartT / Sel.Inst.Duration) : 0f;
            _markShown = Ease(_markShown, start, false);
            // -35.75 is the marker's design y of 65 times 0.55.
            _markerRt.anchoredPosition = new Vector2(_markShown * TrackW * 0.55f, -35.75f);
        }
        if (_scroll != null && _scrollTarget >= 0f)
        {
            float now = _scroll.verticalNormalizedPosition;
            // The player moved the scrollbar himself: the glide stops
            if (_scrollSet >= 0f && Mathf.Abs(now - _scrollSet) > 0.002f) _scrollTarget = -1f;
            else
            {
                // Within 0.0015 it snaps to the target. Otherwise it eases with the same rate as
                // the page 3 scroll.
                float next = Mathf.Abs(now - _scrollTarget) < 0.0015f ? _scrollTarget : Mathf.Lerp(now, _scrollTarget, 1f - Mathf.Exp(-16f * Time.unscaledDeltaTime));
                _scroll.verticalNormalizedPosition = next;
                _scrollSet = _scroll.verticalNormalizedPosition;
                // The target is reset to -1 once reached, which ends the glide.
                if (next == _scrollTarget) _scrollTarget = -1f;
            }
        }
        // Fades are applied last, once the frame's selection is settled.
        GameUi.ApplyFades(Admin.CanChange, Instances.Any, Sel != null);
    }
    // Eases a shown position toward its target; jumps when far, unset or dragged
    static float Ease(float shown, float target, bool direct)
    {
        // Jumps when nothing is drawn yet (negative), during a drag, or when the gap is over half
        // the track.
        if (shown < 0f || direct || Mathf.Abs(shown - target) > 0.5f) return target;
        // Gaps under 0.0005 snap so the easing ends.
        if (Mathf.Abs(shown - target) < 0.0005f) return target;
        // At 60 fps the ease covers about 31% of the gap per frame (1 - e^-0.367).
        return Mathf.Lerp(shown, target, 1f - Mathf.Exp(-22f * Time.unscaledDeltaTime));
    }
    // Shows a number in a box unless the player is typing in it
    static void Sync(GuiInputField f, int value)
    {
        // A box the player is typing in is left alone, and missing boxes are skipped.
        if (f == null || f.isFocused) return;
        // 0 shows as an empty box, as in NumberBox.
        string s = value == 0 ? "" : value.ToString();
        if (f.text != s) f.text = s;
    }
    public static void Tick()
    {
        // The small window reads the wheel only while Controls.Held is set. The big window always
        // reads it.
        if (!Controls.Mini || Controls.Held) GameUi.TickWheel();
        // Scrub glides, teleports and key recording advance before any rebuild, so a rebuild does
        // not stall them.
        ApplyScrub();
        Tele.Tick();
        PollKeys();
        // A change in the placed recordings rebuilds page 1 or the small window. Build ends with
        // its own Refresh, so this frame returns here.
        if ((_page == 1 || Controls.Mini) && Changed()) { Build(); return; }
        // The small window takes arrow keys only under the same condition as the wheel.
        if (!Controls.Mini || Controls.Held) Arrows();
        Refresh();
    }

    /// <summary>
    /// The widgets of one list row that Refresh updates every frame. The P field is the recording
    /// the row was built for.
    /// </summary>
    sealed class Row
    {
        public Placed P;
        public Image Bg;
        public Image Lock;
        public Image Invis;
        public TMP_Text Name;
        public TMP_Text PauseLabel;
        public GameObject Del;
        public GuiInputField Group;
        public GuiInputField Order;
        public GuiInputField Delay;
    }

    // Passes the clicked mouse button on
    sealed class ClickRelay : MonoBehaviour, IPointerClickHandler
    {
        public Action<PointerEventData.InputButton> On;
        public void OnPointerClick(PointerEventData e)
        {
            if (On != null) On(e.button);
        }
    }

    /// <summary>
    /// One config shortcut row of page 3. Refresh3 uses E and KeyText, and Single marks entries
    /// that take one key.
    /// </summary>
    sealed class KeyRow
    {
        public ConfigEntryBase E;
        public string Label;
        public TMP_Text KeyText;
        public bool Single;
    }
}
}
