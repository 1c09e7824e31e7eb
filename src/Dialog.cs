/*
 * Runs one modal dialog as a small state machine in which _mode selects the save form, a warning,
 * or a yes/no question. Each opening method stores the texts and callbacks, then asks
 * GameUi.Prepare once whether to use the game's UI. On that path GameUi shows the window and
 * reports back through OnGameSave and Answer. Otherwise Draw paints the same states with IMGUI.
 * Both paths funnel into TrySave, AskDiscard, Answer and Escape, so they behave alike. Saving is
 * deferred: TrySave only validates and sets a flag, and the next Tick writes the recording, drops
 * its auto copy and closes.
 */
using UnityEngine;

namespace Quariza.ContentTools
{
    // Save window and yes/no questions: shown with the game's own UI when GameUi
    // allows it, otherwise drawn here with IMGUI.
    internal static class Dialog
    {
        enum Mode { None, Save, Warning, Confirm }
        private static Mode _mode = Mode.None;
        /// <summary>
        /// The form texts live here between frames, and both the game window and IMGUI read and
        /// write them.
        /// </summary>
        private static string _name = "";
        private static string _cat = "";
        private static string _desc = "";
        /// <summary>
        /// Title and text for the current warning or question.
        /// </summary>
        private static string _msgTitle = "";
        private static string _msgText = "";
        private static LoopData _data;          // the recording being saved; null for a plain question
        private static System.Action _yes;      // a confirmation for the player
        private static System.Action _no;       // its other button
        /// <summary>
        /// Whether the category drop-down is unfolded.
        /// </summary>
        private static bool _showCats;
        /// <summary>
        /// A one-shot request to focus the name field on the next IMGUI draw.
        /// </summary>
        private static bool _focusName;
        private static bool _saveRequested;     // set by TrySave, the save itself happens in Tick

        private static readonly Color Panel = new Color(0.09f, 0.065f, 0.045f, 0.97f);
        private static readonly Color Edge = new Color(0.62f, 0.44f, 0.18f, 1f);
        private static readonly Color FieldBg = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color Gold = new Color(1f, 0.72f, 0.3f, 1f);
        private static readonly Color Dim = new Color(0.75f, 0.6f, 0.4f, 0.55f);
        private static readonly Color WarnColor = new Color(1f, 0.35f, 0.25f, 1f);

        /// <summary>
        /// Also true while any of the other mod panels is open. Ask uses this, so a question never
        /// opens over another panel.
        /// </summary>
        public static bool Open { get { return _mode != Mode.None || Controls.IsOpen || ActorUi.IsOpen || NudgePanel.IsOpen; } }
        // True when the window is shown with the game's own UI.
        public static bool GameMode { get { return _game; } }
        /// <summary>
        /// Only this dialog's own state, unlike Open.
        /// </summary>
        public static bool ModeOpen { get { return _mode != Mode.None; } }
        public static void OpenSave(LoopData data)
        {
            Controls.Yield(); // never two windows open at the same time
            _data = data;
            _name = "";
            _cat = "";
            _desc = "";
            _showCats = false;
            _focusName = true;
            _game = GameUi.Prepare();
            EnterSave();
        }

        /// <summary>
        /// No action is attached to NO, so NO simply closes the question.
        /// </summary>
        public static void Ask(string title, string text, System.Action yes)
        {
            if (Open) return;
            Controls.Yield();
            _game = GameUi.Prepare();
            EnterConfirm(title, text, yes, null);
        }

        // Two answers; false while this dialog is already open. no is null when
        // nothing belongs behind the NO button.
        public static bool AskChoice(string title, string text, System.Action yes, System.Action no)
        {
            // Only this dialog's own mode is checked, not the other panels. _data is cleared so
            // that Answer treats this as a plain question that closes itself.
            if (_mode != Mode.None) return false;
            _data = null;
            Controls.Yield();
            _game = GameUi.Prepare();
            EnterConfirm(title, text, yes, no);
            return true;
        }

        /// <summary>
        /// Chosen anew on each opening and read by Draw, which skips IMGUI drawing while the game
        /// UI is in use.
        /// </summary>
        static bool _game;
        /// <summary>
        /// GameUi.Hide is called on the IMGUI path too.
        /// </summary>
        static void Close() { _mode = Mode.None; GameUi.Hide(); }

        static void EnterSave()
        {
            _mode = Mode.Save;
            // Re-shows the game window with the current texts each time. This is how toggling or
            // picking a category refreshes it.
            if (_game) GameUi.ShowSave(_name, _cat, _desc, _showCats, Library.Categories(), OnGameSave);
        }
        static void EnterWarning(string title, string text)
        {
            _msgTitle = title;
            _msgText = text;
            _mode = Mode.Warning;
            // The warning's OK leads back to the save form with its inputs untouched.
            if (_game) GameUi.ShowMessage(title, text, "OK", null, () => EnterSave(), null);
        }
        static void EnterConfirm(string title, string text, System.Action yes, System.Action no)
        {
            _msgTitle = title;
            _msgText = text;
            _yes = yes;
            _no = no;
            _mode = Mode.Confirm;
            if (_game) GameUi.ShowMessage(title, text, "YES", "NO", () => Answer(true), () => Answer(false));
        }
        /// <summary>
        /// Answer routes both buttons. While a save is pending, YES on the discard question runs
        /// Discard, and NO has no action, so it returns to the form through EnterSave. For a plain
        /// question, YES or any button with an action closes the window before the action runs. A
        /// NO without an action closes at the end instead.
        /// </summary>
        static void Answer(bool yes)
        {
            var action = yes ? _yes : _no;
            // Without a recording being saved, YES or an answer with an action closes the window first.
            if (_data == null && (yes || action != null)) Close();
            if (action != null) action();
            else if (yes) return;
            else if (_data != null) EnterSave();
            else Close();
        }
        static void AskDiscard()
        {
            // _data is kept on purpose so that Answer sees a pending save and NO goes back to the
            // form.
            EnterConfirm("DISCARD RECORDING?", "The recording has not been saved. If you cancel now it is lost.", () => Discard(), null);
        }
        static void Discard()
        {
            // Discard drops the auto copy held for this recording and then closes.
            Recorder.DropAuto(_data);
            _data = null;
            Close();
            Plugin.Toast("Recording discarded");
        }

        // The game's own window: action, name, category, description
        static void OnGameSave(string action, string name, string cat, string desc)
        {
            // The game window reports its current texts with every action, so they are stored
            // before the action is handled.
            _name = name;
            _cat = cat;
            _desc = desc;
            // The actions are "save", "cancel", "cats" to toggle the list, and "pick:" followed by
            // a category. For example, "pick:Houses" sets the category to "Houses" by cutting off
            // the five-character prefix.
            if (action == "save") TrySave();
            else if (action == "cancel") AskDiscard();
            else if (action == "cats") { _showCats = !_showCats; EnterSave(); }
            else if (action.StartsWith("pick:")) { _cat = action.Substring(5); _showCats = false; EnterSave(); }
        }

        public static void Escape()
        {
            // Escape behaves like the matching button: cancel on the form, OK on a warning, NO on
            // a question.
            if (_mode == Mode.Save) AskDiscard();
            else if (_mode == Mode.Warning) EnterSave();
            else if (_mode == Mode.Confirm) Answer(false);
        }

        public static void Tick()
        {
            // Does nothing unless TrySave has requested a save, so the library write happens here
            // rather than inside a GUI pass or a UI callback.
            if (!_saveRequested) return;
            _saveRequested = false;
            var name = _name.Trim();
            var cat = _cat.Trim();
            try
            {
                // The texts are trimmed here as well, matching what TrySave validated.
                Library.Save(name, cat, _desc.Trim(), _data);
                Recorder.DropAuto(_data);
                Plugin.Toast("Saved '" + name + "' in the Fav tab list '" + cat + "' of the build hammer");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Saving the recording failed: " + e);
                Plugin.Toast("Saving failed (see the log)");
            }
            // The form closes and the recording is released whether the save succeeded or failed.
            _data = null;
            Close();
        }

        // --- drawing ---

        static Texture2D Tex(Color c)
        {
            // A 1×1 texture that is tinted through GUI.color when drawn. HideAndDontSave keeps it
            // out of the hierarchy and away from unused-asset unloading.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        static Texture2D _white, _btn, _btnHover, _btnDown;
        static GUIStyle _title, _label, _field, _area, _button, _body, _hint, _small;
        static bool _styled;
        static Vector2 _catScroll;

        // A Norse font, but not the bold one.
        static Font FindNorse()
        {
            // Returns the first loaded font with "norse" in its name but not "bold". If there is
            // none, FindFont accepts any Norse font, bold included. A null result leaves the style
            // on the skin's default font.
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name.IndexOf("norse", System.StringComparison.OrdinalIgnoreCase) >= 0
                    && f.name.IndexOf("bold", System.StringComparison.OrdinalIgnoreCase) < 0) return f;
            return FindFont("Norse");
        }
        // The first loaded font whose name contains one of the names, tried in order.
        static Font FindFont(params string[] names)
        {
            // The outer loop runs over the names, so an earlier name wins. For the bold button
            // font, any Bold Averia font is taken before a Regular one, and a Regular one before
            // any Averia font.
            var all = Resources.FindObjectsOfTypeAll<Font>();
            foreach (var want in names)
                foreach (var f in all)
                    if (f != null && f.name.IndexOf(want, System.StringComparison.OrdinalIgnoreCase) >= 0) return f;
            return null;
        }

        static void BuildStyles()
        {
            // The styles copy GUI.skin, which Unity only provides during a GUI pass, so they are
            // built on the first Draw rather than at load.
            _styled = true;
            _white = Tex(Color.white);
            _btn = Tex(new Color(0.22f, 0.15f, 0.08f, 0.95f));
            _btnHover = Tex(new Color(0.34f, 0.23f, 0.11f, 0.98f));
            _btnDown = Tex(new Color(0.15f, 0.1f, 0.05f, 1f));
            var fieldBg = Tex(FieldBg);
            var norse = FindNorse();
            var averia = FindFont("AveriaSerifLibre-Regular", "Averia");
            var averiaBold = FindFont("AveriaSerifLibre-Bold", "AveriaSerifLibre-Regular", "Averia");

            _title = new GUIStyle(GUI.skin.label) { fontSize = 36, alignment = TextAnchor.UpperRight, font = norse };
            _title.normal.textColor = Gold;
            _label = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleLeft, font = norse };
            _label.normal.textColor = Gold;
            // Italic text in the font Valheim uses
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 20, fontStyle = FontStyle.Italic, font = averia, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4) };
            _area = new GUIStyle(_field) { alignment = TextAnchor.UpperLeft, wordWrap = true, padding = new RectOffset(12, 12, 8, 8) };
            foreach (var field in new[] { _field, _area })
            {
                field.normal.background = field.hover.background = field.focused.background = field.active.background = fieldBg;
                field.focused.textColor = field.active.textColor = field.hover.textColor = field.normal.textColor = new Color(1f, 0.9f, 0.7f, 1f);
            }
            _button = new GUIStyle(GUI.skin.button) { fontSize = 28, fontStyle = FontStyle.Bold, font = averiaBold, alignment = TextAnchor.MiddleCenter };
            _button.normal.background = _btn;
            _button.hover.background = _btnHover;
            _button.active.background = _btnDown;
            _button.focused.background = _btn;
            _button.focused.textColor = _button.active.textColor = _button.hover.textColor = _button.normal.textColor = Gold;
            _body = new GUIStyle(GUI.skin.label) { fontSize = 22, font = averia, wordWrap = true, alignment = TextAnchor.UpperLeft };
            _body.normal.textColor = new Color(1f, 0.9f, 0.7f, 1f);
            // The hint is drawn over an empty field as placeholder text.
            _hint = new GUIStyle(_field);   // the caption of an empty field - no background, dim letters
            _hint.normal.background = null;
            _hint.normal.textColor = Dim;
            _small = new GUIStyle(_button) { fontSize = 20 };
        }

        static void Fill(Rect r, Color c)
        {
            // The previous GUI.color is restored so that later controls are not tinted.
            var old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = old;
        }

        static void Frame(Rect r)
        {
            Fill(r, Edge);
            // A 3-pixel Edge border, made by painting the panel inset 3 pixels on every side.
            Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), Panel);
        }

        // Thin border around an input field so that it stands out on the panel
        static void Outline(Rect r)
        {
            // Painted before the field, so the field covers the middle and only a 2-pixel rim
            // shows.
            Fill(new Rect(r.x - 2, r.y - 2, r.width + 4, r.height + 4), Edge);
        }

        public static void Draw()
        {
            if (_mode == Mode.None || _game) return;
            if (!_styled) BuildStyles();
            // Laid out for 1080p and scaled to the screen
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUI.depth = -1000;      // above the game's own windows
            // The screen size in layout units, so boxes center correctly. A 2560×1440 screen at
            // 1.333 lays out as 1920×1080.
            float sw = Screen.width / scale;
            float sh = Screen.height / scale;
            // A dim overlay across the whole screen behind the window.
            Fill(new Rect(0, 0, sw, sh), new Color(0f, 0f, 0f, 0.45f));

            var e = Event.current;
            if (_mode == Mode.Save) DrawSave(sw, sh, e);
            else if (_mode == Mode.Confirm) DrawConfirm(sw, sh);
            else DrawWarning(sw, sh);
            // The matrix is restored so that other IMGUI drawing in the same pass is not scaled.
            GUI.matrix = oldMatrix;
        }

        static void DrawSave(float sw, float sh, Event e)
        {
            float w = 700f, h = 640f;
            var box = new Rect((sw - w) / 2, (sh - h) / 2, w, h);
            Frame(box);
            float x = box.x + 28, bw = w - 56;
            float y = box.y + 18;

            GUI.Label(new Rect(x, y, bw, 50), "SAVE RECORDING", _title);
            y += 62;
            GUI.Label(new Rect(x, y, bw, 30), "RECORDING NAME:", _label);
            y += 36;
            var nameRect = new Rect(x, y, bw, 44);
            Outline(nameRect);
            GUI.SetNextControlName("ct_name");
            // The name is limited to 40 characters and the description to 400; a limit of -1 leaves
            // the category unlimited.
            _name = GUI.TextField(nameRect, _name, 40, _field);
            if (_name.Length == 0)
                GUI.Label(nameRect, "Name your Recording", _hint);
            y += 62;

            GUI.Label(new Rect(x, y, bw, 30), "CATEGORY:", _label);
            y += 36;
            var cats = Library.Categories();
            bool haveCats = cats.Count > 0;
            // With categories present, the field shrinks by 56 pixels to fit the 48-pixel arrow
            // button plus an 8-pixel gap.
            float catW = haveCats ? bw - 56 : bw;
            var catRect = new Rect(x, y, catW, 44);
            Outline(catRect);
            GUI.SetNextControlName("ct_cat");
            _cat = GUI.TextField(catRect, _cat, -1, _field);
            if (_cat.Length == 0)
                GUI.Label(catRect, "Name here will appear in the Fav tab of the build menu", _hint);
            var arrow = new Rect(x + catW + 8, y, 48, 44);
            if (haveCats && GUI.Button(arrow, _showCats ? "▲" : "▼", _small)) _showCats = !_showCats;
            // The bottom of the category field, which the drop-down hangs from.
            float top = y + 44;
            y += 62;

            GUI.Label(new Rect(x, y, bw, 30), "DESCRIPTION:", _label);
            y += 36;
            var descRect = new Rect(x, y, bw, 200);
            Outline(descRect);
            _desc = GUI.TextArea(descRect, _desc, 400, _area);
            if (_desc.Length == 0)
                GUI.Label(new Rect(descRect.x, descRect.y + 4, descRect.width, 40), "Description for the recording.", _hint);
            y += 222;

            float half = (bw - 14) / 2;
            if (GUI.Button(new Rect(x, y, half, 64), "SAVE", _button)) TrySave();
            if (GUI.Button(new Rect(x + half + 14, y, half, 64), "CANCEL", _button)) AskDiscard();

            // The categories already in use, drawn over the description like a drop-down
            if (_showCats && haveCats)
            {
                // At most six rows of 40 pixels plus 6 for the frame are visible. Nine categories
                // give a 246-pixel box over a 360-pixel scroll view.
                float listH = Mathf.Min(cats.Count, 6) * 40f + 6f;
                var listRect = new Rect(x, top + 4, catW, listH);
                Frame(listRect);
                var view = new Rect(0, 0, catW - 6, cats.Count * 40f);
                _catScroll = GUI.BeginScrollView(new Rect(listRect.x + 3, listRect.y + 3, listRect.width - 6, listRect.height - 6), _catScroll, view);
                for (int i = 0; i < cats.Count; i++)
                    if (GUI.Button(new Rect(0, i * 40, catW - 6, 38), cats[i], _small))
                    {
                        _cat = cats[i];
                        _showCats = false;
                        GUI.FocusControl("ct_cat");
                    }
                GUI.EndScrollView();
            }

            // Focus is set after the named control has been drawn in this pass, and only once, so
            // clicking another field afterwards keeps its focus.
            if (_focusName)
            {
                _focusName = false;
                GUI.FocusControl("ct_name");
            }
            // e.Use consumes the Escape key so nothing else in the same pass reacts to it.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { AskDiscard(); e.Use(); }
        }

        static void TrySave()
        {
            string name = _name.Trim();
            string cat = _cat.Trim();
            // Validation uses trimmed text, and each failure shows a warning whose OK returns to
            // the form with the inputs kept.
            if (name.Length == 0) { EnterWarning("NAME NEEDED", "Give the recording a name before saving it."); return; }
            if (cat.Length == 0) { EnterWarning("CATEGORY NEEDED", "Give the recording a category. It becomes a list in the Fav tab of the build menu."); return; }
            if (cat.IndexOf('$') >= 0) { EnterWarning("CATEGORY NOT ALLOWED", "The category cannot contain the $ character."); return; }
            _saveRequested = true;
        }

        static void DrawWarning(float sw, float sh)
        {
            float w = 560f, h = 260f;
            var box = new Rect((sw - w) / 2, (sh - h) / 2, w, h);
            Frame(box);

            var warn = new GUIStyle(_title) { alignment = TextAnchor.UpperCenter, fontSize = 30 };
            warn.normal.textColor = WarnColor;
            GUI.Label(new Rect(box.x + 20, box.y + 16, w - 40, 44), _msgTitle, warn);
            GUI.Label(new Rect(box.x + 30, box.y + 76, w - 60, h - 170), _msgText, _body);
            // Warnings only come from TrySave, so OK always resumes the save form.
            if (GUI.Button(new Rect(box.x + 30, box.y + h - 82, w - 60, 58), "OK", _button)) EnterSave();
        }

        static void DrawConfirm(float sw, float sh)
        {
            float w = 560f, h = 270f;
            var box = new Rect((sw - w) / 2, (sh - h) / 2, w, h);
            Frame(box);

            var warn = new GUIStyle(_title) { alignment = TextAnchor.UpperCenter, fontSize = 30 };
            GUI.Label(new Rect(box.x + 20, box.y + 16, w - 40, 44), _msgTitle, warn);
            GUI.Label(new Rect(box.x + 30, box.y + 76, w - 60, h - 170), _msgText, _body);

            // Each button is 243 pixels wide: 30 margin, 243, a 14-pixel gap, 243 and 30 add up to
            // the 560-pixel width.
            float half = (w - 74) / 2;
            if (GUI.Button(new Rect(box.x + 30, box.y + h - 82, half, 58), "YES", _button)) Answer(true);
            if (GUI.Button(new Rect(box.x + 44 + half, box.y + h - 82, half, 58), "NO", _button)) Answer(false);
        }
    }
}
