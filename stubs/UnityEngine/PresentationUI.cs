// Stand-in for Unity's UI: canvases, rect transforms, fonts and the UnityEngine.UI components. Plain data,
// nothing is laid out on a real screen or drawn; the host reads the texts of active Text components.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // The lower-left and upper-right corners relative to the anchors, as in Unity.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }

        // Size of the rectangle: the anchors' share of the parent's size plus sizeDelta. Outside a
        // RectTransform parent the parent is the screen.
        internal Vector2 Size
        {
            get
            {
                var p = parent as RectTransform;
                Vector2 ps = p ? p.Size : new Vector2(Screen.width, Screen.height);
                return new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * ps.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * ps.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var s = Size;
            float x0 = -pivot.x * s.x, y0 = -pivot.y * s.y, x1 = x0 + s.x, y1 = y0 + s.y;
            fourCornersArray[0] = TransformPoint(new Vector3(x0, y0, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(x0, y1, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(x1, y1, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(x1, y0, 0f));
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Font : Object
    {
        // Names the first of the asked fonts; there is no font file behind it.
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleCenter = 4, LowerCenter = 7 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Overflow = 1 }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        // Unity gives every Graphic a RectTransform; here it replaces a plain Transform when first asked for.
        public RectTransform rectTransform => transform as RectTransform ?? (RectTransform)gameObject.AddComponent(typeof(RectTransform));
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        /// <summary>
        /// Defaults to 0, which Unity names Truncate; this enum names only Overflow.
        /// </summary>
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class Mask : Behaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            readonly List<Action> _listeners = new List<Action>();
            public void AddListener(Action call) => _listeners.Add(call);
            /// <summary>
            /// Runs only when called from code: this stub has no pointer input, so neither clicks
            /// nor interactable trigger or block it, and listeners cannot be removed because
            /// Unity's RemoveListener is absent.
            /// </summary>
            public void Invoke() { foreach (var l in _listeners.ToArray()) l(); }
        }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color disabledColor { get; set; }
        internal static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
        };
    }

    public class CanvasScaler : Behaviour
    {
        /// <summary>
        /// Defaults to 0, which Unity names ConstantPixelSize; this enum names only
        /// ScaleWithScreenSize.
        /// </summary>
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
        public enum ScaleMode { ScaleWithScreenSize = 1 }
    }

    public class GraphicRaycaster : Behaviour { }
}
