// Stand-in for the engine's canvas, texture and sprite types: plain state for the plug-in's UI code; not the real engine.

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (var t = transform.parentInternal; t != null; t = t.parentInternal)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c != null) top = c;
                }
                return top;
            }
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which brings the layout and geometry of every
        /// canvas up to date.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public int anisoLevel { get; set; } = 1;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// This stub ignores the format and mip-chain arguments and keeps only the size; Unity
        /// creates the texture with that pixel format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// The bytes are dropped in this stub; Unity copies them into the texture's pixel data.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
        /// <summary>
        /// Does nothing in this stub; Unity uploads the texture's pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public static class ImageConversion
    {
        // Takes the size from a PNG or JPEG header; the pixels are not kept.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G'
                && data[12] == 'I' && data[13] == 'H' && data[14] == 'D' && data[15] == 'R')
            {
                tex.width = BigEndian(data, 16, 4);
                tex.height = BigEndian(data, 20, 4);
                return true;
            }
            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                for (int i = 2; i + 9 < data.Length;)
                {
                    if (data[i] != 0xFF) return false;
                    int marker = data[i + 1], len = BigEndian(data, i + 2, 2);
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        tex.height = BigEndian(data, i + 5, 2);
                        tex.width = BigEndian(data, i + 7, 2);
                        return true;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | d[at + i];
            return v;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new() { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }
}
