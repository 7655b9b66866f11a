// Stand-in for the Unity engine (UnityEngine): textures and sprites as plain pixel arrays.
namespace UnityEngine
{
    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height)
        {
            m_pixels = new Color[width * height];
            this.width = width;
            this.height = height;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                m_pixels[y * width + x] = color;
            }
        }

        // Coordinates outside the texture wrap or clamp by wrapMode.
        public Color GetPixel(int x, int y)
        {
            if (m_pixels.Length == 0)
            {
                return default;
            }
            return m_pixels[Wrap(y, height) * width + Wrap(x, width)];
        }

        // Pixels live on the CPU side only; nothing to upload.
        public void Apply()
        {
        }

        private int Wrap(int v, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp)
            {
                return Mathf.Clamp(v, 0, size - 1);
            }
            v %= size;
            return v < 0 ? v + size : v;
        }

        internal override void OnCloned()
        {
            m_pixels = (Color[])m_pixels.Clone();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot argument is ignored and no pivot is kept, unlike Unity, whose sprites store
        /// it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, textureRect = rect };
    }
}
