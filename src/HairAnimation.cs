/*
 * Holds per-bone rest data and per-state rotation clips for a bone hierarchy, and samples a bone's
 * rotation at a given time. HairAnimationData keeps parallel arrays indexed by bone and hands out
 * one clip per state value; HairAnimationClip.Sample turns a time into a frame position and slerps
 * between the two neighbouring frames.
 */
using UnityEngine;

namespace MikuGlider
{
    internal sealed class HairAnimationData
    {
        private readonly HairAnimationClip[] clips;

        internal int[] Parents { get; }
        internal string[] Names { get; }
        internal Vector3[] Positions { get; }
        internal Vector3[] Scales { get; }
        internal Quaternion[] RestRotations { get; }

        internal HairAnimationData(int[] parents, string[] names, Vector3[] positions,
            Vector3[] scales, Quaternion[] restRotations, HairAnimationClip[] clips)
        {
            Parents = parents;
            Names = names;
            Positions = positions;
            Scales = scales;
            RestRotations = restRotations;
            this.clips = clips;
        }

        internal HairAnimationClip GetClip(HairAnimationState state)
        {
            // Clips are indexed by the enum's integer value, so the array order must follow
            // HairAnimationState.
            return clips[(int)state];
        }
    }

    internal sealed class HairAnimationClip
    {
        private readonly Quaternion[][] frames;
        private readonly float framesPerSecond;

        /// <summary>
        /// Frames are samples, not intervals: 31 frames at 30 fps give 30 / 30 = 1 second.
        /// </summary>
        internal float Duration => (frames.Length - 1) / framesPerSecond;

        internal HairAnimationClip(Quaternion[][] frames, float framesPerSecond)
        {
            this.frames = frames;
            this.framesPerSecond = framesPerSecond;
        }

        internal Quaternion Sample(float time, int bone, bool loop)
        {
            float sampleTime = loop
                ? Mathf.Repeat(time, Duration)
                : Mathf.Clamp(time, 0f, Duration);
            float position = sampleTime * framesPerSecond;
            // Both indices are capped at the last frame. With 31 frames at 30 fps and time 1.0
            // clamped, position is 30, so first and second are both 30 and the blend factor is 0.
            int first = Mathf.Min((int)position, frames.Length - 1);
            int second = Mathf.Min(first + 1, frames.Length - 1);
            return Quaternion.Slerp(
                frames[first][bone],
                frames[second][bone],
                position - first);
        }
    }
}
