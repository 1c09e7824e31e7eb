// Stand-in for TextMesh Pro (TMPro) (the engine can't be had here): texts are kept as strings and measured from their length.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    // Bits 1, 2, 4: left, centre, right; 0x100 top, 0x200 middle, 0x400 bottom, 0x800 baseline, 0x1000 midline.
    public enum TextAlignmentOptions
    {
        TopLeft = 257, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, BottomRight = 1028, BaselineLeft = 2049, BaselineRight = 2052, MidlineLeft = 4097, Midline = 4098
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : UnityEngine.Object { }

    public struct TMP_LineInfo { public float baseline, ascender, descender; }
    public struct TMP_CharacterInfo { public Vector3 bottomLeft, topRight; }
    public class TMP_TextInfo
    {
        public int characterCount, lineCount;
        public TMP_LineInfo[] lineInfo;
        public TMP_CharacterInfo[] characterInfo;
    }

    // Glyphs are half the font size wide (bold a little more), lines 1.2 times the size apart;
    // the layout is worked out afresh whenever it is read.
    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public bool richText = true, enableAutoSizing;
        /// <summary>
        /// None of these spacings, nor the auto-sizing flag, change the layout worked out below,
        /// unlike TextMesh Pro.
        /// </summary>
        public float characterSpacing, wordSpacing, lineSpacing, paragraphSpacing;
        public Vector4 margin;

        float Adv => fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.55f : 0.5f);
        // The text as shown: rich text tags taken out.
        internal string Shown(string s) => richText ? Regex.Replace(s ?? "", "<[^>]*>", "") : s ?? "";
        List<string> Lines(string s, float width)
        {
            var r = new List<string>();
            foreach (var para in Shown(s).Split('\n'))
            {
                string line = null;
                foreach (var w in para.Split(' '))
                {
                    string t = line == null ? w : line + " " + w;
                    if (line != null && textWrappingMode != TextWrappingModes.NoWrap && width > 0f && t.Length * Adv > width) { r.Add(line); line = w; }
                    else line = t;
                }
                r.Add(line);
            }
            return r;
        }
        /// <summary>
        /// The height argument is not used, and no margin is taken off the width.
        /// </summary>
        public Vector2 GetPreferredValues(string s, float width = 0f, float height = 0f)
        {
            var l = Lines(s, width);
            int n = 0;
            foreach (var x in l) n = Math.Max(n, x.Length);
            return new Vector2(n * Adv, l.Count * fontSize * 1.2f);
        }
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        /// <summary>
        /// Margins only narrow the wrapping width and never shift the lines. Baseline and midline
        /// alignments fall through to vertical centring, so they place text as middle alignment
        /// does rather than as TextMesh Pro does.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                var r = rectTransform.rect;
                var lines = Lines(text, r.width - margin.x - margin.z);
                int a = (int)alignment;
                float lh = fontSize * 1.2f, h = lines.Count * lh;
                float top = (a & 0x100) != 0 ? r.yMax : (a & 0x400) != 0 ? r.yMin + h : r.center.y + h * 0.5f;
                var info = new TMP_TextInfo { lineCount = lines.Count, lineInfo = new TMP_LineInfo[lines.Count] };
                var chars = new List<TMP_CharacterInfo>();
                for (int i = 0; i < lines.Count; i++)
                {
                    float w = lines[i].Length * Adv, b = top - i * lh - fontSize * 0.9f;
                    float x = (a & 1) != 0 ? r.xMin : (a & 4) != 0 ? r.xMax - w : r.center.x - w * 0.5f;
                    info.lineInfo[i] = new TMP_LineInfo { baseline = b, ascender = b + fontSize * 0.9f, descender = b - fontSize * 0.3f };
                    for (int j = 0; j < lines[i].Length; j++)
                        chars.Add(new TMP_CharacterInfo { bottomLeft = new Vector3(x + Adv * j, b), topRight = new Vector3(x + Adv * (j + 1), b + fontSize * 0.7f) });
                }
                info.characterInfo = chars.ToArray();
                info.characterCount = chars.Count;
                return info;
            }
        }
        // The ink of all lines.
        public Bounds textBounds
        {
            get
            {
                var info = textInfo;
                if (info.characterCount == 0) return new Bounds(rectTransform.rect.center, Vector3.zero);
                var b = new Bounds(info.characterInfo[0].bottomLeft, Vector3.zero);
                foreach (var c in info.characterInfo) { b.Encapsulate(c.bottomLeft); b.Encapsulate(c.topRight); }
                return b;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Focus follows the event system's selection; the host's typing comes in through StandIn.Ui.Type.
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum CharacterValidation { None, Digit, Integer, Decimal }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public CharacterValidation characterValidation;
        public LineType lineType;
        public bool richText = true, customCaretColor;
        public float caretBlinkRate = 0.85f;
        public int caretWidth = 1;
        public Color caretColor, selectionColor;
        public SubmitEvent onSubmit = new SubmitEvent(), onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string m_Text = "";
        [NonSerialized] bool _focus, _all;

        public bool isFocused => _focus;
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == m_Text) return;
                m_Text = value;
                if (textComponent) textComponent.text = value;
                if (placeholder) placeholder.enabled = value.Length == 0;
                onValueChanged.Invoke(value);
            }
        }

        // Activating selects the field and all of its text, so the first key typed replaces it.
        public void ActivateInputField()
        {
            var es = EventSystem.current;
            if (es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
            if (!_focus) { _focus = true; _all = true; }
        }
        public void DeactivateInputField()
        {
            if (!_focus) return;
            _focus = _all = false;
            onEndEdit.Invoke(m_Text);
        }
        internal override void Selected(bool on) { if (on) ActivateInputField(); else DeactivateInputField(); }
        public override void OnPointerDown(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left && IsInteractable()) ActivateInputField(); }
        public void OnPointerClick(PointerEventData e) { } // the field takes its own click: it doesn't reach the objects under it
        void OnDisable() => _focus = _all = false;

        // Keys typed by the host: "\b" deletes, "\n" submits a single-line field.
        internal void Type(string s)
        {
            ActivateInputField();
            foreach (char c in s)
            {
                if (c == '\n' && lineType != LineType.MultiLineNewline) { onSubmit.Invoke(m_Text); DeactivateInputField(); return; }
                // There is no caret or partial selection: text is only appended at the end, and
                // backspace removes the last character.
                string t = _all ? "" : m_Text;
                if (c == '\b') t = t.Length > 0 ? t.Substring(0, t.Length - 1) : t;
                else if (Valid(t, c)) t += c;
                else continue;
                _all = false;
                text = t;
            }
        }
        bool Valid(string t, char c)
        {
            if (characterLimit > 0 && t.Length >= characterLimit) return false;
            // A minus sign is accepted only as the first character.
            bool sign = c == '-' && t.Length == 0;
            switch (characterValidation)
            {
                case CharacterValidation.Digit: return char.IsDigit(c);
                case CharacterValidation.Integer: return char.IsDigit(c) || sign;
                // Only one decimal separator is allowed, and either '.' or ',' counts as that one.
                case CharacterValidation.Decimal: return char.IsDigit(c) || sign || (c == '.' || c == ',') && t.IndexOfAny(new[] { '.', ',' }) < 0;
                default: return true;
            }
        }
    }
}
