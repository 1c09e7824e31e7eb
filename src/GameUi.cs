/*
 * Builds the mod's windows out of a copy of the game's own text-entry panel, then draws them from
 * blueprint coordinates that the helpers scale into the copy's units. Prepare must succeed once
 * before anything else: it clones the panel, keeps a hidden field template and text template, and
 * turns the clone into a bare backdrop. Begin then sizes, places and scales that backdrop and
 * gives it a fresh Content child, which ShowSave, ShowMessage and other callers fill with Put,
 * Box, OctButton, Field and Pic. Window-wide lists of faded controls, wheel targets and measured
 * text sizes are shared statics that Begin and Hide empty. TickAnim and TickWheel run per frame to
 * drive hover descriptions, resize by wheel, the opening fade and wheel-turned controls.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Every window is copied from the dialogue the game uses for typing, so it carries the
    /// game's own backdrop, text field and fonts.
    /// </summary>
    internal static class GameUi
    {
        /// <summary>
        /// S multiplies blueprint units into the window's units in PlaceD, Put, Pic and
        /// CenterGlyph, W and H are the save form's size handed to Begin, and A scales picture
        /// pixels in Pic.
        /// </summary>
        internal const float S = 0.55f, W = 1100f, H = 728f, A = 0.4174573f;
        /// <summary>
        /// A box's corner cut is CutPart of its blueprint height, capped at CutMax; see CornerPad
        /// and Box for worked values.
        /// </summary>
        private const float CutPart = 0.255f, CutMax = 19f;

        internal static readonly Color Gold = new Color(0.96f, 0.83f, 0.30f, 1);
        internal static readonly Color Orange = new Color(0.965f, 0.580f, 0.11f, 1);
        internal static readonly Color Green = new Color(0.016f, 0.640f, 0.30f, 1);
        internal static readonly Color Frozen = new Color(0.863f, 0.078f, 0.235f, 1);
        internal static readonly Color Muted = new Color(0.000f, 0.784f, 1.000f, 1);
        internal static readonly Color Panel = new Color(0.137f, 0.121f, 0.125f, 1);
        internal static readonly Color White = new Color(0.96f, 0.96f, 0.96f, 1);
        internal static readonly Color Grey = new Color(0.58f, 0.58f, 0.61f, 1);
        internal static readonly Color EscGrey = new Color(0.52f, 0.52f, 0.52f, 1);
        internal static readonly Color Track = new Color(0.267f, 0.267f, 0.267f, 1);
        internal static readonly Color Black = new Color(0.020f, 0.016f, 0.016f, 1);

        /// <summary>
        /// Set by each Begin: the config value that TickResize writes when the wheel resizes the
        /// window, or null when that window cannot be resized.
        /// </summary>
        private static BepInEx.Configuration.ConfigEntry<int> _sizeEntry;
        /// <summary>
        /// Called after a wheel resize so the open window is drawn again at its new scale; the
        /// callback is expected to call Begin again.
        /// </summary>
        private static Action _rebuild;

        /// <summary>
        /// _root is the cloned panel, _holder a hidden parent for the templates, _content the child
        /// of _root that Begin replaces for each window.
        /// </summary>
        private static GameObject _root, _holder, _content;
        private static Image _bgImage;
        private static CanvasGroup _rootGroup;
        /// <summary>
        /// _fade runs from 0 to 1 during the opening animation, _baseScale is the window's scale
        /// before that animation, and _line is the thickness Begin computes for one screen pixel in
        /// window units (at least 1).
        /// </summary>
        private static float _fade = 1f, _baseScale = 1f, _line = 1f;
        private static GuiInputField _fieldTpl;
        private static TMP_Text _textTpl;
        private static TMP_FontAsset _bodyFont;
        /// <summary>
        /// Once set, Prepare returns false on every later call, so a failed copy is not retried.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// True only while the cloned panel exists and is switched on; TickWheel does nothing
        /// otherwise.
        /// </summary>
        public static bool Visible { get { return _root != null && _root.activeSelf; } }
        internal static Transform Content { get { return _content != null ? _content.transform : null; } }

        /// <summary>
        /// Returns true when the window pieces exist or were just made. It returns false without
        /// setting _failed while the game's text panel is not loaded yet, so a later call can try
        /// again; it sets _failed when the pieces are missing or copying throws.
        /// </summary>
        public static bool Prepare()
        {
            if (_failed) return false;
            if (_root != null && _holder != null) return true;
            try
            {
                TextInput t = TextInput.instance;
                if (t == null || t.m_panel == null) return false; // not loaded yet, try next frame
                _root = UnityEngine.Object.Instantiate(t.m_panel, t.m_panel.transform.parent, false);
                _root.name = "ContentToolsDialog";
                _root.SetActive(false);

                // The text template is the first TMP_Text that is not part of the input field, so
                // the label is not taken from inside the field.
                GuiInputField f = _root.GetComponentInChildren<GuiInputField>(true);
                TMP_Text tt = null;
                foreach (TMP_Text x in _root.GetComponentsInChildren<TMP_Text>(true))
                    if (f == null || !x.transform.IsChildOf(f.transform)) { tt = x; break; }
                if (f == null || tt == null)
                {
                    Plugin.Warn("The game's text box pieces were not found (field " + (f != null) + ", text " + (tt != null) + "); using the plain window.");
                    UnityEngine.Object.Destroy(_root);
                    _root = null; _failed = true;
                    return false;
                }

                // The templates are copied into a hidden holder before the clone's children are
                // destroyed, so they survive; Put and Field instantiate from these copies.
                _holder = new GameObject("ContentToolsTemplates", typeof(RectTransform));
                _holder.transform.SetParent(_root.transform.parent, false);
                _holder.SetActive(false);
                _fieldTpl = UnityEngine.Object.Instantiate(f.gameObject, _holder.transform, false).GetComponent<GuiInputField>();
                _textTpl = UnityEngine.Object.Instantiate(tt.gameObject, _holder.transform, false).GetComponent<TMP_Text>();
                _bodyFont = FindBodyFont(_textTpl.font);
                Plugin.Dbg("Window text font: " + (_bodyFont != null ? _bodyFont.name : "(the text box's own)") + "; the template text used " + (_textTpl.font != null ? _textTpl.font.name : "none") + ".");

                // What is left is the panel's own paintwork. Its children and layout are taken off.
                for (int i = _root.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(_root.transform.GetChild(i).gameObject);
                // Layout groups and size fitters would fight the explicit sizes Begin and the
                // helpers set.
                foreach (LayoutGroup lg in _root.GetComponents<LayoutGroup>()) UnityEngine.Object.Destroy(lg);
                foreach (ContentSizeFitter fit in _root.GetComponents<ContentSizeFitter>()) UnityEngine.Object.Destroy(fit);

                Image img = _root.GetComponent<Image>();
                if (img == null) img = _root.AddComponent<Image>();
                // Without background art, a plain dark colour is painted instead of a tinted white
                // sprite.
                Sprite bg = Art.Bg;
                img.sprite = bg;
                img.type = Image.Type.Simple;
                img.material = null; // the default UI material
                img.color = bg != null ? Color.white : new Color(0.09f, 0.065f, 0.045f, 1f);
                img.raycastTarget = true; // clicking the window must not reach what is under it
                _bgImage = img;
                // Every window gets the drag component, but it only acts while WindowDrag.Enabled
                // is true, which Begin and Hide switch off.
                if (_root.GetComponent<WindowDrag>() == null) _root.AddComponent<WindowDrag>();
                _rootGroup = _root.GetComponent<CanvasGroup>();
                if (_rootGroup == null) _rootGroup = _root.AddComponent<CanvasGroup>();

                RectTransform rt = (RectTransform)_root.transform;
                // Centred anchors and pivot make anchoredPosition the offset from the parent's
                // middle, the same frame ParentRect and WindowDrag use.
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not copy the game's text box pieces (" + e.Message + "); using the plain window.");
                _failed = true;
                if (_root != null) UnityEngine.Object.Destroy(_root);
                _root = null;
                return false;
            }
        }

        // The game's own body type: Averia Libre Regular, not its italic or bold cuts.
        private static TMP_FontAsset FindBodyFont(TMP_FontAsset fallback)
        {
            try
            {
                TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                foreach (TMP_FontAsset f in all)
                    if (f != null)
                    {
                        string n = f.name;
                        if (n.IndexOf("averia", StringComparison.OrdinalIgnoreCase) >= 0
                            && n.IndexOf("regular", StringComparison.OrdinalIgnoreCase) >= 0
                            && n.IndexOf("italic", StringComparison.OrdinalIgnoreCase) < 0
                            && n.IndexOf("bold", StringComparison.OrdinalIgnoreCase) < 0)
                            return f;
                    }
            }
            catch { }
            return fallback; // the one the game's text box itself uses
        }

        /// <summary>
        /// Destroys the window body and empties all per-window state (hover, tip, wheel targets,
        /// fades, cached sizes, drag) before switching the panel off; the cloned panel and
        /// templates are kept for the next Begin.
        /// </summary>
        public static void Hide()
        {
            if (_content != null) UnityEngine.Object.Destroy(_content);
            _content = null;
            _hover = null;
            HideTip();
            Wheels.Clear();
            Fades.Clear();
            Sizes.Clear();
            if (_root != null) _root.SetActive(false);
            WindowDrag.Enabled = false;
            WindowDrag.Moved = null;
        }

        // The part of the canvas a window may sit in, in its own units, centred on the middle.
        internal static Rect ParentRect
        {
            get
            {
                RectTransform p = _root != null ? _root.transform.parent as RectTransform : null;
                // Without a parent rectangle, a 1920 by 1080 area centred on zero is assumed.
                if (p == null) return new Rect(-960, -540, 1920, 1080);
                Rect r = p.rect;
                // Built around zero rather than the parent's own rect origin, matching the
                // centre-relative positions WindowDrag clamps.
                return new Rect(-r.width * 0.5f, -r.height * 0.5f, r.width, r.height);
            }
        }

        // Grows or shrinks the open window by the wheel while the resize key is held and the
        // pointer is over the window.
        private static void TickResize()
        {
            // Only a visible window that was opened with a size entry can be resized.
            if (_root == null || !_root.activeSelf || _sizeEntry == null) return;
            if (!ResizeKeyHeld()) return;
            float dy = Input.mouseScrollDelta.y;
            if (Mathf.Abs(dy) < 0.01f) return;
            if (!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)_root.transform, Input.mousePosition, CanvasCamera())) return;
            // Each wheel notch moves the size by 5 percent, within 50 to 200. For example, at 100
            // a scroll of 1 gives 105 and a scroll of -2.4 rounds to 2 notches and gives 90; a
            // scroll below one notch still counts as one.
            int next = Mathf.Clamp(_sizeEntry.Value + (dy > 0 ? 5 : -5) * Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(dy))), 50, 200);
            // At a limit the value does not change, so the window is neither rescaled nor rebuilt.
            if (next == _sizeEntry.Value) return;
            _sizeEntry.Value = next;
            _baseScale = next / 100f;
            // Scaled before the rebuild so the new scale applies at once; the rebuild's own Begin
            // sees an open window and keeps this scale, with no fade.
            _root.transform.localScale = Vector3.one * _baseScale;
            _fade = 1f; // what just grew or shrank is on screen immediately, not faded in again
            if (_rebuild != null) _rebuild.Invoke();
        }

        internal static bool ResizeKeyHeld()
        {
            return Plugin.KeyHeld(Plugin.ResizeKey.Value);
        }

        // Attaches a hover description to a control. Empty or null attaches nothing. Extra seconds
        // are waited on top of the configured delay.
        internal static void Tip(Component c, string text, float extra = 0f)
        {
            if (c == null || string.IsNullOrEmpty(text)) return;
            HoverTip t = c.gameObject.GetComponent<HoverTip>();
            if (t == null) t = c.gameObject.AddComponent<HoverTip>();
            t.Text = text;
            t.Extra = extra;
        }

        // An invisible box that catches the pointer for a description, and a click if given.
        internal static GameObject Hit(Transform parent, float x, float y, float w, float h, string tip, Action click = null)
        {
            GameObject go = Rect(parent, "Hit", x, y, w, h, Color.clear, true);
            Tip(go.transform, tip);
            if (click != null)
            {
                // The button has no visual transition and no keyboard or pad navigation, so the
                // invisible box stays invisible and is never selected by navigation.
                Button b = go.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                Navigation nv = b.navigation; nv.mode = Navigation.Mode.None; b.navigation = nv;
                b.onClick.AddListener(delegate { click(); });
            }
            return go;
        }

        /// <summary>
        /// _hover is set by HoverTip when the pointer enters it, and _hoverSince records when;
        /// _tipFor and _tipPct remember what the tip was last laid out for, so layout is redone
        /// only when one of them changes.
        /// </summary>
        private static HoverTip _hover;
        private static float _hoverSince;
        private static GameObject _tipGo;
        private static TMP_Text _tipText;
        private static HoverTip _tipFor;
        private static float _tipPct;
        private static TMP_FontAsset _norse;

        private static void HideTip()
        {
            _tipFor = null;
            if (_tipGo != null) _tipGo.SetActive(false);
        }

        /// <summary>
        /// Shows the description once the pointer has rested on a HoverTip for the configured delay
        /// plus its Extra seconds. Any off condition hides the tip; the tip object is created on
        /// first use under the window and reused.
        /// </summary>
        private static void TickTip()
        {
            if (_root == null || !_root.activeSelf || _hover == null || Plugin.HoverTips == null || !Plugin.HoverTips.Value)
            {
                if (_tipFor != null) HideTip();
                return;
            }
            // The wait is measured in unscaled time, so a paused or slowed game does not stretch
            // it.
            if (Time.unscaledTime - _hoverSince < Plugin.HoverDelay.Value + _hover.Extra) return;
            try
            {
                if (_tipGo == null)
                {
                    _tipGo = new GameObject("Tip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    _tipGo.transform.SetParent(_root.transform, false);
                    Image box = _tipGo.GetComponent<Image>();
                    box.color = Black; // the game's own black
                    box.raycastTarget = false;

                    // The plain body face on a plain panel.
                    _tipText = Put(_tipGo.transform, "Hg", 20f, White, 0, 0, TextAlignmentOptions.TopLeft, FontStyles.Normal, false, 100f);
                }
                RectTransform win = (RectTransform)_root.transform;
                RectTransform tipRt = (RectTransform)_tipGo.transform;
                // The configured description size is clamped to 50 to 250 percent and used as a
                // factor, 100 when no setting exists.
                float f = Mathf.Clamp(Plugin.HoverTextSize != null ? Plugin.HoverTextSize.Value : 100, 50, 250) / 100f;

                if (_tipFor != _hover || !Mathf.Approximately(_tipPct, f))
                {
                    _tipFor = _hover;
                    _tipPct = f;
                    // Slightly smaller than the window's own body type, wrapped at a fixed width.
                    float size = Mathf.Max(10f, (ControlsUi.BodySize > 1f ? ControlsUi.BodySize : 24f) * 0.85f * f);
                    float maxTextW = 308f * f;
                    _tipText.fontSize = size;
                    _tipText.text = _hover.Text;
                    _tipText.textWrappingMode = TextWrappingModes.Normal;
                    _tipText.overflowMode = TextOverflowModes.Overflow;
                    _tipText.alignment = TextAlignmentOptions.TopLeft;
                    float pad = 14.7f;
                    // The preferred size at the wrap width gives the text box; the backdrop adds
                    // the 14.7 padding on each side.
                    Vector2 want = _tipText.GetPreferredValues(_hover.Text, maxTextW, 0f);
                    RectTransform txt = _tipText.rectTransform;
                    txt.anchorMin = txt.anchorMax = new Vector2(0, 1);
                    txt.pivot = new Vector2(0, 1);
                    txt.sizeDelta = new Vector2(Mathf.Min(maxTextW, want.x + 2f), want.y + 2f);
                    txt.anchoredPosition = new Vector2(pad, -pad);
                    tipRt.sizeDelta = new Vector2(txt.sizeDelta.x + pad * 2, txt.sizeDelta.y + pad * 2);
                }

                // Follows the pointer rather than sitting on the control: down and to the right,
                // and brought back in wherever that would put it off the edge.
                Vector2 m;
                // The pointer is converted into the window's local space; if that fails the tip
                // keeps its last place.
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(win, Input.mousePosition, CanvasCamera(), out m)) return;
                tipRt.anchorMin = tipRt.anchorMax = win.pivot;
                tipRt.pivot = new Vector2(0, 1);
                Rect wr = win.rect;
                Vector2 ts = tipRt.sizeDelta;
                // The tip's top-left corner starts 22 right of and 26 below the pointer.
                float x = m.x + 22f, y = m.y - 26f;
                if (x + ts.x > wr.xMax) x = wr.xMax - ts.x;
                if (x < wr.xMin) x = wr.xMin;
                // If the bottom would pass the window's lower edge, the tip moves above the
                // pointer with its bottom 8 units above it.
                if (y - ts.y < wr.yMin) y = m.y + ts.y + 8f;
                tipRt.anchoredPosition = new Vector2(x, y);
                // Last sibling draws it over every other control in the window.
                _tipGo.transform.SetAsLastSibling();
                _tipGo.SetActive(true);
            }
            catch (Exception e)
            {
                Plugin.Dbg("Hover description: " + e.Message);
                HideTip();
            }
        }

        /// <summary>Per frame, only while a panel is open: the hover description, the resize by
        /// wheel, and a window still fading in.</summary>
        public static void TickAnim()
        {
            TickTip();
            TickResize();
            if (_root == null || !_root.activeSelf || _fade >= 1f) return;
            _fade = Mathf.Min(1f, _fade + Time.unscaledDeltaTime / 0.16f);
            float a = 1f - Mathf.Pow(1f - _fade, 3f);
            if (_rootGroup != null) _rootGroup.alpha = a;
            _root.transform.localScale = Vector3.one * (_baseScale * (0.965f + 0.035f * a));
        }

        /// <summary>Opens a window of the given size: the backdrop and an empty body, scaled by
        /// the given percentage.</summary>
        internal static void Begin(float w, float h, float scalePercent, Sprite background = null,
            Vector2? position = null, ConfigEntry<int> sizeEntry = null, Action rebuild = null)
        {
            _sizeEntry = sizeEntry;
            _rebuild = rebuild;
            if (_content != null) UnityEngine.Object.Destroy(_content);
            _hover = null;
            HideTip();
            Wheels.Clear();
            Fades.Clear();
            Sizes.Clear();
            WindowDrag.Enabled = false;
            WindowDrag.Moved = null; // released before the window is rebuilt, so none of its own doing counts
            // Read before the panel is switched on below, so only a closed window starts the
            // fade-in.
            bool opening = !_root.activeSelf;
            var rt = (RectTransform)_root.transform;
            rt.sizeDelta = new Vector2(w, h);
            if (_bgImage != null)
            {
                // A window without its own background uses the shared one; if neither exists the
                // previous sprite stays.
                Sprite bg = background ?? Art.Bg;
                if (bg != null) _bgImage.sprite = bg;
            }
            rt.anchoredPosition = position.HasValue ? position.Value : Vector2.zero;
            // For example, a scale of 30 percent becomes 0.5 and 250 becomes 2.
            _baseScale = Mathf.Clamp(scalePercent, 50f, 200f) / 100f;
            Canvas cv = _root.GetComponentInParent<Canvas>();
            float cf = cv != null ? cv.rootCanvas.scaleFactor : 1f;
            // _line is how many window units make about 1.25 screen pixels, never below 1. With
            // canvas scale 1 and window scale 1 it is 1.25; with a canvas scale of 2 it would be
            // 0.625 and so becomes 1.
            _line = Mathf.Max(1f, 1.25f / Mathf.Max(0.05f, cf * _baseScale));
            if (opening)
            {
                _fade = 0f;
                if (_rootGroup != null) _rootGroup.alpha = 0f;
                rt.localScale = Vector3.one * (_baseScale * 0.965f);
            }
            else
            {
                // Recomputes the fade's current scale against the new base scale, so a rebuild
                // mid-fade does not jump.
                rt.localScale = Vector3.one * (_baseScale * (0.965f + 0.035f * (1f - Mathf.Pow(1f - _fade, 3f))));
            }
            _content = new GameObject("Content", typeof(RectTransform));
            RectTransform c = (RectTransform)_content.transform;
            c.SetParent(_root.transform, false);
            c.anchorMin = Vector2.zero; c.anchorMax = Vector2.one;
            // The body fills the whole window, so blueprint positions inside it start at the
            // window's top-left corner.
            c.offsetMin = c.offsetMax = Vector2.zero;
            // Last sibling draws the window above the other children of the same parent.
            _root.transform.SetAsLastSibling();
            _root.SetActive(true);
        }

        // ---------------- geometry (blueprint pixels in, this box's units out) ----------------

        // A hairline at least one screen pixel thick, in blueprint pixels.
        internal static float Hair(float blueprint)
        {
            // Turns _line back into blueprint units. With _line 1.25, 1.25 / 0.55 gives about
            // 2.27, so a requested hairline of 1 becomes 2.27.
            return Mathf.Max(blueprint, _line / S);
        }

        internal static void PlaceD(RectTransform r, float x, float y, float w, float h)
        {
            // Blueprint x, y, w and h are scaled by S and placed from the parent's top-left corner
            // with y downward (see Place).
            Place(r, x * S, y * S, w * S, h * S);
        }

        /// <summary>
        /// Shared by all wheel controls; TickWheel resets it whenever the direction changes.
        /// </summary>
        private static float _acc; // accumulated wheel travel, taken a line at a time

        /// <summary>
        /// The first suitable font is cached; when none exists the warning is logged and the search
        /// repeats on the next call, and callers keep the template's font.
        /// </summary>
        internal static TMP_FontAsset NorseFont()
        {
            if (_norse != null) return _norse;
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            // A Norse face that is not the Bold first.
            foreach (TMP_FontAsset f in all)
                if (f != null && f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0
                    && f.name.IndexOf("bold", StringComparison.OrdinalIgnoreCase) < 0)
                { _norse = f; return f; }
            // Otherwise any Norse face there is.
            foreach (TMP_FontAsset f in all)
                if (f != null && f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0)
                { _norse = f; return f; }
            Plugin.Warn("No Norse font found for the window titles.");
            return null;
        }

        /// <summary>
        /// Creates a text from the template. X is where the text hangs from given the alignment,
        /// and baseline is the vertical blueprint position; both are scaled by S. Requires a
        /// successful Prepare.
        /// </summary>
        internal static TMP_Text Put(Transform parent, string text, float size, Color color,
            float x, float baseline, TextAlignmentOptions align = TextAlignmentOptions.Left,
            FontStyles style = FontStyles.Normal, bool norse = false, float width = 1400f)
        {
            var go = UnityEngine.Object.Instantiate(_textTpl.gameObject, parent, false);
            TMP_Text t = go.GetComponent<TMP_Text>();
            go.SetActive(true);
            if (norse)
            {
                TMP_FontAsset f = NorseFont();
                if (f != null) t.font = f;
            }
            else if (_bodyFont != null)
            {
                t.font = _bodyFont; // the game's own body face, as its dialogues have
            }
            // An empty text is laid out with a sample so a line exists to measure, then blanked at
            // the end.
            t.text = string.IsNullOrEmpty(text) ? "Hg" : text;
            t.enableAutoSizing = false;
            t.fontSize = size;
            t.color = color;
            t.fontStyle = style;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            t.characterSpacing = 0;
            t.wordSpacing = 0;
            t.lineSpacing = 0;
            t.paragraphSpacing = 0;
            t.margin = Vector4.zero;
            t.alignment = align;
            RectTransform rt = t.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // The rect is width blueprint units wide and 2.2 times the font size high, with no
            // wrapping and overflow allowed.
            rt.sizeDelta = new Vector2(width * S, size * 2.2f);
            // The mesh is built now so the line metrics below exist before the text is placed.
            t.ForceMeshUpdate(false, false);

            // X is the side the word hangs from on an aligned line, and Y is where its
            // baseline falls, measured from the text's own generated mesh.
            float inkCy = 0f;
            try
            {
                if (t.textInfo != null && t.textInfo.lineCount > 0)
                {
                    TMP_LineInfo line0 = t.textInfo.lineInfo[0];
                    // inkCy is how far the first line's baseline lies from the middle of its
                    // ascender and descender; if measuring throws, no shift is applied.
                    inkCy = line0.baseline - (line0.ascender + line0.descender) * 0.5f;
                }
            }
            catch { }
            bool leftAligned = align == TextAlignmentOptions.Left || align == TextAlignmentOptions.TopLeft
                || align == TextAlignmentOptions.BottomLeft || align == TextAlignmentOptions.BaselineLeft;
            bool rightAligned = align == TextAlignmentOptions.Right || align == TextAlignmentOptions.TopRight
                || align == TextAlignmentOptions.BottomRight || align == TextAlignmentOptions.BaselineRight;
            // The rect's pivot is its centre, so a left-aligned text moves right by half the width
            // to put its left edge at x, and a right-aligned one moves left to put its right edge
            // there. With x 64.6 and width 1400, the centre lands at 764.6.
            float anchorX = leftAligned ? x + width * 0.5f : rightAligned ? x - width * 0.5f : x;
            rt.anchoredPosition = new Vector2(anchorX * S, -baseline * S - inkCy);
            if (string.IsNullOrEmpty(text)) t.text = ""; // placed by a sample line, shown empty
            return t;
        }

        /// <summary>
        /// The point size that makes this sample's ink inkWidth blueprint px wide, measured once
        /// per sample and size from a temporary text.
        /// </summary>
        internal static float SizeFor(string sample, float inkWidth, FontStyles style = FontStyles.Normal, bool norse = false)
        {
            string key = sample + "|" + ((int)style) + "|" + norse + "|" + inkWidth;
            float cached;
            if (Sizes.TryGetValue(key, out cached)) return cached;
            // The temporary text is 3000 units wide so long samples are not clipped while
            // measured.
            TMP_Text m = Put(_content.transform, sample, 20f, White, 0, 0, TextAlignmentOptions.Left, style, norse, 3000f);
            float iw = m.textBounds.size.x;
            UnityEngine.Object.Destroy(m.gameObject);
            // A sample with no measurable ink falls back to 20.
            cached = iw > 0.01f ? 20f * inkWidth * GameUi.S / iw : 20f;
            Sizes[key] = cached;
            return cached;
        }

        /// <summary>
        /// A stretched, filled or outlined shape in the parent; the line thickness passed on is
        /// this window's _line.
        /// </summary>
        private static OctGraphic Layer(Transform parent, string name, float cut, bool outline, Color color, bool raycast)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(OctGraphic));
            go.transform.SetParent(parent, false);
            OctGraphic g = go.GetComponent<OctGraphic>();
            g.Set(cut, _line, outline);
            g.color = color;
            g.raycastTarget = raycast;
            Stretch((RectTransform)go.transform, 0, 0, 0, 0);
            return g;
        }

        // The corner cut of a box h blueprint px high, which rows inside it keep clear of.
        internal static float CornerPad(float h) { return Mathf.Min(h * CutPart, CutMax); }

        internal static BoxRef Box(Transform parent, float x, float y, float w, float h, Color fill, Color border,
            bool raycast = false)
        {
            var go = new GameObject("Box", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            PlaceD((RectTransform)go.transform, x, y, w, h);
            // The cut is converted to window units for the shapes: 17.2125 becomes about 9.47.
            float cutOut = Mathf.Min(h * CutPart, CutMax) * S;
            BoxRef box = new BoxRef();
            box.Rt = (RectTransform)go.transform;
            // The fill takes the pointer only when raycast is asked for; the border never does, so
            // clicks reach the fill or the button on the box.
            box.Fill = Layer(go.transform, "Fill", cutOut, false, fill, raycast);
            box.Border = Layer(go.transform, "Border", cutOut, true, border, false);
            return box;
        }

        internal static GameObject Rect(Transform parent, string name, float x, float y, float w, float h,
            Color color, bool raycast)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            PlaceD((RectTransform)go.transform, x, y, w, h);
            Image img = go.GetComponent<Image>();
            img.color = color;
            img.raycastTarget = raycast;
            return go;
        }

        /// <summary>A picture centred at (cx, cy) in blueprint units; its size pxW x pxH is in
        /// picture pixels, scaled by A.</summary>
        internal static Image Pic(Transform parent, Sprite sprite, float cx, float cy, float pxW, float pxH,
            bool raycast = false)
        {
            var go = new GameObject("Pic", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = raycast;
            // A missing sprite leaves the image switched off rather than drawing a blank
            // rectangle.
            img.enabled = sprite != null;
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            // For example, a picture of 38 by 37 picture pixels becomes 38 * A by 37 * A window
            // units.
            rt.sizeDelta = new Vector2(pxW * A, pxH * A);
            // Position is the picture's centre in blueprint units from the parent's top-left
            // corner.
            rt.anchoredPosition = new Vector2(cx * S, -cy * S);
            return img;
        }

        /// <summary>Tints the button's border warm on highlight and press.</summary>
        private static void Tint(Button b, Graphic target)
        {
            b.transition = Selectable.Transition.ColorTint;
            b.targetGraphic = target;
            ColorBlock c = b.colors;
            // Colours multiply the border's colour; selected stays white so a clicked button does
            // not stay tinted after the pointer leaves.
            c.normalColor = Color.white;
            c.highlightedColor = new Color(1f, 0.800f, 0.350f, 1);
            c.pressedColor = new Color(1f, 0.580f, 0.150f, 1);
            c.selectedColor = Color.white;
            c.disabledColor = Color.white;
            c.colorMultiplier = 1f;
            c.fadeDuration = 0.14f;
            b.colors = c;
            Navigation nav = b.navigation;
            // No navigation, so keyboard or pad input does not move selection between the window's
            // buttons.
            nav.mode = Navigation.Mode.None;
            b.navigation = nav;
        }

        /// <summary>Moves a text so that the ink of its first glyph is centred at (cx, cy),
        /// measured from the generated mesh.</summary>
        internal static void CenterGlyph(TMP_Text t, float cx, float cy)
        {
            try
            {
                t.ForceMeshUpdate(false, false);
                if (t.textInfo == null || t.textInfo.characterCount < 1) return;
                TMP_CharacterInfo c = t.textInfo.characterInfo[0];
                // The glyph's bounds are in the text's local space, so subtracting their centre
                // from the target puts that ink centre at (cx, cy). Without characters or if
                // measuring throws, the text stays where it was.
                float ly = (c.bottomLeft.y + c.topRight.y) * 0.5f;
                float lx = (c.bottomLeft.x + c.topRight.x) * 0.5f;
                t.rectTransform.anchoredPosition = new Vector2(cx * S - lx, -cy * S - ly);
            }
            catch { }
        }

        internal static BoxRef OctButton(Transform parent, string label, float x, float y, float w, float h,
            float size, float baseline, Action click, int needs = 0,
            Color? textColor = null, FontStyles style = FontStyles.Normal, string tip = null)
        {
            // The box's fill catches clicks, and its border is the graphic the button tints.
            BoxRef box = Box(parent, x, y, w, h, Panel, White, true);
            Tip(box.Rt, tip);
            Button b = box.Rt.gameObject.AddComponent<Button>();
            Tint(b, box.Border);
            b.onClick.AddListener(delegate { click(); });

            if (!string.IsNullOrEmpty(label))
            {
                TMP_Text t = Put(box.Rt, label, size, textColor ?? Orange, w * 0.5f, baseline + 2f,
                    TextAlignmentOptions.Center, style, false, w);
                // A single character such as the close X is centred by its ink instead, since its
                // baseline placement would leave it visibly off centre.
                if (label.Length == 1) CenterGlyph(t, w * 0.5f, h * 0.5f);
            }
            // Needs is a set of Need flags; zero leaves the button always usable.
            if (needs != 0) AddFade(box.Rt.gameObject, needs);
            return box;
        }

        // OctButton with its label centred in the button's height.
        internal static BoxRef OctButtonC(Transform parent, string label, float x, float y, float w, float h,
            float size, Action click, int needs = 0, Color? textColor = null, FontStyles style = FontStyles.Normal, string tip = null)
        {
            // For example, a button 79.2 high with size 30 puts the baseline at 39.6 + 30 * 0.35 /
            // 0.55 - 2, about 56.69.
            return OctButton(parent, label, x, y, w, h, size, h * 0.5f + size * 0.35f / S - 2f, click, needs, textColor, style, tip);
        }

        /// <summary>A round on/off button: the game's own lock pair, with a larger hit box
        /// around it.</summary>
        internal static Image DotButton(Transform parent, float cx, float cy, bool on, Action click, int needs = 0, string tip = null)
        {
            // Picks the on or off art from the current state; the caller rebuilds the button to
            // show a change.
            Image icon = Pic(parent, on ? Art.LockOn : Art.LockOff, cx, cy, 38f, 37f, true);
            Button b = icon.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None; // the art is the colour: a tint would recolour it
            Navigation nv = b.navigation; nv.mode = Navigation.Mode.None; b.navigation = nv;
            b.targetGraphic = icon;
            b.onClick.AddListener(delegate { click(); });
            GameObject hit = Rect(icon.transform, "Hit", 0f, 0f, 10f, 10f, Color.clear, true);
            var hitRt = (RectTransform)hit.transform;
            hitRt.anchorMin = hitRt.anchorMax = new Vector2(0.5f, 0.5f);
            hitRt.pivot = new Vector2(0.5f, 0.5f);
            // The hit box is 1.7 times the icon in each direction and centred on it, so clicks
            // slightly outside the round art still count.
            hitRt.sizeDelta = new Vector2(icon.rectTransform.sizeDelta.x * 1.7f, icon.rectTransform.sizeDelta.y * 1.7f);
            hitRt.anchoredPosition = Vector2.zero;
            // The description is on the larger hit box, which covers the icon.
            Tip(hit.GetComponent<RectTransform>(), tip);
            if (needs != 0) AddFade(icon.gameObject, needs);
            return icon;
        }

        internal static GuiInputField Field(Transform parent, string text, string hint, int limit,
            float x, float y, float w, float h, bool multiline, Color border, float size,
            bool center = false, bool digits = false, float padLeft = 33f, FontStyles hintStyle = FontStyles.Italic, float drop = 1.2f)
        {
            BoxRef box = Box(parent, x, y, w, h, Panel, border, false);
            var go = UnityEngine.Object.Instantiate(_fieldTpl.gameObject, box.Rt, false);
            GuiInputField f = go.GetComponent<GuiInputField>();
            go.SetActive(true);

            // New events drop any listeners the copy carried over from the game's field, so the
            // game's own submit handling does not run here.
            f.onSubmit = new TMP_InputField.SubmitEvent();
            f.onEndEdit = new TMP_InputField.SubmitEvent();
            f.characterValidation = digits ? TMP_InputField.CharacterValidation.Integer : TMP_InputField.CharacterValidation.None;
            f.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
            // Zero leaves the length unlimited in TextMesh Pro.
            f.characterLimit = limit;
            f.richText = false;
            f.transition = Selectable.Transition.None; // the border belongs to the box, not the field
            f.caretBlinkRate = 0.85f;
            f.caretWidth = 2;
            f.customCaretColor = true;
            f.caretColor = White;
            f.selectionColor = new Color(0.965f, 0.58f, 0.11f, 0.4f);
            f.text = text ?? "";

            // The template's own frame images are hidden; the box draws the border.
            foreach (Image shape in f.GetComponentsInChildren<Image>(true)) shape.color = new Color(1, 1, 1, 0f);

            // Insets in window units from the box's edges. A single-line left-aligned field with
            // padLeft 33 and drop 1.2 gets 17.15 left and right, 4.2 top and 1.8 bottom; drop
            // moves the text down by trading bottom inset for top inset.
            float l = center ? 2f : padLeft * S - 1f, t = multiline ? 7.7f : center ? 2f : 3f + drop, b = multiline ? 4f : center ? 4f : 3f - drop;
            Stretch((RectTransform)f.transform, l, t, l, b);

            TextAlignmentOptions align = center ? TextAlignmentOptions.Center
                : multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left;
            if (f.textComponent != null) Style(f.textComponent, size, White, FontStyles.Normal, align, multiline);
            TMP_Text ph = f.placeholder as TMP_Text;
            if (ph != null)
            {
                // The hint is grey and by default italic, in the same size and alignment as the
                // typed text.
                ph.text = hint;
                Style(ph, size, Grey, hintStyle, align, multiline);
            }
            return f;
        }

        private static void Style(TMP_Text t, float size, Color color, FontStyles style,
            TextAlignmentOptions align, bool wrap)
        {
            if (_bodyFont != null) t.font = _bodyFont;
            t.fontSize = size;
            t.enableAutoSizing = false;
            t.color = color;
            t.fontStyle = style;
            t.alignment = align;
            t.characterSpacing = 0;
            t.wordSpacing = 0;
            t.lineSpacing = 0;
            t.paragraphSpacing = 0;
            t.textWrappingMode = wrap ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        internal static void AddFade(GameObject go, int needs)
        {
            // The group is added to the control itself, so Usable finds it and fading it disables
            // only that control.
            CanvasGroup cg = go.GetComponent<CanvasGroup>();
            if (cg == null) cg = go.AddComponent<CanvasGroup>();
            Fades.Add(new FadeT { G = cg, Needs = needs });
        }

        /// <summary>
        /// Sizes caches SizeFor results by sample, style, face and width for the current window.
        /// </summary>
        private static readonly Dictionary<string, float> Sizes = new Dictionary<string, float>();

        private static readonly List<FadeT> Fades = new List<FadeT>();
        /// <summary>
        /// Bit flags for AddFade; a control can need several, for example NeedChange |
        /// NeedSelection is 5.
        /// </summary>
        internal const int NeedChange = 1, NeedRecordings = 2, NeedSelection = 4;

        internal static void ApplyFades(bool canChange, bool anyRecordings, bool selected)
        {
            // The fraction of the remaining distance covered this frame; at 60 frames a second it
            // is 1 - e^(-0.233), about 0.21.
            float step = 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime);
            for (int i = 0; i < Fades.Count; i++)
            {
                FadeT f = Fades[i];
                if (f.G == null) continue;
                // A control is on only when each flag it needs is met. For example, with Needs =
                // NeedRecordings and no recordings it is off and heads for alpha 0.32.
                bool on = (f.Needs & NeedChange) == 0 | canChange && (f.Needs & NeedRecordings) == 0 | anyRecordings && (f.Needs & NeedSelection) == 0 | selected;
                float want = on ? 1f : 0.32f;
                // Within 0.01 of the target it snaps there, so the ease ends.
                float h = Mathf.Abs(f.G.alpha - want) < 0.01f ? want : Mathf.Lerp(f.G.alpha, want, step);
                if (f.G.alpha != h) f.G.alpha = h;
                // Interactivity and pointer blocking switch at once; only the alpha eases.
                if (f.G.interactable != on) f.G.interactable = on;
                if (f.G.blocksRaycasts != on) f.G.blocksRaycasts = on;
            }
        }

        /// <summary>
        /// A wheel target: the area the pointer must be over and the callback that takes +1 or -1
        /// per line.
        /// </summary>
        private sealed class WheelT { public RectTransform Rt; public Action<int> Fn; }
        private static readonly List<WheelT> Wheels = new List<WheelT>();

        internal static bool Usable(Component c)
        {
            // GetComponentInParent starts at the control itself, so its own group counts first,
            // then the nearest ancestor's.
            if (c == null) return false;
            // A faded control is turned off through the canvas group above it.
            CanvasGroup cg = c.GetComponentInParent<CanvasGroup>();
            return cg == null || cg.interactable;
        }

        internal static void AddWheel(RectTransform rt, Action<int> fn)
        {
            Wheels.Add(new WheelT { Rt = rt, Fn = fn });
        }

        /// <summary>The camera a UI screen point is measured against, or null when the canvas is
        /// a screen-space overlay one.</summary>
        internal static Camera CanvasCamera()
        {
            Canvas cv = _root != null ? _root.GetComponentInParent<Canvas>() : null;
            if (cv != null) cv = cv.rootCanvas;
            if (cv == null || cv.renderMode == RenderMode.ScreenSpaceOverlay) return null;
            return cv.worldCamera;
        }

        /// <summary>Turns the wheel control under the pointer, a line at a time, unless the
        /// resize key is held.</summary>
        internal static void TickWheel()
        {
            // Wheel targets registered by AddWheel are only turned while a window is visible; the
            // resize key leaves the wheel to TickResize.
            if (!Visible || Wheels.Count == 0) return;
            if (ResizeKeyHeld()) return;
            float dy = Input.mouseScrollDelta.y;
            if (dy == 0f) return;
            // Unity's Mathf.Sign returns 1 for zero, so an empty accumulator meeting a downward
            // scroll is reset too, with no effect.
            if (Mathf.Sign(dy) != Mathf.Sign(_acc)) _acc = 0f;
            _acc += dy;
            // Small travel is saved until it adds to a full line. For example, three scrolls of
            // 0.4 give 0.4 and 0.8, which wait, then 1.2, which turns one line; a single scroll of
            // 3 turns three lines at once.
            if (Mathf.Abs(_acc) < 1f && Mathf.Abs(dy) < 0.99f) return;
            int lines = Mathf.Max(1, (int)Mathf.Floor(Mathf.Abs(_acc)));
            int sign = _acc > 0 ? 1 : -1;
            // Leftover travel is dropped once lines are taken.
            _acc = 0f;
            Vector2 m = Input.mousePosition;
            Camera cam = CanvasCamera();
            // The last one registered that takes the pointer is the one the cursor is on.
            for (int i = Wheels.Count - 1; i >= 0; i--)
            {
                WheelT w = Wheels[i];
                if (w.Rt == null || !w.Rt.gameObject.activeInHierarchy || !Usable(w.Rt)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(w.Rt, m, cam)) continue;
                // Only the first matching target, searched from the last registered, gets the
                // lines.
                for (int k = 0; k < lines; k++) w.Fn(sign);
                return;
            }
        }

        /// <summary>A window's title in the Norse face, gold, centred or on the left.</summary>
        internal static TMP_Text Title(Transform parent, string text, bool left = false, float baseline = 82.4f)
        {
            // Every title is sized so that the sample in the Norse face would be 341.6 blueprint
            // units wide, whatever the actual text.
            float size = SizeFor("SAVE RECORDING", 341.6f, FontStyles.Normal, norse: true);
            // A centred title hangs from x 1000 and a left one from x 35, both with a 1500-wide
            // rect.
            if (!left) return Put(parent, text, size, Gold, 1000f, baseline,
                TextAlignmentOptions.Center, norse: true, width: 1500);
            return Put(parent, text, size, Gold, 35f, baseline,
                TextAlignmentOptions.Left, norse: true, width: 1500);
        }

        /// <summary>
        /// The title bar's close X with its "esc" hint, and optionally a second button beside it.
        /// </summary>
        internal static void CloseButton(Transform parent, Action click, string extra = null,
            Action extraClick = null, float dy = 0f, string closeTip = null, string extraTip = null)
        {
            // Sizes are measured from fixed samples so the close controls match across windows.
            float esc = SizeFor("esc", 32.6f, FontStyles.Italic), xs = SizeFor("Recording Names", 275.5f);
            if (extra == null)
            {
                Put(parent, "esc", esc, EscGrey, 1887.5f, 66.1f + dy, TextAlignmentOptions.Center, FontStyles.Italic, width: 200f);
                OctButton(parent, "X", 1914.2f, 30.8f + dy, 54.1f, 53.6f, xs * 0.8f, 40.5f, click,
                    textColor: Orange, style: FontStyles.Bold, tip: closeTip ?? "Closes this window.");
            }
            else
            {
                Put(parent, "esc", esc, EscGrey, 1822f, 66.1f + dy, TextAlignmentOptions.Center, FontStyles.Italic, width: 200f);
                // With a second button, the X moves left and the esc hint with it, and the extra
                // button takes the far position.
                OctButton(parent, "X", 1850f, 30.8f + dy, 54.1f, 53.6f, xs * 0.8f, 40.5f, click,
                    textColor: Orange, style: FontStyles.Bold, tip: closeTip);
                OctButton(parent, extra, 1915f, 30.8f + dy, 54.1f, 53.6f, xs * 0.8f, 40.5f, () => extraClick(),
                    textColor: Orange, style: FontStyles.Bold, tip: extraTip);
            }
        }

        /// <summary>
        /// The save form: name, category with a picker of used categories, and description.
        /// The handler gets the action ("save", "cancel", "cats" or "pick:" and a category) and
        /// the three texts.
        /// </summary>
        public static void ShowSave(string name, string cat, string desc, bool showCats,
            List<string> cats, Action<string, string, string, string> handler)
        {
            Begin(W, H, Plugin.SaveScale != null ? Plugin.SaveScale.Value : 100, sizeEntry: Plugin.SaveScale);
            Transform p = _content.transform;
            Title(p, "SAVE RECORDING", false);

            GuiInputField fName = null, fCat = null, fDesc = null;
            // The fields are assigned below before any button can be clicked, so the handler reads
            // all three.
            Action<string> go = delegate(string action) { handler(action, fName.text, fCat.text, fDesc.text); };

            CloseButton(p, delegate { go("cancel"); });

            float text = SizeFor("Recording Name", 261.1f), hint = SizeFor("Name your Recording", 289.2f, FontStyles.Italic);
            float button = SizeFor("CANCEL", 105.5f);

            Put(p, "Recording Name", text, White, 64.6f, 182f);
            // The name is limited to 40 characters, the description below to 400, and the category
            // field is left unlimited.
            fName = Field(p, name, "Name your Recording", 40, 31.4f, 206.7f, 1936.6f, 67.5f,
                false, Gold, hint, padLeft: 33f, drop: 1.2f);

            Put(p, "Category", text, White, 64.6f, 349f);
            bool multiCats = cats != null && cats.Count > 0;
            fCat = Field(p, cat, "Name here will appear in the fav tab of the build menu", 0,
                31.4f, 373.7f, 1855f, 67.5f, false, Gold, hint, padLeft: 33f, drop: 1.2f);
            BoxRef drop = OctButton(p, "", 1900.5f, 373.7f, 67.1f, 67.5f, text, 0, delegate { go("cats"); }, 0, null, FontStyles.Normal,
                "Pick one of the categories you already used.");
            // The arrow is rotated half a turn while the list is shown.
            Image arrow = Pic(drop.Rt, Art.Dropdown, 34.1f, 36f, 27, 28);
            if (showCats) arrow.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
            // The category button then stays dimmed and unclickable because ApplyFades below
            // receives multiCats as false.
            if (!multiCats) AddFade(drop.Rt.gameObject, NeedRecordings); // folding out with nothing to pick makes no sense

            Put(p, "Description", text, White, 64.6f, 515.2f, TextAlignmentOptions.Left);
            fDesc = Field(p, desc, "Description for the recording.", 400,
                31.4f, 540.7f, 1936.6f, 636.8f, true, Gold, hint, padLeft: 33f, drop: 1.2f);
            OctButton(p, "SAVE", 31.4f, 1211.3f, 1204.5f, 79.2f, button, 48.3f,
                delegate { go("save"); }, 0, null, FontStyles.Normal,
                "Saves the recording with this name, category and description.");
            OctButton(p, "CANCEL", 1242.8f, 1211.3f, 724.8f, 79.2f, button, 48.3f,
                delegate { go("cancel"); }, 0, null, FontStyles.Normal,
                "Closes this window without saving.");

            if (showCats && multiCats)
            {
                // At most five of the used categories, each its own button under the field.
                int rows = Mathf.Min(cats.Count, 5);
                BoxRef list = Box(p, 31.4f, 446f, 1855f, rows * 58f + 12f, Panel, Gold, true);
                for (int i = 0; i < rows; i++)
                {
                    // A fresh variable each pass, so every row's click reports its own category.
                    string pick = cats[i];
                    TMP_Text label = Put(OctButton(list.Rt, "", 8f, 6f + i * 58f, 1839f, 54f, hint, 0, delegate { handler("pick:" + pick, fName.text, fCat.text, fDesc.text); }).Rt,
                        pick, hint, White, 33f, 36f, TextAlignmentOptions.Left, FontStyles.Normal, false, 1780f);
                    // A long category ends in an ellipsis inside the 1780-wide label instead of
                    // running past the row.
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    label.textWrappingMode = TextWrappingModes.NoWrap;
                }
            }
            // Applies this window's fades at once, so the dimmed category button is disabled from
            // the first frame.
            ApplyFades(true, multiCats, false);
            // Focus starts in the name field only when no name was given.
            if (string.IsNullOrEmpty(name))
            {
                EventSystem.current?.SetSelectedGameObject(fName.gameObject);
                fName.ActivateInputField();
            }
        }

        /// <summary>A message with a title, body text and one or two buttons.</summary>
        public static void ShowMessage(string title, string text, string yes, string no, Action onYes, Action onNo)
        {
            Begin(560, 270, Plugin.MessageScale != null ? Plugin.MessageScale.Value : 100, sizeEntry: Plugin.MessageScale);
            Transform p = _content.transform;
            // The fixed 560 by 270 window in blueprint units: about 1018.2 by 490.9.
            float w = 560f / S, h = 270f / S;
            // The title's width target is 36 units per character, capped at the window width less
            // 160; a ten-character title aims at 360.
            float body = SizeFor("Recording Name", 261.1f), head = SizeFor(title, Mathf.Min(w - 160f, title.Length * 36f), FontStyles.Normal, true);
            // The title is no larger than 1.55 times the body size, so a short title does not grow
            // huge.
            Put(p, title, Mathf.Min(head, body * 1.55f), Gold, w * 0.5f, 92, TextAlignmentOptions.Center,
                norse: true, width: w);
            TMP_Text sub = Put(p, text, body * 0.9f, White, 70, 170, TextAlignmentOptions.TopLeft, norse: false, width: w - 140);
            sub.textWrappingMode = TextWrappingModes.Normal;
            // The body wraps inside the 140-unit margins and is given a 110-unit-high box just
            // below the title.
            sub.rectTransform.sizeDelta = new Vector2((w - 140) * GameUi.S, 110);
            sub.rectTransform.anchoredPosition = new Vector2((70f + (w - 140) * 0.5f) * GameUi.S, -137.5f);
            float button = SizeFor("CANCEL", 105.5f);
            if (string.IsNullOrEmpty(no))
                OctButton(p, yes, 60, h - 150, w - 120, 100, button, 62, delegate { onYes(); });
            else
            {
                // Two buttons share the width less the 60-unit sides and a 20-unit gap, each about
                // 439.1 wide; both sit 150 units above the bottom and are 100 high.
                float half = (w - 120 - 20) / 2f;
                OctButton(p, yes, 60, h - 150, half, 100, button, 62, delegate { onYes(); });
                OctButton(p, no, 80 + half, h - 150, half, 100, button, 62, delegate { onNo(); });
            }
        }

        /// <summary>Drags the window around inside its parent while enabled.</summary>
        internal sealed class WindowDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public static bool Enabled;
            public static Action<Vector2> Moved;
            private Vector2 _off;

            /// <summary>
            /// Converts the pointer into the parent's space measured from its centre, the same
            /// frame as the window's anchoredPosition; returns false without a rectangle parent or
            /// when the point cannot be converted.
            /// </summary>
            private bool Local(PointerEventData e, out Vector2 v)
            {
                RectTransform parent = transform.parent as RectTransform;
                v = Vector2.zero;
                if (parent == null) return false;
                Vector2 p;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, e.position, e.pressEventCamera, out p)) return false;
                v = p - parent.rect.center;
                return true;
            }

            public void OnPointerDown(PointerEventData e)
            {
                Vector2 p;
                if (!Enabled || !Local(e, out p)) return;
                // Remembering the offset from the pointer keeps the window from jumping to centre
                // on it when the drag starts.
                _off = ((RectTransform)transform).anchoredPosition - p;
            }

            public void OnDrag(PointerEventData e)
            {
                Vector2 p;
                if (!Enabled || !Local(e, out p)) return;
                RectTransform rt = (RectTransform)transform;
                Rect area = ParentRect;
                // Half the window's drawn size, scale included.
                float halfW = rt.sizeDelta.x * rt.localScale.x * 0.5f;
                float halfH = rt.sizeDelta.y * rt.localScale.y * 0.5f;
                Vector2 pos = p + _off;
                // kept wholly inside the parent where it fits
                pos.x = Mathf.Clamp(pos.x, area.xMin + halfW, Mathf.Max(area.xMin + halfW, area.xMax - halfW));
                pos.y = Mathf.Clamp(pos.y, area.yMin + halfH, Mathf.Max(area.yMin + halfH, area.yMax - halfH));
                rt.anchoredPosition = pos;
                if (Moved != null) Moved(pos);
            }
        }

        /// <summary>
        /// Reports the pointer's height in Area as a fraction while pressed or dragged; nothing
        /// happens until both Area and Set are assigned.
        /// </summary>
        internal sealed class VDrag : MonoBehaviour, IPointerDownHandler, IDragHandler
        {
            public RectTransform Area;
            public Action<float> Set;
            private void Go(PointerEventData e)
            {
                if (Area == null || Set == null) return;
                Vector2 p;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, e.position, e.pressEventCamera, out p)) return;
                // 0 at the top of the area, 1 at the bottom
                Set(Mathf.Clamp01(Mathf.InverseLerp(Area.rect.yMax, Area.rect.yMin, p.y)));
            }
            public void OnPointerDown(PointerEventData e) { Go(e); }
            public void OnDrag(PointerEventData e) { Go(e); }
        }

        /// <summary>
        /// The handle Box returns: the box's rectangle and its fill and border shapes, so callers
        /// can recolour them.
        /// </summary>
        internal sealed class BoxRef
        {
            public RectTransform Rt;
            public OctGraphic Fill, Border;
        }

        /// <summary>A horizontal press and drag across an area, reported as a fraction of its
        /// width.</summary>
        internal sealed class Drag : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
        {
            public RectTransform Area;
            public Action<float> Down, Move;
            public Action<bool> Up; // true when the pointer actually moved while held
            private Vector2 _from;
            private bool _moved, _on;

            /// <summary>
            /// 0 at the left edge of Area and 1 at the right, clamped; a point that cannot be
            /// converted gives 0. Area must be set.
            /// </summary>
            private float Frac(PointerEventData e)
            {
                Vector2 p;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, e.position, e.pressEventCamera, out p)) return 0f;
                return Mathf.Clamp01(Mathf.InverseLerp(Area.rect.xMin, Area.rect.xMax, p.x));
            }
            public void OnPointerDown(PointerEventData e)
            {
                _from = e.position; _moved = false; _on = true;
                if (Down != null) Down(Frac(e));
            }
            public void OnDrag(PointerEventData e)
            {
                if (!_on) return;
                // More than 4 pixels from the press point counts as moved, since 16 is 4 squared.
                if ((e.position - _from).sqrMagnitude > 16f) _moved = true; // not a shake of a few pixels
                if (Move != null) Move(Frac(e));
            }
            public void OnPointerUp(PointerEventData e)
            {
                // An up without a matching down here is ignored.
                if (!_on) return;
                _on = false;
                if (Up != null) Up(_moved);
            }
        }

        /// <summary>Runs Step on press and keeps repeating it while the button is held.</summary>
        internal sealed class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public Action Step;
            private bool _down;
            private float _next;

            public void OnPointerDown(PointerEventData e)
            {
                // A control dimmed through its canvas group does not start repeating.
                if (!Usable(this)) return;
                _down = true;
                if (Step != null) Step();
                // The first repeat follows after 0.4 seconds.
                _next = Time.unscaledTime + 0.4f;
            }
            public void OnPointerUp(PointerEventData e) { _down = false; }
            public void OnPointerExit(PointerEventData e) { _down = false; }
            /// <summary>
            /// Disabling the object stops the repeat, so a rebuilt or hidden window leaves nothing
            /// running.
            /// </summary>
            private void OnDisable() { _down = false; }

            private void Update()
            {
                if (!_down || Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + 0.05f; // repeats 20 times a second
                if (Step != null) Step();
            }
        }

        /// <summary>A control with a description shown while the pointer rests on it.</summary>
        internal sealed class HoverTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Text;
            public float Extra;
            /// <summary>
            /// Entering restarts the wait, so moving to another control waits the full delay again.
            /// </summary>
            public void OnPointerEnter(PointerEventData e) { _hover = this; _hoverSince = Time.unscaledTime; }
            /// <summary>
            /// Only the control that currently owns the hover clears it, so leaving one control
            /// after entering another does not hide the new one's tip.
            /// </summary>
            public void OnPointerExit(PointerEventData e) { if (_hover == this) { _hover = null; HideTip(); } }
            private void OnDisable() { if (_hover == this) { _hover = null; HideTip(); } }
        }

        /// <summary>
        /// A control faded by ApplyFades: its canvas group and the Need flags it requires.
        /// </summary>
        private sealed class FadeT { public CanvasGroup G; public int Needs; }

        /// <summary>
        /// Fills the parent less the given insets from the left, top, right and bottom edges.
        /// </summary>
        internal static void Stretch(RectTransform r, float l, float t, float rr, float b)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b);
            r.offsetMax = new Vector2(-rr, -t);
        }

        /// <summary>
        /// Anchors and pivot at the top-left, so y runs downward from the parent's top edge and is
        /// negated here; values are already in window units.
        /// </summary>
        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }
    }
}
