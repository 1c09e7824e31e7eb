/*
 * Keeps the recording control panel's state: open, minimised, yielded to other screens, and held
 * by a key while minimised. Opening picks one path for the panel's life: with the game UI it hands
 * building and ticking to ControlsUi, and otherwise Draw paints an immediate-mode window from a
 * snapshot of the placed instances, which Tick refreshes when the instance list changes. Close and
 * Minimise stamp the current frame so IsOpen still answers true for that frame. Field edits apply
 * only when Admin.CanChange, and button actions only when Admin.Deny returns false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    internal static class Controls
    {
        private static bool _open, _game, _mini, _yield, _held;
        private static Vector2 _scroll;
        /// <summary>
        /// True while open, not yielded, and either maximised or minimised with the key held; also
        /// true while Plugin.Frame still equals the frame stored by Close or Minimise, so closing
        /// at frame 500 keeps it true through frame 500.
        /// </summary>
        public static bool IsOpen { get { return (_open && !_yield && (!_mini || _held)) || _closedFrame == Plugin.Frame; } }
        // set for the whole of the control panel's life, maximised or minimised
        public static bool Opened { get { return _open; } }
        public static bool Mini { get { return _mini; } }
        public static bool Held { get { return _held; } }

        public static void Open()
        {
            // Opening an already open panel only restores a minimised one that has not yielded.
            if (_open)
            {
                if (_mini && !_yield) Maximise();
                return;
            }
            if (Dialog.Open) return;
            // _game is fixed until the next fresh Open and selects ControlsUi or the Snapshot and
            // Draw path.
            _game = GameUi.Prepare();
            _open = true;
            _mini = false;
            _yield = false;
            if (_game) ControlsUi.Build();
            else Snapshot();
        }

        public static void Close()
        {
            if (!_open) return;
            RampUi.Discard();   // an open speed ramp editor goes with the window, as Cancel would
            _open = false;
            _mini = false;
            _yield = false;
            _held = false;
            Plugin.Frame = Time.frameCount;
            _closedFrame = Plugin.Frame;
            if (_game) GameUi.Hide();
        }

        public static void Minimise()
        {
            // Only the game UI panel can minimise.
            if (!_open || !_game || _mini) return;
            _mini = true;
            _held = false;
            Plugin.Frame = Time.frameCount;
            _closedFrame = Plugin.Frame;
            ControlsUi.Build();
        }

        public static void Maximise()
        {
            if (!_open || !_game || !_mini) return;
            _mini = false;
            _held = false;
            ControlsUi.Build();
        }

        // other screens take the screen over for a moment, so the pinned panel hides until they close
        public static void Yield()
        {
            // Only a minimised panel yields; a maximised one stays up.
            if (!_open || !_mini || _yield) return;
            _yield = true;
            _held = false;
            if (_game) GameUi.Hide();
        }

        public static void Poll()
        {
            bool held = false;
            if (_open && _mini && !_yield)
            {
                Plugin.PassInput = true;
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Held needs MiniKey down with neither Shift key; any other case, including
                // closed, maximised or yielded, leaves _held false.
                held = Input.GetKey(Plugin.MiniKey.Value) && !shift;
                Plugin.PassInput = false;
            }
            _held = held;
        }

        // ---- group controls ------------------------------------------------------

        public static int GroupSel { get; set; } // 0 is every instance at once
        /// <summary>
        /// -1 matches no frame count, so IsOpen is not forced true before the first close or
        /// minimise.
        /// </summary>
        private static int _closedFrame = -1;

        private static List<Placed> _shown = new List<Placed>();
        /// <summary>
        /// Text buffers parallel to _shown, kept as strings so an empty or half-typed field
        /// persists between frames.
        /// </summary>
        private static string[] _editGroup = new string[0], _editOrder = new string[0];
        private static string _editSel = "";

        private static void Snapshot()
        {
            _shown = new List<Placed>(Instances.List);
            _editGroup = new string[_shown.Count];
            _editOrder = new string[_shown.Count];
            for (int i = 0; i < _shown.Count; i++)
            {
                _editGroup[i] = _shown[i].Group.ToString();
                _editOrder[i] = _shown[i].Tag.ToString();
            }
            // A GroupSel of 0 shows as an empty field.
            _editSel = GroupSel == 0 ? "" : GroupSel.ToString();
        }

        private static string PauseText(Placed p)
        {
            if (!p.Inst.Frozen) return "Pause";
            // A frozen instance that started and has not finished offers Resume; otherwise Play.
            return p.Inst.Started && !p.Inst.Done ? "Resume" : "Play";
        }

        private static string GroupText() { return Instances.GroupPlaying(GroupSel) ? "Pause" : "Play"; }

        public static void Tick()
        {
            if (!_open) return;
            if (_yield)
            {
                // back once the screens that took the buttons away have closed
                if (!Dialog.ModeOpen && !ActorUi.Opened && !NudgePanel.Opened)
                {
                    _yield = false;
                    if (_game) ControlsUi.Build();
                }
                return;
            }
            if (_game) { ControlsUi.Tick(); return; }
            // the list changes on its own as recordings play out and finish
            IList<Placed> now = Instances.List;
            // Compares count, then reference at each index, so a replaced or reordered entry also
            // rebuilds the snapshot, resetting the edit buffers from the instances.
            bool changed = now.Count != _shown.Count;
            for (int i = 0; !changed && i < now.Count; i++) if (ReferenceEquals(now[i], _shown[i]) == false) changed = true;
            if (changed) Snapshot();
        }

        private static string Digits(string e)
        {
            string o = "";
            // Keeps ASCII digits only, so "1a2" becomes "12".
            foreach (char c in e) if (c >= '0' && c <= '9') o += c;
            return o;
        }

        /// <summary>
        /// Empty or unparsable text gives 0, so clearing the group selector targets every instance;
        /// fields are capped at 4 characters, so parsing cannot overflow.
        /// </summary>
        private static int Num(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        public static void Draw()
        {
            if (!_open || _game) return;
            float w = 800f, h = 560f;
            Rect win = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.depth = -1000;
            GUI.Box(win, "RECORDING CONTROLS");

            GUI.Label(new Rect(win.x + 14f, win.y + 28f, 300f, 24f), "Recording Names");
            GUI.Label(new Rect(win.x + 320f, win.y + 28f, 80f, 24f), "Group");
            GUI.Label(new Rect(win.x + 410f, win.y + 28f, 80f, 24f), "Order");
            GUI.Label(new Rect(win.x + 520f, win.y + 28f, 200f, 24f), "Animation controls");

            Rect host = new Rect(win.x + 10f, win.y + 54f, w - 20f, h - 130f);
            float rh = 32f;
            // Reserves scrollbar width when rows overflow: the host is 430 high, so 14 rows of 32
            // (448) narrow the content by 20.
            bool barred = _shown.Count * rh > host.height;
            _scroll = GUI.BeginScrollView(host, _scroll, new Rect(0f, 0f, host.width - (barred ? 20f : 0f), _shown.Count * rh), false, false);
            for (int i = 0; i < _shown.Count; i++)
            {
                float ry = i * rh;
                // the repeat box sits by the title
                bool rep = GUI.Toggle(new Rect(4f, ry, 24f, 28f), _shown[i].LoopFrom, "");
                // A denied change is dropped and the box snaps back next frame, since it is drawn
                // from LoopFrom.
                if (rep != _shown[i].LoopFrom && Admin.CanChange) Instances.SetLoopFrom(_shown[i], rep);

                GUI.Label(new Rect(32f, ry, 272f, 28f), _shown[i].Rec.Meta.Name);

                string g = Digits(GUI.TextField(new Rect(310f, ry, 70f, 28f), _editGroup[i], 4));
                // The buffer takes the typed text even when the change is denied, so the field can
                // show a value the instance does not hold.
                if (g != _editGroup[i]) { _editGroup[i] = g; if (Admin.CanChange) Instances.SetGroup(_shown[i], Num(g)); }
                string o = Digits(GUI.TextField(new Rect(400f, ry, 70f, 28f), _editOrder[i], 4));
                if (o != _editOrder[i]) { _editOrder[i] = o; if (Admin.CanChange) Instances.SetTag(_shown[i], Num(o)); }

                // Admin.Deny runs only after a click, because && short-circuits.
                if (GUI.Button(new Rect(510f, ry, 80f, 28f), "Reset") && !Admin.Deny()) Instances.ResetOne(_shown[i]);
                if (GUI.Button(new Rect(595f, ry, 90f, 28f), PauseText(_shown[i])) && !Admin.Deny()) Instances.TogglePause(_shown[i]);
            }
            GUI.EndScrollView();

            float fy = win.y + h - 66f;
            GUI.Label(new Rect(win.x + 14f, fy, 400f, 56f), "Group Controls: this will affect everything in the group. With no group number these are universal.");
            string e = Digits(GUI.TextField(new Rect(win.x + 430f, fy + 8f, 100f, 32f), _editSel, 4));
            if (e != _editSel) { _editSel = e; GroupSel = Num(e); }
            if (GUI.Button(new Rect(win.x + 545f, fy + 8f, 100f, 32f), "Reset") && !Admin.Deny()) Instances.GroupReset(GroupSel);
            if (GUI.Button(new Rect(win.x + 655f, fy + 8f, 110f, 32f), GroupText()) && !Admin.Deny()) Instances.GroupToggle(GroupSel);
        }
    }
}
