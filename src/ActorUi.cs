/*
 * Runs the Paid Actor window as a static class whose state lives in static fields and survives
 * closing. Open prepares GameUi and calls Build, and Build redraws the whole window from those
 * fields each time: Filter fills _shown from ActorCatalog, the list rows are filled, and the
 * selected entry's action key rows are laid out. Tick runs each frame while the window is open. It
 * scrolls with the wheel, polls for a key while one is being set, and refreshes the tool line, the
 * status line and the button fades. Picking a row, setting or cancelling a key, toggling god mode
 * and toggling a favourite all end in Build.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Quariza.ContentTools
{
    // The Paid Actor window: the list of what can be become, with a search and favourites; the
    // chosen one's action keys, Become with level, size and god mode, and the tools.
    internal static class ActorUi
    {
        /// <summary>
        /// Rows and ActRows are the visible list rows and action key rows. _top and _aTop scroll
        /// over the full lists behind them.
        /// </summary>
        private const int Rows = 14, ActRows = 8;
        /// <summary>
        /// RowPitch and ActPitch are the vertical spacing of the rows. RX is the left edge of the
        /// right-hand column.
        /// </summary>
        private const float RowPitch = 64f, ActPitch = 60f, RX = 980f;
        private static bool _open;
        /// <summary>
        /// _closedFrame starts at -1, so IsOpen is false until the first Close. _listenFrame is the
        /// frame Listen ran. _top and _aTop are the first shown indices. _level stays within 1 to
        /// 3.
        /// </summary>
        private static int _closedFrame = -1, _listenFrame, _top, _aTop, _level = 1;
        /// <summary>
        /// _msgAt is when _msg was set, in unscaled time, so Refresh can expire the message after 6
        /// seconds.
        /// </summary>
        private static float _size = 1f, _msgAt;
        private static bool _god;
        private static string _search = "", _msg;
        /// <summary>
        /// The selected entry is kept across Close and Open, so reopening shows the same one.
        /// </summary>
        private static ActorEntry _sel;
        /// <summary>
        /// While this is non-null, PollKey captures the next keyboard key for this action.
        /// </summary>
        private static ActorAction _listen;
        private static List<ActorEntry> _shown = new List<ActorEntry>();
        /// <summary>
        /// These fixed arrays are refilled with new rows on every Build and read by RefreshList.
        /// </summary>
        private static readonly GameUi.BoxRef[] RowBox = new GameUi.BoxRef[Rows];
        private static readonly TMP_Text[] RowText = new TMP_Text[Rows];
        private static TMP_Text _status, _tool;

        public static bool Opened { get { return _open; } }
        // Also true on the frame the window closed, so that frame's key press is not passed on.
        public static bool IsOpen { get { return _open || _closedFrame == Plugin.Frame; } }
        public static bool Listening { get { return _listen != null; } }

        /// <summary>
        /// Does nothing if the window is already open. If GameUi.Prepare fails, it shows a toast
        /// and the window stays closed.
        /// </summary>
        public static void Open()
        {
            if (_open) return;
            if (!GameUi.Prepare())
            {
                Plugin.Toast("The Paid Actor window could not be built (see the log).");
                return;
            }
            Controls.Yield();
            _open = true;
            // An old message is dropped, so the status line starts with the current form.
            _msg = null;
            Build();
        }

        public static void Close()
        {
            if (!_open) return;
            _open = false;
            // Dropping _listen keeps a pending key capture from outliving the window.
            _listen = null;
            Plugin.Frame = Time.frameCount;
            // Both values hold the current frame, which keeps IsOpen true for the rest of this
            // frame.
            _closedFrame = Plugin.Frame;
            GameUi.Hide();
        }

        // The window's status line while it is open, a toast otherwise.
        public static void Info(string text)
        {
            // When the window is closed, the text goes to a toast and is not kept for the status
            // line.
            if (!_open) { Plugin.Toast(text); return; }
            _msg = text;
            _msgAt = Time.unscaledTime;
            if (_status != null) _status.text = text;
        }

        public static void CancelListen()
        {
            // Does nothing when no key is awaited. Otherwise Build redraws the row without "Press
            // a key...".
            if (_listen == null) return;
            _listen = null;
            Info("Cancelled. The key stays as it was.");
            Build();
        }

        // Favourites first; the visitors only with their setting on; recordings as prefabs never.
        private static void Filter()
        {
            List<ActorEntry> favs = new List<ActorEntry>(), rest = new List<ActorEntry>();
            foreach (ActorEntry e in ActorCatalog.All)
            {
                // Entries whose prefab starts with Compat.Prefix are skipped.
                if (e.Prefab.StartsWith(Compat.Prefix, StringComparison.Ordinal)) continue;
                // A free entry that has a GameObject but no Trader is hidden unless ActorVisitors
                // is on. Free entries with a Trader are always kept.
                if (!Plugin.ActorVisitors.Value && e.Free && e.Go != null && e.Go.GetComponent<Trader>() == null) continue;
                // The search matches the name or the Info line, ignoring case. An empty search
                // keeps everything.
                if (_search.Length > 0 && e.Name.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0
                    && (e.Info == null || e.Info.IndexOf(_search, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                (ActorFavs.Is(e) ? favs : rest).Add(e);
            }
            // Favourites come ahead of the rest, and each group keeps catalog order.
            favs.AddRange(rest);
            _shown = favs;
            // Keeps the last page full. For example, with 20 entries and 14 rows, _top stays
            // within 0 to 6. With 14 or fewer entries it is 0.
            _top = Mathf.Clamp(_top, 0, Mathf.Max(0, _shown.Count - Rows));
        }

        private static void Build()
        {
            Filter();
            GameUi.Begin(GameUi.W, GameUi.H, Plugin.ActorScale.Value, null, null, Plugin.ActorScale, Build);
            Transform c = GameUi.Content;
            ControlsUi.InitSizes();
            float head = ControlsUi.HeadSize, body = ControlsUi.BodySize, btn = ControlsUi.BtnSize, note = ControlsUi.NoteSize;
            GameUi.Title(c, "THE PAID ACTOR");
            GameUi.CloseButton(c, Close, null, null, 0f, "Closes this window. What you are stays as it is.");

            GuiInputField search = GameUi.Field(c, _search, "Search names, factions, groups, categories", 40, 31.4f, 150f, 900f, 67.5f, false, GameUi.Gold, body);
            // Typing scrolls back to the top and refilters. It refreshes only the row texts rather
            // than calling Build.
            search.onValueChanged.AddListener(s => { _search = s ?? ""; _top = 0; Filter(); RefreshList(); });
            GameUi.Tip(search.transform.parent, "Type to narrow the list. It searches the names and the line under them (faction, group, category).");
            GameUi.AddWheel((RectTransform)GameUi.Rect(c, "ListArea", 31.4f, 240f, 900f, Rows * RowPitch, Color.clear, false).transform,
                dir => { _top = Mathf.Clamp(_top - dir, 0, Mathf.Max(0, _shown.Count - Rows)); RefreshList(); });
            for (int i = 0; i < Rows; i++)
            {
                // The copy gives each click handler its own index instead of the shared loop
                // variable.
                int slot = i;
                RowBox[i] = GameUi.OctButton(c, "", 31.4f, 240f + i * RowPitch, 900f, 56f, body, 0f, () => Pick(slot));
                RowText[i] = GameUi.Put(RowBox[i].Rt, "", body, GameUi.White, 28f, 38f, TextAlignmentOptions.Left, FontStyles.Normal, false, 850f);
                // Rich text is off, so names containing angle brackets show as written.
                RowText[i].richText = false;
                RowText[i].overflowMode = TextOverflowModes.Ellipsis;
            }

            ActorEntry e = _sel;
            GameUi.Put(c, e != null ? e.Name : "Pick something from the list.", head, GameUi.Gold, RX, 182f, TextAlignmentOptions.Left, FontStyles.Normal, false, 988f).richText = false;
            if (e != null) GameUi.Put(c, e.Info ?? "", note, GameUi.White, RX, 232f, TextAlignmentOptions.Left, FontStyles.Normal, false, 988f).richText = false;

            GameUi.Put(c, "Level:", body, GameUi.White, RX, 305f);
            GuiInputField lv = GameUi.Field(c, _level.ToString(), "1", 1, 1085f, 265f, 110f, 60f, false, GameUi.White, body, true, true);
            // Only whole numbers are kept, clamped to 1 to 3. Typing 7 stores 3 while the field
            // still shows 7 until the next Build.
            lv.onValueChanged.AddListener(s => { int n; if (int.TryParse(s, out n)) _level = Mathf.Clamp(n, 1, 3); });
            GameUi.Tip(lv.transform.parent, "The creature's level, 1 to 3 (its stars are level minus one).");
            GameUi.Put(c, "Size:", body, GameUi.White, 1240f, 305f);
            GuiInputField sz = GameUi.Field(c, _size.ToString("0.##", CultureInfo.InvariantCulture), "1", 4, 1330f, 265f, 130f, 60f, false, GameUi.White, body, true);
            // Text that does not parse leaves the previous size. Parsing uses invariant culture,
            // so decimals take a dot.
            sz.onValueChanged.AddListener(s => { float f; if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) _size = f; });
            GameUi.Tip(sz.transform.parent, "How big you are, 0.25 to 4 times the normal size.");
            GameUi.Put(c, "God Mode:", body, GameUi.White, 1510f, 305f);
            // Flips _god and rebuilds, so the dot shows the new state.
            GameUi.DotButton(c, 1760f, 295f, _god, () => { _god = !_god; Build(); }, 0,
                "On: the creature you become takes no damage. Only for creatures, not for visitors or pieces.").gameObject.name = "God Mode";

            // The NeedChange and NeedSelection flags tie this button to ApplyFades in Refresh,
            // which gets Admin.CanChange and whether anything is selected.
            GameUi.OctButton(c, "Become", RX, 350f, 320f, 70f, btn, 40f, Become, GameUi.NeedChange | GameUi.NeedSelection, null, FontStyles.Normal,
                "Turns you into the one picked in the list, with the level, size and god mode above.");
            // Does nothing unless a form is active.
            GameUi.OctButton(c, "Un-become", 1314f, 350f, 320f, 70f, btn, 40f, () => { if (Actor.Active) Actor.UnBecome(true, true); }, 0, null, FontStyles.Normal,
                "Turns you back into your own character (" + ControlsUi.Show(Plugin.UnbecomeKey.Value) + ").");
            GameUi.OctButton(c, "Favourite", 1648f, 350f, 320f, 70f, btn, 40f, () => { if (_sel != null) ActorFavs.Toggle(_sel); Build(); }, GameUi.NeedSelection, null, FontStyles.Normal,
                "Puts the picked one at the top of the list, or takes it off again. Favourites are shown in gold.");

            GameUi.Put(c, "Action Keys", head, GameUi.White, RX, 490f);
            // With no selection the action list is empty, so no key rows are drawn.
            List<ActorAction> acts = e != null ? ActorActions.For(e) : new List<ActorAction>();
            // Re-clamped because the selection, and with it the action count, may have changed
            // since the last Build.
            _aTop = Mathf.Clamp(_aTop, 0, Mathf.Max(0, acts.Count - ActRows));
            if (e != null && acts.Count == 0) GameUi.Put(c, "This one has no action keys; it just moves.", note, GameUi.Grey, RX, 550f);
            GameUi.AddWheel((RectTransform)GameUi.Rect(c, "ActArea", RX, 510f, 988f, ActRows * ActPitch, Color.clear, false).transform,
                dir => { int t = Mathf.Clamp(_aTop - dir, 0, Mathf.Max(0, acts.Count - ActRows)); if (t != _aTop) { _aTop = t; Build(); } });
            // Stops after ActRows rows or at the end of the list. With 10 actions and _aTop 2, it
            // shows actions 2 to 9.
            for (int i = 0; i < ActRows && _aTop + i < acts.Count; i++)
            {
                // Declared inside the loop, so each Set and Reset handler captures its own action.
                ActorAction a = acts[_aTop + i];
                float y = 510f + i * ActPitch;
                TMP_Text l = GameUi.Put(c, a.Label, note, GameUi.White, RX, y + 35f, TextAlignmentOptions.Left, FontStyles.Normal, false, 560f);
                l.richText = false;
                l.overflowMode = TextOverflowModes.Ellipsis;
                // The row of the action being listened for shows "Press a key..." in gold instead
                // of its key.
                bool on = _listen != null && _listen.Id == a.Id;
                GameUi.Put(c, on ? "Press a key..." : ActorActions.KeyText(a), note, on ? GameUi.Gold : GameUi.White, 1650f, y + 35f, TextAlignmentOptions.Center, FontStyles.Normal, false, 260f).richText = false;
                GameUi.OctButton(c, "Set", 1790f, y, 85f, 50f, btn, 33f, () => Listen(a), 0, GameUi.White, FontStyles.Normal,
                    "Click, then press the key you want for this. Esc cancels.").Rt.gameObject.name = "Set " + a.Label;
                // Reset goes through SetKey with the default key, so it is stored and reloaded
                // like any other choice.
                GameUi.OctButton(c, "Reset", 1883f, y, 85f, 50f, btn, 33f, () => SetKey(a, a.Default), 0, null, FontStyles.Normal,
                    "Back to the default key, " + ActorActions.KeyName(a.Default) + ".").Rt.gameObject.name = "Reset " + a.Label;
            }

            GameUi.Put(c, "Tools", head, GameUi.White, RX, 1040f);
            Tool(c, "Hammer", ToolKind.Hammer, RX);
            Tool(c, "Hoe", ToolKind.Hoe, 1314f);
            Tool(c, "Cultivator", ToolKind.Cultivator, 1648f);
            _tool = GameUi.Put(c, "", note, GameUi.White, RX, 1180f, TextAlignmentOptions.Left, FontStyles.Normal, false, 988f);
            _status = GameUi.Put(c, "", body, GameUi.Gold, 1000f, 1262f, TextAlignmentOptions.Center, FontStyles.Normal, false, 1930f);
            _status.richText = false;

            // Each Build puts the focus back on the search field.
            EventSystem.current?.SetSelectedGameObject(search.gameObject);
            search.ActivateInputField();
            RefreshList();
            Refresh();
        }

        private static void Tool(Transform c, string label, ToolKind k, float x)
        {
            // A non-null string from ActorTools.Set is an error for the status line. Null means
            // the tool was set.
            GameUi.OctButton(c, label, x, 1065f, 320f, 70f, ControlsUi.BtnSize, 40f,
                () => { string err = ActorTools.Set(k); if (err != null) Info(err); }, GameUi.NeedChange, null, FontStyles.Normal,
                "Puts a " + label.ToLowerInvariant() + " in the creature's hand, to build as it. Click again to take it away.");
        }

        private static void Pick(int slot)
        {
            // A click on an empty slot past the end of the list is ignored.
            if (_top + slot >= _shown.Count) return;
            _sel = _shown[_top + slot];
            // A new pick scrolls its action keys to the top and abandons any pending key capture.
            _aTop = 0;
            _listen = null;
            Build();
        }

        private static void Become()
        {
            if (_sel == null) return;
            string err = Actor.Become(_sel, _level, _size, _god);
            // A non-null result from Actor.Become is an error for the status line.
            if (err != null) Info(err);
        }

        private static void Listen(ActorAction a)
        {
            _listen = a;
            // Storing the frame makes PollKey ignore keys pressed on the same frame as the Set
            // click.
            _listenFrame = Time.frameCount;
            Info("Press the key you want for \"" + a.Label + "\". Esc cancels.");
            Build();
        }

        private static void SetKey(ActorAction a, KeyCode k)
        {
            _listen = null;
            // The key is stored under the Eff entry's prefab. If that entry is the active form,
            // its keys are reloaded at once.
            ActorEntry e = _sel.Eff;
            ActorKeys.Set(e.Prefab, a.Id, k, a.Default);
            if (Actor.Active && Actor.Entry == e) Actor.ReloadKeys();
            Info("\"" + a.Label + "\" is on " + ActorActions.KeyName(k) + ".");
            Build();
        }

        // While a key is being set: the first keyboard key pressed (Esc is left to cancel).
        private static void PollKey()
        {
            // Nothing is polled until the frame after Listen.
            if (_listen == null || Time.frameCount <= _listenFrame) return;
            KeyCode got = KeyCode.None;
            // PassInput is true only for the scan. The finally block resets it even if the scan
            // throws.
            Plugin.PassInput = true;
            try
            {
                // Only codes below Mouse0 are scanned, so mouse and joystick buttons never bind.
                // The first pressed key in enum value order wins.
                foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
                    if (k != KeyCode.None && k != KeyCode.Escape && k < KeyCode.Mouse0 && Input.GetKeyDown(k)) { got = k; break; }
            }
            finally { Plugin.PassInput = false; }
            if (got != KeyCode.None) SetKey(_listen, got);
        }

        private static void RefreshList()
        {
            for (int i = 0; i < Rows; i++)
            {
                // Slots are null before the first Build.
                if (RowBox[i] == null) continue;
                ActorEntry e = _top + i < _shown.Count ? _shown[_top + i] : null;
                // Slots past the end of the filtered list are hidden.
                RowBox[i].Rt.gameObject.SetActive(e != null);
                if (e == null) continue;
                RowText[i].text = e.Name;
                RowText[i].color = ActorFavs.Is(e) ? GameUi.Gold : GameUi.White;
                // The selected entry's row gets an orange border. Favourites get gold text.
                RowBox[i].Border.color = e == _sel ? GameUi.Orange : GameUi.White;
                GameUi.Tip(RowBox[i].Rt, e.Info);
            }
        }

        private static void Refresh()
        {
            if (_tool != null)
            {
                string t = ActorTools.Label(ActorTools.Mode);
                // An empty tool label means nothing is in hand.
                _tool.text = t.Length > 0 ? Actor.FormName + ": " + t.ToLowerInvariant() + "." : "No tool in hand.";
            }
            if (_status != null)
            {
                // A message stays for 6 seconds (while a key is awaited, until it comes).
                if (_msg != null && _listen == null && Time.unscaledTime - _msgAt > 6f) _msg = null;
                _status.text = _msg ?? (Actor.Active ? "You are " + Actor.FormName + "." : "You are yourself.");
            }
            // Drives the buttons built with NeedChange and NeedSelection.
            GameUi.ApplyFades(Admin.CanChange, true, _sel != null);
        }

        public static void Tick()
        {
            if (!_open) return;
            GameUi.TickWheel();
            PollKey();
            // _open is read again after PollKey, so nothing is refreshed if the window closed in
            // between.
            if (_open) Refresh();
        }
    }
}
