/*
 * Feeds hand-built byte streams to the resource readers and checks both what they return and which
 * malformed inputs they refuse. Small builders put each format together from typed parts, so a
 * case changes one field and leaves the rest valid, and Rejects then expects InvalidDataException
 * for each. Reads of resources built into the assembly show that the shipped files pass the same
 * rules. The private texture header check is reached by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class ResourceReaderTests
{
    // Writes a header (byte[]), names (length-prefixed UTF-8), ints, floats, vectors, quaternions and nested parts.
    static byte[] Bytes(params object[] parts)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        void Write(object part)
        {
            // The boxed type picks the encoding, so 0 writes a four-byte int and 0f a float;
            // vectors and quaternions become their floats in order, and any other type writes
            // nothing.
            switch (part)
            {
                case byte[] raw: writer.Write(raw); break;
                case string name: var utf8 = Encoding.UTF8.GetBytes(name); writer.Write(utf8.Length); writer.Write(utf8); break;
                case int value: writer.Write(value); break;
                case float value: writer.Write(value); break;
                case Vector3 v: Write(new object[] { v.x, v.y, v.z }); break;
                case Quaternion q: Write(new object[] { q.x, q.y, q.z, q.w }); break;
                case System.Collections.IEnumerable list: foreach (var item in list) Write(item); break;
            }
        }
        foreach (var part in parts) Write(part);
        return stream.ToArray();
    }

    static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);
    /// <summary>
    /// A positive change appends that many zero bytes and a negative one cuts them off, so Tail(x,
    /// -4) drops the last four.
    /// </summary>
    static byte[] Tail(byte[] bytes, int change) => change > 0 ? [.. bytes, .. new byte[change]] : bytes[..^-change];
    static T Read<T>(Func<Stream, T> read, byte[] bytes) => read(new MemoryStream(bytes));
    static void Rejects<T>(Func<Stream, T> read, params byte[][] files)
    {
        // Assert.Throws demands exactly InvalidDataException, so cases that end in
        // EndOfStreamException are checked on their own further down.
        foreach (var file in files) Assert.Throws<InvalidDataException>(() => Read(read, file));
    }

    // One mesh of three vertices (weights w0 on bone 0, w1 on bone1) and the given triangle indices.
    static object[] MeshBody(string name = "body", int poses = 2, float w0 = .75f, float w1 = .25f, int bone1 = 1, int[] indices = null, int vertices = 3)
    {
        float[] identity = [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
        // Each vertex is position, normal, two UV floats, four weights and four int bone indices;
        // the declared vertex count may differ from the three records actually written.
        var vertex = new object[] { Vector3.zero, Vector3.up, .5f, .5f, w0, w1, 0f, 0f, 0, bone1, 0, 0 };
        indices ??= [0, 1, 2];
        // Order: name, vertex count, one submesh, pose count, that many 4×4 matrices, the vertex
        // records, then the index count and the indices.
        return [name, vertices, 1, poses, Repeat(identity, poses), Repeat(vertex, 3), indices.Length, indices];
    }

    static object[] Repeat(object item, int count) => Array.ConvertAll(new object[count], _ => item);

    static byte[] MeshFile(params object[][] meshes) => Bytes(Ascii("MIKUMSH1"), meshes.Length, meshes);

    [Fact]
    public void MeshReaderRejectsBadHeaderCountsWeightsIndicesAndTrailingBytes()
    {
        var meshes = Read(MeshResourceReader.Read, MeshFile(MeshBody()));
        Assert.Equal("body", Assert.Single(meshes).Name);
        Assert.Equal(2, meshes[0].BindPoses.Length);
        Assert.Equal(.25f, meshes[0].Weights[2].weight1);
        Assert.Equal([0, 1, 2], meshes[0].Submeshes[0]);
        // Unskinned meshes keep no weights; their four weights must all be zero.
        Assert.Null(Read(MeshResourceReader.Read, MeshFile(MeshBody(poses: 0, w0: 0, w1: 0, bone1: 0))).Single().Weights);
        // In order: wrong magic, zero meshes, weights summing to .75, bone index 2 with only two
        // poses, weights outside zero to one, NaN, a weight on an unskinned mesh, index 3 past
        // three vertices, an index count not a multiple of three, no indices, a vertex count over
        // the limit, names differing only by case, one trailing byte.
        Rejects(MeshResourceReader.Read,
            Bytes(Ascii("MIKUMSH2"), 1, MeshBody()),
            Bytes(Ascii("MIKUMSH1"), 0),
            MeshFile(MeshBody(w0: .5f)),
            MeshFile(MeshBody(w0: 1, w1: 0, bone1: 2)),
            MeshFile(MeshBody(w0: 1.25f, w1: -.25f)),
            MeshFile(MeshBody(w0: float.NaN)),
            MeshFile(MeshBody(poses: 0, w0: 1, w1: 0, bone1: 0)),
            MeshFile(MeshBody(indices: [0, 1, 3])),
            MeshFile(MeshBody(indices: [0, 1])),
            MeshFile(MeshBody(indices: [])),
            MeshFile(MeshBody(vertices: 250001)),
            MeshFile(MeshBody("Body"), MeshBody("body")),
            Tail(MeshFile(MeshBody()), 1));
        // Counts larger than the data fail before anything is allocated; so does a cut-off file.
        Assert.Throws<EndOfStreamException>(() => Read(MeshResourceReader.Read, MeshFile(MeshBody(vertices: 200000))));
        // Cutting four bytes removes the last index, so the read runs out of data.
        Assert.Throws<EndOfStreamException>(() => Read(MeshResourceReader.Read, Tail(MeshFile(MeshBody()), -4)));
    }

    static readonly string[] HairClips = ["Hair_IdleSway", "Hair_Unfold", "Hair_GlideLoop", "Hair_Fold"];

    /// <summary>
    /// Two bones follow the magic, each with parent, name, position, rotation and scale; each clip
    /// then has a name, a frame count, a rate and frames × 2 rotations, one per bone per frame.
    /// </summary>
    static byte[] Hair(int parent1 = 0, float scale = 1, string[] clips = null, int frames = 2, float rate = 30, float w = 1) =>
        Bytes(Ascii("MIKUHR01"), 2,
            -1, "hair_0", new Vector3(0, 0, -.1f), Quaternion.identity, Vector3.one,
            parent1, "hair_1", new Vector3(0, -.2f, 0), Quaternion.identity, new Vector3(scale, 1, 1),
            (clips ?? HairClips).Length,
            Array.ConvertAll(clips ?? HairClips, clip => new object[] { clip, frames, rate, Repeat(new Quaternion(0, 0, 0, w), frames * 2) }));

    [Fact]
    public void HairReaderRejectsBadHierarchyScalesClipsRatesRotationsAndTrailingBytes()
    {
        var hair = Read(HairResourceReader.Read, Hair());
        Assert.Equal([-1, 0], hair.Parents);
        Assert.Equal("hair_1", hair.Names[1]);
        using (var shipped = typeof(EmbeddedResources).Assembly.GetManifestResourceStream("MikuGlider.Hair"))
            Assert.Equal(2, HairResourceReader.Read(shipped).Parents.Length);
        // A bone that is its own parent, a parent below -1, zero scale, clips out of their fixed
        // order, a missing clip, a single frame, rates .5 and 121, a rotation that is not unit
        // length, a trailing byte.
        Rejects(HairResourceReader.Read,
            Hair(parent1: 1),
            Hair(parent1: -2),
            Hair(scale: 0),
            Hair(clips: ["Hair_IdleSway", "Hair_GlideLoop", "Hair_Unfold", "Hair_Fold"]),
            Hair(clips: HairClips[..3]),
            Hair(frames: 1),
            Hair(rate: .5f),
            Hair(rate: 121),
            Hair(w: .9f),
            Tail(Hair(), 1));
    }

    static byte[] Seated(string skin = "MikuGlider", string second = "b", float[] times = null, string enter = SeatedArmProfile.EnterClip, string exit = "b", int exits = 1)
    {
        // Each enter key stores bone a unrotated and bone b turned 90 × t degrees about z, so b
        // goes 0°, 45°, 90° across the default times.
        times ??= [0, .5f, 1];
        return Bytes(Ascii("MIKUSE01"), skin, 2, "a", second,
            enter, times.Length, Array.ConvertAll(times, t => new object[] { t, Quaternion.identity, Quaternion.Euler(0, 0, 90 * t) }),
            SeatedArmProfile.LoopClip, 2, 0f, Quaternion.identity, Quaternion.identity, 1f, Quaternion.identity, Quaternion.identity,
            "Glider Idle", "joint_Wrist_R", Quaternion.identity, "Glider Stand Up", exits, exit, Quaternion.identity);
    }

    [Fact]
    public void SeatedProfileRejectsOtherRigDuplicateBonesBadKeyTimesClipsExitBonesAndTrailingBytes()
    {
        var profile = Read(s => SeatedArmProfile.Read(s, "MikuGlider"), Seated());
        Assert.Equal([1], profile.ExitBones);
        // The idle bone need not be a seated bone. Sampling interpolates between keys and holds the ends.
        Assert.Equal("joint_Wrist_R", profile.IdleBone);
        var pose = new Quaternion[2];
        profile.Enter.Sample(.75f, 1, pose);
        // At .75, halfway between the keys at .5 (45°) and 1 (90°), the angle is 67.5°.
        Assert.Equal(67.5f, Quaternion.Angle(Quaternion.identity, pose[1]), 2);
        profile.Enter.Sample(3, 1, pose);
        Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, pose[1]), 2);
        pose[1] = Quaternion.identity;
        // With .5 as the second argument and pose[1] reset to identity, the result lands halfway
        // to the sampled 90°, at 45°.
        profile.Enter.Sample(1, .5f, pose);
        Assert.Equal(45f, Quaternion.Angle(Quaternion.identity, pose[1]), 2);
        using (var shipped = typeof(EmbeddedResources).Assembly.GetManifestResourceStream("MikuGliderV2.SeatedPose"))
            Assert.Throws<InvalidDataException>(() => SeatedArmProfile.Read(shipped, "MikuGlider"));
        // Another skin, a repeated bone name, a first key after 0, a last key before 1, a repeated
        // time, the loop clip in place of the enter clip, an exit that is not a seated bone, three
        // exits with only one written, a trailing byte.
        Rejects(s => SeatedArmProfile.Read(s, "MikuGlider"),
            Seated(skin: "MikuGliderV2"),
            Seated(second: "a"),
            Seated(times: [.1f, 1]),
            Seated(times: [0, .5f]),
            Seated(times: [0, .5f, .5f, 1]),
            Seated(enter: SeatedArmProfile.LoopClip),
            Seated(exit: "joint_Wrist_R"),
            Seated(exits: 3),
            Tail(Seated(), 1));
    }

    /// <summary>
    /// Bodies of odd length get one zero pad byte, since body.Length &amp; 1 is 1 for them.
    /// </summary>
    static byte[] Chunk(string id, byte[] body) => [.. Ascii(id), .. BitConverter.GetBytes(body.Length), .. body, .. new byte[body.Length & 1]];
    /// <summary>
    /// A PCM format chunk whose byte rate and block align follow from channels and rate; extra
    /// makes it longer than 16 bytes.
    /// </summary>
    static byte[] Format(short channels = 1, int rate = 48000, int extra = 0) =>
        Chunk("fmt ", [.. BitConverter.GetBytes((short)1), .. BitConverter.GetBytes(channels), .. BitConverter.GetBytes(rate),
            .. BitConverter.GetBytes(rate * channels * 2), .. BitConverter.GetBytes((short)(channels * 2)), .. BitConverter.GetBytes((short)16), .. new byte[extra]]);
    /// <summary>
    /// Four little-endian 16-bit samples; scaled by 1/32768, the most negative maps to exactly -1
    /// and the largest to just under 1.
    /// </summary>
    static readonly byte[] Samples = Chunk("data", [0x00, 0x80, 0x00, 0x40, 0x00, 0x00, 0xff, 0x7f]);
    static byte[] Wave(params byte[][] chunks)
    {
        byte[] body = [.. Ascii("WAVE"), .. chunks.SelectMany(c => c)];
        return [.. Ascii("RIFF"), .. BitConverter.GetBytes(body.Length), .. body];
    }

    [Fact]
    public void WaveReaderAcceptsOnlyMono48kPcm16AndRejectsBrokenChunks()
    {
        // Unknown chunks (odd ones padded) and longer format chunks are skipped.
        var wave = Read(MonoPcmWave.Read, Wave(Format(extra: 2), Chunk("LIST", new byte[5]), Samples));
        Assert.Equal([-1f, .5f, 0f, 32767 / 32768f], wave.Samples);
        using (var shipped = typeof(EmbeddedResources).Assembly.GetManifestResourceStream("MikuGlider.Audio.DalekExterminate"))
            Assert.Equal(480, MonoPcmWave.Read(shipped).Samples.Length);
        var badSize = Wave(Format(), Samples);
        // Byte 4 is the low byte of the RIFF size, which then no longer matches the bytes that
        // follow.
        badSize[4]++;
        var pastEnd = Wave(Format(), Samples);
        // The sample chunk is the last 16 bytes, so ^12 is the low byte of its size field and the
        // chunk now claims one byte past the end.
        pastEnd[^12]++;
        // Also refused: stereo, 44.1 kHz, no format chunk, no data chunk, a three-byte data chunk,
        // two data chunks, and a file cut to 43 of its 52 bytes.
        Rejects(MonoPcmWave.Read,
            badSize,
            pastEnd,
            Wave(Format(channels: 2), Samples),
            Wave(Format(rate: 44100), Samples),
            Wave(Chunk("LIST", new byte[16]), Samples),
            Wave(Format(), Chunk("LIST", new byte[8])),
            Wave(Format(), Chunk("data", new byte[3]), Chunk("LIST", new byte[8])),
            Wave(Format(), Samples, Samples),
            Wave(Format(), Samples)[..43]);
        // A stream that cannot seek is refused even though its bytes are valid.
        Assert.Throws<InvalidDataException>(() => MonoPcmWave.Read(new ForwardOnly(Wave(Format(), Samples))));
    }

    sealed class ForwardOnly(byte[] data) : MemoryStream(data)
    {
        public override bool CanSeek => false;
    }

    [Fact]
    public void EmbeddedResourcesEnforceMissingOptionalAndSizeRules()
    {
        var skin = new EmbeddedResources("MikuGlider");
        long length;
        // The optional open gives the resource's real length, which then works as an exact limit:
        // equal passes, one less throws.
        using (var stream = skin.OpenOptional("Definition", 1 << 20)) length = stream.Length;
        skin.Open("Definition", (int)length).Dispose();
        Assert.Throws<InvalidDataException>(() => skin.Open("Definition", (int)length - 1));
        Assert.Throws<InvalidDataException>(() => skin.OpenOptional("Definition", 0));
        // A missing optional resource gives null; a missing required one throws with the full
        // prefixed name in its message.
        Assert.Null(new EmbeddedResources("MikuGliderV3").OpenOptional("SeatedPose", 1024));
        Assert.Contains("MikuGliderV3.SeatedPose", Assert.Throws<InvalidDataException>(() => new EmbeddedResources("MikuGliderV3").Open("SeatedPose", 1024)).Message);
        Assert.StartsWith("{", skin.ReadText("Definition", 1024));
        // Text must be valid UTF-8: a PNG read as text throws rather than being patched up.
        Assert.Throws<DecoderFallbackException>(() => skin.ReadText("Texture.Icon", 1024));
    }

    [Fact]
    public void TextureReaderChecksHeaderSizeAndPixelBudget()
    {
        var resources = new EmbeddedResources("MikuGlider");
        long pixels = 0;
        // The counter adds each texture's pixels: 4 for the 2×2 body, then 4 more for the icon,
        // making 8.
        var body = TextureResourceReader.Read(resources, "body-albedo", "BodyAlbedo", true, ref pixels);
        var icon = TextureResourceReader.Read(resources, "icon", "Icon", false, ref pixels);
        Assert.Equal(8, pixels);
        Assert.Equal((2, 2, FilterMode.Trilinear, 8, TextureWrapMode.Clamp, false), (body.width, body.height, body.filterMode, body.anisoLevel, body.wrapMode, body.isDataSRGB));
        Assert.Equal((FilterMode.Bilinear, 1, 1, true), (icon.filterMode, icon.anisoLevel, icon.mipmapCount, icon.isDataSRGB));
        Assert.True(body.mipmapCount > 1);
        UnityEngine.Object.Destroy(body);
        UnityEngine.Object.Destroy(icon);
        // Three below the 32 Mi budget, the icon's 4 pixels go one over, so it is refused.
        pixels = 32L * 1024 * 1024 - 3;
        Assert.Throws<InvalidDataException>(() => TextureResourceReader.Read(resources, "icon", "Icon", false, ref pixels));
        pixels = 0;
        Assert.Throws<InvalidDataException>(() => TextureResourceReader.Read(resources, "missing", "Missing", false, ref pixels));
        // The header check is private; it runs on the whole file before anything is decoded.
        var validate = typeof(TextureResourceReader).GetMethod("ValidateHeader", BindingFlags.NonPublic | BindingFlags.Static);
        byte[] png;
        using (var stream = typeof(EmbeddedResources).Assembly.GetManifestResourceStream("MikuGlider.Texture.Icon"))
            png = new BinaryReader(stream).ReadBytes((int)stream.Length);
        validate.Invoke(null, [png, "icon"]);
        // Each case alters one header byte; reflection wraps what the method throws, so its
        // InnerException is checked.
        foreach (var (offset, value) in new[] { (0, 0x88), (7, 0), (11, 14), (15, 0x53) })
        {
            var broken = (byte[])png.Clone();
            broken[offset] = (byte)value;
            Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, [broken, "icon"])).InnerException);
        }
        // A file of only 32 bytes is refused as well.
        Assert.IsType<InvalidDataException>(Assert.Throws<TargetInvocationException>(() => validate.Invoke(null, [png[..32], "icon"])).InnerException);
    }
}
