/*
 * Stand-in for TextMesh Pro (TMPro): a UI text that keeps what it is given, font assets and the
 * option enums. No text is laid out or drawn.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : Object
    {
    }

    public enum TextAlignmentOptions
    {
        MidlineLeft,
        Center,
        MidlineRight,
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
    }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;

        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }
    }

    public class TextMeshProUGUI : Graphic
    {
        public TMP_FontAsset font;
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public float characterSpacing;
        public bool enableVertexGradient;
        public VertexGradient colorGradient;
    }
}
