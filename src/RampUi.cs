/*
 * Runs the page-one editor that turns one placed recording's speed into a curve of speed over play
 * time, with points, Bezier-style handles and per-point delays. Open copies the instance's ramp
 * and TS into static working state. Build creates the widgets and wires Paint, OnDown, the wheel
 * zoom and the strip drag back into this class. Tick, called while Active, reads keys and mouse,
 * drives drags, panning, preview playback and thumbnail loading, then calls Frame to redraw
 * whatever _dirty or the strip fingerprint marks as changed. Edits push an undo snapshot before
 * they change anything and call Changed afterwards; SetAndLeave writes TS and ramp back to the
 * instance, while Cancel and Discard drop them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.ContentTools
{
    // Speed ramping for one recording: replaces the page with a graph of the recording's speed
    // over its play time (1x in the middle, up = faster, down = slower, below the faint line it
    // plays backwards), a strip of frames showing the recording at the moments it plays, a live
    // preview and a list of saved ramps.
    internal static class RampUi
    {
        /// <summary>
        /// Layout scale: PW and PH are GW and GH times 0.55 (1922×0.55 = 1057.1, 700×0.55 = 385),
        /// PopLabel multiplies its box coordinates by it, and the strip's slot width uses it, so
        /// strip slots and graph pixels share one scale.
        /// </summary>
        private const float S = 0.55f;
        /// <summary>
        /// Number of thumbnail slots across the strip; Frame fills each slot with the frame that is
        /// playing at the slot's centre.
        /// </summary>
        private const int Slots = 16;
        private const float BoxX = 33f;
        private const float BoxY = 203f;
        private const float BoxW = 1934f;
        private const float BoxH = 898f;
        private const float GX = 6f;
        private const float GY = 60f;
        private const float GW = 1922f;
        private const float GH = 700f;
        private const float Pad = 28f;
        /// <summary>
        /// StripX minus GX is 128, and 128×S is 70.4, which is LeftPad, so the strip's left edge
        /// sits under the graph's time zero in the fitted view.
        /// </summary>
        private const float StripX = 134f;
        /// <summary>
        /// Longest gap, in unscaled seconds, between two presses on the same point that still
        /// counts as a double click.
        /// </summary>
        private const float DoubleClickSeconds = 0.45f;
        /// <summary>
        /// Speed grid that a dragged point snaps to unless Alt is held: a raw 1.37 becomes 1.25.
        /// </summary>
        private const float SnapStep = 0.25f;
        /// <summary>
        /// Radius of a node's fill disc; Paint draws the edge disc at 17.6, leaving a 1.6 pixel
        /// rim, and both Paint and Numbers skip nodes more than this far outside the plot.
        /// </summary>
        private const float NodeR = 16f;
        private const float HandleR = 7.5f;
        /// <summary>
        /// Pixel radius within which a press or hover hits a point or handle; the squared value is
        /// the starting best distance in HitPoint and HitHandle.
        /// </summary>
        private const float Reach = 18f;
        /// <summary>
        /// Vertical pixel distance from the drawn curve within which a left press on empty space
        /// adds a point.
        /// </summary>
        private const float LineReach = 24f;

        /// <summary>
        /// True from Open until Leave; Active also needs ControlsUi.OnPageOne, and Tick does
        /// nothing while Active is false.
        /// </summary>
        private static bool _open;
        private static Placed _p;
        private static float _scrollT;
        /// <summary>
        /// Cached play profile, rebuilt by Prof only when _profDirty is set. Frame treats
        /// _prof.At(t) plus Origin as the recording time shown at play time t.
        /// </summary>
        private static RampProfile _prof;
        /// <summary>
        /// _pv shows the preview box instead of the graph; _playing advances _clock in Tick.
        /// TogglePreview and the end of playback set both together.
        /// </summary>
        private static bool _pv;
        private static bool _playing;
        private static float _clock;
        /// <summary>
        /// Preview content index: 0 Character, 1 Pieces, 2 Both, cycled by the mode button and
        /// passed to RampThumbs.Live.
        /// </summary>
        private static int _vmode;
        /// <summary>
        /// _mode is the drag in progress, set by OnDown and cleared by Tick when the left button is
        /// released; _hoverKind says what part of the _hover point is under the mouse for
        /// highlighting.
        /// </summary>
        private static Mode _mode;
        private static Mode _hoverKind;
        private static bool _panning;
        /// <summary>
        /// Mouse x and scroll position captured when the middle button goes down, so panning
        /// recomputes the scroll from that start instead of adding up per-frame deltas.
        /// </summary>
        private static float _panX;
        private static float _panScroll;
        private static RampGraph _graph;
        private static RectTransform _plot;
        private static RectTransform _labels;
        private static RectTransform _stripArea;
        private static RectTransform _marker;
        private static RectTransform _modeBtn;
        private static RawImage[] _thumbs;
        private static RawImage _view;
        private static GameObject _viewBox;
        private static GameObject _graphBox;
        private static Image _playIcon;
        private static TMP_Text _statusText;
        private static string _statusShown;
        /// <summary>
        /// Count of pooled labels handed out by Lab in the current Numbers pass; labels past it are
        /// hidden.
        /// </summary>
        private static int _poolUsed;
        /// <summary>
        /// Fields of the point popup; a non-null _typed means the popup is open, so Cancel closes
        /// it first and Tick suppresses shortcuts while any of them is focused.
        /// </summary>
        private static GuiInputField _typed;
        private static GuiInputField _typedD;
        private static GameObject _popup;
        private static GuiInputField _tsField;
        /// <summary>
        /// Dropdown state: _ddOpen survives page rebuilds and _ddOff is the first visible saved
        /// row. The parent and rectangle recorded by BuildDropButton let BuildDrop place the list
        /// under the button.
        /// </summary>
        private static bool _ddOpen;
        private static int _ddOff;
        private static Transform _ddParent;
        private static GameObject _ddObj;
        /// <summary>
        /// Requests a TS box refresh, a graph redraw and a rebuild of the value labels on the next
        /// Frame.
        /// </summary>
        private static bool _dirty;
        private static float _slotW;
        private static float _ddX;
        private static float _ddY;
        private static float _ddW;
        private static float _ddH;
        private static Image _ddArrow;

        /// <summary>
        /// Working copy of the ramp; the instance keeps its own ramp until SetAndLeave writes this
        /// one back.
        /// </summary>
        private static SpeedRamp _r = new SpeedRamp();
        /// <summary>
        /// UndoStack and UndoTs run in parallel: the same index holds the ramp and the TS of one
        /// undo step.
        /// </summary>
        private static readonly List<SpeedRamp> UndoStack = new List<SpeedRamp>();
        /// <summary>
        /// Play length in seconds from RecomputeLength; _pps is graph pixels per second of play
        /// time, set by FitView and ZoomX.
        /// </summary>
        private static float _len = 10f;
        private static float _pps = 100f;
        private static bool _profDirty = true;
        private static string _status = "";
        /// <summary>
        /// Time the status text was set; starting at -100 leaves any first status long past its
        /// fade.
        /// </summary>
        private static float _statusAt = -100f;
        /// <summary>
        /// Selected point index, -1 for none; it also decides whose handles Paint draws and
        /// HitHandle tests.
        /// </summary>
        private static int _sel = -1;
        private static int _hover = -1;
        private static readonly TMP_Text[] _statusLines = new TMP_Text[3];
        private static readonly List<TMP_Text> Pool = new List<TMP_Text>();
        /// <summary>
        /// Point whose edit popup Tick opens once the left button is up after a double click; -1
        /// when none is waiting.
        /// </summary>
        private static int _pendingEdit = -1;
        /// <summary>
        /// Point hit by the previous single left press. A double click resets it to -1, so a third
        /// quick press starts a new pair.
        /// </summary>
        private static int _lastDownPt = -1;
        /// <summary>
        /// TS being edited; it is the speed used while the ramp has no points and is written to the
        /// instance by Set.
        /// </summary>
        private static float _tsEdit = 1f;
        private static readonly List<float> UndoTs = new List<float>();
        private static float _lastDownAt = -10f;
        private static int _typedIdx = -1;
        /// <summary>
        /// Fingerprint of the inputs behind the last strip fill; Frame refills the strip when it
        /// differs, and -1 forces a refill.
        /// </summary>
        private static float _marked = -1f;

        private static readonly Color32 LineCol = new Color32(142, 142, 145, 255);
        private static readonly Color32 ZeroCol = new Color32(74, 68, 68, 255);
        private static readonly Color32 HoldCol = new Color32(246, 212, 76, 235);
        private static readonly Color32 HandleCol = new Color32(246, 148, 28, 255);
        private static readonly Color32 HandleOn = new Color32(255, 196, 110, 255);
        private static readonly Color32 NodeFill = new Color32(31, 28, 29, 255);
        private static readonly Color32 NodeSel = new Color32(70, 52, 30, 255);
        private static readonly Color32 NodeEdge = new Color32(235, 235, 235, 255);
        private static readonly Color32 NodeSelEdge = new Color32(244, 212, 76, 255);

        private enum Mode
        {
            None = 0,
            Point = 1,
            HandleIn = 2,
            HandleOut = 3,
        }

        /// <summary>
        /// Pixels left of play time zero in the fitted view; the strip starts at this x, so strip
        /// offset f×width maps to graph x f×width + LeftPad.
        /// </summary>
        private static float LeftPad
        {
            get { return 70.4f; }
        }

        internal static bool Active
        {
            get { return _open && ControlsUi.OnPageOne; }
        }

        internal static Placed Target
        {
            get { return _p; }
        }

        /// <summary>
        /// Opens only for a placed recording with a live instance while the TimeScaleOn setting is
        /// on and Admin.Deny returns false. The ramp is cloned, so edits touch only _r.
        /// RecomputeLength must run before FitView because FitView divides by _len.
        /// </summary>
        internal static void Open(Placed p)
        {
            if (p == null || p.Inst == null || Plugin.TimeScaleOn == null || !Plugin.TimeScaleOn.Value)
            {
                return;
            }
            if (Admin.Deny())
            {
                return;
            }
            _p = p;
            _r = p.Inst.Ramp != null ? p.Inst.Ramp.Clone() : new SpeedRamp();
            UndoStack.Clear();
            UndoTs.Clear();
            _tsEdit = p.Inst.TS;
            _ddOpen = false;
            _ddOff = 0;
            _sel = _hover = -1;
            _mode = Mode.None;
            _panning = false;
            _pv = _playing = false;
            _clock = 0f;
            _vmode = 0;
            _status = "";
            _statusAt = -100f;
            _open = true;
            RecomputeLength();
            FitView();
            _profDirty = true;
            Plugin.Dbg("Speed ramp: opened for '" + p.Rec.Meta.Name + "' (speed " + Ts.ToString() + "x, " + _r.P.Count.ToString() + " point(s), takes " + _len.ToString("0.##") + " s to play, recording " + Dur.ToString("0.##") + " s).");
            ControlsUi.Build();
        }

        /// <summary>
        /// Peels one layer per call: an open point popup first, then an open dropdown, and only
        /// then the whole editor, dropping unsaved edits.
        /// </summary>
        internal static void Cancel()
        {
            if (!_open)
            {
                return;
            }
            if (_typed != null)
            {
                CloseTyped();
                return;
            }
            if (_ddOpen)
            {
                CloseDrop();
                return;
            }
            Plugin.Dbg("Speed ramp: cancelled, edits dropped.");
            Leave();
            ControlsUi.Build();
        }

        /// <summary>
        /// Leaves without closing the popup and dropdown one at a time and without calling
        /// ControlsUi.Build.
        /// </summary>
        internal static void Discard()
        {
            if (_open)
            {
                Leave();
            }
        }

        /// <summary>
        /// Clears the editor state and every widget reference; with _graph null and _open false,
        /// Tick and Frame return at once. RampThumbs.Release runs whenever the editor closes.
        /// </summary>
        private static void Leave()
        {
            _open = false;
            _pv = _playing = false;
            _mode = Mode.None;
            _panning = false;
            CloseTyped();
            RampThumbs.Release();
            _graph = null;
            _plot = null;
            _labels = null;
            _stripArea = null;
            _marker = null;
            _modeBtn = null;
            _thumbs = null;
            _view = null;
            _graphBox = null;
            _viewBox = null;
            _playIcon = null;
            _statusText = null;
            Pool.Clear();
            _p = null;
        }

        /// <summary>
        /// Applies the edited TS and ramp, then leaves and rebuilds the page.
        /// </summary>
        private static void SetAndLeave()
        {
            Plugin.Dbg("Speed ramp: set on '" + (_p != null ? _p.Rec.Meta.Name : "?") + "' with " + _r.P.Count.ToString() + " point(s): " + _r.ToText());
            // Writes back only if the instance is still listed; otherwise the edits are dropped
            // and the editor just closes.
            if (_p != null && Instances.List.Contains(_p))
            {
                Instances.SetTS(_p, _tsEdit);
                // A ramp with no points is stored as null, so the instance plays at its TS alone.
                // Only ramps with points are added to the saved list.
                Instances.SetRamp(_p, _r.Any ? _r : null);
                if (_r.Any)
                {
                    TimeScaleData.AddSaved(_p.Rec, _tsEdit, Dur, _r);
                }
            }
            Leave();
            ControlsUi.Build();
        }

        private static float Ts
        {
            get { return _tsEdit; }
        }

        /// <summary>
        /// Recording length, floored at 0.05 s so divisions by Dur in Frame, ApplySaved and
        /// RecomputeLength stay finite.
        /// </summary>
        private static float Dur
        {
            get
            {
                if (_p == null)
                {
                    return 1f;
                }
                return Mathf.Max(0.05f, _p.Inst.Duration);
            }
        }

        /// <summary>
        /// Playback starts from the instance's StartT only when LoopFrom is set; otherwise from 0.
        /// </summary>
        private static float Start
        {
            get
            {
                if (_p == null || !_p.LoopFrom)
                {
                    return 0f;
                }
                return _p.StartT;
            }
        }

        /// <summary>
        /// Curve value at curve time t, or the flat TS when the ramp has no points, clamped to
        /// ±MaxSpeed. Paint and OnDown feed it curve times from TAt, whereas Spd takes play-clock
        /// times.
        /// </summary>
        private static float LineV(float t)
        {
            return Mathf.Clamp(_r.Any ? _r.At(t) : Ts, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
        }

        /// <summary>
        /// Recording time playback starts from: if the speed at time zero is negative the recording
        /// runs backwards, so it starts from its end (Dur); otherwise from Start.
        /// </summary>
        private static float Origin
        {
            get
            {
                if (!(LineV(0f) < 0f))
                {
                    return Start;
                }
                return Dur;
            }
        }

        /// <summary>
        /// Simulates playback to find how long it takes: speed is sampled at each step's midpoint
        /// and integrated into a recording position. Example: a 10 s recording with no points and
        /// TS 2 uses steps of max(0.005, 10/1500) ≈ 0.0067 s, gains about 0.0133 s per step, and
        /// leaves the recording after about 750 steps, so _len ≈ 5 s.
        /// </summary>
        private static void RecomputeLength()
        {
            float dur = Dur;
            float step = Mathf.Max(0.005f, dur / 1500f);
            float clock = 0f;
            float pos = Origin;
            // Cap on simulated time so a speed that never moves the position ends the loop: with
            // TS 0 and no points the position stays put, the loop hits this limit and _len falls
            // back to Dur.
            float limit = dur * 20f + 5f + _r.TotalHold;
            float last = _r.Any ? _r.LastClock : 0f;
            bool ended = false;
            while (clock < limit)
            {
                float speed = Spd(clock + step * 0.5f);
                // With points, a speed of zero or less after the ramp's LastClock (plus 0.001 s)
                // ends playback there instead of holding or reversing forever.
                if (_r.Any && speed <= 0f && clock > last + 0.001f)
                {
                    ended = true;
                    break;
                }
                pos += speed * step;
                clock += step;
                // Reaching either end of the recording ends playback; the clock at that step
                // becomes the length, never below 0.5 s.
                if (pos >= dur || pos < 0f)
                {
                    ended = true;
                    break;
                }
            }
            _len = ended ? Mathf.Max(0.5f, clock) : Mathf.Max(0.5f, dur);
        }

        /// <summary>
        /// Rebuilds the profile only when marked dirty, so Frame can call it every tick.
        /// </summary>
        private static void Prof()
        {
            if (!_profDirty && _prof != null)
            {
                return;
            }
            _prof = RampProfile.Build(_r, Ts, _len);
            _profDirty = false;
        }

        /// <summary>
        /// Common tail of every edit: re-simulates the length, marks the profile stale, requests a
        /// redraw and forces a strip refill.
        /// </summary>
        private static void Changed()
        {
            RecomputeLength();
            _profDirty = true;
            _dirty = true;
            _marked = -1f;
        }

        /// <summary>
        /// Drops the top undo step; UndoTs is trimmed only while it is longer than UndoStack,
        /// keeping the two lists the same length.
        /// </summary>
        private static void PopUndo()
        {
            if (UndoStack.Count > 0)
            {
                UndoStack.RemoveAt(UndoStack.Count - 1);
            }
            if (UndoTs.Count > UndoStack.Count)
            {
                UndoTs.RemoveAt(UndoTs.Count - 1);
            }
        }

        /// <summary>
        /// Word-wraps the status into at most three lines, measuring each candidate with the line's
        /// preferred width against 495. When a fourth line would begin, "..." is added to the third
        /// and the remaining words are dropped; lines that are not used are blanked.
        /// </summary>
        private static void FillStatus(string text)
        {
            if (_statusLines[0] == null)
            {
                return;
            }
            float maxWidth = 495f;
            string[] words = (text ?? "").Split(' ', StringSplitOptions.None);
            int line = 0;
            string current = "";
            for (int i = 0; i < words.Length && line < 3; i++)
            {
                string next = current.Length == 0 ? words[i] : current + " " + words[i];
                if (current.Length > 0 && _statusLines[line].GetPreferredValues(next).x > maxWidth)
                {
                    _statusLines[line].text = current;
                    line++;
                    current = words[i];
                    if (line != 3)
                    {
                        continue;
                    }
                    _statusLines[2].text = _statusLines[2].text + "...";
                    current = "";
                    break;
                }
                current = next;
            }
            if (line < 3)
            {
                _statusLines[line].text = current;
            }
            for (int i = line + 1; i < 3; i++)
            {
                _statusLines[i].text = "";
            }
        }

        /// <summary>
        /// Sets the status and restarts its fade clock; Frame re-wraps it when the text changes.
        /// </summary>
        private static void Say(string t)
        {
            _status = t;
            _statusAt = Time.unscaledTime;
        }

        /// <summary>
        /// Snapshots ramp and TS before an edit. At most 100 steps are kept; the oldest pair is
        /// dropped from both lists together.
        /// </summary>
        private static void Push()
        {
            UndoStack.Add(_r.Clone());
            UndoTs.Add(_tsEdit);
            if (UndoStack.Count > 100)
            {
                UndoStack.RemoveAt(0);
                UndoTs.RemoveAt(0);
            }
        }

        /// <summary>
        /// Restores the latest snapshot and removes it; the TS is restored only while the two lists
        /// have the same length. Selection and popup are cleared because indices may no longer
        /// match.
        /// </summary>
        private static void Undo()
        {
            if (UndoStack.Count == 0)
            {
                Say("Nothing to undo.");
                return;
            }
            _r = UndoStack[UndoStack.Count - 1];
            if (UndoTs.Count == UndoStack.Count)
            {
                _tsEdit = UndoTs[UndoTs.Count - 1];
            }
            PopUndo();
            _sel = -1;
            CloseTyped();
            Changed();
            Say("Undone.");
        }

        /// <summary>
        /// Plot width in pixels, GW times S.
        /// </summary>
        private static float PW
        {
            get { return 1057.1f; }
        }

        /// <summary>
        /// Plot height in pixels, GH times S.
        /// </summary>
        private static float PH
        {
            get { return 385f; }
        }

        /// <summary>
        /// 90% of half the plot height (173.25), so the ±10 extremes sit 19.25 pixels inside the
        /// top and bottom edges.
        /// </summary>
        private static float Half
        {
            get { return PH * 0.5f * 0.9f; }
        }

        /// <summary>
        /// Play time to plot x: time zero lands at -_scrollT×_pps pixels.
        /// </summary>
        private static float X(float t)
        {
            return (t - _scrollT) * _pps;
        }

        /// <summary>
        /// Curve time to plot x: adds _r.Before(u, -1) to u before converting, so points are drawn
        /// on the play-time axis that X uses.
        /// </summary>
        private static float XU(float u)
        {
            return X(u + _r.Before(u, -1));
        }

        /// <summary>
        /// Plot x to curve time through _r.CurveTime; the skip index is forwarded, and the held
        /// flag is discarded.
        /// </summary>
        private static float TAt(float x, int skip = -1)
        {
            bool held;
            return _r.CurveTime(x / _pps + _scrollT, out held, skip);
        }

        /// <summary>
        /// Plot x to play time, the inverse of X.
        /// </summary>
        private static float PlayAt(float x)
        {
            return x / _pps + _scrollT;
        }

        /// <summary>
        /// Speed at play-clock time t, clamped to ±MaxSpeed, or the flat TS when there are no
        /// points; RecomputeLength integrates it.
        /// </summary>
        private static float Spd(float t)
        {
            return Mathf.Clamp(_r.Any ? _r.Speed(t) : Ts, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
        }

        /// <summary>
        /// Piecewise map of a speed to a height fraction: 1..10 fills the upper half (0..1), 0..1
        /// covers 0 to -0.5, and 0..-10 covers -0.5 to -1. Values past ±10 saturate. Example: 5.5
        /// gives 4.5/9 = 0.5.
        /// </summary>
        private static float Pos(float v)
        {
            if (v >= 1f)
            {
                return (Mathf.Min(v, 10f) - 1f) / 9f;
            }
            if (v >= 0f)
            {
                return -(1f - v) * 0.5f;
            }
            return -0.5f + Mathf.Max(v, -10f) * 0.05f;
        }

        /// <summary>
        /// Speed to plot y (down is positive): 1 sits at the middle, 192.5; 10 at 19.25; 0 at
        /// 279.1; -10 at 365.75. Example: 0.5 gives fraction -0.25 and y ≈ 235.8.
        /// </summary>
        private static float Y(float v)
        {
            return PH * 0.5f - Pos(v) * Half;
        }

        /// <summary>
        /// Plot y back to speed, the inverse of Pos on each segment; clamping the fraction to ±1
        /// keeps results within ±10.
        /// </summary>
        private static float VAt(float y)
        {
            float pos = Mathf.Clamp((PH * 0.5f - y) / Half, -1f, 1f);
            if (pos >= 0f)
            {
                return 1f + 9f * pos;
            }
            if (pos >= -0.5f)
            {
                return 1f + pos * 2f;
            }
            return (pos + 0.5f) * 20f;
        }

        /// <summary>
        /// Fits the whole play length between LeftPad and Pad. Example: _len 10 gives _pps =
        /// (1057.1 - 70.4 - 28)/10 = 95.87 and _scrollT ≈ -0.734, so time 0 lands at x 70.4.
        /// </summary>
        private static void FitView()
        {
            _pps = (PW - LeftPad - Pad) / Mathf.Max(0.5f, _len);
            _scrollT = -LeftPad / _pps;
        }

        /// <summary>
        /// _pps at which the whole length fits, the same formula as FitView; ZoomX zooms out no
        /// further and in no further than 80 times it.
        /// </summary>
        private static float MinPps
        {
            get { return (PW - LeftPad - Pad) / Mathf.Max(0.5f, _len); }
        }

        /// <summary>
        /// Keeps scrolling between the fitted left edge and the point where the end plus Pad meets
        /// the right edge. In the fitted view both bounds are equal, so no scrolling is possible
        /// until zoomed in.
        /// </summary>
        private static void ClampScroll()
        {
            float visible = PW / _pps;
            float min = -LeftPad / _pps;
            float max = Mathf.Max(min, _len + Pad / _pps - visible);
            _scrollT = Mathf.Clamp(_scrollT, min, max);
        }

        /// <summary>
        /// Mouse position in rt with the origin at the top-left and y downward, matching X and Y;
        /// false when rt is null or the conversion fails.
        /// </summary>
        private static bool Local(RectTransform rt, out Vector2 p)
        {
            p = Vector2.zero;
            Vector2 local;
            if (rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Input.mousePosition, GameUi.CanvasCamera(), out local))
            {
                return false;
            }
            Rect rect = rt.rect;
            p = new Vector2(local.x - rect.xMin, rect.yMax - local.y);
            return true;
        }

        private static GameObject Fill(Transform parent, string name, float x, float y, float w, float h, Color color, bool raycast)
        {
            return GameUi.Rect(parent, name, x, y, w, h, color, raycast);
        }

        /// <summary>
        /// Rebuilds every widget of the page and resets the references into the previous build;
        /// editing state such as _r, _sel, the view and _ddOpen is kept, so a rebuild reopens the
        /// same view.
        /// </summary>
        internal static void Build(Transform c)
        {
            _graph = null;
            _thumbs = null;
            Pool.Clear();
            _poolUsed = 0;
            _typed = null;
            _typedD = null;
            _popup = null;
            _pendingEdit = -1;
            _ddObj = null;
            _ddParent = null;
            _tsField = null;
            _marked = -1f;
            float head = ControlsUi.HeadSize;
            float body = ControlsUi.BodySize;
            float btn = ControlsUi.BtnSize;
            string recName = _p != null ? _p.Rec.Meta.Name : "";

            GameUi.Put(c, "Speed Ramping", head, GameUi.White, BoxX, 187f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1400f);
            GameObject inner = Fill(Fill(c, "RampBox", BoxX, BoxY, BoxW, BoxH, GameUi.White, false).transform, "In", 0f, 0f, BoxW, BoxH, GameUi.Panel, false);
            GameUi.Stretch((RectTransform)inner.transform, 1.1f, 1.1f, 1.1f, 1.1f);
            Transform box = inner.transform;
            Fill(box, "Head", GX, 8f, GW, 50f, GameUi.Black, false);
            TMP_Text title = GameUi.Put(box, recName, head * 0.9f, GameUi.Green, 24f, 44f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1290f);
            title.richText = false;
            title.overflowMode = TextOverflowModes.Ellipsis;

            PopLabel(box, "TS", 1452f, 13f, 56f, 38f);
            // Page-level TS box. Decimal validation plus ApplyTs on end edit; RefreshTs greys it
            // out and blocks it while the ramp has points.
            _tsField = GameUi.Field(box, _tsEdit.ToString("0.###", CultureInfo.InvariantCulture), "1", 7, 1512f, 13f, 200f, 38f, false, GameUi.Gold, btn * 0.95f, true, false, 33f, FontStyles.Italic, 1.2f);
            _tsField.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            GuiInputField tsField = _tsField;
            tsField.onEndEdit.AddListener(v => ApplyTs(v));
            GameUi.Tip(tsField.transform.parent, "The speed of this recording (the TS box of the list): 1 is its own speed, 0 holds it, negative plays it backwards, 10 at most each way. It can be changed while the line has no points; once there are points on the line their numbers are the speed and this is greyed out. It is saved with Set.", 0f);
            GameUi.OctButtonC(box, "Back", 1731f, 13f, 177f, 38f, btn * 1.05f, Cancel, 0, null, FontStyles.Normal, "Leaves the speed ramp. Edits that were not set are dropped.");

            GameObject graphBox = Fill(box, "GraphBox", GX, GY, GW, GH, new Color(0.106f, 0.098f, 0.1f, 1f), false);
            _graphBox = graphBox;
            // The RectMask2D on Plot clips the curve and the value labels to the graph box when
            // zoomed or panned.
            GameObject plot = new GameObject("Plot", typeof(RectTransform), typeof(RectMask2D));
            plot.transform.SetParent(graphBox.transform, false);
            _plot = (RectTransform)plot.transform;
            GameUi.Stretch(_plot, 0f, 0f, 0f, 0f);

            // RampGraph draws through the Paint callback and routes presses to OnDown; the
            // top-left pivot gives it the same coordinates that Local returns.
            GameObject graphObj = new GameObject("Graph", typeof(RectTransform), typeof(CanvasRenderer), typeof(RampGraph));
            graphObj.transform.SetParent(plot.transform, false);
            RectTransform graphRt = (RectTransform)graphObj.transform;
            GameUi.Stretch(graphRt, 0f, 0f, 0f, 0f);
            graphRt.pivot = new Vector2(0f, 1f);
            _graph = graphObj.GetComponent<RampGraph>();
            _graph.raycastTarget = true;
            _graph.color = Color.white;
            _graph.Paint = Paint;
            _graph.Down = OnDown;

            // Labels layer anchored top-left and sized PW×PH, so Lab can place text in graph pixel
            // coordinates (y negated because anchored y points up).
            GameObject numbers = new GameObject("Numbers", typeof(RectTransform));
            numbers.transform.SetParent(plot.transform, false);
            _labels = (RectTransform)numbers.transform;
            _labels.anchorMin = new Vector2(0f, 1f);
            _labels.anchorMax = new Vector2(0f, 1f);
            _labels.pivot = new Vector2(0f, 1f);
            _labels.anchoredPosition = Vector2.zero;
            _labels.sizeDelta = new Vector2(PW, PH);
            GameUi.Tip(_graph, "The line is the recording over the time it takes to play. The middle is normal speed: up is faster, down is slower, the faint line is 0 (a held frame) and below it the recording plays backwards (10 at most each way). Click the line to add a point, click a point to show its handles, drag points and handles, hold Shift to move both handles together. A dragged point snaps to every 0.25 of speed, hold Alt to move it freely. Right click or Backspace deletes a point, double click a point to type its TS number and its Delay (seconds the recording is held on it), Ctrl+Z undoes. The mouse wheel zooms into the line under the mouse, the middle mouse button drags it sideways.", 1f);
            GameUi.AddWheel(_plot, dir => ZoomX(dir));

            // The preview box covers the same rectangle as the graph box; ApplyPreviewState keeps
            // exactly one of them active.
            GameObject previewBox = Fill(box, "PreviewBox", GX, GY, GW, GH, Color.black, true);
            _viewBox = previewBox;
            GameObject viewObj = new GameObject("View", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            viewObj.transform.SetParent(previewBox.transform, false);
            RectTransform viewRt = (RectTransform)viewObj.transform;
            viewRt.anchorMax = new Vector2(0.5f, 0.5f);
            viewRt.anchorMin = new Vector2(0.5f, 0.5f);
            viewRt.pivot = new Vector2(0.5f, 0.5f);
            // Fits a 16:9 view inside the box with a 3 pixel margin: height 379 gives width ≈
            // 673.8, well under 1051.1, so the height-limited size is used.
            float viewH = PH - 6f;
            float viewW = viewH * 16f / 9f;
            if (viewW > PW - 6f)
            {
                viewW = PW - 6f;
                viewH = viewW * 9f / 16f;
            }
            viewRt.sizeDelta = new Vector2(viewW, viewH);
            _view = viewObj.GetComponent<RawImage>();
            _view.raycastTarget = false;
            GameUi.Tip(previewBox.transform, "The live preview of this speed ramp. Press the play button to pause it and show the line again.", 0f);
            // The mode button appears only when RampThumbs reports pieces for the recording;
            // otherwise _vmode keeps its value from Open.
            if (_p != null && RampThumbs.HasPieces(_p.Rec))
            {
                _modeBtn = GameUi.OctButtonC(previewBox.transform, ModeName(), 20f, 16f, 300f, 50f, btn, () =>
                {
                    _vmode = (_vmode + 1) % 3;
                    Plugin.Dbg("Speed ramp preview: showing " + ModeName() + ".");
                    TMP_Text label = _modeBtn != null ? _modeBtn.GetComponentInChildren<TMP_Text>(true) : null;
                    if (label != null)
                    {
                        label.text = ModeName();
                    }
                    _dirty = true;
                }, 0, null, FontStyles.Normal, "Switches the preview between the character, the building pieces (as they end up) and both.").Rt;
            }
            previewBox.SetActive(false);

            GameUi.BoxRef playBox = GameUi.Box(box, 14f, 772f, 100f, 114f, GameUi.Panel, GameUi.White, true);
            Button playBtn = playBox.Rt.gameObject.AddComponent<Button>();
            playBtn.transition = Selectable.Transition.None;
            playBtn.onClick.AddListener(TogglePreview);
            _playIcon = GameUi.Pic(playBox.Rt, Art.Play, 50f, 57f, 34f, 33f, false);
            GameUi.Tip(playBox.Rt, "Preview: plays the recording with this speed ramp. Press again to pause and see the line.", 0f);

            float stripW = 1794f;
            Fill(box, "StripBg", StripX, 772f, stripW, 114f, new Color(0.02f, 0.016f, 0.016f, 1f), false);
            GameObject strip = Fill(box, "Strip", StripX, 772f, stripW, 114f, Color.clear, true);
            strip.AddComponent<RectMask2D>();
            _stripArea = (RectTransform)strip.transform;
            _thumbs = new RawImage[Slots];
            // 1794×0.55/16 ≈ 61.67 pixels per slot; the strip's scaled width, 986.7, equals PW -
            // LeftPad, so slot centres line up with graph x.
            float slotW = stripW * S / Slots;
            float slotH = 62.7f;
            _slotW = slotW;
            for (int i = 0; i < Slots; i++)
            {
                GameObject frame = new GameObject("Frame" + i.ToString(), typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
                frame.transform.SetParent(strip.transform, false);
                RectTransform frameRt = (RectTransform)frame.transform;
                frameRt.anchorMax = new Vector2(0f, 1f);
                frameRt.anchorMin = new Vector2(0f, 1f);
                frameRt.pivot = new Vector2(0f, 1f);
                frameRt.anchoredPosition = new Vector2(i * slotW, 0f);
                frameRt.sizeDelta = new Vector2(slotW, slotH);
                RawImage img = frame.GetComponent<RawImage>();
                img.raycastTarget = false;
                img.color = new Color(1f, 1f, 1f, 0f);
                // Shows the middle 76% of each frame's width, cropping 12% from each side to fit
                // the narrow slot.
                img.uvRect = new Rect(0.12f, 0f, 0.76f, 1f);
                _thumbs[i] = img;
            }
            // Playhead marker on the strip, 2.2 pixels wide; Frame centres it on the preview
            // clock.
            _marker = (RectTransform)Fill(strip.transform, "Marker", 0f, 0f, 3f, 114f, GameUi.Gold, false).transform;
            _marker.sizeDelta = new Vector2(2.2f, slotH);
            GameUi.Tip(strip.transform, "The recording at its moments of playback. Where the frames are close together the recording plays slowly, where they jump ahead it plays fast. Click or drag to move the preview marker.", 0f);
            GameUi.Drag drag = strip.AddComponent<GameUi.Drag>();
            drag.Area = _stripArea;
            // Press and drag on the strip both move the preview clock; f is the pointer's fraction
            // across the strip.
            drag.Down = f => SeekMarker(f);
            drag.Move = f => SeekMarker(f);

            // Three single-line status texts under the box; FillStatus does the wrapping, so they
            // neither wrap nor truncate themselves.
            for (int i = 0; i < 3; i++)
            {
                _statusLines[i] = GameUi.Put(c, "", body, GameUi.White, BoxX, 1166f + i * 34f, TextAlignmentOptions.Left, FontStyles.Normal, false, 920f);
                _statusLines[i].richText = false;
                _statusLines[i].textWrappingMode = TextWrappingModes.NoWrap;
                _statusLines[i].overflowMode = TextOverflowModes.Overflow;
            }
            _statusText = _statusLines[0];
            _statusShown = null;

            BuildDropButton(c, 979f, 1120f, 391f, 78f, btn);
            GameUi.OctButtonC(c, "Cancel", 1377f, 1120f, 192f, 78f, btn * 1.05f, Cancel, 0, null, FontStyles.Normal, "Drops the edits and goes back to the recordings.");
            GameUi.OctButtonC(c, "Reset", 1576f, 1120f, 192f, 78f, btn * 1.05f, Reset, 0, GameUi.Orange, FontStyles.Normal, "Removes every point: the recording plays at the speed of its TS box. It is saved when you press Set.");
            GameUi.OctButtonC(c, "Set", 1775f, 1120f, 192f, 78f, btn * 1.05f, SetAndLeave, 0, GameUi.Orange, FontStyles.Normal, "Saves the speed ramping on the recording and goes back to the recordings.");
            // Restores preview visibility and an open dropdown after the rebuild, then forces a
            // full Frame.
            ApplyPreviewState();
            if (_ddOpen)
            {
                BuildDrop();
            }
            _dirty = true;
            Frame();
        }

        private static string ModeName()
        {
            if (_vmode != 0)
            {
                if (_vmode != 1)
                {
                    return "Both";
                }
                return "Pieces";
            }
            return "Character";
        }

        /// <summary>
        /// Removing all points is undoable; FitView runs because the length usually changes when
        /// the curve goes flat.
        /// </summary>
        private static void Reset()
        {
            if (!_r.Any)
            {
                Say("There are no speed ramping adjustments.");
                return;
            }
            Plugin.Dbg("Speed ramp: reset (all points removed).");
            Push();
            _r = new SpeedRamp();
            _sel = -1;
            Changed();
            FitView();
            Say("Speed ramping adjustments removed. Press Set to keep that.");
        }

        /// <summary>
        /// Starting play from the end (within 0.01 s) rewinds to 0 first; pausing also returns to
        /// the graph.
        /// </summary>
        private static void TogglePreview()
        {
            if (_playing)
            {
                _playing = false;
                _pv = false;
            }
            else
            {
                if (_clock >= _len - 0.01f)
                {
                    _clock = 0f;
                }
                _playing = true;
                _pv = true;
            }
            Plugin.Dbg("Speed ramp: preview " + (_playing ? "playing from " + _clock.ToString("0.##") + " s" : "paused at " + _clock.ToString("0.##") + " s") + ".");
            ApplyPreviewState();
            _dirty = true;
        }

        /// <summary>
        /// Maps a strip fraction to play time through graph x. Example: f = 0.5 in the fitted 10 s
        /// view gives x = 493.35 + 70.4, i.e. about 5.15 s, because the strip is slightly wider
        /// than the fitted length.
        /// </summary>
        private static void SeekMarker(float f)
        {
            _clock = Mathf.Clamp(PlayAt(Mathf.Clamp01(f) * _slotW * Slots + LeftPad), 0f, _len);
            _marked = -1f;
            _dirty = true;
        }

        /// <summary>
        /// Syncs the boxes and play icon with _pv and _playing; leaving the preview releases the
        /// thumbnails used by the live view.
        /// </summary>
        private static void ApplyPreviewState()
        {
            if (_viewBox != null)
            {
                _viewBox.SetActive(_pv);
            }
            if (_graphBox != null)
            {
                _graphBox.SetActive(!_pv);
            }
            if (_playIcon != null)
            {
                _playIcon.sprite = _playing ? Art.Pause : Art.Play;
            }
            if (!_pv)
            {
                RampThumbs.Release();
            }
        }

        /// <summary>
        /// Zooms by 1.28 or its inverse while keeping the time under the mouse in place. Example:
        /// _pps 100, scroll 0, mouse at x 500 (5 s); zooming in gives 128 pps and scroll 5 -
        /// 500/128 = 1.094, so 5 s stays at x 500. The lower bound does not force a zoom-in when
        /// _pps is already below the fit.
        /// </summary>
        private static void ZoomX(int dir)
        {
            Vector2 m;
            if (!Local(_plot, out m))
            {
                m = new Vector2(PW * 0.5f, 0f);
            }
            float at = PlayAt(m.x);
            float min = MinPps;
            _pps = Mathf.Clamp(_pps * (dir > 0 ? 1.28f : 0.78125f), Mathf.Min(min, _pps), min * 80f);
            _scrollT = at - m.x / _pps;
            ClampScroll();
            _dirty = true;
        }

        /// <summary>
        /// Builds the TS and Delay popup for one point beside it on the labels layer; any earlier
        /// popup is closed first.
        /// </summary>
        private static void OpenTyped(int idx)
        {
            CloseTyped();
            if (idx < 0 || idx >= _r.P.Count || _labels == null)
            {
                return;
            }
            RampPoint pt = _r.P[idx];
            float px = XU(pt.T);
            float py = Y(pt.V);
            _typedIdx = idx;
            GameUi.BoxRef popup = GameUi.Box(_labels, 0f, 0f, 430f, 236f, GameUi.Panel, GameUi.Orange, true);
            _popup = popup.Rt.gameObject;
            // Places the popup 30 pixels right of the point and about 65 above its centre, clamped
            // 4 pixels inside the plot.
            popup.Rt.anchoredPosition = new Vector2(Mathf.Clamp(px + 30f, 4f, Mathf.Max(4f, PW - 236.5f - 4f)), -Mathf.Clamp(py - 64.9f, 4f, Mathf.Max(4f, PH - 129.8f - 4f)));
            PopLabel(popup.Rt, "TS number", 26f, 18f, 180f, 52f);
            PopLabel(popup.Rt, "Delay number", 26f, 82f, 180f, 52f);
            GuiInputField tsField = GameUi.Field(popup.Rt, pt.V.ToString("0.###", CultureInfo.InvariantCulture), "1", 7, 214f, 18f, 190f, 52f, false, GameUi.Gold, ControlsUi.BodySize, true, false, 33f, FontStyles.Italic, 1.2f);
            GuiInputField delayField = GameUi.Field(popup.Rt, pt.D.ToString("0.###", CultureInfo.InvariantCulture), "0", 6, 214f, 82f, 190f, 52f, false, GameUi.Gold, ControlsUi.BodySize, true, false, 33f, FontStyles.Italic, 1.2f);
            tsField.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            delayField.characterValidation = TMP_InputField.CharacterValidation.Decimal;
            tsField.onSubmit.AddListener(v => ApplyTyped());
            delayField.onSubmit.AddListener(v => ApplyTyped());
            _typed = tsField;
            _typedD = delayField;
            GameUi.Tip(tsField.transform.parent, "The speed of this point (1 = the recording's own speed, 0 holds the frame, negative plays backwards, 10 at most each way).", 0f);
            GameUi.Tip(delayField.transform.parent, "Seconds the recording is held still on this point before it carries on (0 = no delay, 60 at most). The playing time gets that much longer.", 0f);
            GameUi.OctButtonC(popup.Rt, "OK", 26f, 152f, 178f, 62f, ControlsUi.BodySize * 1.05f, ApplyTyped, 0, GameUi.Orange, FontStyles.Normal, "Applies the two numbers to this point (Enter does the same).");
            GameUi.OctButtonC(popup.Rt, "Cancel", 226f, 152f, 178f, 62f, ControlsUi.BodySize * 1.05f, CloseTyped, 0, null, FontStyles.Normal, "Closes without changing the point (Esc does the same).");
            Plugin.Dbg("Speed ramp: edit window opened for point " + idx.ToString() + " (TS " + pt.V.ToString("0.###", CultureInfo.InvariantCulture) + ", delay " + pt.D.ToString("0.###", CultureInfo.InvariantCulture) + " s).");
            tsField.ActivateInputField();
            tsField.Select();
        }

        /// <summary>
        /// Places a label on a top-left anchored parent in unscaled layout units: x, y, w and h are
        /// multiplied by S, and y is the top of an h-high row centred vertically.
        /// </summary>
        private static TMP_Text PopLabel(Transform parent, string text, float x, float y, float w, float h, float size = 0f, Color? color = null, TextAlignmentOptions align = TextAlignmentOptions.MidlineLeft)
        {
            TMP_Text label = GameUi.Put(parent, text, size > 0f ? size : ControlsUi.BodySize, color ?? GameUi.White, 0f, 0f, align, FontStyles.Normal, false, w);
            label.raycastTarget = false;
            label.richText = false;
            label.alignment = align;
            RectTransform rt = label.rectTransform;
            rt.anchorMax = new Vector2(0f, 1f);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(w * S, h * S);
            rt.anchoredPosition = new Vector2(x * S, -(y + h * 0.5f) * S);
            return label;
        }

        /// <summary>
        /// Reads a number, accepting a comma as the decimal mark; an empty or unparsable field
        /// returns false, so callers keep the old value.
        /// </summary>
        private static bool ParseNum(GuiInputField f, out float n)
        {
            n = 0f;
            string text = f != null ? (f.text ?? "").Trim().Replace(',', '.') : "";
            if (text.Length == 0)
            {
                return false;
            }
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out n);
        }

        /// <summary>
        /// Applies the popup: TS clamped to ±MaxSpeed and delay to 0..MaxDelay. An undo step is
        /// pushed only when one of them changes by more than 1e-5, so OK with unchanged numbers
        /// leaves no empty undo step.
        /// </summary>
        private static void ApplyTyped()
        {
            if (_typed == null || _typedIdx < 0 || _typedIdx >= _r.P.Count)
            {
                CloseTyped();
                return;
            }
            RampPoint pt = _r.P[_typedIdx];
            float v = pt.V;
            float delay = pt.D;
            float n;
            if (ParseNum(_typed, out n))
            {
                v = Mathf.Clamp(n, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
            }
            if (ParseNum(_typedD, out n))
            {
                delay = Mathf.Clamp(n, 0f, SpeedRamp.MaxDelay);
            }
            if (Mathf.Abs(v - pt.V) > 1e-05f || Mathf.Abs(delay - pt.D) > 1e-05f)
            {
                Push();
                pt.V = v;
                pt.D = delay;
                Plugin.Dbg("Speed ramp: point " + _typedIdx.ToString() + " set to TS " + v.ToString("0.###", CultureInfo.InvariantCulture) + ", delay " + delay.ToString("0.###", CultureInfo.InvariantCulture) + " s.");
                Changed();
            }
            CloseTyped();
        }

        /// <summary>
        /// Clears the references before destroying, so it is a no-op when nothing is open and can
        /// be called freely.
        /// </summary>
        private static void CloseTyped()
        {
            GameObject popup = _popup;
            _popup = null;
            _typed = null;
            _typedD = null;
            _typedIdx = -1;
            if (popup != null)
            {
                UnityEngine.Object.Destroy(popup);
            }
        }

        /// <summary>
        /// Saved ramps for this recording's id, or all recordings' ramps when the ShareRamps
        /// setting is on.
        /// </summary>
        private static List<TimeScaleData.Saved> SavedList()
        {
            if (_p == null)
            {
                return new List<TimeScaleData.Saved>();
            }
            return TimeScaleData.SavedFor(_p.Rec.Meta.Id, Plugin.ShareRamps != null && Plugin.ShareRamps.Value);
        }

        /// <summary>
        /// Locks the TS box while the ramp has points and greys its text. Properties are assigned
        /// only when they differ, and the text is not replaced while the user is typing in it.
        /// </summary>
        private static void RefreshTs()
        {
            if (_tsField == null)
            {
                return;
            }
            bool locked = _r.Any;
            if (_tsField.interactable == locked)
            {
                _tsField.interactable = !locked;
            }
            Color col = locked ? new Color(0.5f, 0.5f, 0.5f, 1f) : GameUi.White;
            if (_tsField.textComponent != null && _tsField.textComponent.color != col)
            {
                _tsField.textComponent.color = col;
            }
            if (!_tsField.isFocused)
            {
                string text = _tsEdit.ToString("0.###", CultureInfo.InvariantCulture);
                if (_tsField.text != text)
                {
                    _tsField.text = text;
                }
            }
        }

        /// <summary>
        /// Ignored while points exist. Otherwise the text is rounded to three decimals and clamped:
        /// " 2,5" becomes 2.5. An unparsable entry or an equal value restores the box without an
        /// undo step.
        /// </summary>
        private static void ApplyTs(string v)
        {
            if (_r.Any)
            {
                RefreshTs();
                return;
            }
            float ts;
            if (!float.TryParse((v ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out ts))
            {
                RefreshTs();
                return;
            }
            ts = Mathf.Clamp(Mathf.Round(ts * 1000f) / 1000f, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
            if (Mathf.Abs(ts - _tsEdit) > 0.0001f)
            {
                Push();
                _tsEdit = ts;
                Plugin.Dbg("Speed ramp: TS number set to " + ts.ToString("0.###", CultureInfo.InvariantCulture) + " (saved with Set).");
                Changed();
            }
            RefreshTs();
        }

        /// <summary>
        /// Remembers the button's parent and rectangle for BuildDrop, shows the saved count, and
        /// points the arrow up while the list is open.
        /// </summary>
        private static void BuildDropButton(Transform c, float x, float y, float w, float h, float btn)
        {
            _ddParent = c;
            _ddX = x;
            _ddY = y;
            _ddW = w;
            _ddH = h;
            List<TimeScaleData.Saved> saved = SavedList();
            GameUi.BoxRef box = GameUi.Box(c, x, y, w, h, GameUi.Panel, GameUi.Orange, true);
            PopLabel(box.Rt, saved.Count > 0 ? "Saved ramps (" + saved.Count.ToString() + ")" : "Saved ramps", 26f, 0f, w - 100f, h, btn * 1.05f, saved.Count > 0 ? GameUi.White : new Color(0.5f, 0.5f, 0.5f, 1f));
            _ddArrow = GameUi.Pic(box.Rt, Art.Dropdown, w - 29f, h * 0.5f + 1f, 27f, 28f, false);
            _ddArrow.rectTransform.localRotation = _ddOpen ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
            GameObject drop = Fill(box.Rt, "Drop", 0f, 0f, w, h, Color.clear, true);
            Button dropBtn = drop.AddComponent<Button>();
            dropBtn.transition = Selectable.Transition.None;
            // With nothing saved the list does not open and the status explains why; otherwise it
            // toggles and restarts at the first row.
            dropBtn.onClick.AddListener(() =>
            {
                if (SavedList().Count == 0)
                {
                    Say("Nothing saved yet: every time you press Set on a line with points it is kept here.");
                    return;
                }
                _ddOpen = !_ddOpen;
                _ddOff = 0;
                if (_ddArrow != null)
                {
                    _ddArrow.rectTransform.localRotation = _ddOpen ? Quaternion.Euler(0f, 0f, 180f) : Quaternion.identity;
                }
                BuildDrop();
            });
            GameUi.Tip(drop.transform, "The speed ramps kept every time you press Set (the recording's name and a number). Pick one to put it on this recording, stretched to its length. " + (Plugin.ShareRamps != null && Plugin.ShareRamps.Value ? "Ramps of every recording are listed (setting: Share Ramp Settings Between Recordings)." : "Only the ramps kept for this recording are listed (the setting Share Ramp Settings Between Recordings lists all of them)."), 0f);
        }

        /// <summary>
        /// Closes the list and points the arrow back down.
        /// </summary>
        private static void CloseDrop()
        {
            _ddOpen = false;
            if (_ddObj != null)
            {
                UnityEngine.Object.Destroy(_ddObj);
                _ddObj = null;
            }
            if (_ddArrow != null)
            {
                _ddArrow.rectTransform.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch on every open, scroll and rebuild. It shows at most 6
        /// rows of 46 pixels, and the offset is clamped so the last row stays filled: 9 saved
        /// entries allow offsets 0..3.
        /// </summary>
        private static void BuildDrop()
        {
            if (_ddObj != null)
            {
                UnityEngine.Object.Destroy(_ddObj);
                _ddObj = null;
            }
            if (!_ddOpen || _ddParent == null || _p == null)
            {
                return;
            }
            List<TimeScaleData.Saved> saved = SavedList();
            if (saved.Count == 0)
            {
                _ddOpen = false;
                return;
            }
            int rows = Mathf.Min(saved.Count, 6);
            float pad = GameUi.CornerPad(rows * 46f + 20f);
            _ddOff = Mathf.Clamp(_ddOff, 0, Mathf.Max(0, saved.Count - rows));
            float listH = rows * 46f + pad * 2f;
            // Transparent full-page button behind the list, so a click anywhere outside the rows
            // closes it.
            GameObject blocker = Fill(_ddParent, "SavedRamps", 0f, 0f, 2000f, 1400f, Color.clear, true);
            _ddObj = blocker;
            Button blockerBtn = blocker.AddComponent<Button>();
            blockerBtn.transition = Selectable.Transition.None;
            blockerBtn.onClick.AddListener(CloseDrop);
            GameUi.BoxRef list = GameUi.Box(blocker.transform, _ddX, _ddY + _ddH + 4f, _ddW, listH, GameUi.Panel, GameUi.Orange, true);
            GameUi.AddWheel(list.Rt, dir =>
            {
                _ddOff = Mathf.Clamp(_ddOff - dir, 0, Mathf.Max(0, SavedList().Count - rows));
                BuildDrop();
            });
            float size = ControlsUi.BodySize;
            for (int i = 0; i < rows; i++)
            {
                // Each row captures its own sv, so its apply and delete buttons act on that entry.
                TimeScaleData.Saved sv = saved[_ddOff + i];
                GameObject item = Fill(list.Rt, "Item", pad, pad + i * 46f, _ddW - pad * 2f, 46f, Color.clear, true);
                Button itemBtn = item.AddComponent<Button>();
                itemBtn.transition = Selectable.Transition.None;
                itemBtn.onClick.AddListener(() => ApplySaved(sv));
                TMP_Text label = PopLabel(item.transform, sv.Label, 10f, 0f, _ddW - pad * 2f - 80f, 46f, size * 0.95f);
                label.overflowMode = TextOverflowModes.Ellipsis;
                GameUi.Tip(item.transform, "Puts '" + sv.Label + "' on this recording (" + sv.Ramp.P.Count.ToString() + " point(s), speed " + sv.TS.ToString("0.###", CultureInfo.InvariantCulture) + "), stretched to its length. Ctrl+Z undoes it; press Set to keep it.", 0f);
                GameObject delete = Fill(item.transform, "Delete", _ddW - pad * 2f - 62f, 3f, 56f, 40f, Color.clear, true);
                PopLabel(delete.transform, "x", 0f, 0f, 56f, 40f, size * 1.1f, GameUi.Orange, TextAlignmentOptions.Midline);
                Button deleteBtn = delete.AddComponent<Button>();
                deleteBtn.transition = Selectable.Transition.None;
                // Deleting removes the entry for good and rebuilds the page; Build calls BuildDrop
                // again while _ddOpen is still set.
                deleteBtn.onClick.AddListener(() =>
                {
                    TimeScaleData.RemoveSaved(sv);
                    ControlsUi.Build();
                });
                GameUi.Tip(delete.transform, "Deletes '" + sv.Label + "' from the list for good.", 0f);
                delete.SetActive(false);
                // The delete button starts hidden; RampRowHover receives it along with the colours
                // for the row.
                RampRowHover hover = item.AddComponent<RampRowHover>();
                hover.Bg = item.GetComponent<Image>();
                hover.Txt = label;
                hover.TxtIdle = GameUi.White;
                hover.TxtLit = GameUi.Green;
                hover.Delete = delete;
                hover.Lit = Color.black;
            }
        }

        /// <summary>
        /// Puts a saved ramp on this recording, stretched in time by Dur/saved Dur. Example: a ramp
        /// saved on a 20 s recording applied to a 10 s one halves point times and handle widths, so
        /// a point at 8 s moves to 4 s; speeds, handle heights and delays stay as saved, and the
        /// saved TS replaces _tsEdit.
        /// </summary>
        private static void ApplySaved(TimeScaleData.Saved sv)
        {
            if (sv == null || _p == null)
            {
                return;
            }
            Push();
            SpeedRamp ramp = sv.Ramp.Clone();
            float stretch = Dur / Mathf.Max(0.05f, sv.Dur);
            foreach (RampPoint pt in ramp.P)
            {
                pt.T = pt.T * stretch;
                pt.InDx = pt.InDx * stretch;
                pt.OutDx = pt.OutDx * stretch;
            }
            _r = ramp;
            _tsEdit = sv.TS;
            _sel = -1;
            CloseDrop();
            Plugin.Dbg("Speed ramp: put '" + sv.Label + "' on '" + _p.Rec.Meta.Name + "' (" + ramp.P.Count.ToString() + " point(s), stretched by " + stretch.ToString("0.###", CultureInfo.InvariantCulture) + ").");
            Changed();
            FitView();
            RefreshTs();
            Say("'" + sv.Label + "' put on the line. Press Set to keep it on the recording.");
        }

        /// <summary>
        /// The first point has no in handle and the last has no out handle.
        /// </summary>
        private static bool HandleShown(int i, bool outSide)
        {
            if (!outSide)
            {
                return i > 0;
            }
            return i < _r.P.Count - 1;
        }

        /// <summary>
        /// Nearest point whose centre lies within Reach pixels; on equal distance the later point
        /// wins, because of the less-than-or-equal comparison.
        /// </summary>
        private static int HitPoint(Vector2 m)
        {
            float best = Reach * Reach;
            int hit = -1;
            for (int i = 0; i < _r.P.Count; i++)
            {
                float dx = XU(_r.P[i].T) - m.x;
                float dy = Y(_r.P[i].V) - m.y;
                float dist = dx * dx + dy * dy;
                if (dist <= best)
                {
                    best = dist;
                    hit = i;
                }
            }
            return hit;
        }

        /// <summary>
        /// Tests only the selected point's visible handles; the out handle wins a tie with the in
        /// handle.
        /// </summary>
        private static bool HitHandle(Vector2 m, out bool outSide)
        {
            outSide = false;
            if (_sel < 0 || _sel >= _r.P.Count)
            {
                return false;
            }
            RampPoint pt = _r.P[_sel];
            float best = Reach * Reach;
            bool hit = false;
            if (HandleShown(_sel, false))
            {
                float dx = XU(pt.T + pt.InDx) - m.x;
                float dy = Y(pt.V + pt.InDy) - m.y;
                float dist = dx * dx + dy * dy;
                if (dist <= best)
                {
                    best = dist;
                    hit = true;
                    outSide = false;
                }
            }
            if (HandleShown(_sel, true))
            {
                float dx = XU(pt.T + pt.OutDx) - m.x;
                float dy = Y(pt.V + pt.OutDy) - m.y;
                float dist = dx * dx + dy * dy;
                if (dist <= best)
                {
                    best = dist;
                    hit = true;
                    outSide = true;
                }
            }
            return hit;
        }

        /// <summary>
        /// Handles a press on the graph in priority order: right click deletes a point, left click
        /// on a handle starts a handle drag, on a point selects or double-clicks it, near the curve
        /// adds a point, elsewhere clears the selection. Presses are ignored during preview.
        /// </summary>
        private static void OnDown(PointerEventData e)
        {
            if (_pv || _p == null)
            {
                return;
            }
            if (_typed != null)
            {
                CloseTyped();
            }
            Vector2 m;
            if (!Local(_plot, out m))
            {
                return;
            }
            int hit = HitPoint(m);
            // Anything but a left press on a point breaks a double-click pair.
            if (hit < 0 || e.button != PointerEventData.InputButton.Left)
            {
                _lastDownPt = -1;
            }
            if (e.button == PointerEventData.InputButton.Right)
            {
                if (hit >= 0)
                {
                    Plugin.Dbg("Speed ramp: point " + hit.ToString() + " deleted (right click).");
                    Push();
                    _r.P.RemoveAt(hit);
                    _sel = -1;
                    Changed();
                }
                return;
            }
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            bool outSide;
            // Handles are grabbed only when no point is under the mouse, so points take priority
            // where the two overlap. The undo snapshot is taken now; Tick drops it if the release
            // changed nothing.
            if (HitHandle(m, out outSide) && hit < 0)
            {
                Push();
                _mode = outSide ? Mode.HandleOut : Mode.HandleIn;
                return;
            }
            if (hit >= 0)
            {
                float now = Time.unscaledTime;
                // A double click is a second left press on the same point within 0.45 s; it
                // selects the point and leaves the popup to Tick once the button is released, with
                // no drag started.
                bool doubleClick = hit == _lastDownPt && now - _lastDownAt <= DoubleClickSeconds;
                _lastDownAt = now;
                _lastDownPt = doubleClick ? -1 : hit;
                Plugin.Dbg("Speed ramp: press on point " + hit.ToString() + (doubleClick ? " (double click)." : "."));
                if (doubleClick)
                {
                    _sel = hit;
                    _dirty = true;
                    _pendingEdit = hit;
                    return;
                }
                Push();
                _sel = hit;
                _mode = Mode.Point;
                _dirty = true;
                return;
            }
            // Converts the press to curve time; a press inside a delay (held) only triggers a
            // redraw and adds nothing.
            float play = PlayAt(m.x);
            bool held;
            float t = _r.CurveTime(play, out held, -1);
            float end = Mathf.Max(_len, _r.Any ? _r.LastClock : 0f);
            if (held)
            {
                _dirty = true;
                return;
            }
            // A point is added only within the play range and within LineReach pixels vertically
            // of the curve at that time.
            if (play >= 0f && play <= end && Mathf.Abs(Y(LineV(t)) - m.y) <= LineReach)
            {
                Push();
                float v = LineV(t);
                float eps = 0.01f;
                // Slope of the curve around t from a difference over ±0.01 s (clamped at 0), zero
                // with no points; the new handles follow it so inserting a point keeps the local
                // shape.
                float slope = _r.Any ? (_r.At(t + eps) - _r.At(Mathf.Max(0f, t - eps))) / (t + eps - Mathf.Max(0f, t - eps)) : 0f;
                // Handle width is 70 pixels converted to time at the current zoom; the new point
                // is selected and dragged at once.
                RampPoint pt = _r.AddAt(t, 70f / _pps);
                pt.V = v;
                pt.InDy = -slope * Mathf.Abs(pt.InDx);
                pt.OutDy = slope * pt.OutDx;
                _sel = _r.P.IndexOf(pt);
                _mode = Mode.Point;
                Plugin.Dbg("Speed ramp: point added at " + t.ToString("0.##") + " s (" + v.ToString("0.##") + "), " + _r.P.Count.ToString() + " point(s) now.");
                Changed();
                return;
            }
            // Debug trace of where the missed click and the curve were.
            Plugin.Dbg("Speed ramp: click at " + m.x.ToString("0") + "," + m.y.ToString("0") + " (" + play.ToString("0.##") + " s) missed the line (line is at y " + Y(LineV(Mathf.Max(0f, t))).ToString("0") + ", box " + PW.ToString("0") + "x" + PH.ToString("0") + ").");
            _sel = -1;
            _dirty = true;
        }

        /// <summary>
        /// Moves the selected point or one of its handles to the mouse every frame while the left
        /// button is held; each move calls Changed, while the undo snapshot came from OnDown.
        /// </summary>
        private static void Drag()
        {
            Vector2 m;
            if (!Local(_plot, out m))
            {
                return;
            }
            if (_sel < 0 || _sel >= _r.P.Count)
            {
                _mode = Mode.None;
                return;
            }
            RampPoint pt = _r.P[_sel];
            if (_mode == Mode.Point)
            {
                // A point stays at least 0.02 s from its neighbours, and never before 0; the last
                // point has no upper limit.
                float min = _sel > 0 ? _r.P[_sel - 1].T + 0.02f : 0f;
                float max = _sel + 1 < _r.P.Count ? _r.P[_sel + 1].T - 0.02f : float.MaxValue;
                // Passes the dragged point's index as TAt's skip argument; handle drags below pass
                // -1.
                float t = Mathf.Clamp(TAt(m.x, _sel), min, Mathf.Max(min, max));
                float v = Mathf.Clamp(VAt(m.y), -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
                if (!(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
                {
                    v = Mathf.Clamp(Mathf.Round(v / SnapStep) * SnapStep, -SpeedRamp.MaxSpeed, SpeedRamp.MaxSpeed);
                }
                pt.T = t;
                pt.V = v;
                Changed();
                return;
            }
            // Handle offsets are relative to the point in time and speed; Shift also moves the
            // opposite handle.
            bool both = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            float dx = TAt(m.x, -1) - pt.T;
            float dy = VAt(m.y) - pt.V;
            if (_mode == Mode.HandleOut)
            {
                // The out handle may point only forwards and no further than the next point.
                float room = _sel + 1 < _r.P.Count ? _r.P[_sel + 1].T - pt.T : float.MaxValue;
                dx = Mathf.Clamp(dx, 0f, room);
                pt.OutDx = dx;
                pt.OutDy = dy;
                if (both)
                {
                    // With Shift the in handle mirrors the out handle on the same line, shortened
                    // to the room before the previous point. Example: out at dx 2, dy 1 with 1 s
                    // of room gives in at (-1, -0.5).
                    pt.InDx = -Mathf.Min(dx, _sel > 0 ? pt.T - _r.P[_sel - 1].T : dx);
                    pt.InDy = dx > 1e-05f ? -dy * (-pt.InDx / dx) : 0f;
                }
            }
            else
            {
                // The in handle may point only backwards and no further than the previous point;
                // the mirrored out handle is scaled the same way.
                float room = _sel > 0 ? pt.T - _r.P[_sel - 1].T : float.MaxValue;
                dx = Mathf.Clamp(dx, -room, 0f);
                pt.InDx = dx;
                pt.InDy = dy;
                if (both)
                {
                    pt.OutDx = Mathf.Min(-dx, _sel + 1 < _r.P.Count ? _r.P[_sel + 1].T - pt.T : -dx);
                    pt.OutDy = dx < -1e-05f ? -dy * (pt.OutDx / -dx) : 0f;
                }
            }
            Changed();
        }

        /// <summary>
        /// Per-frame driver while the editor is shown. It leaves if the instance was removed or the
        /// feature turned off, then handles keys, the pending popup, panning, drags, hover,
        /// thumbnail loading and playback before Frame.
        /// </summary>
        internal static void Tick()
        {
            if (!Active || _graph == null)
            {
                return;
            }
            if (_p == null || !Instances.List.Contains(_p))
            {
                Leave();
                ControlsUi.Build();
                return;
            }
            if (Plugin.TimeScaleOn != null && !Plugin.TimeScaleOn.Value)
            {
                Leave();
                ControlsUi.Build();
                return;
            }
            // While any number field has focus, undo and delete keys are left to the field.
            bool typing = (_typed != null && _typed.isFocused)
                || (_typedD != null && _typedD.isFocused)
                || (_tsField != null && _tsField.isFocused);
            Plugin.PassInput = true;
            bool deleteKey = Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete);
            bool undoKey = (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) && Input.GetKeyDown(KeyCode.Z);
            Plugin.PassInput = false;
            if (undoKey)
            {
                Plugin.Dbg("Speed ramp: Ctrl+Z pressed (" + UndoStack.Count.ToString() + " step(s) to undo, typing " + typing.ToString() + ").");
            }
            // Opens the double-click popup only after the left button is up; from then on this
            // tick counts as typing.
            if (_pendingEdit >= 0 && !Input.GetMouseButton(0))
            {
                int idx = _pendingEdit;
                _pendingEdit = -1;
                OpenTyped(idx);
                typing = true;
            }
            // Tab swaps focus between the popup's TS and Delay fields.
            if (_typed != null && Input.GetKeyDown(KeyCode.Tab))
            {
                GuiInputField next = _typed.isFocused ? _typedD : _typed;
                if (next != null)
                {
                    next.ActivateInputField();
                    next.Select();
                }
            }
            if (!typing)
            {
                if (undoKey)
                {
                    Undo();
                }
                else if (deleteKey && _sel >= 0 && _sel < _r.P.Count && !_pv)
                {
                    Plugin.Dbg("Speed ramp: point " + _sel.ToString() + " deleted (key).");
                    Push();
                    _r.P.RemoveAt(_sel);
                    _sel = -1;
                    Changed();
                }
            }
            if (!_pv)
            {
                Vector2 m;
                // Panning starts only with a middle press inside the plot and continues until the
                // button is released.
                if (Input.GetMouseButtonDown(2) && Local(_plot, out m) && m.x >= 0f && m.x <= PW && m.y >= 0f && m.y <= PH)
                {
                    _panning = true;
                    _panX = m.x;
                    _panScroll = _scrollT;
                }
                if (_panning)
                {
                    if (Input.GetMouseButton(2) && Local(_plot, out m))
                    {
                        _scrollT = _panScroll - (m.x - _panX) / _pps;
                        ClampScroll();
                        _dirty = true;
                    }
                    else
                    {
                        _panning = false;
                    }
                }
            }
            // While a drag mode is set, Drag runs until the left button is released.
            if (_mode != Mode.None)
            {
                if (Input.GetMouseButton(0))
                {
                    Drag();
                }
                else
                {
                    // A press and release that changed nothing would leave an undo step identical
                    // to the ramp, so it is dropped.
                    if (UndoStack.Count > 0 && UndoStack[UndoStack.Count - 1].SameAs(_r))
                    {
                        PopUndo();
                    }
                    _mode = Mode.None;
                    _dirty = true;
                }
            }
            else if (!_pv && _typed == null && !_panning)
            {
                // Hover is tracked only when idle, with a 2 pixel margin around the plot; handles
                // take priority over points, and a redraw is requested only when the hover
                // changes.
                Vector2 m;
                int hover = -1;
                Mode kind = Mode.None;
                if (Local(_plot, out m) && m.x >= -2f && m.x <= PW + 2f && m.y >= -2f && m.y <= PH + 2f)
                {
                    bool outSide;
                    if (HitHandle(m, out outSide))
                    {
                        hover = _sel;
                        kind = outSide ? Mode.HandleOut : Mode.HandleIn;
                    }
                    else
                    {
                        hover = HitPoint(m);
                        if (hover >= 0)
                        {
                            kind = Mode.Point;
                        }
                    }
                }
                if (hover != _hover || kind != _hoverKind)
                {
                    _hover = hover;
                    _hoverKind = kind;
                    _dirty = true;
                }
            }
            // Loads unfinished thumbnails two at a time per tick and forces a strip refill so new
            // frames appear.
            RampThumbs.Set set = RampThumbs.Get(_p.Rec);
            if (set != null && !set.Done)
            {
                RampThumbs.Step(_p.Rec, 2);
                _marked = -1f;
            }
            // Playback advances by unscaled time, at most 0.1 s per tick, so a stall does not skip
            // ahead; at the end it stops and returns to the graph.
            if (_playing)
            {
                _clock += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (_clock >= _len)
                {
                    _clock = _len;
                    _playing = false;
                    _pv = false;
                    ApplyPreviewState();
                }
                _dirty = true;
            }
            Frame();
        }

        /// <summary>
        /// Redraws what changed: graph and labels on _dirty, the strip when its fingerprint
        /// changes, plus the marker, the live preview and the status fade on every call.
        /// </summary>
        private static void Frame()
        {
            if (_graph == null)
            {
                return;
            }
            if (_dirty)
            {
                _dirty = false;
                RefreshTs();
                _graph.Redraw();
                Numbers();
            }
            Prof();
            RampThumbs.Set set = RampThumbs.Get(_p != null ? _p.Rec : null);
            // Fingerprint of the strip's inputs (length, thumbnail progress, TS, origin, point
            // count, holds, zoom and scroll) summed into one number; any change triggers a refill.
            float sig = _len + (set != null ? set.Next : 0) + Ts * 11f + (Origin > 0f ? 0.5f : 0f) + _r.P.Count * 0.01f + _r.TotalHold * 3f + _pps * 0.013f + _scrollT * 0.71f;
            if (_marked != sig && _thumbs != null)
            {
                _marked = sig;
                for (int i = 0; i < Slots; i++)
                {
                    // Slot centre to play time through the graph's x axis; slots outside 0.._len
                    // are drawn fully transparent.
                    float t = PlayAt(i * _slotW + _slotW * 0.5f + LeftPad);
                    bool inside = t >= 0f && t <= _len;
                    t = Mathf.Clamp(t, 0f, _len);
                    // Recording time at that moment as a fraction of Dur, scaled to a thumbnail
                    // index. Example: Dur 10 and a profile time of 2.5 give index
                    // round(0.25×(Count-1)).
                    int frame = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp(_prof.At(t) + Origin, 0f, Dur) / Dur * (RampThumbs.Count - 1)), 0, RampThumbs.Count - 1);
                    Texture2D tex = set != null ? set.T[frame] : null;
                    // Uses the nearest loaded frame if that one is missing, searching outwards and
                    // checking the earlier side first at each distance.
                    if (tex == null && set != null)
                    {
                        for (int k = 1; k < RampThumbs.Count && tex == null; k++)
                        {
                            if (frame - k >= 0 && set.T[frame - k] != null)
                            {
                                tex = set.T[frame - k];
                            }
                            else if (frame + k < RampThumbs.Count && set.T[frame + k] != null)
                            {
                                tex = set.T[frame + k];
                            }
                        }
                    }
                    _thumbs[i].texture = tex;
                    _thumbs[i].color = tex != null && inside ? Color.white : new Color(1f, 1f, 1f, 0f);
                }
            }
            if (_marker != null && _stripArea != null)
            {
                // Centres the 2.2 pixel marker on the clock's graph x, shifted into strip
                // coordinates by LeftPad.
                _marker.anchoredPosition = new Vector2(X(Mathf.Clamp(_clock, 0f, _len)) - LeftPad - 1.1f, 0f);
            }
            if (_pv && _view != null)
            {
                // Live preview shows the recording at its profile time, clamped to the recording;
                // a null texture leaves the last one shown.
                float at = Mathf.Clamp(_prof.At(_clock) + Origin, 0f, Dur);
                Texture live = RampThumbs.Live(_p.Rec, at, _vmode);
                if (live != null)
                {
                    _view.texture = live;
                }
            }
            if (_statusText != null)
            {
                float age = Time.unscaledTime - _statusAt;
                // The status stays fully visible for 2.2 s, then fades over 0.8 s: at age 2.6 s
                // the alpha is 0.5. An empty status is invisible.
                float alpha = string.IsNullOrEmpty(_status) ? 0f : age < 2.2f ? 1f : Mathf.Clamp01(1f - (age - 2.2f) / 0.8f);
                if (_statusShown != _status)
                {
                    _statusShown = _status;
                    FillStatus(_status);
                }
                foreach (TMP_Text line in _statusLines)
                {
                    if (line != null)
                    {
                        Color col = line.color;
                        col.a = alpha;
                        line.color = col;
                    }
                }
            }
        }

        /// <summary>
        /// Fills the graph mesh: zero line, the curve sampled along x, end dots, delay bars, the
        /// paused playhead, the selected point's handles, then the nodes, which are drawn last so
        /// they stay on top.
        /// </summary>
        private static void Paint(VertexHelper vh)
        {
            float w = PW;
            float h = PH;
            // Faint line at speed 0; below it the recording plays backwards.
            RampGraph.Line(vh, 0f, Y(0f), w, Y(0f), 1f, ZeroCol);
            float from = Mathf.Max(0f, X(0f));
            float to = Mathf.Min(w, X(Mathf.Max(_len, 0.01f)));
            if (to > from)
            {
                float px = from;
                float py = Y(LineV(TAt(from, -1)));
                // Samples the curve about every 3 pixels between the visible start and end of the
                // play range, with at least two segments, converting each x to curve time and its
                // value to y.
                int steps = Mathf.Max(2, Mathf.CeilToInt((to - from) / 3f));
                for (int i = 1; i <= steps; i++)
                {
                    float x = Mathf.Lerp(from, to, (float)i / (float)steps);
                    float y = Y(LineV(TAt(x, -1)));
                    RampGraph.Line(vh, px, py, x, y, 4.4f, LineCol);
                    px = x;
                    py = y;
                }
                // End dots are drawn only when time zero or the end of the play range is inside
                // the plot.
                if (X(0f) >= 0f)
                {
                    RampGraph.Disc(vh, X(0f), Y(LineV(0f)), 2.6f, 12, LineCol);
                }
                if (X(_len) <= w)
                {
                    RampGraph.Disc(vh, X(_len), Y(LineV(TAt(X(_len), -1))), 2.6f, 12, LineCol);
                }
            }
            for (int i = 0; i < _r.P.Count; i++)
            {
                RampPoint pt = _r.P[i];
                // A delay is drawn as a flat bar D×_pps pixels long starting at the point, with
                // short ticks at both ends; it is skipped when fully outside the plot.
                if (pt.D > 0f)
                {
                    float x0 = XU(pt.T);
                    float x1 = x0 + pt.D * _pps;
                    float y = Y(pt.V);
                    if (!(x1 < 0f) && !(x0 > w))
                    {
                        RampGraph.Line(vh, x0, y, x1, y, 4.4f, HoldCol);
                        RampGraph.Line(vh, x0, y - 11f, x0, y + 11f, 2f, HoldCol);
                        RampGraph.Line(vh, x1, y - 11f, x1, y + 11f, 2f, HoldCol);
                    }
                }
            }
            // Paused clock position as a translucent vertical line; the preview clock at 0 draws
            // nothing.
            if (!_pv && _clock > 0.001f)
            {
                RampGraph.Line(vh, X(_clock), 0f, X(_clock), h, 1.4f, new Color32(246, 212, 76, 140));
            }
            if (_sel >= 0 && _sel < _r.P.Count)
            {
                RampPoint pt = _r.P[_sel];
                float x = XU(pt.T);
                float y = Y(pt.V);
                if (HandleShown(_sel, false))
                {
                    float hx = XU(pt.T + pt.InDx);
                    float hy = Y(pt.V + pt.InDy);
                    RampGraph.Line(vh, x, y, hx, hy, 1.8f, HandleCol);
                    RampGraph.Disc(vh, hx, hy, HandleR, 14, _hover == _sel && _hoverKind == Mode.HandleIn ? HandleOn : HandleCol);
                }
                if (HandleShown(_sel, true))
                {
                    float hx = XU(pt.T + pt.OutDx);
                    float hy = Y(pt.V + pt.OutDy);
                    RampGraph.Line(vh, x, y, hx, hy, 1.8f, HandleCol);
                    RampGraph.Disc(vh, hx, hy, HandleR, 14, _hover == _sel && _hoverKind == Mode.HandleOut ? HandleOn : HandleCol);
                }
            }
            for (int i = 0; i < _r.P.Count; i++)
            {
                RampPoint pt = _r.P[i];
                float x = XU(pt.T);
                float y = Y(pt.V);
                if (!(x < -NodeR) && !(x > w + NodeR))
                {
                    bool selected = i == _sel;
                    bool hovered = _hover == i && _hoverKind == Mode.Point;
                    // Points whose play position lies past _len are never reached in playback and
                    // are drawn faded.
                    byte alpha = pt.T + _r.Before(pt.T, -1) > _len + 0.001f ? (byte)110 : (byte)255;
                    Color32 edge = selected ? NodeSelEdge : NodeEdge;
                    Color32 fill = selected || hovered ? NodeSel : NodeFill;
                    edge.a = alpha;
                    fill.a = alpha;
                    RampGraph.Disc(vh, x, y, 17.6f, 8, edge);
                    RampGraph.Disc(vh, x, y, NodeR, 8, fill);
                }
            }
        }

        /// <summary>
        /// Reuses pooled labels in order and creates a new one only when the pool runs out; y is
        /// negated for the top-left anchor.
        /// </summary>
        private static TMP_Text Lab(string text, float x, float y, Color color)
        {
            TMP_Text label;
            if (_poolUsed < Pool.Count)
            {
                label = Pool[_poolUsed];
            }
            else
            {
                label = GameUi.Put(_labels, "0", ControlsUi.NoteSize * 0.9f, color, 0f, 0f, TextAlignmentOptions.Center, FontStyles.Normal, false, 90f);
                label.raycastTarget = false;
                label.richText = false;
                label.alignment = TextAlignmentOptions.Center;
                RectTransform rt = label.rectTransform;
                rt.anchorMax = new Vector2(0f, 1f);
                rt.anchorMin = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(110f, 34f);
                Pool.Add(label);
            }
            _poolUsed++;
            if (!label.gameObject.activeSelf)
            {
                label.gameObject.SetActive(true);
            }
            label.text = text;
            label.color = color;
            label.rectTransform.anchoredPosition = new Vector2(x, -y);
            return label;
        }

        /// <summary>
        /// Rebuilds the value labels: each visible point shows its speed, plus a delay label if it
        /// has one; labels for points past _len are faded like their nodes.
        /// </summary>
        private static void Numbers()
        {
            if (_labels == null)
            {
                return;
            }
            _poolUsed = 0;
            for (int i = 0; i < _r.P.Count; i++)
            {
                RampPoint pt = _r.P[i];
                float x = XU(pt.T);
                float y = Y(pt.V);
                if (!(x < -NodeR) && !(x > PW + NodeR))
                {
                    Color col = GameUi.Orange;
                    if (pt.T + _r.Before(pt.T, -1) > _len + 0.001f)
                    {
                        col.a = 0.45f;
                    }
                    Lab(pt.V.ToString("0.##", CultureInfo.InvariantCulture), x, y, col);
                    if (pt.D > 0f)
                    {
                        Color delayCol = GameUi.Gold;
                        delayCol.a = col.a;
                        // Delay label centred over its bar, 30 pixels above the point but never
                        // closer than 14 pixels to the top.
                        Lab("delay " + pt.D.ToString("0.##", CultureInfo.InvariantCulture) + " s", x + pt.D * _pps * 0.5f, Mathf.Max(14f, y - 30f), delayCol);
                    }
                }
            }
            // Hides pooled labels not used this pass instead of destroying them, so later passes
            // can reuse them.
            for (int i = _poolUsed; i < Pool.Count; i++)
            {
                if (Pool[i].gameObject.activeSelf)
                {
                    Pool[i].gameObject.SetActive(false);
                }
            }
        }
    }
}
