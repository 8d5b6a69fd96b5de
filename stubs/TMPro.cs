// Stand-in for TextMesh Pro (TMPro), which can't be had here. Only the members RunCard calls. Text is
// kept, not drawn; with no font atlas, sizes are worked out from the character count.
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true, richText = true, enableAutoSizing;
        public TextOverflowModes overflowMode;

        // About 0.55 of the font size a character (0.6 in bold), on one line 1.2 of the size high.
        public UnityEngine.Vector2 GetPreferredValues(string text)
        {
            float perChar = (fontStyle & FontStyles.Bold) != 0 ? 0.6f : 0.55f;
            return new UnityEngine.Vector2((text ?? "").Length * fontSize * perChar, fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
