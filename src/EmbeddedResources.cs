/*
 * Opens manifest resources in this assembly named prefix + "." + suffix and accepts only seekable,
 * non-empty streams no larger than a byte cap. Open treats a missing resource as an error, while
 * OpenOptional returns null for it. ReadText decodes a whole resource as strict UTF-8 and rejects
 * blank text.
 */
using System.IO;
using System.Reflection;
using System.Text;

namespace MikuGlider;

/// <summary>Bounds-checked embedded resource access.</summary>
sealed class EmbeddedResources
{
    readonly string prefix;

    internal EmbeddedResources(string prefix) { this.prefix = prefix; }

    internal Stream Open(string suffix, int maximumBytes) =>
        OpenOptional(suffix, maximumBytes) ?? throw new InvalidDataException("Missing embedded resource: " + prefix + "." + suffix);

    /// <summary>Returns null when the resource is absent; a present resource must still have a valid size.</summary>
    internal Stream OpenOptional(string suffix, int maximumBytes)
    {
        string name = prefix + "." + suffix;
        Stream stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        // A seekable stream is required because AssetBinaryReader checks Length and Position. A
        // rejected stream is disposed before the throw so its handle is released.
        if (stream.CanSeek && stream.Length > 0 && stream.Length <= maximumBytes) return stream;
        stream.Dispose();
        throw new InvalidDataException("Invalid embedded resource size: " + name);
    }

    internal string ReadText(string suffix, int maximumBytes)
    {
        using Stream stream = Open(suffix, maximumBytes);
        // A leading BOM is honoured and removed, and invalid UTF-8 throws because the encoding is
        // strict.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), true);
        string text = reader.ReadToEnd();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("The embedded resource is empty: " + suffix);
        return text;
    }
}
