// Stand-in for TextMeshPro (TMPro): a text component that holds its settings and measures its
// text from the text's length and the font size, wrapping to a width when one is given.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right, MidlineRight, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : UnityEngine.Object
    {
        // The glyphs this font has.
        public string Characters = "";
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => Characters.IndexOf(character) >= 0;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        // A glyph is half as wide as the font size, bold a tenth wider; a line is 1.2 sizes high.
        private const float Advance = 0.5f, LineHeight = 1.2f;

        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public virtual Vector4 margin { get; set; }
        public Color32 outlineColor { get; set; }
        public float outlineWidth { get; set; }

        private float GlyphWidth => fontSize * Advance * ((fontStyle & FontStyles.Bold) != 0 ? 1.1f : 1f);

        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = (value ?? "").Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * GlyphWidth, lines.Length * fontSize * LineHeight);
        }

        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            Vector2 single = GetPreferredValues(value);
            if (width <= 0f || single.x <= width) return single;
            int perLine = Math.Max(1, (int)(width / GlyphWidth));
            int rows = 0;
            foreach (string line in (value ?? "").Split('\n')) rows += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return new Vector2(width, rows * fontSize * LineHeight);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
