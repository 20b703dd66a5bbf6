// Stand-in for TextMeshPro (TMPro): the text values are stored; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        Left = 0x201,
    }

    public enum TextWrappingModes
    {
        NoWrap,
    }

    public class TMP_Text : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
