/*
 * Stand-in for the engine's assets and UI components: textures keep their pixels, sprites their
 * texture and rect, and the UI image, text and font types hold what is set on them.
 */
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public sealed class Texture2D : Object
    {
        private Color32[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here. Unity builds the texture in that
        /// format, with mipmaps when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>
        /// Any array length is accepted here, whereas Unity rejects one of the wrong length.
        /// </summary>
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// The body is empty here. In Unity this call uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot and pixelsPerUnit arguments are ignored here, whereas Unity's sprite keeps
        /// them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect };
    }

    public sealed class Material : Object { }
}

namespace UnityEngine.UI
{
    public sealed class Image : MonoBehaviour
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }
        public enum Origin360 { Bottom = 0, Right = 1, Top = 2, Left = 3 }

        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Top = 258, Center = 514 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }
    public enum TextOverflowModes { Overflow = 0 }

    public sealed class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public bool raycastTarget { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
    }

    public sealed class TextMeshProUGUI : TMP_Text { }
}
