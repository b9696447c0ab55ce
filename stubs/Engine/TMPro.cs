// Stand-in for TextMeshPro (TMPro): text state, a simple fixed-advance layout (0.55 em per character, 1.2 em per line), input field.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount, spaceCount, wordCount, lineCount;
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0] } };
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        private TMP_FontAsset m_fontAsset;
        private Material m_sharedMaterial;
        private float m_fontSize = 36f;
        private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        private TextOverflowModes m_overflowMode;
        private TextWrappingModes m_wrapping = TextWrappingModes.Normal;
        private bool m_autoSize, m_richText = true;
        private Vector4 m_margin;
        private FontStyles m_fontStyle;
        private TMP_TextInfo m_textInfo;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value; Changed(); } }
        public void SetText(string sourceText) => text = sourceText;
        // Assigning a font takes its material, as TMP does.
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; if (value != null) m_sharedMaterial = value.material; Changed(); } }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial; set { m_sharedMaterial = value; SetMaterialDirty(); } }
        public override Material material { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; Changed(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public FontStyles fontStyle { get => m_fontStyle; set { m_fontStyle = value; Changed(); } }
        public TextAlignmentOptions alignment { get => m_alignment; set { m_alignment = value; Changed(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; Changed(); } }
        public TextWrappingModes textWrappingMode { get => m_wrapping; set { m_wrapping = value; Changed(); } }
        public bool enableAutoSizing { get => m_autoSize; set { m_autoSize = value; Changed(); } }
        public bool richText { get => m_richText; set { m_richText = value; Changed(); } }
        public Vector4 margin { get => m_margin; set { m_margin = value; Changed(); } }
        public bool isOrthographic { get; set; }
        // Never null; filled by ForceMeshUpdate or any geometry update while active.
        public TMP_TextInfo textInfo => m_textInfo ?? (m_textInfo = new TMP_TextInfo(this));
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        internal override UnityEngine.Object CloneShallow() { var copy = (TMP_Text)base.CloneShallow(); copy.m_textInfo = null; return copy; }
        private void Changed() { SetLayoutDirty(); SetVerticesDirty(); }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (ignoreActiveState || IsActive()) UpdateGeometry();
        }

        public Vector2 GetPreferredValues() => Measure(m_text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => Measure(m_text, width);
        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width);

        private float Size => m_autoSize ? fontSizeMax : m_fontSize;
        private bool Wraps => m_wrapping == TextWrappingModes.Normal || m_wrapping == TextWrappingModes.PreserveWhitespace;

        // Text as laid out: rich-text tags removed when richText is on.
        private string Visible(string source)
        {
            if (string.IsNullOrEmpty(source) || !m_richText) return source ?? "";
            var result = new StringBuilder(source.Length);
            for (int i = 0; i < source.Length; i++)
            {
                int close = source[i] == '<' ? source.IndexOf('>', i + 1) : -1;
                if (close > i + 1) { i = close; continue; }
                result.Append(source[i]);
            }
            return result.ToString();
        }

        // Characters per laid-out line: '\n' breaks lines, wrapping splits lines longer than width.
        private int[] Lines(string visible, float width)
        {
            float advance = Size * 0.55f;
            int perLine = Wraps && advance > 0f && width - m_margin.x - m_margin.z < float.MaxValue
                ? Math.Max(1, (int)((width - m_margin.x - m_margin.z) / advance)) : int.MaxValue;
            var lines = new System.Collections.Generic.List<int>();
            foreach (string line in visible.Split('\n'))
                for (int left = line.Length; ; left -= perLine) { lines.Add(Math.Min(left, perLine)); if (left <= perLine) break; }
            return lines.ToArray();
        }

        private Vector2 Measure(string source, float width)
        {
            string visible = Visible(source);
            if (visible.Length == 0) return Vector2.zero;
            int[] lines = Lines(visible, width);
            int longest = 0; foreach (int n in lines) longest = Math.Max(longest, n);
            return new Vector2(longest * Size * 0.55f + m_margin.x + m_margin.z, lines.Length * Size * 1.2f + m_margin.y + m_margin.w);
        }

        // One quad per non-white-space character, left to right from the top-left of the rect. Without a font nothing is shaped.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            TMP_TextInfo info = textInfo;
            string visible = m_fontAsset != null ? Visible(m_text) : "";
            Rect r = GetPixelAdjustedRect();
            int[] lines = visible.Length > 0 ? Lines(visible, r.width > 0f ? r.width : float.PositiveInfinity) : new int[0];
            float advance = Size * 0.55f, height = Size * 1.2f;
            int index = 0, spaces = 0, words = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                float y = r.yMax - m_margin.y - line * height;
                for (int c = 0; c < lines[line]; c++, index++)
                {
                    char ch = visible[index];
                    if (char.IsWhiteSpace(ch)) { if (ch == ' ') spaces++; continue; }
                    if (index == 0 || char.IsWhiteSpace(visible[index - 1])) words++;
                    float x = r.xMin + m_margin.x + c * advance;
                    int v = vh.currentVertCount;
                    vh.AddVert(new Vector3(x, y - height), color, Vector2.zero);
                    vh.AddVert(new Vector3(x, y), color, Vector2.zero);
                    vh.AddVert(new Vector3(x + advance, y), color, Vector2.zero);
                    vh.AddVert(new Vector3(x + advance, y - height), color, Vector2.zero);
                    vh.AddTriangle(v, v + 1, v + 2); vh.AddTriangle(v + 2, v + 3, v);
                }
                if (line < lines.Length - 1 && index < visible.Length && visible[index] == '\n') index++;
            }
            info.characterCount = visible.Length; info.spaceCount = spaces; info.wordCount = words; info.lineCount = lines.Length;
            var vertices = new Vector3[vh.currentVertCount];
            var vertex = new UIVertex();
            for (int i = 0; i < vertices.Length; i++) { vh.PopulateUIVertex(ref vertex, i); vertices[i] = vertex.position; }
            info.meshInfo[0] = new TMP_MeshInfo { vertexCount = vertices.Length, vertices = vertices };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Focused while its GameObject is EventSystem.current's selection; text changes fire onValueChanged, losing focus fires onEndEdit.
    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        private string m_Text = "";
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);
        private void SetText(string value, bool notify)
        {
            if (m_Text == value) return;
            value = value ?? "";
            m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
            UpdateLabel();
            if (notify) onValueChanged.Invoke(m_Text);
        }
        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public void ActivateInputField() => Select();
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (isFocused) EventSystem.current.SetSelectedGameObject(null);
        }
        // A left press focuses the field whatever its navigation mode.
        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); onSelect.Invoke(m_Text); }
        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            onEndEdit.Invoke(m_Text);
            onDeselect.Invoke(m_Text);
        }
        protected override void OnEnable() { base.OnEnable(); UpdateLabel(); }
        internal override UnityEngine.Object CloneShallow()
        {
            var copy = (TMP_InputField)base.CloneShallow();
            copy.onValueChanged = new OnChangeEvent(); copy.onEndEdit = new SubmitEvent(); copy.onSubmit = new SubmitEvent();
            copy.onSelect = new SelectionEvent(); copy.onDeselect = new SelectionEvent();
            return copy;
        }
    }
}
