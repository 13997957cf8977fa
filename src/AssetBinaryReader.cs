/*
 * Wraps a stream in a BinaryReader whose reads reject bad data: a short read, an out-of-range
 * count, invalid UTF-8, a non-finite float or a non-unit quaternion throws InvalidDataException or
 * EndOfStreamException instead of returning a value. Length checks use BaseStream.Length and
 * Position, so the stream must be seekable. Parsers call the typed reads in file order and finish
 * with RequireEnd.
 */
using System;
using System.IO;
using UnityEngine;

namespace MikuGlider;

/// <summary>Bounds-checked binary access for the mod's mesh/animation assets.</summary>
sealed class AssetBinaryReader : BinaryReader
{
    /// <summary>
    /// No BOM is emitted, and throwOnInvalidBytes is true, so malformed UTF-8 in a name throws
    /// instead of becoming replacement characters.
    /// </summary>
    static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
    /// <summary>
    /// leaveOpen is true, so disposing the reader leaves the stream open and the caller still owns
    /// it.
    /// </summary>
    internal AssetBinaryReader(Stream stream) : base(stream, Utf8, true) { }

    internal void ExpectHeader(string expected)
    {
        // Reads exactly as many bytes as the expected text has characters and compares them as
        // ASCII; "MIKUHR01" consumes 8 bytes.
        if (System.Text.Encoding.ASCII.GetString(ReadExactly(expected.Length)) != expected)
            throw new InvalidDataException("Unsupported embedded asset header; expected " + expected + ".");
    }

    internal byte[] ReadExactly(int length)
    {
        // The remaining-length check runs before ReadBytes, so a corrupt length throws before any
        // buffer is allocated.
        RequireRemaining(length);
        byte[] value = ReadBytes(length);
        if (value.Length != length) throw new EndOfStreamException("Truncated embedded asset.");
        return value;
    }

    internal int ReadCount(int minimum, int maximum, string field)
    {
        int value = ReadInt32();
        // Both bounds are inclusive, and a negative count fails the minimum check.
        if (value < minimum || value > maximum) throw new InvalidDataException("Embedded asset " + field + " is outside the supported range.");
        return value;
    }

    internal string ReadName(int maximumBytes = 128)
    {
        int length = ReadCount(1, maximumBytes, "name length");
        // The strict encoder throws on invalid byte sequences; the result must also be non-blank
        // and free of NUL characters.
        string name = Utf8.GetString(ReadExactly(length));
        if (string.IsNullOrWhiteSpace(name) || name.IndexOf('\0') >= 0) throw new InvalidDataException("Invalid embedded asset name.");
        return name;
    }

    internal float ReadFinite()
    {
        float value = ReadSingle();
        if (float.IsNaN(value) || float.IsInfinity(value))
            throw new InvalidDataException("Non-finite coordinate, rotation or weight in embedded asset.");
        return value;
    }

    internal Vector3 ReadVector3() => new(ReadFinite(), ReadFinite(), ReadFinite());
    internal Vector2 ReadVector2() => new(ReadFinite(), ReadFinite());
    internal Quaternion ReadRotation()
    {
        Quaternion value = new(ReadFinite(), ReadFinite(), ReadFinite(), ReadFinite());
        // Only near-unit quaternions pass: x²+y²+z²+w² must be within 0.001 of 1. The value is
        // then normalized to remove that small drift.
        if (Math.Abs(value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w - 1f) > 0.001f)
            throw new InvalidDataException("Invalid embedded animation quaternion.");
        return value.normalized;
    }

    internal Matrix4x4 ReadMatrix()
    {
        var value = new Matrix4x4();
        // Row-major order: 16 floats in total, starting with row 0, columns 0 to 3.
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
                value[row, column] = ReadFinite();
        return value;
    }

    internal void RequireRemaining(long length)
    {
        // A negative length counts as truncation, as does any length beyond the bytes left after
        // Position.
        if (length < 0 || length > BaseStream.Length - BaseStream.Position)
            throw new EndOfStreamException("Truncated embedded asset.");
    }

    internal void RequireEnd()
    {
        // Runs after the last field so that a stream with extra bytes is rejected rather than
        // partly read.
        if (BaseStream.Position != BaseStream.Length)
            throw new InvalidDataException("Unexpected trailing data in embedded asset.");
    }
}
