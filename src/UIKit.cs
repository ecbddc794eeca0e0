using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Scoreboard
{
    // The few building blocks the board is made of. Everything is built from code: no prefab,
    // no asset bundle.
    internal static class UIKit
    {
        // Fonts found by ScoreboardUI.FindFont; null leaves TextMeshPro's default.
        internal static TMP_FontAsset? Font { get; set; }
        internal static TMP_FontAsset? BoldFont { get; set; }

        // One rounded-corner sprite per radius, made on first use.
        static readonly Dictionary<int, Sprite> rounded = new Dictionary<int, Sprite>();
        static Sprite? crown;

        internal static RectTransform Rect(Transform parent, string name)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            return rect;
        }

        internal static Image Box(Transform parent, Color color, int radius = 0, string name = "Box")
        {
            var img = Rect(parent, name).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            if (radius > 0)
            {
                // sliced, so the corners keep their radius at any size
                img.sprite = Rounded(radius);
                img.type = Image.Type.Sliced;
            }
            return img;
        }

        // An outer box in the border colour around an inner one in the fill colour. The outer
        // rect is the one to size and anchor; the inner image is returned for the content.
        internal static Image Bordered(Transform parent, Color fill, Color border, int radius, int width, string name)
        {
            var outer = Box(parent, border, radius, name);
            // The padding insets the inner box by width on every side.
            VL(outer, 0f, width, width, width, width, TextAnchor.UpperLeft, true, true);
            return Box(outer.transform, fill, Mathf.Max(0, radius - width), "Inner");
        }

        internal static void VL(Component target, float spacing = 0f, int pl = 0, int pr = 0, int pt = 0, int pb = 0,
                                TextAnchor align = TextAnchor.UpperLeft, bool expandWidth = true, bool expandHeight = false)
        {
            Layout(target.gameObject.AddComponent<VerticalLayoutGroup>(), spacing, pl, pr, pt, pb, align, expandWidth, expandHeight);
        }

        internal static void HL(Component target, float spacing = 0f, int pl = 0, int pr = 0, int pt = 0, int pb = 0,
                                TextAnchor align = TextAnchor.UpperLeft, bool expandWidth = false, bool expandHeight = false)
        {
            Layout(target.gameObject.AddComponent<HorizontalLayoutGroup>(), spacing, pl, pr, pt, pb, align, expandWidth, expandHeight);
        }

        static void Layout(HorizontalOrVerticalLayoutGroup g, float spacing, int pl, int pr, int pt, int pb,
                           TextAnchor align, bool expandWidth, bool expandHeight)
        {
            g.spacing = spacing;
            g.padding = new RectOffset(pl, pr, pt, pb);
            g.childAlignment = align;
            // Children are sized from their LayoutElements; the flags say whether they also stretch.
            g.childControlWidth = g.childControlHeight = true;
            g.childForceExpandWidth = expandWidth;
            g.childForceExpandHeight = expandHeight;
        }

        // -1 is LayoutElement's own "unset", so every value is passed straight through.
        internal static void LE(Component target, float minW, float prefW, float flexW, float minH, float prefH, float flexH)
        {
            var le = target.GetComponent<LayoutElement>();
            if (le == null) le = target.gameObject.AddComponent<LayoutElement>();
            le.minWidth = minW;
            le.preferredWidth = prefW;
            le.flexibleWidth = flexW;
            le.minHeight = minH;
            le.preferredHeight = prefH;
            le.flexibleHeight = flexH;
        }

        internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color, FontStyles style,
                                             TextAlignmentOptions align, string name)
        {
            var tmp = Rect(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            // Bold text takes the bold font, the rest the regular one; either stands in for the other.
            var font = (style & FontStyles.Bold) != 0 ? BoldFont ?? Font : Font ?? BoldFont;
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.fontStyle = style;
            tmp.alignment = align;
            tmp.raycastTarget = false;
            return tmp;
        }

        internal static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        internal static void Spacer(Transform parent, float flexW, float flexH)
        {
            LE(Rect(parent, "Spacer"), -1f, -1f, flexW, -1f, -1f, flexH);
        }

        // White, so an Image can tint it.
        internal static Sprite Crown()
        {
            if (crown != null) return crown;
            const int w = 36, h = 24, band = 8;
            float[] tips = { 5f, w / 2f, w - 5f };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // the band fills the bottom rows; above it each point narrows to its tip
                    float rise = (y + 0.5f - band) / (h - band);
                    bool on = y < band || tips.Any(t => Mathf.Abs(x + 0.5f - t) <= 5f * (1f - rise));
                    pixels[y * w + x] = new Color32(255, 255, 255, on ? (byte)255 : (byte)0);
                }
            crown = Sprite.Create(Texture(w, h, pixels), new UnityEngine.Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            return crown;
        }

        static Sprite Rounded(int radius)
        {
            if (rounded.TryGetValue(radius, out var sprite)) return sprite;
            // A corner on each side of a 2 px middle that the slicing stretches.
            int n = radius * 2 + 2;
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // distance from the pixel's centre to the middle square, softened over one pixel
                    float dx = Mathf.Max(0f, Mathf.Abs(x + 0.5f - n / 2f) - 1f);
                    float dy = Mathf.Max(0f, Mathf.Abs(y + 0.5f - n / 2f) - 1f);
                    float a = Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                    pixels[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            sprite = Sprite.Create(Texture(n, n, pixels), new UnityEngine.Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f, 0,
                                   SpriteMeshType.FullRect, new Vector4(radius, radius, radius, radius));
            rounded[radius] = sprite;
            return sprite;
        }

        static Texture2D Texture(int w, int h, Color32[] pixels)
        {
            var tex = new Texture2D(w, h);
            tex.SetPixels32(pixels);
            tex.Apply();
            return tex;
        }
    }
}
