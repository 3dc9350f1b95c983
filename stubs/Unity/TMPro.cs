// Stand-in for TextMesh Pro (TMPro), as Unity ships it: text components keep their text and settings, plain data.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Superscript, Subscript and Highlight, which TextMesh Pro defines, are missing from this
    /// stub's FontStyles.
    /// </summary>
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        // A rough measure with no font: half the font size a character, the size a line.
        public Vector2 GetPreferredValues(string text)
        {
            var lines = (text ?? "").Split('\n');
            var longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            // For "Hello\nHi" at size 36 this gives 90 by 72. Rich-text tags count as characters
            // here, unlike in TextMesh Pro.
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
