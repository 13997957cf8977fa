/*
 * Parses the packaged seated pose through AssetBinaryReader in a fixed order: a header, a skin
 * name that must match, unique bone names, an Enter and a Loop track, the idle clip, bone and
 * rotation, then the exit clip with a subset of bones and their rotations. Any mismatch, bad
 * count, bad key time or trailing data throws InvalidDataException. Track.Sample interpolates one
 * track at a phase between 0 and 1 and can blend the result into an existing buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MikuGlider
{
    // Timed upper-body arm pose read from the packaged seated pose asset.
    internal sealed class SeatedArmProfile
    {
        internal const string EnterClip = "Glider Sitting";
        internal const string LoopClip = "Glider Sit Idle";

        internal sealed class Track
        {
            readonly float[] times;
            readonly Quaternion[,] rotations;
            internal Track(AssetBinaryReader reader, string clip, int boneCount)
            {
                // Each track carries its clip name, so tracks stored in the wrong order are
                // rejected.
                if (reader.ReadName(128) != clip) throw new InvalidDataException("Unexpected seated clip.");
                int keys = reader.ReadCount(2, 1024, "seated key count");
                // Checks the size before allocating: each key needs 4 bytes for the time plus 16
                // per bone, so 10 keys for 3 bones need 520 bytes. Long arithmetic keeps the
                // product from overflowing.
                reader.RequireRemaining(keys * (4L + 16L * boneCount));
                times = new float[keys]; rotations = new Quaternion[keys, boneCount];
                for (int key = 0; key < keys; key++)
                {
                    times[key] = reader.ReadFinite();
                    // Because && binds tighter than ||, this requires times that start at 0,
                    // strictly increase and end at 1. Together with at least two keys, every phase
                    // in [0, 1] lies between two keys.
                    if (key == 0 && times[key] != 0f || key > 0 && times[key] <= times[key - 1] || key == keys - 1 && times[key] != 1f) throw new InvalidDataException("Invalid seated key time.");
                    for (int bone = 0; bone < boneCount; bone++) rotations[key, bone] = reader.ReadRotation();
                }
            }
            internal void Sample(float phase, float share, Quaternion[] result)
            {
                // BinarySearch gives the exact index or the complement of the next larger key.
                int found = Array.BinarySearch(times, phase);
                if (found < 0) found = ~found;
                // Clamping guarantees a previous key. With times {0, 0.5, 1} and phase 0.25, found
                // is 1 and fraction 0.5. Phase 0 clamps to 1 with fraction 0.
                found = Mathf.Clamp(found, 1, times.Length - 1);
                float fraction = Mathf.InverseLerp(times[found - 1], times[found], phase);
                for (int bone = 0; bone < result.Length; bone++)
                {
                    Quaternion sample = Quaternion.Slerp(rotations[found - 1, bone], rotations[found, bone], fraction);
                    // A share of 1 or more overwrites the buffer, and a smaller share slerps the
                    // existing buffer toward the sample.
                    result[bone] = share >= 1f ? sample : Quaternion.Slerp(result[bone], sample, share);
                }
            }
        }
        internal readonly string[] Bones;
        internal readonly Track Enter, Loop;
        internal readonly string IdleClip, IdleBone;
        internal readonly Quaternion IdleRotation;
        internal readonly string ExitClip;
        internal readonly int[] ExitBones;
        internal readonly Quaternion[] ExitRotations;

        internal static bool IsSeatedClip(string name)
        {
            return name.StartsWith("Sit ", StringComparison.Ordinal) || name.StartsWith("Glider Sit", StringComparison.Ordinal);
        }

        SeatedArmProfile(AssetBinaryReader reader, string skin)
        {
            reader.ExpectHeader("MIKUSE01");
            if (reader.ReadName(128) != skin) throw new InvalidDataException("Seated pose rig differs from the skin.");
            Bones = new string[reader.ReadCount(1, 32, "seated bone count")];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Bones are later resolved by name, so duplicates are rejected.
            for (int i = 0; i < Bones.Length; i++) { Bones[i] = reader.ReadName(128); if (!seen.Add(Bones[i])) throw new InvalidDataException("Duplicate seated bone."); }
            Enter = new Track(reader, EnterClip, Bones.Length);
            Loop = new Track(reader, LoopClip, Bones.Length);
            IdleClip = reader.ReadName(128);
            IdleBone = reader.ReadName(128);
            IdleRotation = reader.ReadRotation();
            ExitClip = reader.ReadName(128);
            // Zero exit bones is allowed and leaves the exit rotations empty.
            ExitBones = new int[reader.ReadCount(0, Bones.Length, "seated exit bone count")];
            ExitRotations = new Quaternion[ExitBones.Length];
            seen.Clear();
            for (int i = 0; i < ExitBones.Length; i++)
            {
                string name = reader.ReadName(128);
                // Exit bones are stored as indices into Bones, and each must exist there and
                // appear only once.
                ExitBones[i] = Array.IndexOf(Bones, name);
                if (ExitBones[i] < 0 || !seen.Add(name)) throw new InvalidDataException("Invalid seated exit bone.");
                ExitRotations[i] = reader.ReadRotation();
            }
            // Trailing bytes after the last field are rejected.
            reader.RequireEnd();
        }

        internal static SeatedArmProfile Read(Stream stream, string skin)
        {
            // The reader is disposed whether or not parsing throws.
            using (var reader = new AssetBinaryReader(stream)) return new SeatedArmProfile(reader, skin);
        }
    }
}
