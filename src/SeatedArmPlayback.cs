/*
 * Bind matches the profile's bone names against the copied bones and gives null when the profile
 * is null, a copied name repeats, or any profile or idle bone is missing. Each frame, BeginFrame
 * resets the weights and classifies the current clip as the destination. SampleClip is called for
 * each playing clip and folds Enter and Loop tracks into the shared pose buffer, or accumulates
 * idle or generic seat weight. FinishFrame derives the exit swing and returns a layer weight, and
 * Apply composes the accumulated rotations onto the bones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider
{
    // Layers the packaged seated arm pose onto the copied arm bones according to
    // the clips that are playing.
    internal sealed class SeatedArmPlayback
    {
        readonly SeatedArmProfile profile;
        readonly Transform[] arms;
        readonly Transform idleBone;
        readonly Quaternion[] pose;
        /// <summary>
        /// poseWeight is the summed weight of sampled Enter and Loop clips, idleWeight the summed
        /// Idle weight, and exitAmount the strength of the exit rotations.
        /// </summary>
        float poseWeight, idleWeight, exitAmount;

        float genericWeight;
        ClipKind destination;

        internal bool HasPose { get { return poseWeight > 0f || idleWeight > 0f; } }

        readonly Dictionary<AnimationClip, ClipKind> clips = new Dictionary<AnimationClip, ClipKind>();

        SeatedArmPlayback(SeatedArmProfile profile, Transform[] arms, Transform idleBone)
        {
            this.profile = profile; this.arms = arms; this.idleBone = idleBone;
            pose = new Quaternion[arms.Length];
        }

        internal static SeatedArmPlayback Bind(SeatedArmProfile profile, Transform[] copies)
        {
            if (profile == null) return null;
            Dictionary<string, Transform> lookup = new Dictionary<string, Transform>();
            foreach (Transform bone in copies)
            {
                if (bone == null) continue;
                // A repeated bone name would make the lookup ambiguous, so binding fails instead
                // of picking one.
                if (lookup.ContainsKey(bone.name)) return null;
                lookup.Add(bone.name, bone);
            }
            Transform[] bound = new Transform[profile.Bones.Length];
            for (int i = 0; i < bound.Length; i++) if (!lookup.TryGetValue(profile.Bones[i], out bound[i])) return null;
            Transform idle;
            return lookup.TryGetValue(profile.IdleBone, out idle) ? new SeatedArmPlayback(profile, bound, idle) : null;
        }

        enum ClipKind { Other, GenericSeat, Enter, Loop, Idle, Exit }

        /// <summary>
        /// Exact Enter and Loop names are tested before the prefix test, so the loop clip is a Loop
        /// and not a GenericSeat. Results are cached per clip reference, but a null clip is
        /// returned as Other without caching.
        /// </summary>
        ClipKind Kind(AnimationClip clip)
        {
            if (clip == null) return ClipKind.Other;
            ClipKind cached;
            if (clips.TryGetValue(clip, out cached)) return cached;
            string name = clip.name; ClipKind kind = ClipKind.Other;
            if (name == SeatedArmProfile.EnterClip) kind = ClipKind.Enter;
            else if (name == SeatedArmProfile.LoopClip) kind = ClipKind.Loop;
            else if (name == profile.IdleClip) kind = ClipKind.Idle;
            else if (name == profile.ExitClip) kind = ClipKind.Exit;
            else if (SeatedArmProfile.IsSeatedClip(name)) kind = ClipKind.GenericSeat;
            clips.Add(clip, kind); return kind;
        }

        internal void BeginFrame(AnimationClip current)
        {
            // genericWeight is reset here and not in Clear, because FinishFrame calls Clear while
            // the returned weight must still include it.
            Clear(); genericWeight = 0f; destination = Kind(current);
        }

        internal void SampleClip(AnimationClip clip, float normalizedTime, float weight)
        {
            // Skipping non-positive weights keeps poseWeight above zero before Add divides by it.
            if (weight <= 0f) return;
            switch (Kind(clip))
            {
                // Enter holds its last key past the end, while Loop wraps, so a normalized time of
                // 2.25 samples phase 0.25.
                case ClipKind.Enter: Add(profile.Enter, Mathf.Clamp01(normalizedTime), weight); break;
                case ClipKind.Loop: Add(profile.Loop, Mathf.Repeat(normalizedTime, 1f), weight); break;
                case ClipKind.Idle:
                    // Idle weight counts only while the current clip is the Enter clip.
                    if (destination == ClipKind.Enter) idleWeight += weight;
                    break;
                case ClipKind.GenericSeat: genericWeight += weight; break;
            }
        }

        internal float FinishFrame(float currentWeight, float layerWeight)
        {
            // With poseWeight 0.5, currentWeight 0.5 and layerWeight 1, mixedTotal is 1, share is
            // 0.5, envelope is sqrt(0.25) = 0.5, and exitAmount is sin(π/2) = 1. At a share of 0
            // or 1 the envelope is 0, so the swing peaks midway through the crossfade. When this
            // branch is skipped, exitAmount keeps the zero set by BeginFrame.
            if (destination == ClipKind.Exit && poseWeight > 0f && currentWeight > 0f)
            {
                float mixedTotal = poseWeight + currentWeight * layerWeight;
                float share = Mathf.Clamp01(poseWeight / mixedTotal);

                float envelope = Mathf.Sqrt(0.5f * Mathf.Min(share, 1f - share));
                exitAmount = Mathf.Clamp01(mixedTotal) * Mathf.Sin(Mathf.PI * envelope);
            }

            // Without a sampled pose, only a generic seat destination gives a nonzero weight.
            float result = poseWeight > 0f
                ? Mathf.Clamp01(poseWeight + genericWeight)
                : destination == ClipKind.GenericSeat ? Mathf.Clamp01(currentWeight) : 0f;
            // When generic seat clips play, the returned weight still counts them, but the cleared
            // weights leave Apply with nothing to compose.
            if (genericWeight > 0f) Clear();
            return result;
        }

        void Add(SeatedArmProfile.Track track, float phase, float weight)
        {
            poseWeight += weight;
            // weight / poseWeight makes the buffer a running weighted average. With weights 0.3
            // and then 0.1, the shares are 1 and 0.25, so the first sample overwrites and the
            // second blends a quarter of the way.
            track.Sample(phase, weight / poseWeight, pose);
        }

        internal void Apply()
        {
            // Each call multiplies onto the bones' current rotations, so calling it twice without
            // the bones being reset applies the offsets twice.
            if (poseWeight > 0f)
                for (int i = 0; i < arms.Length; i++) arms[i].localRotation *= Quaternion.Slerp(Quaternion.identity, pose[i], poseWeight);
            if (idleWeight > 0f) idleBone.localRotation *= Quaternion.Slerp(Quaternion.identity, profile.IdleRotation, idleWeight);
            // ExitBones holds indices into the profile's bone list, and arms was bound in that
            // same order.
            if (exitAmount > 0f)
                for (int i = 0; i < profile.ExitBones.Length; i++) arms[profile.ExitBones[i]].localRotation *= Quaternion.Slerp(Quaternion.identity, profile.ExitRotations[i], exitAmount);
        }

        internal void Clear() { poseWeight = 0f; idleWeight = 0f; exitAmount = 0f; }
    }
}
