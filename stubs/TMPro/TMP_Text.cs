// Stand-in for TextMesh Pro (TMPro): text components, font assets, style sheets; they hold their values, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
    public enum TextAlignmentOptions {
        TopLeft,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        MidlineLeft,
        MidlineRight,
        CaplineLeft
    }

    public enum TextOverflowModes {
        Overflow,
        Ellipsis
    }

    [Flags]
    public enum FontStyles {
        Bold = 1
    }

    public partial class TMP_Asset : ScriptableObject {
        public Material material;
    }

    public partial class TMP_FontAsset : TMP_Asset {
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
    }

    public partial class TMP_Character { }

    public partial class TMP_Style {
        public string name { get; set; }
        public string styleOpeningDefinition { get; set; }
        public string styleClosingDefinition { get; set; }
    }

    public partial class TMP_StyleSheet : ScriptableObject {
        private List<TMP_Style> m_StyleList = new List<TMP_Style>();
    }

    public partial class TMP_Settings : ScriptableObject {
        public static TMP_StyleSheet defaultStyleSheet { get; set; }
    }

    public abstract partial class TMP_Text : MaskableGraphic {
        // The one font the stand-in has loaded, made before the first text component exists.
        internal static readonly TMP_FontAsset StandInFont;

        static TMP_Text() {
            StandInFont = NewStandInFont();
        }

        private static TMP_FontAsset NewStandInFont() {
            TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = "StandIn SDF";
            font.material = new Material((Shader)null) { name = "StandIn SDF Material" };
            return font;
        }

        // The stand-in's size estimate: each character is half the font size wide, each line 1.2 font sizes high.
        internal const float CharWidth = 0.5f;
        internal const float LineHeight = 1.2f;

        /// <summary>
        /// Any text between '&lt;' and '&gt;' is stripped before measuring, whereas TextMesh Pro
        /// removes only tags it recognises and shows any other bracketed text as written.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; } = StandInFont;
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }

        public Vector2 GetPreferredValues(string text) {
            return Measure(text, 0f);
        }

        /// <summary>
        /// The height is ignored, and the width is used only while word wrapping is on. TextMesh
        /// Pro, by contrast, lays the text out inside the given width and height.
        /// </summary>
        public Vector2 GetPreferredValues(string text, float width, float height) {
            return Measure(text, enableWordWrapping ? width : 0f);
        }

        // Widest line and the line count, lines broken at '\n' and, when wrapWidth > 0, between words.
        private Vector2 Measure(string value, float wrapWidth) {
            if (string.IsNullOrEmpty(value)) return Vector2.zero;
            float charWidth = fontSize * CharWidth;
            float widest = 0f;
            int lines = 0;
            foreach (string paragraph in Tags.Replace(value, "").Replace("\r", "").Split('\n')) {
                float line = 0f;
                lines++;
                foreach (string word in paragraph.Split(' ')) {
                    float wordWidth = word.Length * charWidth;
                    float next = line > 0f ? line + charWidth + wordWidth : wordWidth;
                    if (wrapWidth > 0f && line > 0f && next > wrapWidth) {
                        widest = Mathf.Max(widest, line);
                        lines++;
                        line = wordWidth;
                    } else {
                        line = next;
                    }
                }
                widest = Mathf.Max(widest, line);
            }
            return new Vector2(widest, lines * fontSize * LineHeight);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
