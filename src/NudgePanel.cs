/*
 * Runs the on-screen panel for a single placed recording, held in the shared field _p. Open stores
 * the recording and builds the controls, and Tick refreshes them each frame from the recording.
 * Tick closes the panel once the recording leaves the placed list or the local player is more than
 * 30 units from it. Button and field callbacks write straight through Instances and always check
 * _p first, because they can fire after Close has cleared it. The arrow buttons move the recording
 * relative to the camera's horizontal facing, and PlaceAtStart swaps _p for a new recording and
 * builds the panel again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GUIFramework;

namespace Quariza.ContentTools
{
    internal static class NudgePanel
    {
        private static Placed _p;
        private static bool _open;
        private static int _openFrame;
        private static Image _invis, _lock;
        private static TMP_Text _play;
        private static GuiInputField _group, _delay, _order;

        public static bool Opened { get { return _open; } }

        /// <summary>
        /// True while any of the group, delay or order fields has focus.
        /// </summary>
        public static bool Typing
        {
            get
            {
                return (_group != null && _group.isFocused)
                       || (_delay != null && _delay.isFocused)
                       || (_order != null && _order.isFocused);
            }
        }

        private const float PanelH = 381f;

        /// <summary>
        /// Stays true for the whole frame in which the panel closed, as well as while it is open.
        /// </summary>
        public static bool IsOpen { get { return _open || _closedFrame == Plugin.Frame; } }

        public static void Open(Placed p)
        {
            // A null recording, an open panel or an open dialog makes this do nothing.
            if (p == null || _open || Dialog.Open) return;
            if (!GameUi.Prepare())
            {
                Plugin.Toast("The recording panel could not be built (see the log).");
                return;
            }
            Controls.Yield();
            _p = p;
            _open = true;
            _openFrame = Time.frameCount;
            Build();
        }

        public static void Close()
        {
            if (!_open) return;
            // Refuses to close within two frames of opening; Tick gets round this by setting
            // _openFrame to -10 first.
            if (Time.frameCount - _openFrame < 2) return;
            _open = false;
            _p = null;
            // The closing frame is written to both Plugin.Frame and _closedFrame, which is what
            // keeps IsOpen true for the rest of this frame.
            Plugin.Frame = Time.frameCount;
            _closedFrame = Plugin.Frame;
            GameUi.Hide();
            // Any pending nudge is flushed once the panel has closed.
            Instances.FlushNudge();
        }

        private static void Build()
        {
            float scale = Plugin.NudgeScale.Value;
            float frameH = 209.55f;
            Rect parent = GameUi.ParentRect;
            // Puts the panel near the bottom of its parent, treating scale as a percentage. With a
            // parent 1080 high and scale 100 this gives -540 + 104.775 + 80 = -355.225.
            Vector2 pos = new Vector2(0f, -parent.height * 0.5f + frameH * scale / 100f * 0.5f + 80f);
            GameUi.Begin(1100f, frameH, scale, Art.BgSmall, pos, Plugin.NudgeScale, Build);
            Transform panel = GameUi.Content;
            ControlsUi.InitSizes();
            float bs = ControlsUi.HeadSize;
            float cbs = ControlsUi.BtnSize;
            Placed p = _p;

            // Header x values are column centres, while controls below give their left edge. For
            // example, the group box at 978 is 192 wide, so its centre is 1074, close to 1073, and
            // Animation Controls at 1771 sits over Reset and Play, which span 1577 to 1968.
            GameUi.Put(panel, "Invis", bs, GameUi.White, 707f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(panel, "Lock", bs, GameUi.White, 875f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(panel, "Group", bs, GameUi.White, 1073f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(panel, "Delay", bs, GameUi.White, 1273f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(panel, "Order", bs, GameUi.White, 1472f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);
            GameUi.Put(panel, "Animation Controls", bs, GameUi.White, 1771f, 84.000f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1400f);

            GameUi.OctButton(panel, "Place At Recording Start", 31.000f, 120.000f, 570.000f, 80.000f, cbs, 45f,
                             () => PlaceAtStart(), GameUi.NeedChange, null, FontStyles.Normal,
                             "Puts this recording back where it started, on its first frame, ready to play again.");
            // Both dot buttons flip the current value of the recording held in _p at the moment of
            // the click, not the p captured here.
            _invis = GameUi.DotButton(panel, 707f, 160f, p.Invis,
                () => { if (_p != null) Instances.SetInvis(_p, !_p.Invis); }, 0,
                "On: this recording plays but you cannot see it.");
            _lock = GameUi.DotButton(panel, 875f, 160f, p.LoopFrom,
                () => { if (_p != null) Instances.SetLoopFrom(_p, !_p.LoopFrom); }, GameUi.NeedChange,
                "On: the point you scrubbed to becomes the frame this recording starts from every time it plays.");
            _group = ControlsUi.NumberBox(panel, 978f, 120f, GameUi.Green, p.Group,
                delegate (int n) { if (_p != null) Instances.SetGroup(_p, n); }, 192f, 80f, bs);
            _delay = ControlsUi.DelayBox(panel, 1178f, 120f, p, 192f, 80f, bs);
            _order = ControlsUi.NumberBox(panel, 1377f, 120f, GameUi.White, p.Tag,
                delegate (int n) { if (_p != null) Instances.SetTag(_p, n); }, 192f, 80f, bs);
            GameUi.Tip(_group.transform.parent, "The group this recording belongs to (0 or empty = none). "
                       + "Recordings of a group can be played, paused and reset together.");
            GameUi.Tip(_delay.transform.parent, "Seconds this recording waits before every pass.");
            GameUi.Tip(_order.transform.parent, "Play order. Recordings without a number start first, "
                       + "then 1, then 2 and so on, each when the one before has finished.");

            GameUi.OctButton(panel, "Reset", 1577.000f, 120.000f, 192.000f, 80.000f, cbs, 45f,
                             () => { if (_p != null && !Admin.Deny()) Instances.ResetOne(_p); }, GameUi.NeedChange, null, FontStyles.Normal,
                             "Sends this recording back to its first frame.");
            var play = GameUi.OctButton(panel, "Play", 1776.000f, 120.000f, 192.000f, 80.000f, cbs, 45f,
                             () => { if (_p != null && !Admin.Deny()) Instances.TogglePause(_p); }, GameUi.NeedChange, null, FontStyles.Normal,
                             "Plays or pauses this recording.");
            // The Play button's label is kept so Refresh can switch it between Play, Pause and
            // Resume.
            _play = play.Rt.GetComponentInChildren<TMP_Text>(true);

            string heightKey = ActorActions.KeyName(Plugin.NudgeHeightKey.Value);
            string l1 = "Use the arrows to nudge the recordings after placement.";
            string l2 = "Hold [<color=#F9B52A>" + heightKey + "</color>] & use the up/down arrows for changing the height.";
            float ns = ControlsUi.NoteSize;
            GameUi.Put(panel, l1, ns, GameUi.White, 33f, 289f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1010f);
            GameUi.Put(panel, l2, ns, GameUi.White, 33f, 339f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1010f);

            Arrow(panel, 1178f, Art.ArrowLeft, 0);
            Arrow(panel, 1377f, Art.ArrowUp, 1);
            Arrow(panel, 1577f, Art.ArrowDown, 2);
            Arrow(panel, 1776f, Art.ArrowRight, 3);

            Refresh();
        }

        private static void Arrow(Transform c, float x, Sprite icon, int dir)
        {
            // dir indexes names: 0 is left, 1 is away from you, 2 is towards you, 3 is right. Only
            // 1 and 2 mention the height key, because Nudge only uses it for those.
            string[] names = { "left", "away from you", "towards you", "right" };
            string tip = dir == 1 || dir == 2
                ? "Moves the recording " + names[dir] + " (hold the height key to raise or lower it). Hold the button to keep moving it."
                : "Moves the recording to the " + names[dir] + ". Hold the button to keep moving it.";
            // The click action is empty; movement comes only from the HoldButton's Step, which
            // calls Nudge.
            var b = GameUi.OctButton(c, "", x, 261f, 192f, 80f, 10f, 0f, () => { }, GameUi.NeedChange, null, FontStyles.Normal, tip);
            GameUi.Pic(b.Rt, icon, 96f, 40f, 57.97f, 57.97f, false);
            b.Rt.gameObject.AddComponent<GameUi.HoldButton>().Step = () => Nudge(dir);
        }

        private static void Nudge(int dir)
        {
            if (_p == null) return;
            KeyCode hk = Plugin.NudgeHeightKey.Value;
            // A height key of None turns height mode off. Left Shift, Alt or Control also accept
            // the matching right-hand key.
            bool height = hk != KeyCode.None && (Input.GetKey(hk)
                          || (hk == KeyCode.LeftShift && Input.GetKey(KeyCode.RightShift))
                          || (hk == KeyCode.LeftAlt && Input.GetKey(KeyCode.RightAlt))
                          || (hk == KeyCode.LeftControl && Input.GetKey(KeyCode.RightControl)));

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform
                            : (Camera.main != null ? Camera.main.transform : null);
            Vector3 f = cam != null ? cam.forward : Vector3.forward;
            // The camera's forward is flattened onto the ground. When it points almost straight up
            // or down the flattened vector is near zero, so plain forward is used instead.
            f.y = 0f;
            if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
            f.Normalize();
            // Up crossed with forward gives the camera's right on the ground; for a forward of
            // (0,0,1) it is (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, f);

            float step = Plugin.NudgeStep.Value;
            float hstep = Plugin.NudgeHeightStep.Value;
            Vector3 move = Vector3.zero;
            switch (dir)
            {
                case 0: move = -right * step; break;
                case 3: move = right * step; break;
                // With the height key held, up and down arrows move by the height step along the
                // world vertical instead of the horizontal step along the camera's forward.
                case 1: move = height ? Vector3.up * hstep : f * step; break;
                case 2: move = height ? Vector3.down * hstep : -f * step; break;
            }
            Instances.Nudge(_p, move);
        }

        private static void PlaceAtStart()
        {
            if (_p == null || !Instances.List.Contains(_p)) return;
            // Without change rights, Deny is called and nothing is placed.
            if (!Admin.CanChange) { Admin.Deny(); return; }
            Placed np = Instances.PlaceAtStart(_p);
            if (np != null)
            {
                // The selection follows the new recording only if it pointed at the old one.
                if (ControlsUi.Sel == _p) ControlsUi.Sel = np;
                _p = np;
                Build();   // the boxes (the Delay box keeps its recording) are made again for the new one
            }
        }

        private static string PauseText(Placed p)
        {
            // Not frozen gives Pause. Frozen and either not yet started or done gives Play; frozen
            // partway through gives Resume.
            if (!p.Inst.Frozen) return "Pause";
            return !p.Inst.Started || p.Inst.Done ? "Play" : "Resume";
        }

        private static void Sync(GuiInputField f, string s)
        {
            // Text is never written to a field that has focus, so what the user is typing is not
            // overwritten; it is only assigned when it has changed.
            if (f == null || f.isFocused) return;
            if (f.text != s) f.text = s;
        }

        private static void Refresh()
        {
            if (_p == null) return;
            Sprite want = _p.Invis ? Art.LockOn : Art.LockOff;
            if (_invis != null && _invis.sprite != want) _invis.sprite = want;
            Sprite want2 = _p.LoopFrom ? Art.LockOn : Art.LockOff;
            if (_lock != null && _lock.sprite != want2) _lock.sprite = want2;
            if (_play != null) _play.text = PauseText(_p);
            // Group and order 0 show as empty fields.
            Sync(_group, _p.Group == 0 ? "" : _p.Group.ToString());
            Sync(_order, _p.Tag == 0 ? "" : _p.Tag.ToString());
            Sync(_delay, ControlsUi.DelayText(_p.Delay));
            GameUi.ApplyFades(Admin.CanChange, true, true);
        }

        /// <summary>
        /// -1 until the first close.
        /// </summary>
        private static int _closedFrame = -1;

        public static void Tick()
        {
            if (!_open) return;
            if (_p == null || !Instances.List.Contains(_p))
            {
                _openFrame = -10;
                Close();
                return;
            }
            Player lp = Player.m_localPlayer;
            // 900 is 30 squared, so the panel closes once the player is over 30 units from the
            // recording.
            if (lp != null && (lp.transform.position - _p.Inst.Position).sqrMagnitude > 900f)
            {
                _openFrame = -10;
                Close();
                return;
            }
            GameUi.TickWheel();
            Refresh();
        }
    }
}
