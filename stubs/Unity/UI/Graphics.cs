// Stand-in for Unity's uGUI: Graphic, Image and Text keep what is set on them (nothing is drawn). Text estimates its
// preferred size from the character count.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }

    public partial class Font : Object
    {
        public Font(string name) { this.name = name; }
    }

    public sealed partial class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// Only the texture's name is kept; the rect, pivot and pixelsPerUnit are dropped, whereas
        /// Unity's sprite carries them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { name = texture != null ? texture.name : "" };
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
        public Canvas canvas => GetComponentInParent<Canvas>(true);
    }

    public abstract partial class MaskableGraphic : Graphic { }

    public partial class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public partial class Text : MaskableGraphic
    {
        public Font font { get; set; }
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }

        // About half an em per character and 1.15 em per line.
        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in (text ?? "").Split('\n')) longest = Mathf.Max(longest, line.Length);
                return longest * fontSize * 0.5f;
            }
        }

        public float preferredHeight => (text ?? "").Split('\n').Length * fontSize * 1.15f;
    }
}
