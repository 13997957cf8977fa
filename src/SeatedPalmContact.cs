/*
 * Keeps each hand of a seated character resting on a surface given by a height function, which
 * returns negative infinity where there is no surface. At setup, SetMesh reads the skinned mesh in
 * bind pose to measure palm thickness and pick palm and finger sample vertices. BindSleeves can
 * re-pick them against a prepared mesh and register a callback that runs before each skinning
 * pass. Apply skins the samples with UpdateMatrices and Position, fits the palm plane, turns the
 * hand with FitHandSupport, tilts it toward the slope and lifts the wrist through
 * SeatedHandClearance. Settle acts only on a side Apply left active and pushes the wrist up out of
 * any remaining overlap, while Release clears a side's state. SimulationCapsule is a separate
 * tapered capsule that measures point penetration and pushes points out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MikuGlider;

sealed class SeatedPalmContact
{
    /// <summary>
    /// Clearances kept between points and the surface, multiplied by the reference's x scale
    /// wherever used; finger points get the larger one.
    /// </summary>
    const float PalmPadding = .0008f, FingerPadding = .004f;

    /// <summary>
    /// Every two-element per-side array below is indexed 0 for the left hand and 1 for the right,
    /// matching the order of hands.
    /// </summary>
    readonly HandBones[] hands;
    /// <summary>
    /// Called with a point and a sideways search radius; Apply passes 3 cm and 1 cm (scaled), every
    /// other call passes 0.
    /// </summary>
    readonly Func<Vector3, float, float> height;
    /// <summary>
    /// [side, 0] is the palm depth below the palm's up direction and [side, 1] the depth above it,
    /// each clamped to 5 mm–5 cm; [side, 0] stays 0 until a palm is measured.
    /// </summary>
    readonly float[,] thickness = new float[2, 2];
    readonly Quaternion[] tilt = { Quaternion.identity, Quaternion.identity };
    /// <summary>
    /// lifts is the upward wrist offset passed to MoveWrist; activation eases toward the caller's
    /// seated value.
    /// </summary>
    readonly float[] lifts = new float[2], activation = new float[2];
    /// <summary>
    /// Pitch and roll in degrees, as last applied by FitHandSupport, and reused as the starting
    /// point for its next fit.
    /// </summary>
    readonly float[] supportPitch = new float[2], supportRoll = new float[2];
    /// <summary>
    /// How many entries at the front of samples count as palm support in SupportGap.
    /// </summary>
    readonly int[] palmSupportCount = new int[2];
    /// <summary>
    /// Scratch buffer of pivot-relative sample positions: palm samples first, then fingers thumb to
    /// pinky.
    /// </summary>
    readonly Vector3[][] supportPoints = new Vector3[2][];
    readonly bool[] active = new bool[2];
    readonly List<Sample>[] samples = { new(), new() };
    readonly Transform[][] skinBones = new Transform[2][];
    readonly Matrix4x4[][] skinBind = new Matrix4x4[2][], skinMatrices = new Matrix4x4[2][];
    /// <summary>
    /// Only bones referenced by some sample; UpdateMatrices refreshes just these.
    /// </summary>
    readonly int[][] sampledBones = new int[2][];
    readonly List<Sample>[,] fingerSamples = new List<Sample>[2, 5];
    Action updateSleeves;

    internal SeatedPalmContact(Transform[] bones, Mesh mesh, Mesh fallback, Func<Vector3, float, float> height)
    {
        this.height = height;
        hands = new[] { new HandBones(bones, "_L"), new HandBones(bones, "_R") };
        for (var side = 0; side < hands.Length; side++)
        {
            for (var finger = 0; finger < hands[side].Fingers.Length; finger++)
                fingerSamples[side, finger] = new();
            if (mesh != null) MeasurePalm(side, bones, mesh);
            // thickness[side, 0] is still 0 only when SetMesh returned before writing it (missing
            // hand bones or no palm vertex), so the fallback mesh is measured only in that case.
            if (thickness[side, 0] == 0f && fallback != null) MeasurePalm(side, bones, fallback);
        }
    }

    /// <summary>
    /// The source mesh also serves as the prepared mesh, so samples are skinned with the same bones
    /// they were picked from.
    /// </summary>
    void MeasurePalm(int side, Transform[] bones, Mesh mesh) =>
        SetMesh(side, bones, mesh, mesh, bones);

    /// <summary>
    /// Re-runs selection for both sides: vertices are chosen from source, but vertex data and
    /// weights are read from prepared at the same indices, so prepared must keep source's vertex
    /// order; skinning then uses preparedBones.
    /// </summary>
    internal void BindSleeves(Transform[] bones, Mesh source, Mesh prepared,
        Transform[] preparedBones, Action update)
    {
        updateSleeves = update;
        for (var side = 0; side < 2; side++)
            SetMesh(side, bones, source, prepared, preparedBones);
    }

    void SetMesh(int side, Transform[] bones, Mesh mesh, Mesh prepared, Transform[] preparedBones)
    {
        var h = hands[side];
        // Returning here leaves any earlier samples and thickness for this side in place.
        if (h.Hand == null || h.MiddleBase == null || h.IndexBase == null || h.PinkyBase == null) return;
        var binds = mesh.bindposes;
        var hi = Array.IndexOf(bones, h.Hand);
        // The inverse bind pose maps the bone's origin to its mesh-space position at bind time.
        var wrist = binds[hi].inverse.MultiplyPoint3x4(Vector3.zero);
        var middle = binds[Array.IndexOf(bones, h.MiddleBase)].inverse.MultiplyPoint3x4(Vector3.zero);
        var indexBase = binds[Array.IndexOf(bones, h.IndexBase)].inverse.MultiplyPoint3x4(Vector3.zero);
        var pinkyBase = binds[Array.IndexOf(bones, h.PinkyBase)].inverse.MultiplyPoint3x4(Vector3.zero);
        var palmForward = (middle - wrist).normalized;
        var palmSide = (indexBase - pinkyBase).normalized;
        // Same cross-product order as PalmUp, so depth signs here agree with Apply's choice of
        // resting side.
        var up = Vector3.Cross(palmSide, palmForward).normalized;
        var palmLength = Vector3.Distance(wrist, middle);
        var palmWidth = Vector3.Distance(indexBase, pinkyBase);
        var vertices = mesh.vertices;
        var weights = mesh.boneWeights;
        var distances = new List<float>();
        var palmVertices = new List<int>();
        var palmPoints = new HashSet<Vector3>();
        var central = new bool[vertices.Length];
        // Unlike palmSide, this axis is exactly perpendicular to palmForward within the palm
        // plane.
        var palmAcross = Vector3.Cross(palmForward, up).normalized;
        for (var i = 0; i < vertices.Length; i++)
        {
            var offset = vertices[i] - wrist;
            var along = Vector3.Dot(offset, palmForward);
            // Central means the hand is the first bone and the vertex lies in a box from 10% of
            // palm length behind the wrist to 130% ahead, within 82% of palm width sideways and
            // half of it along up.
            central[i] = weights[i].boneIndex0 == hi && along >= -palmLength * .1f
                && along <= palmLength * 1.3f
                && Mathf.Abs(Vector3.Dot(offset, palmAcross)) <= palmWidth * .82f
                && Mathf.Abs(Vector3.Dot(offset, up)) <= palmWidth * .5f;
        }
        // Stored as positions, so vertices split at seams that share a position all count as
        // support.
        var supportVertices = new HashSet<Vector3>();
        var triangles = mesh.triangles;
        for (var i = 0; i < triangles.Length; i += 3)
        {
            var a = triangles[i]; var b = triangles[i + 1]; var c = triangles[i + 2];
            // Only triangles whose three corners are all central contribute support vertices.
            if (central[a] && central[b] && central[c])
            { supportVertices.Add(vertices[a]); supportVertices.Add(vertices[b]); supportVertices.Add(vertices[c]); }
        }
        for (var i = 0; i < vertices.Length; i++)
        {
            var weight = weights[i];
            var influence = (weight.boneIndex0 == hi ? weight.weight0 : 0f)
                + (weight.boneIndex1 == hi ? weight.weight1 : 0f)
                + (weight.boneIndex2 == hi ? weight.weight2 : 0f)
                + (weight.boneIndex3 == hi ? weight.weight3 : 0f);
            var offset = vertices[i] - wrist;
            var along = Vector3.Dot(offset, palmForward);
            var distance = Vector3.Dot(offset, up);
            // The -.1 and .045 limits are absolute mesh units, not scaled by palm size;
            // palmPoints.Add drops later vertices at an already-used position.
            if (influence > .25f && along > -.1f && along < palmLength * 1.2f
                && Mathf.Abs(Vector3.Dot(offset, palmSide)) < palmWidth * .8f
                && Mathf.Abs(distance) < .045f && palmPoints.Add(vertices[i]))
            {
                distances.Add(distance);
                palmVertices.Add(i);
            }
        }
        if (distances.Count == 0) return;
        distances.Sort();
        // Example: sorted distances from -.012 to .02 give .012 below and .02 above; a lowest
        // distance of -.001 would clamp to .005.
        thickness[side, 0] = Mathf.Clamp(-distances[0], .005f, .05f);
        thickness[side, 1] = Mathf.Clamp(distances[distances.Count - 1], .005f, .05f);
        samples[side].Clear();
        var preparedVertices = prepared.vertices;
        var preparedWeights = prepared.boneWeights;
        // Depth and the central flag come from the source vertex; the stored vertex and weight
        // come from prepared.
        foreach (var i in palmVertices) samples[side].Add(new()
        {
            vertex = preparedVertices[i], weight = preparedWeights[i],
            depth = Vector3.Dot(vertices[i] - wrist, up),
            palmSupport = supportVertices.Contains(vertices[i]),
            central = Vector3.Dot(vertices[i] - wrist, palmForward) > -palmLength * .25f
                && Vector3.Dot(vertices[i] - wrist, palmForward) < palmLength * .95f
                && Mathf.Abs(Vector3.Dot(vertices[i] - wrist, palmSide)) < palmWidth * .45f,
        });
        // Support samples sort to the front, which SupportGap relies on through palmSupportCount.
        samples[side].Sort((a, b) => b.palmSupport.CompareTo(a.palmSupport));
        var firstFingerSample = samples[side].FindIndex(s => !s.palmSupport);
        // FindIndex gives -1 when every sample is support and 0 when none is; both yield the full
        // count, so without support triangles every palm sample acts as support.
        palmSupportCount[side] = firstFingerSample > 0 ? firstFingerSample : samples[side].Count;
        skinBones[side] = preparedBones;
        skinBind[side] = prepared.bindposes;
        skinMatrices[side] = new Matrix4x4[preparedBones.Length];
        for (var finger = 0; finger < 5; finger++)
        {
            var indices = new HashSet<int>();
            foreach (var bone in h.Fingers[finger])
                if (bone != null)
                {
                    var index = Array.IndexOf(bones, bone);
                    if (index >= 0) indices.Add(index);
                }
            var keys = new HashSet<Vector3Int>();
            fingerSamples[side, finger].Clear();
            for (var i = 0; i < vertices.Length; i++)
            {
                var weight = weights[i];
                var influence = (indices.Contains(weight.boneIndex0) ? weight.weight0 : 0f)
                    + (indices.Contains(weight.boneIndex1) ? weight.weight1 : 0f)
                    + (indices.Contains(weight.boneIndex2) ? weight.weight2 : 0f)
                    + (indices.Contains(weight.boneIndex3) ? weight.weight3 : 0f);
                // Vertices are deduplicated on a 3 mm grid: x of .0010 and .0014 both round to
                // cell 0, so only the first is kept.
                if (influence < .5f || !keys.Add(Vector3Int.RoundToInt(vertices[i] / .003f))) continue;
                fingerSamples[side, finger].Add(new() { vertex = preparedVertices[i], weight = preparedWeights[i] });
            }
        }
        var supportPointCount = samples[side].Count;
        for (var finger = 0; finger < 5; finger++) supportPointCount += fingerSamples[side, finger].Count;
        supportPoints[side] = new Vector3[supportPointCount];
        var usedBones = new HashSet<int>();
        // boneIndex0 is added even at zero weight because Position always reads its matrix.
        void Include(Sample sample)
        {
            var weight = sample.weight;
            usedBones.Add(weight.boneIndex0);
            if (weight.weight1 > 0) usedBones.Add(weight.boneIndex1);
            if (weight.weight2 > 0) usedBones.Add(weight.boneIndex2);
            if (weight.weight3 > 0) usedBones.Add(weight.boneIndex3);
        }
        foreach (var sample in samples[side]) Include(sample);
        for (var finger = 0; finger < 5; finger++)
            foreach (var sample in fingerSamples[side, finger]) Include(sample);
        sampledBones[side] = new int[usedBones.Count];
        usedBones.CopyTo(sampledBones[side]);
    }

    internal void Release(int side)
    {
        tilt[side] = Quaternion.identity;
        // A zero lift makes the next Apply take over the caller's lift again.
        lifts[side] = activation[side] = 0;
        active[side] = false;
        supportPitch[side] = supportRoll[side] = 0;
    }

    void UpdateMatrices(int side)
    {
        // The sleeve callback runs before any bone matrix is read.
        updateSleeves?.Invoke();
        var matrices = skinMatrices[side];
        foreach (var index in sampledBones[side])
            matrices[index] = skinBones[side][index].localToWorldMatrix * skinBind[side][index];
    }

    Vector3 Position(int side, Sample sample)
    {
        var matrices = skinMatrices[side];
        var w = sample.weight;
        // Linear blend of up to four bone transforms; later terms are skipped at zero weight.
        var p = matrices[w.boneIndex0].MultiplyPoint3x4(sample.vertex) * w.weight0;
        if (w.weight1 > 0) p += matrices[w.boneIndex1].MultiplyPoint3x4(sample.vertex) * w.weight1;
        if (w.weight2 > 0) p += matrices[w.boneIndex2].MultiplyPoint3x4(sample.vertex) * w.weight2;
        if (w.weight3 > 0) p += matrices[w.boneIndex3].MultiplyPoint3x4(sample.vertex) * w.weight3;
        return p;
    }

    /// <summary>
    /// Searches pitch about a horizontal axis, then roll about heading, to minimise SupportGap, and
    /// eases the stored angles toward the result before turning the hand about its position.
    /// </summary>
    void FitHandSupport(int side, Transform hand, Vector3 heading, float scale, float contact, float dt)
    {
        var pivot = hand.position;
        var destination = supportPoints[side];
        var count = 0;
        foreach (var sample in samples[side]) destination[count++] = Position(side, sample) - pivot;
        for (var finger = 0; finger < 5; finger++)
            foreach (var sample in fingerSamples[side, finger])
                destination[count++] = Position(side, sample) - pivot;
        // Horizontal axis across the heading; pitch turns about it, roll about heading.
        var lateral = Vector3.Cross(heading, Vector3.up);
        var tolerance = .0015f * scale;
        var savedGap = float.PositiveInfinity;
        // Once well seated, the stored angles are kept as they are if they still fit within
        // tolerance, skipping the search and the easing.
        if (activation[side] > .8f)
        {
            var saved = Quaternion.AngleAxis(supportRoll[side], heading)
                * Quaternion.AngleAxis(supportPitch[side], lateral);
            savedGap = SupportGap(side, pivot, saved, scale);
            if (savedGap <= tolerance)
            {
                hand.rotation = saved * hand.rotation;
                return;
            }
        }

        var pitch = 0f;
        var roll = 0f;
        var current = SupportGap(side, pivot, Quaternion.identity, scale);
        // An infinite gap means no support point lies over a surface, so the search is skipped and
        // pitch and roll stay 0.
        if (current > tolerance && !float.IsPositiveInfinity(current))
        {
            // With contact 1 the trials are 15, 30, 45 and 60 degrees; with contact .1 they are
            // 1.5 to 6.
            var step = 15f * contact;
            for (var i = 1; i <= 4; i++)
            {
                var value = step * i;
                var gap = SupportGap(side, pivot, Quaternion.AngleAxis(value, lateral), scale);
                if (gap >= current) continue;
                current = gap;
                pitch = value;
                if (gap <= tolerance)
                {
                    // Bisects between the previous step and the first pitch within tolerance; from
                    // 30 with step 15, four halvings narrow it to within about .94 degrees,
                    // keeping the smallest passing pitch.
                    var low = value - step;
                    for (var j = 0; j < 4; j++)
                    {
                        var middle = (low + pitch) * .5f;
                        if (SupportGap(side, pivot, Quaternion.AngleAxis(middle, lateral), scale) > tolerance)
                            low = middle;
                        else
                            pitch = middle;
                    }
                    break;
                }
            }
            var pitched = Quaternion.AngleAxis(pitch, lateral);
            // Roll is tried only while the gap is still above tolerance: plus and minus 9, then
            // 18, times contact, each on top of the found pitch.
            for (var i = 1; current > tolerance && i <= 2; i++)
            {
                var value = i * 9 * contact;
                for (var sign = -1; sign <= 1; sign += 2)
                {
                    var candidateRoll = sign * value;
                    var gap = SupportGap(side, pivot, Quaternion.AngleAxis(candidateRoll, heading) * pitched, scale);
                    // A candidate must cut the gap by more than half a millimetre (scaled) to
                    // replace the current best.
                    if (gap + .0005f * scale >= current) continue;
                    current = gap;
                    roll = candidateRoll;
                }
            }
        }
        // The stored angles win when nearly as good as the searched ones, so the pose does not
        // switch for small gains.
        if (!float.IsPositiveInfinity(savedGap) && savedGap <= current + tolerance)
        { pitch = supportPitch[side]; roll = supportRoll[side]; }

        // At 60 fps attack is about .23, and the per-frame limit is about 3.3 degrees at
        // activation 0 and .37 at activation 1.
        var attack = 1 - Mathf.Exp(-dt * 16f);
        var maxDegrees = Mathf.Lerp(200f, 22f, activation[side]) * dt;
        var currentAngles = new Vector2(supportPitch[side], supportRoll[side]);
        var target = Vector2.Lerp(currentAngles, new(pitch, roll), attack);
        var next = Vector2.MoveTowards(currentAngles, target, maxDegrees);
        supportPitch[side] = next.x;
        supportRoll[side] = next.y;
        // Multiplying on the left turns the hand in world space about its own position, matching
        // the pivot used in SupportGap.
        hand.rotation = Quaternion.AngleAxis(supportRoll[side], heading)
            * Quaternion.AngleAxis(supportPitch[side], lateral) * hand.rotation;
    }

    /// <summary>
    /// Rotates the stored points about pivot and returns how much deeper any point sinks than the
    /// deepest palm-support point, so 0 means the support palm touches first.
    /// </summary>
    float SupportGap(int side, Vector3 pivot, Quaternion rotation, float scale)
    {
        var points = supportPoints[side];
        var palm = float.NegativeInfinity;
        var deepest = float.NegativeInfinity;
        var supportSamples = palmSupportCount[side];
        var palmSamples = samples[side].Count;
        var matrix = Matrix4x4.TRS(pivot, rotation, Vector3.one);
        for (var i = 0; i < points.Length; i++)
        {
            var world = matrix.MultiplyPoint3x4(points[i]);
            // Positive when the point lies below the surface; negative infinity where there is no
            // surface.
            var overlap = height(world, 0) - world.y;
            if (i < supportSamples) palm = Mathf.Max(palm, overlap);
            // Fingers are counted .0032 (scaled) deeper, so they must clear the surface by their
            // larger padding; support points are palm samples, so the result is never negative.
            deepest = Mathf.Max(deepest, i < palmSamples ? overlap : overlap + (FingerPadding - PalmPadding) * scale);
        }
        return float.IsNegativeInfinity(palm) ? float.PositiveInfinity : deepest - palm;
    }

    internal void Settle(int side, Transform reference)
    {
        if (!active[side]) return;
        var h = hands[side];
        var scale = reference.lossyScale.x;
        // A second pass re-skins and measures again after the first move.
        for (var iteration = 0; iteration < 2; iteration++)
        {
            UpdateMatrices(side);
            var depth = 0f;
            foreach (var sample in samples[side])
                depth = Mathf.Max(depth, Overlap(side, sample, PalmPadding * scale));
            for (var finger = 0; finger < 5; finger++)
                foreach (var sample in fingerSamples[side, finger])
                    depth = Mathf.Max(depth, Overlap(side, sample, FingerPadding * scale));
            // Overlap below .1 mm (scaled) is ignored, and a single move is capped at 8 cm
            // (scaled).
            if (depth < .0001f * scale) break;
            depth = Mathf.Min(depth, .08f * scale);
            SeatedHandClearance.MoveWrist(h.Shoulder, h.Elbow, h.Hand, h.Hand.position + Vector3.up * depth);
            lifts[side] += depth;
        }
    }

    /// <summary>
    /// Rests the palm on the surface under it. Returns false, with the side released and the pose
    /// untouched, when the side has no palm data or no surface lies under or near the palm.
    /// </summary>
    internal bool Apply(int side, Transform reference, float seated, float deltaTime, float lift)
    {
        var h = hands[side];
        if (h.Hand == null || h.Shoulder == null || h.Elbow == null || supportPoints[side] == null
            || skinBones[side] == null)
        { Release(side); return false; }
        var scale = reference.lossyScale.x;
        var hand = h.Hand;
        var forward = h.MiddleBase.position - hand.position;
        // The side of the palm facing down rests: below the palm (flip, as in PalmNormal) when the
        // palm's up points up. The normal always points away from the surface.
        var flip = PalmUp(h).y >= 0;
        var sign = flip ? 1f : -1f;
        var normal = PalmUp(h) * sign;
        // Index 0 is the depth below the palm's up direction, used when that side faces down.
        var palm = thickness[side, flip ? 0 : 1] * scale;
        var bottom = PalmBottom(h, normal, palm);
        var surface = height(bottom, .03f * scale);
        // Nothing within 3 cm sideways, more than 6 cm below the palm, or more than 32 cm above it
        // counts as no surface.
        if (float.IsNegativeInfinity(surface) || bottom.y - surface > .06f * scale
            || surface - bottom.y > .32f * scale)
        { Release(side); return false; }
        // Taking over from the caller's lift keeps the hand from dropping when contact starts.
        if (!active[side]) lifts[side] = lift;
        // At 60 fps activation covers about 9.5% of the way to seated per frame.
        activation[side] = Mathf.Lerp(activation[side], seated, 1 - Mathf.Exp(-deltaTime * 6f));
        active[side] = true;
        // Sample positions must be skinned before PalmNormal reads them.
        UpdateMatrices(side);
        var fitted = PalmNormal(side, hand.position, forward, normal, flip);
        var heading = Vector3.ProjectOnPlane(forward, Vector3.up);
        // When the fingers point straight up or down, the reference's facing supplies the heading.
        if (heading.sqrMagnitude < 1e-8f) heading = Vector3.ProjectOnPlane(reference.forward, Vector3.up);
        var before = hand.rotation;
        FitHandSupport(side, hand, heading.normalized, scale, Mathf.Clamp(seated, .1f, 1f), deltaTime);
        // The palm plane, fitted before the support turn, is carried through it and then tilted
        // toward the surface's slope by at most 25 degrees, eased.
        fitted = hand.rotation * Quaternion.Inverse(before) * fitted;
        var target = Quaternion.RotateTowards(Quaternion.identity,
            Quaternion.FromToRotation(fitted, SurfaceNormal(bottom, .03f * scale)), 25);
        tilt[side] = Quaternion.Slerp(tilt[side], target, 1 - Mathf.Exp(-deltaTime * 10f));
        hand.rotation = tilt[side] * hand.rotation;
        // After the turns the palm bottom is found again, with a narrower 1 cm search; without a
        // hit the earlier surface height stands.
        bottom = PalmBottom(h, PalmUp(h) * sign, palm);
        var under = height(bottom, .01f * scale);
        if (!float.IsNegativeInfinity(under)) surface = under;
        // The palm rises out of the surface at once; the pull down onto it grows with activation
        // and eases in, about 18% of the gap per frame at 60 fps.
        var required = surface + PalmPadding * scale - bottom.y;
        // Positive gaps pass in full; a palm 2 cm above the surface at activation .5 gives -1 cm.
        required = Mathf.Max(required, required * activation[side]);
        // The Max keeps the lift from ever falling below what is needed to clear the surface.
        lifts[side] = Mathf.Max(required, Mathf.Lerp(lifts[side], required, 1 - Mathf.Exp(-deltaTime * 12f)));
        SeatedHandClearance.MoveWrist(h.Shoulder, h.Elbow, hand, hand.position + Vector3.up * lifts[side]);
        return true;
    }

    /// <summary>
    /// Normal to the plane spanned by the knuckle line and the wrist-to-middle direction; its sign
    /// follows the hand's handedness.
    /// </summary>
    static Vector3 PalmUp(HandBones h) => Vector3.Cross(h.IndexBase.position - h.PinkyBase.position,
        h.MiddleBase.position - h.Hand.position).normalized;

    /// <summary>
    /// The palm centre, halfway to the middle knuckle on the hand bone's plane, moved out by the
    /// palm thickness on the resting side.
    /// </summary>
    static Vector3 PalmBottom(HandBones h, Vector3 normal, float palm)
    {
        var centre = Vector3.Lerp(h.Hand.position, h.MiddleBase.position, .5f);
        // The dot term places the centre on the plane through the hand bone before stepping out by
        // the thickness.
        return centre - normal * (Vector3.Dot(centre - h.Hand.position, normal) + palm);
    }

    /// <summary>
    /// Central differences of height along x and z; with step .03 and the right side .06 higher,
    /// the normal leans 45 degrees toward -x.
    /// </summary>
    Vector3 SurfaceNormal(Vector3 point, float step)
    {
        var left = height(point - Vector3.right * step, 0);
        var right = height(point + Vector3.right * step, 0);
        var back = height(point - Vector3.forward * step, 0);
        var front = height(point + Vector3.forward * step, 0);
        // Off the surface a height is negative infinity, and so is the sum.
        return float.IsInfinity(left + right + back + front) ? Vector3.up
            : new Vector3(left - right, 2 * step, back - front).normalized;
    }

    /// <summary>
    /// Positive by how far the point, raised by padding, still lies below the surface.
    /// </summary>
    float Overlap(int side, Sample sample, float padding) { var p = Position(side, sample); return height(p, 0) + padding - p.y; }

    /// <summary>
    /// Least-squares fits a plane to the central samples on the resting side in a frame built from
    /// normal and forward, and returns its normal turned at most 25 degrees from the given one.
    /// </summary>
    Vector3 PalmNormal(int side, Vector3 origin, Vector3 forward, Vector3 normal, bool flip)
    {
        var across = Vector3.Cross(normal, forward).normalized;
        forward = Vector3.Cross(across, normal).normalized;
        float sa = 0, sb = 0, sc = 0, saa = 0, sbb = 0, sab = 0, sac = 0, sbc = 0;
        var count = 0;
        foreach (var sample in samples[side])
        {
            // When flip, the resting side is negative depth; otherwise positive.
            if (!sample.central || (flip ? sample.depth >= 0 : sample.depth <= 0)) continue;
            var point = Position(side, sample) - origin;
            var a = Vector3.Dot(point, across);
            var b = Vector3.Dot(point, forward);
            var c = Vector3.Dot(point, normal);
            count++; sa += a; sb += b; sc += c;
            saa += a * a; sbb += b * b; sab += a * b; sac += a * c; sbc += b * c;
        }
        if (count < 4) return normal;
        // Removing the means turns the sums into centred products, so the fit does not depend on
        // the plane's offset.
        saa -= sa * sa / count; sbb -= sb * sb / count; sab -= sa * sb / count;
        sac -= sa * sc / count; sbc -= sb * sc / count;
        var det = saa * sbb - sab * sab;
        if (Mathf.Abs(det) < 1e-12f) return normal;
        // Cramer's rule for the slopes of c against a and b.
        var slopeA = (sac * sbb - sbc * sab) / det;
        var slopeB = (sbc * saa - sac * sab) / det;
        // The plane c = slopeA a + slopeB b has this normal; slopeA .1 alone tilts it about 5.7
        // degrees.
        var next = (normal - across * slopeA - forward * slopeB).normalized;
        return Vector3.RotateTowards(normal, next, 25 * Mathf.Deg2Rad, 0);
    }

    /// <summary>
    /// A skinned sample point: vertex and weight in the skinning mesh, depth and central measured
    /// in the source mesh's palm frame.
    /// </summary>
    struct Sample
    {
        internal Vector3 vertex;
        internal BoneWeight weight;
        internal float depth;
        internal bool central;
        internal bool palmSupport;
    }

    /// <summary>
    /// Looks up one side's arm and finger joints by name; any may be null when not found.
    /// </summary>
    sealed class HandBones
    {
        internal readonly Transform Shoulder, Elbow, Hand, IndexBase, MiddleBase, PinkyBase;
        internal readonly Transform[][] Fingers;

        internal HandBones(Transform[] bones, string suffix)
        {
            Transform bone(string name) => CharacterBodyBones.Find(bones, "joint_" + name + suffix);
            Transform[] finger(string name) => new[]
            {
                bone(name + "01"), bone(name + "02"), bone(name + "03"), bone(name + "04"),
            };
            Shoulder = bone("Shoulder");
            Elbow = bone("Elbow");
            Hand = bone("Hand");
            var index = finger("Index");
            var middle = finger("Middle");
            var pinky = finger("Pinky");
            IndexBase = index[0];
            MiddleBase = middle[0];
            PinkyBase = pinky[0];
            // Fingers run thumb to pinky, each from base joint 01 to 04, the order SetMesh's
            // five-finger loops use.
            Fingers = new[] { finger("Thumb"), index, middle, finger("Ring"), pinky };
        }
    }
}

/// <summary>
/// A capsule whose radius changes linearly from Radius at Start to EndRadius at End.
/// </summary>
readonly struct SimulationCapsule
{
    internal Vector3 Start { get; }
    internal Vector3 End { get; }
    internal float Radius { get; }
    internal float EndRadius { get; }

    internal SimulationCapsule(Vector3 start, Vector3 end, float radius)
        : this(start, end, radius, radius)
    {
    }

    internal SimulationCapsule(Vector3 start, Vector3 end, float radius, float endRadius)
    {
        Start = start;
        End = end;
        Radius = radius;
        EndRadius = endRadius;
    }

    internal Vector3 ProjectOutside(Vector3 point, Vector3 fallback)
    {
        var axis = End - Start;
        // Parameter of the nearest axis point, clamped to the segment; an axis under 1 mm long
        // acts as a sphere at Start.
        var t = axis.sqrMagnitude > .000001f
            ? Mathf.Clamp01(Vector3.Dot(point - Start, axis) / axis.sqrMagnitude)
            : 0;
        var center = Start + axis * t;
        var radius = Mathf.Lerp(Radius, EndRadius, t);
        var fromAxis = point - center;
        // Points already on or outside the surface are returned unchanged.
        if (fromAxis.sqrMagnitude >= radius * radius) return point;
        // A point on the axis is pushed toward fallback instead, and failing that along
        // Vector3.back.
        if (fromAxis.sqrMagnitude < .000001f) fromAxis = fallback - center;
        if (fromAxis.sqrMagnitude < .000001f) fromAxis = Vector3.back;
        return center + fromAxis.normalized * radius;
    }

    internal float Penetration(Vector3 point)
    {
        var axis = End - Start;
        var t = axis.sqrMagnitude > .000001f
            ? Mathf.Clamp01(Vector3.Dot(point - Start, axis) / axis.sqrMagnitude)
            : 0;
        // Radius at the nearest axis point minus the distance to it, never below zero.
        return Mathf.Max(0, Mathf.Lerp(Radius, EndRadius, t) - (point - Start - axis * t).magnitude);
    }
}
