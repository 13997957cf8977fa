/*
 * Builds Unity BoneWeight values with at most four influences, keeping the heaviest in descending
 * order and scaling them to sum to 1. BlendDistinct mixes two weights by amount. Replace moves the
 * weight of three bones onto two consecutive joint bones, split by fraction. Both feed their
 * entries through Add, which fills free slots. Once all four slots are full, Add takes a new entry
 * only if it outweighs the lightest one.
 */
using System;
using UnityEngine;

namespace MikuGlider
{
    internal struct SkinWeightBlend
    {
        private BoneWeight weights;
        private int count;

        internal static BoneWeight BlendDistinct(
            BoneWeight source,
            BoneWeight target,
            float amount)
        {
            var blend = new SkinWeightBlend();
            // Amount 0 keeps only the source and amount 1 only the target, because AddScaled drops
            // zero scaled weights. E.g. amount 0.25 scales the source weights by 0.75 and the
            // target weights by 0.25.
            blend.AddScaled(source.boneIndex0, source.weight0, 1f - amount);
            blend.AddScaled(source.boneIndex1, source.weight1, 1f - amount);
            blend.AddScaled(source.boneIndex2, source.weight2, 1f - amount);
            blend.AddScaled(source.boneIndex3, source.weight3, 1f - amount);
            blend.AddScaled(target.boneIndex0, target.weight0, amount);
            blend.AddScaled(target.boneIndex1, target.weight1, amount);
            blend.AddScaled(target.boneIndex2, target.weight2, amount);
            blend.AddScaled(target.boneIndex3, target.weight3, amount);
            return blend.Normalize();
        }

        private void AddScaled(int bone, float weight, float scale)
        {
            float scaled = weight * scale;
            if (scaled > 0f) Add(bone, scaled);
        }

        internal static BoneWeight Replace(
            BoneWeight source,
            int first,
            int second,
            int third,
            int joint,
            float fraction)
        {
            var blend = new SkinWeightBlend();
            float replaced = 0f;
            blend.Keep(source.boneIndex0, source.weight0, first, second, third, ref replaced);
            blend.Keep(source.boneIndex1, source.weight1, first, second, third, ref replaced);
            blend.Keep(source.boneIndex2, source.weight2, first, second, third, ref replaced);
            blend.Keep(source.boneIndex3, source.weight3, first, second, third, ref replaced);
            // If none of the three bones carried weight, source is returned unchanged and not
            // renormalized.
            if (replaced <= 0f) return source;
            blend.Add(joint, replaced * (1f - fraction));
            // E.g. replaced 0.6 with fraction 0.25 gives the joint 0.45 and joint + 1 gets 0.15.
            blend.Add(joint + 1, replaced * fraction);
            return blend.Normalize();
        }

        private void Keep(
            int bone,
            float weight,
            int first,
            int second,
            int third,
            ref float replaced)
        {
            // Weights of the three replaced bones are summed even when zero. Other bones are kept
            // only if their weight is positive.
            if (bone == first || bone == second || bone == third)
                replaced += weight;
            else if (weight > 0f)
                Add(bone, weight);
        }

        private void Add(int bone, float weight)
        {
            if (count == 0) Set(0, bone, weight);
            else if (count == 1) Set(1, bone, weight);
            else if (count == 2) Set(2, bone, weight);
            else if (count == 3)
            {
                // When the fourth slot fills, this six-compare sequence sorts all four slots into
                // descending weight.
                Set(3, bone, weight);
                SwapIfLess(0, 1);
                SwapIfLess(1, 2);
                SwapIfLess(0, 1);
                SwapIfLess(2, 3);
                SwapIfLess(1, 2);
                SwapIfLess(0, 1);
            }
            else if (weight > weights.weight3)
            {
                Set(3, bone, weight);
                SwapIfLess(2, 3);
                SwapIfLess(1, 2);
                SwapIfLess(0, 1);
            }
            count++;
        }

        private BoneWeight Normalize()
        {
            // With two or three entries the slots are not yet sorted, so they are sorted here;
            // unused slots hold zero weight.
            if (count == 2) SwapIfLess(0, 1);
            else if (count == 3) { SwapIfLess(0, 1); SwapIfLess(0, 2); SwapIfLess(1, 2); }
            // E.g. weights 0.45, 0.3 and 0.15 sum to 0.9 and become 0.5, 0.333 and 0.167.
            float sum = weights.weight0 + weights.weight1 + weights.weight2 + weights.weight3;
            weights.weight0 /= sum;
            weights.weight1 /= sum;
            weights.weight2 /= sum;
            weights.weight3 /= sum;
            return weights;
        }

        private void SwapIfLess(int first, int second)
        {
            Get(first, out int bone0, out float weight0);
            Get(second, out int bone1, out float weight1);
            // Equal weights are not swapped, so on a tie the earlier entry keeps its place.
            if (weight0 >= weight1) return;
            Set(first, bone1, weight1);
            Set(second, bone0, weight0);
        }

        private void Get(int slot, out int bone, out float weight)
        {
            switch (slot)
            {
                case 0: bone = weights.boneIndex0; weight = weights.weight0; break;
                case 1: bone = weights.boneIndex1; weight = weights.weight1; break;
                case 2: bone = weights.boneIndex2; weight = weights.weight2; break;
                // Any slot number other than 0 to 2 maps to slot 3, here and in Set.
                default: bone = weights.boneIndex3; weight = weights.weight3; break;
            }
        }

        private void Set(int slot, int bone, float weight)
        {
            switch (slot)
            {
                case 0: weights.boneIndex0 = bone; weights.weight0 = weight; break;
                case 1: weights.boneIndex1 = bone; weights.weight1 = weight; break;
                case 2: weights.boneIndex2 = bone; weights.weight2 = weight; break;
                default: weights.boneIndex3 = bone; weights.weight3 = weight; break;
            }
        }
    }
}
