// Stand-in for Unity's UI (UnityEngine.UI) and TextMeshPro (TMPro): the components only hold
// their values. Nothing is laid out or drawn, so a host reads the screen from the object tree.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        /// <summary>
        /// Unity turns the Transform into a RectTransform when a Graphic is added; this stub does
        /// not, so this cast throws on an object made without typeof(RectTransform).
        /// </summary>
        public RectTransform rectTransform { get { return (RectTransform)transform; } }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }

        public Sprite? sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1f, preferredWidth = -1f, flexibleWidth = -1f;
        public float minHeight = -1f, preferredHeight = -1f, flexibleHeight = -1f;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;
    }

    public class Slider : MonoBehaviour
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        /// <summary>
        /// These are plain fields: value is neither clamped to the range nor rounded under
        /// wholeNumbers, as it is in Unity's Slider.
        /// </summary>
        public float minValue, maxValue = 1f, value;
        public bool wholeNumbers;
        public Direction direction;
    }
}

namespace TMPro
{
    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, UpperCase = 16 }

    public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft, Midline, MidlineRight }

    public class TMP_FontAsset : Object
    {
        // The glyphs in the font's atlas.
        public string characters = "";

        public bool HasCharacter(char character) { return characters.IndexOf(character) >= 0; }
    }

    public static class TMP_Settings
    {
        // TextMeshPro's own font is not part of this stand-in.
        public static TMP_FontAsset? defaultFontAsset { get { return null; } }
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f, characterSpacing;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TMP_FontAsset? font;
    }
}
