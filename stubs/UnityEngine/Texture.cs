// Stand-in for Unity's Texture, Texture2D and Sprite and their enums: a texture keeps its size, format, mip chain,
// sampling settings and (after LoadImage or LoadRawTextureData) its raw pixel bytes. Nothing reaches a GPU.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal int m_Width, m_Height;

        public int width => m_Width;
        public int height => m_Height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        byte[] m_Data = Array.Empty<byte>();
        readonly bool m_MipChain;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            m_Width = width;
            m_Height = height;
            format = textureFormat;
            m_MipChain = mipChain;
            isDataSRGB = !linear;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public bool isDataSRGB { get; }
        public int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(m_Width, m_Height)))) : 1;

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            m_Width = width;
            m_Height = height;
            m_Data = Array.Empty<byte>();
            return true;
        }

        /// <summary>
        /// In this stub, updateMipmaps is ignored and no pixels are uploaded, and only
        /// makeNoLongerReadable has an effect. Unity uploads the pixels and, when updateMipmaps is
        /// true, rebuilds the mip levels from level 0.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            // Data of any length is stored here. Unity checks the length against the texture's
            // size, format and mip count, and throws when too little data is given.
            m_Data = (byte[])data.Clone();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's corner, as in Unity.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture is null) throw new ArgumentNullException(nameof(texture));
            return new Sprite
            {
                name = "",
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit
            };
        }
    }
}
