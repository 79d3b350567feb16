// Stand-in for Unity's UI graphics (Graphic, MaskableGraphic, Image, RawImage, Text): they hold what they show, nothing is drawn; Text estimates its preferred size from characters x font size.
using System;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }

        float fill = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        // A legacy-font glyph averages about half the font size in width; a line is about 1.15 font sizes high.
        const float CharWidth = 0.5f, BoldCharWidth = 0.55f, LineHeight = 1.15f;
        static readonly Regex RichTag = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public string text { get => content; set => content = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; } = FontStyle.Normal;
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; } = HorizontalWrapMode.Wrap;
        public VerticalWrapMode verticalOverflow { get; set; } = VerticalWrapMode.Truncate;
        public float lineSpacing { get; set; } = 1f;
        public bool supportRichText { get; set; } = true;

        string content = "";

        /// <summary>
        /// Unity measures with the font's text generator. Here the width is the character count of
        /// the longest line, after rich tags are stripped, times GlyphWidth. For example,
        /// "Hello\nWorld!" at size 14 gives 6 × 7 = 42.
        /// </summary>
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in Lines()) longest = Math.Max(longest, line.Length);
                return longest * GlyphWidth;
            }
        }

        /// <summary>
        /// The lines are wrapped at the rect's width only when Wrap is set and that width is
        /// positive. For example, two unwrapped lines at size 14 give 2 × 14 × 1.15 = 32.2.
        /// </summary>
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f;
                bool wrap = horizontalOverflow == HorizontalWrapMode.Wrap && width > 0f;
                int lines = 0;
                foreach (var line in Lines()) lines += wrap ? WrappedLineCount(line, width) : 1;
                return lines * fontSize * LineHeight * lineSpacing;
            }
        }

        float GlyphWidth => fontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? BoldCharWidth : CharWidth);

        string[] Lines()
        {
            if (content.Length == 0) return Array.Empty<string>();
            string shown = supportRichText ? RichTag.Replace(content, "") : content;
            return shown.Replace("\r", "").Split('\n');
        }

        // Greedy word wrap on estimated glyph widths; a word wider than the line breaks across lines.
        int WrappedLineCount(string line, float width)
        {
            int perLine = Math.Max(1, (int)(width / GlyphWidth));
            int lines = 1, used = 0;
            foreach (var word in line.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need <= perLine)
                {
                    used = need;
                    continue;
                }
                if (used > 0) lines++;
                lines += Math.Max(0, (word.Length - 1) / perLine);
                used = word.Length % perLine == 0 && word.Length > 0 ? perLine : word.Length % perLine;
            }
            return lines;
        }
    }
}
