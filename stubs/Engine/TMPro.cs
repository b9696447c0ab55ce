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
        TopLeft = 257, Top = 258, TopRight = 260,
        Center = 514, CenterGeoAligned = 544,
        MidlineLeft = 4097,
    }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public struct TMP_MeshInfo
    {
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo() };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        protected string m_text = "";
        private TMP_FontAsset m_fontAsset;
        private float m_fontSize = 36f;
        private TextAlignmentOptions m_alignment = TextAlignmentOptions.TopLeft;
        private TextOverflowModes m_overflowMode;
        private TextWrappingModes m_wrapping = TextWrappingModes.Normal;
        private bool m_autoSize, m_richText = true;
        private Vector4 m_margin;

        public string text { get => m_text; set { if (m_text == value) return; m_text = value; SetVerticesDirty(); } }
        // Assigning a font takes its material, as TMP does.
        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; if (value != null) fontSharedMaterial = value.material; SetVerticesDirty(); } }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get => m_fontSize; set { if (m_fontSize == value) return; m_fontSize = value; SetVerticesDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get => m_alignment; set { m_alignment = value; SetVerticesDirty(); } }
        public TextOverflowModes overflowMode { get => m_overflowMode; set { m_overflowMode = value; SetVerticesDirty(); } }
        public TextWrappingModes textWrappingMode { get => m_wrapping; set { m_wrapping = value; SetVerticesDirty(); } }
        public bool enableAutoSizing { get => m_autoSize; set { m_autoSize = value; SetVerticesDirty(); } }
        public bool richText { get => m_richText; set { m_richText = value; SetVerticesDirty(); } }
        public Vector4 margin { get => m_margin; set { m_margin = value; SetVerticesDirty(); } }
        public bool isOrthographic { get; set; }
        // Filled by ForceMeshUpdate or any geometry update while active.
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();

        public void ForceMeshUpdate(bool ignoreActiveState = false)
        {
            if (ignoreActiveState || IsActive()) UpdateGeometry();
        }

        public Vector2 GetPreferredValues(string text) => Measure(text, float.PositiveInfinity);

        private float Size => m_autoSize ? fontSizeMax : m_fontSize;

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
            int perLine = m_wrapping == TextWrappingModes.Normal && advance > 0f && width - m_margin.x - m_margin.z < float.MaxValue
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
            string visible = m_fontAsset != null ? Visible(m_text) : "";
            Rect r = GetPixelAdjustedRect();
            int[] lines = visible.Length > 0 ? Lines(visible, r.width > 0f ? r.width : float.PositiveInfinity) : new int[0];
            float advance = Size * 0.55f, height = Size * 1.2f;
            int index = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                float y = r.yMax - m_margin.y - line * height;
                for (int c = 0; c < lines[line]; c++, index++)
                {
                    if (char.IsWhiteSpace(visible[index])) continue;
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
            textInfo.characterCount = visible.Length;
            textInfo.meshInfo[0] = new TMP_MeshInfo { vertexCount = vh.currentVertCount };
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Focused while its GameObject is EventSystem.current's selection; text changes fire onValueChanged and show in textComponent.
    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        private string m_Text = "";
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public string text
        {
            get => m_Text;
            set
            {
                if (m_Text == value) return;
                value = value ?? "";
                m_Text = characterLimit > 0 && value.Length > characterLimit ? value.Substring(0, characterLimit) : value;
                UpdateLabel();
                onValueChanged.Invoke(m_Text);
            }
        }
        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = m_Text.Length == 0;
        }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
    }
}
