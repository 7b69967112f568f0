// Stand-in for Unity's UI and TextMesh Pro components: plain objects that keep what they are given.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Canvas canvas
        {
            get
            {
                for (Transform at = transform; at != null; at = at.parent)
                    if (at.GetComponent<Canvas>() is Canvas found) return found;
                return null;
            }
        }
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        /// <summary>
        /// Stored as given, whereas Unity's Image clamps fillAmount into the range 0 to 1.
        /// </summary>
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
        public bool useGraphicAlpha { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 14f;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public bool extraPadding { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
}
