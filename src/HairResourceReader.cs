/*
 * Parses the animated-hair resource in one forward pass: header, bone table, exactly four clips in
 * the fixed order of ClipNames, then a check for trailing data. Every bone's parent comes before
 * it, so a consumer can resolve the hierarchy in index order. The parsed arrays are handed to
 * HairAnimationData unchanged.
 */
using System.IO;

namespace MikuGlider;

/// <summary>Decodes the native animated-hair resource into bone names, transforms, and frame rotations.</summary>
static class HairResourceReader
{
    internal const int MaximumBytes = 4 * 1024 * 1024;
    static readonly string[] ClipNames = { "Hair_IdleSway", "Hair_Unfold", "Hair_GlideLoop", "Hair_Fold" };

    internal static HairAnimationData Read(Stream stream)
    {
        // Disposing the reader leaves the stream open because AssetBinaryReader passes leaveOpen,
        // so the caller still disposes the stream.
        using (var reader = new AssetBinaryReader(stream))
        {
            reader.ExpectHeader("MIKUHR01");
            int bones = reader.ReadCount(1, 256, "hair bone count");
            int[] parents = new int[bones];
            string[] names = new string[bones];
            UnityEngine.Vector3[] positions = new UnityEngine.Vector3[bones];
            UnityEngine.Vector3[] scales = new UnityEngine.Vector3[bones];
            UnityEngine.Quaternion[] rotations = new UnityEngine.Quaternion[bones];
            for (int bone = 0; bone < bones; bone++)
            {
                int parent = reader.ReadInt32();
                // The parent must be -1 for a root or an earlier index. For example, bone 0 can
                // only have -1 and bone 3 can have -1 through 2, which rules out cycles and
                // forward references.
                if (parent < -1 || parent >= bone) throw new InvalidDataException("Invalid hair bone hierarchy.");
                parents[bone] = parent;
                names[bone] = reader.ReadName(160);
                positions[bone] = reader.ReadVector3();
                rotations[bone] = reader.ReadRotation();
                scales[bone] = reader.ReadVector3();
                // Zero or negative scale on any axis is rejected.
                if (scales[bone].x <= 0f || scales[bone].y <= 0f || scales[bone].z <= 0f)
                    throw new InvalidDataException("Invalid hair bone scale.");
            }
            // The stored clip count must equal ClipNames.Length (4), and each clip is then matched
            // to its expected name in order.
            reader.ReadCount(ClipNames.Length, ClipNames.Length, "hair clip count");
            var clips = new HairAnimationClip[ClipNames.Length];
            for (int index = 0; index < clips.Length; index++)
                clips[index] = ReadClip(reader, ClipNames[index], bones);
            reader.RequireEnd();
            return new HairAnimationData(parents, names, positions, scales, rotations, clips);
        }
    }

    static HairAnimationClip ReadClip(AssetBinaryReader reader, string expectedName, int boneCount)
    {
        if (reader.ReadName(160) != expectedName) throw new InvalidDataException("Unexpected hair clip; expected " + expectedName + ".");
        // At least two frames are required, and no more than 300.
        int frames = reader.ReadCount(2, 300, "hair frame count");
        float frameRate = reader.ReadFinite();
        if (frameRate < 1f || frameRate > 120f) throw new InvalidDataException("Invalid hair animation frame rate.");
        // Each rotation is four floats, or 16 bytes. The product is computed in long and checked
        // before allocation; the largest case, 300 × 256 × 16, is 1,228,800 bytes.
        reader.RequireRemaining(frames * boneCount * 16L);
        var rotations = new UnityEngine.Quaternion[frames][];
        for (int frame = 0; frame < rotations.Length; frame++)
        {
            rotations[frame] = new UnityEngine.Quaternion[boneCount];
            // Rotations are stored frame-major: all bones for frame 0, then all bones for frame 1.
            for (int bone = 0; bone < boneCount; bone++) rotations[frame][bone] = reader.ReadRotation();
        }
        return new HairAnimationClip(rotations, frameRate);
    }
}
