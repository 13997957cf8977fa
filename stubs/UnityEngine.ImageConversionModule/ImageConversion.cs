// Stand-in for Unity's ImageConversion (assembly UnityEngine.ImageConversionModule): LoadImage decodes PNG (or any
// format StbImageSharp reads) to RGBA, resizes the texture to the image and stores its pixels; false when undecodable.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) throw new ArgumentNullException(nameof(data));
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || !tex.Reinitialize(image.Width, image.Height)) return false;
            // Unity's rows run bottom to top; stb decodes top to bottom.
            int row = image.Width * 4;
            var pixels = new byte[image.Data.Length];
            for (int y = 0; y < image.Height; y++)
                Buffer.BlockCopy(image.Data, y * row, pixels, (image.Height - 1 - y) * row, row);
            tex.LoadRawTextureData(pixels);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}
