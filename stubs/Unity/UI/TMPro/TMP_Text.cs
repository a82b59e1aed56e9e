// Stand-in for TextMeshPro (TMPro): text components keep their text and style; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0, Bold = 0x1, Italic = 0x2, Underline = 0x4, LowerCase = 0x8, UpperCase = 0x10,
        SmallCaps = 0x20, Strikethrough = 0x40, Superscript = 0x80, Subscript = 0x100, Highlight = 0x200,
    }

    public enum FontWeight
    {
        Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108, TopFlush = 0x110, TopGeoAligned = 0x120,
        Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208, Flush = 0x210, CenterGeoAligned = 0x220,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408, BottomFlush = 0x410, BottomGeoAligned = 0x420,
        BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804, BaselineJustified = 0x808, BaselineFlush = 0x810, BaselineGeoAligned = 0x820,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004, MidlineJustified = 0x1008, MidlineFlush = 0x1010, MidlineGeoAligned = 0x1020,
        CaplineLeft = 0x2001, Capline = 0x2002, CaplineRight = 0x2004, CaplineJustified = 0x2008, CaplineFlush = 0x2010, CaplineGeoAligned = 0x2020,
        Converted = 0xFFFF,
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        // Every text component ever made, in creation order; the console screen scans it.
        internal static readonly List<TMP_Text> s_All = new();
        internal bool m_Registered;

        [SerializeField] protected string m_text = string.Empty;
        [SerializeField] float m_FontSize = 36f;

        protected TMP_Text() { Register(); }

        internal static void Reset() { lock (s_All) s_All.RemoveAll(t => t.m_Destroyed); }

        internal void Register()
        {
            if (m_Registered) return;
            m_Registered = true;
            lock (s_All)
            {
                // The list is pruned of destroyed components only when its count is a multiple of
                // 1024 (1024, 2048, ...), so it can hold dead entries in between; TMPro itself
                // keeps no such list.
                if (s_All.Count >= 1024 && (s_All.Count & 1023) == 0) s_All.RemoveAll(t => t.m_Destroyed);
                s_All.Add(this);
            }
        }

        protected override void Awake() { base.Awake(); Register(); }

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? string.Empty;
        }

        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public float fontSize { get => m_FontSize; set => m_FontSize = value; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public Vector4 margin { get; set; }
        public bool richText { get; set; } = true;

        // A rough measure (half an em per character, 1.2 em per line), wrapped at width when it is positive.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            string plain = richText ? StripTags(text) : text;
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            float widest = 0f;
            int lines = 0;
            foreach (var line in plain.Split('\n'))
            {
                float w = line.Length * charWidth;
                int wrapped = width > 0f && enableWordWrapping ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
                widest = Math.Max(widest, width > 0f && enableWordWrapping ? Math.Min(w, width) : w);
                lines += wrapped;
            }
            return new Vector2(widest + margin.x + margin.z, lines * lineHeight + margin.y + margin.w);
        }

        /// <summary>
        /// Any run of 1 to 64 characters in angle brackets counts as a tag here, so "1 &lt;2&gt; 3"
        /// measures as "1  3"; TextMeshPro shows text it cannot parse as a tag, so measures of such
        /// strings differ.
        /// </summary>
        static readonly Regex s_Tags = new(@"<[^<>]{1,64}>", RegexOptions.Compiled);
        internal static string StripTags(string s) => s_Tags.Replace(s, "");
    }

    public class TextMeshProUGUI : TMP_Text { }

    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text
    {
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public new Renderer renderer => GetComponent<Renderer>();
    }
}
