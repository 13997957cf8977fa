/*
 * Swaps a first-person arm mesh, whose name ends in ".arm-left" or ".arm-right", for a copy whose
 * skin weights between bone 1 and bone 3 are moved onto nine generated joints, then places those
 * joints each frame along a cubic curve between the two bone frames. Attach either reuses a
 * matching component or releases it and calls Initialize, which builds the copy and registers the
 * extended bone list through RendererBoneBinding. UpdatePose runs from LateUpdate unless PoseOwner
 * reports UpdatesWrist, in which case that owner calls it, possibly with override transforms.
 * Release restores the original mesh and destroys the joints and copy once the renderer stops
 * showing the copy.
 */
using System;
using UnityEngine;

namespace MikuGlider;

/// <summary>
/// Bends only the visible Miku forearm geometry in first person. The hierarchy
/// stays on the player's authored arm bones; the generated skeleton only skins
/// the span between forearm and palm.
/// </summary>
[DefaultExecutionOrder(1200)]
internal sealed class FirstPersonWristVisual : MonoBehaviour
{
    private SkinnedMeshRenderer surface;
    private Mesh original;
    private Mesh corrected;
    private Transform[] originalBones;
    /// <summary>
    /// Nine joints give eight segments across the blend span.
    /// </summary>
    private const int Stations = 9;
    /// <summary>
    /// Together with PalmBlendLength this spans 0.125 along the axis, from 0.09 before bone 2's
    /// rest origin to 0.035 past it.
    /// </summary>
    private const float ForearmBlendLength = 0.09f;
    private const float PalmBlendLength = 0.035f;
    /// <summary>
    /// Signed distance of each station from bone 2's rest origin along the axis.
    /// </summary>
    private readonly float[] stationDistances = new float[Stations];
    /// <summary>
    /// When above ForearmBlendLength, the first two stations reach farther back along the forearm
    /// so twist spreads over it.
    /// </summary>
    private float twistLength;
    private Matrix4x4 forearmBind;
    private Matrix4x4 palmBind;
    private Vector3 axis;
    /// <summary>
    /// Mesh-space rest points: bone 1's origin, and the start and end of the blend span.
    /// </summary>
    private Vector3 restElbow, restStart, restEnd;
    private Quaternion forearmRestRotation;
    private readonly Transform[] joints = new Transform[Stations];
    private RendererBoneBinding binding;
    internal ModelPoseCorrections PoseOwner { get; set; }

    internal static void Attach(SkinnedMeshRenderer renderer, Mesh expected,
            SkinModelDefinition definition = null)
    {
        if (renderer == null) return;
        // Any other mesh is treated as unsupported, so an existing correction is released and
        // nothing new is built.
        if (expected != null
            && !expected.name.EndsWith(".arm-left", StringComparison.Ordinal)
            && !expected.name.EndsWith(".arm-right", StringComparison.Ordinal))
            expected = null;
        var requestedTwist = definition != null
            ? definition.firstPersonWristTwistLength : 0f;
        var existing = renderer.GetComponent<FirstPersonWristVisual>();
        // Reuse needs the same source mesh and twist length, plus a binding that still matches the
        // renderer's bones; the renderer is then pointed back at the copy.
        if (existing != null && existing.original == expected && expected != null
            && existing.twistLength == requestedTwist && existing.binding != null
            && existing.binding.Matches(renderer.bones))
        {
            renderer.sharedMesh = existing.corrected;
            existing.enabled = true;
            if (existing.PoseOwner == null || !existing.PoseOwner.UpdatesWrist)
                existing.UpdatePose();
            return;
        }
        if (existing != null) existing.Release();
        // A new correction is built only while the renderer actually shows the expected mesh; the
        // component left by Release is reused.
        if (expected == null || renderer.sharedMesh != expected) return;
        var wrist = existing
            ?? renderer.gameObject.AddComponent<FirstPersonWristVisual>();
        wrist.twistLength = requestedTwist;
        wrist.Initialize(renderer, expected);
    }

    private void Initialize(SkinnedMeshRenderer renderer, Mesh source)
    {
        surface = renderer;
        original = source;
        originalBones = renderer.bones;
        var bindposes = source.bindposes;
        // Bones 0–3 must exist, with exactly one bindpose per renderer bone.
        if (bindposes.Length < 4 || originalBones.Length != bindposes.Length)
            throw new InvalidOperationException("First-person arm rig does not match its mesh.");
        forearmBind = bindposes[1];
        palmBind = bindposes[3];
        var authoredElbow = bindposes[2].inverse.MultiplyPoint3x4(Vector3.zero);
        restElbow = forearmBind.inverse.MultiplyPoint3x4(Vector3.zero);
        forearmRestRotation = forearmBind.inverse.rotation;
        // The axis runs from bone 1's rest origin toward bone 2's.
        axis = (authoredElbow - restElbow).normalized;
        restStart = authoredElbow - axis * ForearmBlendLength;
        restEnd = authoredElbow + axis * PalmBlendLength;

        // Joints are appended after the original bones, and each uses bone 1's bindpose as its
        // inverse bind.
        var pose = new Transform[bindposes.Length + joints.Length];
        var inverses = new Matrix4x4[pose.Length];
        Array.Copy(originalBones, pose, bindposes.Length);
        Array.Copy(bindposes, inverses, bindposes.Length);
        for (var i = 0; i < joints.Length; i++)
        {
            // With twistLength 0.2 the stations are -0.2, -0.145, then -0.09 to 0.035 in steps of
            // about 0.0208; without twist they run -0.09 to 0.035 in steps of 0.015625.
            stationDistances[i] = twistLength > ForearmBlendLength
                ? (i < 2
                    ? Mathf.Lerp(-twistLength, -ForearmBlendLength, i / 2f)
                    : Mathf.Lerp(-ForearmBlendLength, PalmBlendLength, (i - 2f) / 6f))
                : Mathf.Lerp(-ForearmBlendLength, PalmBlendLength, i / (float)(Stations - 1));
            joints[i] = new GameObject("Miku wrist transition " + i).transform;
            joints[i].SetParent(renderer.transform, false);
            pose[bindposes.Length + i] = joints[i];
            inverses[bindposes.Length + i] = forearmBind;
        }

        var weights = source.boneWeights;
        var vertices = source.vertices;
        const float blend = PalmBlendLength + ForearmBlendLength;
        for (var i = 0; i < weights.Length; i++)
        {
            var weight = weights[i];
            // Projects the vertex onto the span and scales it to 0–8: a vertex 0.0625 past
            // restStart gives 4, so joint 4 with interpolant 0.
            var virtualPosition = Mathf.Clamp01(
                Vector3.Dot(vertices[i] - restStart, axis) / blend)
                * (Stations - 1);
            // Capping at 7 keeps lower + 1 in range; position 8 becomes joint 7 with interpolant
            // 1.
            var lower = Mathf.Min(Stations-2, Mathf.FloorToInt(virtualPosition));
            var interpolant = virtualPosition - lower;
            if (twistLength > ForearmBlendLength)
            {
                var distance = Vector3.Dot(vertices[i] - authoredElbow, axis);
                lower = 0;
                // In twisted mode the segment is found by distance, and InverseLerp clamps
                // vertices outside the stations to 0 or 1.
                while (lower < Stations - 2 && distance > stationDistances[lower + 1])
                    lower++;
                interpolant = Mathf.InverseLerp(
                    stationDistances[lower], stationDistances[lower + 1], distance);
            }
            // If three or four of a vertex's weighted influences lie outside bones 1–3, the
            // interpolant snaps to 0 or 1 so the vertex uses a single joint.
            if (RetainedInfluence(weight.boneIndex0, weight.weight0)
                + RetainedInfluence(weight.boneIndex1, weight.weight1)
                + RetainedInfluence(weight.boneIndex2, weight.weight2)
                + RetainedInfluence(weight.boneIndex3, weight.weight3) > 2)
                interpolant = Mathf.Round(interpolant);
            weights[i] = SkinWeightBlend.Replace(
                weight, 1, 2, 3, bindposes.Length + lower, interpolant);
        }

        // Only bindposes and weights differ from the source; geometry is unchanged.
        corrected = UnityEngine.Object.Instantiate(source);
        corrected.name = source.name + " wrist transition";
        corrected.bindposes = inverses;
        corrected.boneWeights = weights;
        binding = RendererBoneBinding.For(renderer);
        binding.SetWrist(pose);
        renderer.sharedMesh = corrected;
        enabled = true;
        UpdatePose();
    }

    private static int RetainedInfluence(int bone, float weight) =>
        weight > 0f && (bone < 1 || bone > 3) ? 1 : 0;

    private void LateUpdate()
    {
        if (surface == null || surface.sharedMesh != corrected)
        {
            Release();
            return;
        }
        if (PoseOwner == null || !PoseOwner.UpdatesWrist)
            UpdatePose();
    }

    internal void UpdatePose(Transform palmOverride = null, Transform forearmOverride = null)
    {
        // Nothing is posed until Initialize has run and bones 0–3 still exist.
        if (originalBones == null || originalBones[0] == null || originalBones[1] == null
            || originalBones[2] == null || originalBones[3] == null)
            return;
        var forearmMatrix = (forearmOverride != null
            ? forearmOverride
            : originalBones[1]).localToWorldMatrix * forearmBind;
        var palmMatrix = (palmOverride != null ? palmOverride : originalBones[3])
            .localToWorldMatrix * palmBind;
        var start = forearmMatrix.MultiplyPoint3x4(restStart);
        var end = palmMatrix.MultiplyPoint3x4(restEnd);
        const float blend = PalmBlendLength + ForearmBlendLength;
        // Hermite tangents follow the axis in each frame, scaled by the span length.
        var startTangent = forearmMatrix.MultiplyVector(axis) * blend;
        var endTangent = palmMatrix.MultiplyVector(axis) * blend;
        var startRotation = forearmMatrix.rotation;
        var endRotation = palmMatrix.rotation;
        var twisted = twistLength > ForearmBlendLength;
        var twist = Quaternion.identity;
        var swing = Quaternion.identity;
        if (twisted)
        {
            // Decompose the palm frame relative to the forearm so twist remains
            // constant along the forearm and swing is constant along the palm.
            var local = Quaternion.Inverse(startRotation) * endRotation;
            // Projecting the vector part onto axis and renormalizing yields the twist about the
            // arm. swing is the rest.
            var vectorPart = axis * Vector3.Dot(new Vector3(local.x, local.y, local.z), axis);
            var twistMagnitude = Mathf.Sqrt(
                vectorPart.sqrMagnitude + local.w * local.w);
            if (twistMagnitude > 0.000001f)
            {
                // Flipping the sign keeps w non-negative, so twist is the shorter of the two
                // equivalent rotations.
                var sign = local.w < 0f ? -1f : 1f;
                twist = new Quaternion(
                    vectorPart.x * sign / twistMagnitude,
                    vectorPart.y * sign / twistMagnitude,
                    vectorPart.z * sign / twistMagnitude,
                    local.w * sign / twistMagnitude);
            }
            swing = local * Quaternion.Inverse(twist);
        }
        // Joints are children of the renderer, so dividing by its scale gives them bone 1's world
        // scale.
        var sourceScale = originalBones[1].lossyScale;
        var renderedScale = surface.transform.lossyScale;
        var jointScale = new Vector3(
            sourceScale.x / renderedScale.x,
            sourceScale.y / renderedScale.y,
            sourceScale.z / renderedScale.z);

        for (var i = 0; i < Stations; i++)
        {
            var t = i / (float)(Stations - 1);
            // Stations 0 and 1 lie before the span start in twisted mode, so their t clamps to 0.
            if (twisted)
                t = Mathf.Clamp01(
                    (stationDistances[i] + ForearmBlendLength) / blend);
            var t2 = t * t;
            var t3 = t2 * t;
            // Cubic Hermite basis from start to end with the two tangents.
            var position =
                (2 * t3 - 3 * t2 + 1) * start +
                (t3 - 2 * t2 + t) * startTangent +
                (-2 * t3 + 3 * t2) * end +
                (t3 - t2) * endTangent;
            var rotationOffset = twisted
                ? Quaternion.identity
                : Quaternion.Slerp(startRotation, endRotation, t);
            var localRestPoint = Vector3.Lerp(restStart, restEnd, t);
            if (twisted)
            {
                var distance = stationDistances[i];
                localRestPoint = restStart + axis * (distance + ForearmBlendLength);
                // Stations behind the blend span ride rigidly on the forearm instead of the curve.
                if (distance < -ForearmBlendLength)
                    position = forearmMatrix.MultiplyPoint3x4(localRestPoint);
                // twistT is 0 at -twistLength and 1 at the palm end, so the twist spreads along the
                // whole forearm. With twistLength 0.2, the station at -0.09 gets 0.11/0.235, about
                // 0.47.
                var twistT = (distance + twistLength) / (twistLength + PalmBlendLength);
                rotationOffset = startRotation
                    * Quaternion.Slerp(Quaternion.identity, swing, t)
                    * Quaternion.Slerp(Quaternion.identity, twist, twistT);
            }
            // Every joint shares bone 1's bindpose, so its origin is offset by the rotated, scaled
            // vector from localRestPoint to restElbow; that places vertices near localRestPoint on
            // the curve.
            var skinnedPosition = position + rotationOffset
                * Vector3.Scale(restElbow - localRestPoint, sourceScale);
            joints[i].SetPositionAndRotation(
                skinnedPosition,
                rotationOffset * forearmRestRotation);
            joints[i].localScale = jointScale;
        }
    }

    private void Release()
    {
        if (PoseOwner != null) PoseOwner.ResetShapes();
        // The original mesh comes back only if the copy is still shown, so a mesh set elsewhere is
        // not overwritten.
        if (surface != null && originalBones != null
            && surface.sharedMesh == corrected)
            surface.sharedMesh = original;
        binding?.ReleaseWrist();
        binding = null;
        PoseOwner = null;
        for (var i = 0; i < joints.Length; i++)
        {
            if (joints[i] != null)
                UnityEngine.Object.Destroy(joints[i].gameObject);
            joints[i] = null;
        }
        if (corrected != null)
            UnityEngine.Object.Destroy(corrected);
        original = null;
        corrected = null;
        originalBones = null;
        // Disabling stops LateUpdate; the component stays so Attach can rebuild on it.
        enabled = false;
    }

    private void OnDestroy() => Release();
}
