/*
 * Builds body collision shapes from a character rig so that garment geometry and arm poses stay
 * clear of the body. CharacterBodyBones looks up named joints and turns them into three scaled
 * capsules for the torso and both thighs. GarmentArmClearance measures each wrist against a skirt
 * width profile and rotates the shoulder outward by a smoothed correction. Restore puts the
 * shoulder back only while the bone still holds the rotation that Apply wrote. GarmentLegClearance
 * measures leg thickness from bind-pose skin weights, then pushes points out of tapered leg
 * capsules. GarmentProbeSet clusters points so that GarmentCollisionCapsule can run a broad sphere
 * test before exact per-point tests.
 */
namespace MikuGlider;

using System;
using Pigeon.Movement;
using UnityEngine;

internal sealed class CharacterBodyBones
{
    internal Transform Pelvis { get; }
    internal Transform Spine { get; }
    internal Transform Chest { get; }
    internal Transform LeftThigh { get; }
    internal Transform LeftKnee { get; }
    internal Transform RightThigh { get; }
    internal Transform RightKnee { get; }
    /// <summary>
    /// One array is reused by every call, so the array that UpdateHairCollisions returns is
    /// overwritten the next time it is called.
    /// </summary>
    private readonly SimulationCapsule[] capsules = new SimulationCapsule[3];
    internal CharacterBodyBones(Transform[] bones)
    {
        Pelvis = Find(bones, "joint_Pelvis");
        Spine = Find(bones, "joint_Spine02");
        Chest = Find(bones, "joint_Spine03");
        LeftThigh = Find(bones, "joint_Thigh_L");
        LeftKnee = Find(bones, "joint_Knee_L");
        RightThigh = Find(bones, "joint_Thigh_R");
        RightKnee = Find(bones, "joint_Knee_R");
    }
    internal bool HasLegs => LeftThigh != null && LeftKnee != null && RightThigh != null && RightKnee != null;
    internal SimulationCapsule[] UpdateHairCollisions(float scale)
    {
        // If any required joint is missing, the result is an empty array rather than partial
        // capsules.
        if (Pelvis == null || Chest == null || !HasLegs) return Array.Empty<SimulationCapsule>();
        capsules[0] = new SimulationCapsule(Pelvis.position, Chest.position, 0.145f * scale);
        capsules[1] = new SimulationCapsule(LeftThigh.position, LeftKnee.position, 0.120f * scale);
        capsules[2] = new SimulationCapsule(RightThigh.position, RightKnee.position, 0.120f * scale);
        return capsules;
    }
    /// <summary>
    /// Uses the largest absolute axis of the lossy scale, with a floor of 0.001 so radii stay
    /// positive for zero or mirrored scales; for example, a scale of (-2, 1, 0.5) gives 2.
    /// </summary>
    internal static float GetScale(Transform transform)
    {
        var scale = transform.lossyScale;
        return Mathf.Max(0.001f, Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
    }
    internal static Transform Find(Transform[] bones, string name)
    {
        // This is a linear search in which null entries are skipped and the first match wins; it
        // returns null when no bone has the name.
        foreach (var bone in bones) if (bone != null && bone.name == name) return bone;
        return null;
    }
}

internal sealed class GarmentArmClearance
{
    /// <summary>
    /// These distances are in the reference space that Apply receives through referenceToWorld.
    /// </summary>
    private const float WristMargin = 0.060f;
    private const float MaxWristOffset = 0.090f;
    private const float MaxThumbAllowance = 0.012f;
    private readonly GarmentWidthProfile widthProfile;
    private readonly float top;
    private readonly float bottom;
    private bool hasPreviousPose;
    /// <summary>
    /// Each per-side array is indexed with 0 for the left side (_L) and 1 for the right side (_R).
    /// </summary>
    private readonly Transform[] shoulders = new Transform[2];
    private readonly Transform[] wrists = new Transform[2];
    private readonly Transform[] thumbTips = new Transform[2];
    private readonly Quaternion[] original = new Quaternion[2];
    private readonly Quaternion[] applied = new Quaternion[2];
    private readonly Quaternion[] corrections = new[] { Quaternion.identity, Quaternion.identity };
    private readonly bool[] active = new bool[2];
    internal GarmentArmClearance(Transform[] bones, Mesh skirt)
    {
        widthProfile = GarmentWidthProfile.ForMesh(skirt);
        top = widthProfile.Top;
        bottom = widthProfile.Bottom;
        for (var side = 0; side < 2; side++)
        {
            var suffix = side == 0 ? "_L" : "_R";
            foreach (var bone in bones)
            {
                // If several bones share a name, the last one in the array is kept.
                if (bone.name == $"joint_Shoulder{suffix}") shoulders[side] = bone;
                if (bone.name == $"joint_Wrist{suffix}") wrists[side] = bone;
                if (bone.name == $"joint_Thumb03{suffix}") thumbTips[side] = bone;
            }
        }
    }
    internal void Restore()
    {
        for (var side = 0; side < 2; side++)
        {
            // Never restore stale cached animation pose after gameplay stops driving the bone.
            if (active[side] && shoulders[side] != null && Quaternion.Angle(shoulders[side].localRotation, applied[side]) < 0.001f) shoulders[side].localRotation = original[side];
            // The flag is cleared even when the restore is skipped, so a second Restore does
            // nothing until Apply sets it again.
            active[side] = false;
        }
    }
    internal void ResetCorrections()
    {
        Restore();
        corrections[0] = Quaternion.identity;
        corrections[1] = Quaternion.identity;
        // Clearing hasPreviousPose makes the next Apply use a response of 1, which snaps straight
        // to the target instead of easing toward it.
        hasPreviousPose = false;
    }
    internal bool IsActive => active[0] || active[1];
    internal void Apply(Matrix4x4 referenceToWorld, float deltaTime, float weight = 1f)
    {
        // This is frame-rate-independent smoothing: at a deltaTime of 1/60 the response is 1 -
        // e^-0.3 ≈ 0.26 of the remaining gap per frame.
        var response = hasPreviousPose ? 1f - Mathf.Exp(-deltaTime * 18f) : 1f;
        hasPreviousPose = true;
        // When a correction is still active, the loop keeps running with a desired rotation of
        // identity, so the shoulder eases back instead of dropping the correction at once.
        if (weight <= 0f && !IsActive) return;
        var worldToReference = referenceToWorld.inverse;
        for (var side = 0; side < 2; side++)
        {
            var shoulder = shoulders[side];
            var wrist = wrists[side];
            if (shoulder == null || wrist == null) continue;
            var rest = worldToReference.MultiplyPoint3x4(wrist.position);
            var anchor = worldToReference.MultiplyPoint3x4(shoulder.position);
            // The side of the body is taken from the sign of the shoulder's x; Mathf.Sign returns
            // 1 for 0.
            var outward = Mathf.Sign(anchor.x);
            var waistline = widthProfile.AtHeight(rest.y);
            // The mask is 1 while the wrist height lies between bottom - 0.08 and top + 0.02, and
            // it fades linearly to 0 over a further 0.10 beyond either limit.
            var verticalMask = Mathf.Clamp01((top + 0.12f - rest.y) / 0.10f) * Mathf.Clamp01((rest.y - bottom + 0.18f) / 0.10f);
            // The mask is 0 for wrists within 0.10 of the centre line and reaches 1 at 0.20.
            var outwardMask = Mathf.Clamp01((Mathf.Abs(rest.x) - 0.10f) / 0.10f);
            // The mask is 1 up to 0.20 forward or back and reaches 0 at 0.30.
            var frontMask = Mathf.Clamp01((0.30f - Mathf.Abs(rest.z)) / 0.10f);
            // This is how far the wrist must move outward to sit WristMargin beyond the waistline;
            // for example, a waistline of 0.18 and a wrist at 0.20 outward give 0.18 + 0.06 - 0.20
            // = 0.04.
            var requiredOutward = waistline + WristMargin - outward * rest.x;
            var thumbAllowance = 0f;
            if (thumbTips[side] != null)
            {
                var thumbLocal = worldToReference.MultiplyPoint3x4(thumbTips[side].position);
                // The thumb allowance is how far the thumb tip reaches inward past the wrist
                // beyond WristMargin, limited to between 0 and 0.012; it raises both the offset
                // cap and the angle cap.
                thumbAllowance = Mathf.Clamp(outward * (rest.x - thumbLocal.x) - WristMargin, 0f, MaxThumbAllowance);
            }
            var magnitude = Mathf.Clamp(requiredOutward, 0f, MaxWristOffset + thumbAllowance) * verticalMask * outwardMask * frontMask;
            var target = rest + Vector3.right * (magnitude * outward * weight);
            // The angle limit ranges from 9 degrees with no thumb allowance to 10 degrees at the
            // full allowance.
            var maximumAngle = 9f + thumbAllowance / MaxThumbAllowance;
            // This rotation turns the shoulder-to-wrist direction toward the shoulder-to-target
            // direction in reference space, and the result is limited to maximumAngle.
            var desired = magnitude * weight > 0f ? Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(rest - anchor, target - anchor), maximumAngle) : Quaternion.identity;
            corrections[side] = Quaternion.Slerp(corrections[side], desired, response);
            active[side] = false;
            // Near-identity corrections are not written, so the side stays inactive and Restore
            // leaves it alone.
            if (Quaternion.Angle(Quaternion.identity, corrections[side]) < 0.001f) continue;
            // The animated pose is captured immediately before it is overwritten, so that Restore
            // can put it back.
            original[side] = shoulder.localRotation;
            var worldRotation = referenceToWorld.rotation;
            // The reference-space correction is converted to world space by conjugating it with
            // the reference rotation, then pre-multiplied onto the shoulder's world rotation.
            shoulder.rotation = worldRotation * corrections[side] * Quaternion.Inverse(worldRotation) * shoulder.rotation;
            applied[side] = shoulder.localRotation;
            active[side] = true;
        }
    }
}

/// <summary>Models each leg as a tapered muscle capsule sampled from the real rig.</summary>
internal sealed class GarmentLegClearance
{
    /// <summary>
    /// There are six radius bins, spaced evenly from the hip joint to the knee joint.
    /// </summary>
    private const int Samples = 6;
    private readonly float maximumRadius;
    private Vector3 leftHip;
    private Vector3 leftAxis;
    private Vector3 rightHip;
    private Vector3 rightAxis;
    private float leftLength;
    private float rightLength;
    private readonly float[] radii = new float[Samples];
    // Stationary legs do not meet at the bind-pose hip centre. The margin fades with height, so the
    // proximal measurement cannot close the skirt opening at either side of the crotch.
    private float proximalStart = 0.12f;
    private float proximalFull = 0.35f;

    internal GarmentLegClearance(Mesh bodyMesh, Transform[] bones)
    {
        // Both legs feed the same per-bin lists, so each radius combines left and right
        // measurements.
        var lists = new System.Collections.Generic.List<float>[Samples];
        for (var i = 0; i < Samples; i++) lists[i] = new System.Collections.Generic.List<float>();
        var body = new CharacterBodyBones(bones);
        var vertices = bodyMesh.vertices;
        var weights = bodyMesh.boneWeights;
        var poses = bodyMesh.bindposes;
        // Indices into bones are used as mesh bone indices, so the order of bones must match the
        // mesh's bind poses and bone weights.
        MeasureLeg(System.Array.IndexOf(bones, body.LeftThigh), System.Array.IndexOf(bones, body.LeftKnee), vertices, weights, poses, lists);
        MeasureLeg(System.Array.IndexOf(bones, body.RightThigh), System.Array.IndexOf(bones, body.RightKnee), vertices, weights, poses, lists);
        for (var i = 0; i < Samples; i++)
        {
            lists[i].Sort();
            // Each bin takes roughly the 98th-percentile radius; with 100 samples the index is
            // floor(99 × 0.98) = 97. A bin with no samples falls back to 0.1.
            radii[i] = lists[i].Count > 0 ? lists[i][Mathf.FloorToInt((lists[i].Count - 1) * 0.98f)] : 0.1f;
            radii[i] += 0.018f;
        }
        // The hip-end bin is limited to at most 0.010 above its neighbour.
        radii[0] = Mathf.Min(radii[0], radii[1] + 0.010f);
        // The largest radius serves as the cull radius in Project.
        foreach (var radius in radii)
            maximumRadius = Mathf.Max(maximumRadius, radius);
    }

    private static void MeasureLeg(int hipBone, int kneeBone, Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] poses, System.Collections.Generic.List<float>[] measurements)
    {
        if (hipBone < 0 || kneeBone < 0) return;
        // Column 3 of an inverse bind pose is the joint's origin in mesh space.
        var hip = (Vector3)poses[hipBone].inverse.GetColumn(3);
        var axis = (Vector3)poses[kneeBone].inverse.GetColumn(3) - hip;
        var length = axis.magnitude;
        if (length < 0.001f) return;
        axis /= length;
        for (var vertex = 0; vertex < vertices.Length; vertex++)
        {
            var weight = weights[vertex];
            var influence = (weight.boneIndex0 == hipBone ? weight.weight0 : 0f) + (weight.boneIndex1 == hipBone ? weight.weight1 : 0f) + (weight.boneIndex2 == hipBone ? weight.weight2 : 0f) + (weight.boneIndex3 == hipBone ? weight.weight3 : 0f);
            // Only vertices weighted at least half to the thigh bone are counted.
            if (influence < 0.5f) continue;
            var relative = vertices[vertex] - hip;
            var along = Vector3.Dot(relative, axis);
            if (along < 0f || along > length) continue;
            var radial = (relative - axis * along).magnitude;
            // For a leg of length 0.4, a vertex 0.25 along the leg falls in bin floor(0.625 × 6) =
            // 3.
            var sample = Mathf.Clamp(Mathf.FloorToInt(along / length * Samples), 0, Samples - 1);
            measurements[sample].Add(radial);
        }
    }

    /// <summary>
    /// Points passed to Project must be in the same space as these endpoints.
    /// </summary>
    internal void UpdateLegs(Vector3 leftStart, Vector3 leftEnd, Vector3 rightStart, Vector3 rightEnd, float standingWeight = 0f)
    {
        leftHip = leftStart;
        leftAxis = leftEnd - leftStart;
        leftLength = leftAxis.magnitude;
        leftAxis /= Mathf.Max(0.001f, leftLength);
        rightHip = rightStart;
        rightAxis = rightEnd - rightStart;
        rightLength = rightAxis.magnitude;
        rightAxis /= Mathf.Max(0.001f, rightLength);
        var weight = Mathf.Clamp01(standingWeight);
        // A standingWeight of 0 fades in the radius from 12% to 35% of the leg length; a weight of
        // 1 moves that fade to between -8% and 10%.
        proximalStart = Mathf.Lerp(0.12f, -0.08f, weight);
        proximalFull = Mathf.Lerp(0.35f, 0.10f, weight);
    }

    internal Vector3 Project(Vector3 point, float padding)
    {
        // The left leg is applied first and the right leg second, so a point pushed out of the
        // left leg can still be moved by the right leg.
        point = Project(point, leftHip, leftAxis, leftLength, padding);
        return Project(point, rightHip, rightAxis, rightLength, padding);
    }

    private Vector3 Project(Vector3 point, Vector3 hip, Vector3 axis, float length, float padding)
    {
        if (length < 0.001f) return point;
        var x = point.x - hip.x;
        var y = point.y - hip.y;
        var z = point.z - hip.z;
        var along = x * axis.x + y * axis.y + z * axis.z;
        // Points at or above the start of the proximal fade are returned unchanged.
        if (along <= proximalStart * length) return point;
        var clampedAlong = Mathf.Clamp(along, 0f, length);
        var ox = x - axis.x * clampedAlong;
        var oy = y - axis.y * clampedAlong;
        var oz = z - axis.z * clampedAlong;
        var distanceSquared = ox * ox + oy * oy + oz * oz;
        var cullRadius = maximumRadius + padding;
        // This cheap cull against the largest radius runs before any per-bin interpolation.
        if (distanceSquared >= cullRadius * cullRadius) return point;
        // With the default fade, a point 20% along the leg gets InverseLerp(0.12, 0.35, 0.2) ≈
        // 0.35, which smoothsteps to about 0.28 of the full radius.
        var proximalWeight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(proximalStart, proximalFull, along / length));
        // Bin radii sit at the bin midpoints; a point halfway along gives a position of 2.5, which
        // blends radii[2] and radii[3] equally.
        var samplePosition = Mathf.Clamp(clampedAlong / length * Samples - 0.5f, 0f, Samples - 1f);
        var low = (int)samplePosition;
        var sampleRadius = (Mathf.Lerp(radii[low], radii[low < Samples - 1 ? low + 1 : low], samplePosition - low) + padding) * proximalWeight;
        if (distanceSquared >= sampleRadius * sampleRadius) return point;
        // A point lying on the axis has no radial direction, so it is pushed along +y of the
        // working space.
        if (distanceSquared <= 0.0000000001f) return new Vector3(hip.x + axis.x * clampedAlong, hip.y + axis.y * clampedAlong + sampleRadius, hip.z + axis.z * clampedAlong);
        var scale = sampleRadius / Mathf.Sqrt(distanceSquared);
        return new Vector3(hip.x + axis.x * clampedAlong + ox * scale, hip.y + axis.y * clampedAlong + oy * scale, hip.z + axis.z * clampedAlong + oz * scale);
    }
}

/// <summary>
/// Groups probe points into spatial clusters, which serve as a broad phase before exact per-point tests.
/// </summary>
internal sealed class GarmentProbeSet
{
    private readonly ProbeCluster[] clusters;
    internal GarmentProbeSet(Vector3[] points)
    {
        const float clusterSize = 0.06f;
        var buckets = new System.Collections.Generic.Dictionary<Vector3Int, System.Collections.Generic.List<Vector3>>();
        foreach (var point in points)
        {
            // With fewer than 32 points, everything goes into a single cluster; with no points
            // there are no clusters, and Intersects returns false.
            var key = points.Length >= 32 ? Vector3Int.FloorToInt(point / clusterSize) : Vector3Int.zero;
            if (!buckets.TryGetValue(key, out var bucket)) buckets.Add(key, bucket = new System.Collections.Generic.List<Vector3>());
            bucket.Add(point);
        }
        clusters = new ProbeCluster[buckets.Count];
        var index = 0;
        foreach (var bucket in buckets.Values) clusters[index++] = new ProbeCluster(bucket.ToArray());
    }
    /// <summary>
    /// A cluster's points are tested only against capsules whose bounding test passes, and the
    /// method returns on the first point found inside either capsule.
    /// </summary>
    internal bool Intersects(GarmentCollisionCapsule left, GarmentCollisionCapsule right)
    {
        foreach (var cluster in clusters)
        {
            var checkLeft = left.IntersectsSphere(cluster.Center, cluster.Radius);
            var checkRight = right.IntersectsSphere(cluster.Center, cluster.Radius);
            if (!checkLeft && !checkRight) continue;
            foreach (var point in cluster.Points)
                if ((checkLeft && left.Contains(point)) || (checkRight && right.Contains(point))) return true;
        }
        return false;
    }

    private sealed class ProbeCluster
    {
        internal readonly Vector3[] Points;
        internal readonly Vector3 Center;
        internal readonly float Radius;
        internal ProbeCluster(Vector3[] points)
        {
            Points = points;
            var min = points[0];
            var max = points[0];
            foreach (var point in points) { min = Vector3.Min(min, point); max = Vector3.Max(max, point); }
            // The centre is the centre of the axis-aligned bounds, and the radius is the farthest
            // point's distance plus a small epsilon; the constructor reads points[0], so it needs
            // a non-empty array.
            Center = (min + max) * 0.5f;
            var squared = 0f;
            foreach (var point in points) squared = Mathf.Max(squared, (point - Center).sqrMagnitude);
            Radius = Mathf.Sqrt(squared) + 0.00001f;
        }
    }
}

internal readonly struct GarmentCollisionCapsule
{
    private readonly Vector3 hip;
    private readonly Vector3 axis;
    private readonly float length;
    private readonly float sampleScale;
    private readonly float[] radii;
    private readonly float maximumRadius;

    internal GarmentCollisionCapsule(Vector3 hip, Vector3 axis, float length, float[] radii, float maximumRadius)
    {
        this.hip = hip;
        this.axis = axis;
        this.length = length;
        this.radii = radii;
        this.maximumRadius = maximumRadius;
        // This is the number of radius bins per unit of length, so along × sampleScale gives the
        // bin position.
        sampleScale = radii.Length / Mathf.Max(0.001f, length);
    }

    /// <summary>
    /// This is a conservative test against the largest radius; it can report overlap where Contains
    /// would find no point inside.
    /// </summary>
    internal bool IntersectsSphere(Vector3 center, float radius)
    {
        var relative = center - hip;
        var along = Mathf.Clamp(Vector3.Dot(relative, axis), 0f, length);
        var limit = maximumRadius + radius;
        return (relative - axis * along).sqrMagnitude <= limit * limit;
    }

    /// <summary>
    /// Uses the same midpoint interpolation as GarmentLegClearance.Project, but with no proximal
    /// fade; a point exactly on the surface counts as outside.
    /// </summary>
    internal bool Contains(Vector3 point)
    {
        var relative = point - hip;
        var along = Mathf.Clamp(Vector3.Dot(relative, axis), 0f, length);
        var samplePosition = Mathf.Clamp(along * sampleScale - 0.5f, 0f, radii.Length - 1f);
        var low = Mathf.FloorToInt(samplePosition);
        var radius = Mathf.Lerp(radii[low], radii[Mathf.Min(low + 1, radii.Length - 1)], samplePosition - low);
        var offset = relative - axis * along;
        return offset.sqrMagnitude < radius * radius;
    }
}
