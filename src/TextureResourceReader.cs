/*
 * Loads an embedded PNG resource into a Texture2D after checking its byte size, PNG signature and
 * IHDR dimensions against fixed limits. A running pixel total passed by ref caps the combined size
 * of all textures read with it. Decoding goes through ImageConversion.LoadImage, resolved once by
 * reflection into a delegate. If decoding fails or the decoded size differs from the header, the
 * texture is destroyed and the error is rethrown.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MikuGlider
{
    internal static class TextureResourceReader
    {
        private const int MaximumBytes = 32 * 1024 * 1024;
        private const int MaximumDimension = 4096;
        private const long MaximumTotalPixels = 32L * 1024 * 1024;

        internal static Texture2D Read(
            EmbeddedResources resources,
            string name,
            string resourceSuffix,
            bool linear,
            ref long totalPixels)
        {
            byte[] png;
            using (var stream = resources.Open(
                "Texture." + resourceSuffix,
                MaximumBytes))
            using (var reader = new AssetBinaryReader(stream))
                png = reader.ReadExactly(checked((int)stream.Length));
            ValidateHeader(png, name);
            // Width and height sit big-endian at offsets 16 and 20, after the 8-byte signature and
            // the IHDR length and type fields.
            uint width = ReadBigEndianUInt32(png, 16);
            uint height = ReadBigEndianUInt32(png, 20);
            if (width == 0 || height == 0 ||
                width > MaximumDimension || height > MaximumDimension)
                throw new InvalidDataException(
                    "Embedded texture dimensions exceed the limit: " + name);
            // checked makes an overflow throw instead of wrapping. The total is updated before the
            // limit check, so a texture that goes over the limit still counts. E.g. two 4096 by
            // 4096 textures add 16,777,216 each and reach the 33,554,432 limit exactly, and a
            // third one throws.
            totalPixels = checked(totalPixels + (long)width * height);
            if (totalPixels > MaximumTotalPixels)
                throw new InvalidDataException(
                    "Embedded textures exceed the total pixel limit.");
            // Only the texture named icon is created without mipmaps, which also gives it bilinear
            // filtering and an aniso level of 1.
            bool mipmaps = name != "icon";
            var texture = new Texture2D(
                2,
                2,
                TextureFormat.RGBA32,
                mipmaps,
                linear)
            {
                name = name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
                filterMode = mipmaps
                    ? FilterMode.Trilinear
                    : FilterMode.Bilinear,
                anisoLevel = mipmaps ? 8 : 1,
                wrapMode = TextureWrapMode.Clamp
            };
            try
            {
                // Passing false for markNonReadable keeps the pixel data readable on the CPU.
                if (!LoadImage(texture, png, false) ||
                    texture.width != width ||
                    texture.height != height)
                    throw new InvalidDataException(
                        "Failed to decode embedded texture: " + name);
                return texture;
            }
            catch
            {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }

        private static void ValidateHeader(byte[] png, string name)
        {
            // 33 bytes covers the 8-byte signature, the IHDR length and type, its 13 data bytes
            // and its 4-byte CRC.
            if (png.Length < 33 ||
                png[0] != 137 ||
                png[1] != 80 ||
                png[2] != 78 ||
                png[3] != 71 ||
                png[4] != 13 ||
                png[5] != 10 ||
                png[6] != 26 ||
                png[7] != 10 ||
                ReadBigEndianUInt32(png, 8) != 13 ||
                png[12] != (byte)'I' ||
                png[13] != (byte)'H' ||
                png[14] != (byte)'D' ||
                png[15] != (byte)'R')
                throw new InvalidDataException(
                    "Embedded texture is not a PNG with an IHDR header: " + name);
        }

        private static uint ReadBigEndianUInt32(byte[] bytes, int offset) =>
            ((uint)bytes[offset] << 24) |
            ((uint)bytes[offset + 1] << 16) |
            ((uint)bytes[offset + 2] << 8) |
            bytes[offset + 3];

        /// <summary>
        /// The loader is resolved during static initialization. If the module or method is missing,
        /// the failure shows up as a type initialization exception on first use.
        /// </summary>
        private static readonly Func<Texture2D, byte[], bool, bool> LoadImage =
            ResolveImageLoader();

        private static Func<Texture2D, byte[], bool, bool> ResolveImageLoader()
        {
            var owner = Type.GetType(
                "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule",
                true);
            var method = owner.GetMethod(
                "LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (method == null)
                throw new MissingMethodException(
                    owner.FullName,
                    "LoadImage(Texture2D, byte[], bool)");
            return (Func<Texture2D, byte[], bool, bool>)Delegate.CreateDelegate(
                typeof(Func<Texture2D, byte[], bool, bool>),
                method);
        }
    }
}
