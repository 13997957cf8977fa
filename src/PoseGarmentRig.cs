/*
 * Adds thirty-two bones to an existing body skeleton: a pose frame is parented to the pelvis, and
 * under it sit sixteen sector bones on a ring just below the skirt top, each with one hem child.
 * The new bones come after the body bones in Bones, and each gets a translation-only bind pose.
 * Bind makes a reweighted copy of a garment mesh, which may be a skirt or a coat. A skirt is also
 * pulled radially inside an optional outer garment, and its covered top triangles are dropped.
 * Results go into a static cache. UpdatePose reads the leg bones, works out seated and standing
 * blends, feeds the legs to the shared leg clearance, and swings each sector and hem by an opening
 * angle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MikuGlider
{
    /// <summary>
    /// Adds a ring of hinged skirt sector bones, each with a hem bone, to the
    /// body rig. Garment meshes are rebound to these bones and the sectors are
    /// swung every frame so the skirt clears the legs while walking or seated.
    /// </summary>
    internal sealed class PoseGarmentRig : IDisposable
    {
        /// <summary>
        /// Number of sectors around the ring; each sector also gets a hem bone, so the rig appends
        /// 2 * 16 = 32 bones.
        /// </summary>
        private const int Sectors = 16;
        /// <summary>
        /// The rest skirt sets top, bottom, hinge and the per-sector flare, and it is part of every
        /// Bind cache key.
        /// </summary>
        private readonly Mesh restSkirt;
        private readonly CharacterBodyBones body;
        /// <summary>
        /// pelvis is the pelvis index in the body bone array; firstSector equals the body bone
        /// count, so sectors use indices firstSector to firstSector+15 and hems use firstSector+16
        /// to firstSector+31.
        /// </summary>
        private readonly int pelvis, firstSector;
        /// <summary>
        /// The skirt's body bind poses come first, followed by the bind poses of the appended
        /// sector and hem bones, in the same order as Bones.
        /// </summary>
        private readonly Matrix4x4[] bindposes;
        /// <summary>
        /// top and bottom are the highest and lowest skirt vertex heights; hinge is the height of
        /// the sector ring, 2.5 cm below top.
        /// </summary>
        private readonly float top, bottom, hinge;
        private readonly GarmentLegClearance legClearance;
        private readonly bool preserveCoatShape;
        private readonly bool standingHipClearance;
        /// <summary>
        /// Static, so every rig instance shares it; a mesh bound earlier by any rig with an
        /// identical key is returned instead of a new copy.
        /// </summary>
        private static readonly List<CachedBinding> Cache = new List<CachedBinding>();

        /// <summary>
        /// Pose frame that holds every sector and hem bone; UpdatePose measures the legs in this
        /// frame too.
        /// </summary>
        internal Transform Reference { get; }
        /// <summary>
        /// Body bones followed by the 16 sectors and then the 16 hems.
        /// </summary>
        internal Transform[] Bones { get; }
        /// <summary>
        /// 0..1, written by UpdatePose; 0 whenever it is called with flying set.
        /// </summary>
        internal float SeatedBlend { get; private set; }
        internal float StandingBlend { get; private set; }

        private readonly Transform[] sectors = new Transform[Sectors];
        private readonly Transform[] hems = new Transform[Sectors];
        /// <summary>
        /// Unit horizontal radial for each sector, (sin a, 0, cos a) with a = i * 2π / 16, so
        /// sector 0 faces +z and sector 4 faces +x.
        /// </summary>
        private readonly Vector3[] directions = new Vector3[Sectors];
        /// <summary>
        /// Unit hem direction at rest, tilted away from straight down by that sector's flare angle.
        /// </summary>
        private readonly Vector3[] restDirections = new Vector3[Sectors];
        /// <summary>
        /// Rest flare of each sector in radians, measured from straight down.
        /// </summary>
        private readonly float[] flareAngles = new float[Sectors];
        /// <summary>
        /// Scratch space filled by the first loop of UpdatePose and read, with neighbours, by the
        /// second.
        /// </summary>
        private readonly float[] openings = new float[Sectors];

        /// <summary>
        /// Throws InvalidOperationException when the pelvis or a leg is missing, when any bone is
        /// null, or when there are more bones than skirt bind poses.
        /// </summary>
        internal PoseGarmentRig(
            Transform[] bones,
            Mesh skirt,
            Mesh bodyMesh,
            bool preserveCoatShape = false,
            bool standingHipClearance = false
        )
        {
            this.preserveCoatShape = preserveCoatShape;
            this.standingHipClearance = standingHipClearance;
            body = new CharacterBodyBones(bones);
            restSkirt = skirt;
            if (!body.HasLegs || body.Pelvis == null)
                throw new InvalidOperationException("Garment rig requires pelvis and both legs.");
            // Each body bone must have a skirt bind pose at the same index; these bind poses are
            // reused as the body part of the rig's bind poses.
            Matrix4x4[] originalBindposes = skirt.bindposes;
            if (
                bones.Length > originalBindposes.Length
                || Array.Exists(bones, bone => bone == null)
            )
                throw new InvalidOperationException(
                    "Cannot bind the garment: a body bone is missing or has no skirt bind pose."
                );
            pelvis = Array.IndexOf(bones, body.Pelvis);
            // Appended bones start right after the caller's bones, so existing bone indices in
            // bound meshes stay valid.
            firstSector = bones.Length;
            Bones = new Transform[firstSector + Sectors * 2];
            Array.Copy(bones, Bones, bones.Length);
            bindposes = new Matrix4x4[Bones.Length];
            Array.Copy(originalBindposes, bindposes, bones.Length);
            top = float.NegativeInfinity;
            bottom = float.PositiveInfinity;
            foreach (Vector3 v in skirt.vertices)
            {
                top = Mathf.Max(top, v.y);
                bottom = Mathf.Min(bottom, v.y);
            }
            // The hinge is measured in skirt mesh space, which is also the Reference space, as set
            // up below.
            hinge = top - 0.025f;
            legClearance = new GarmentLegClearance(bodyMesh, bones);
            // Flare is estimated only from vertices below bottom + 0.35 * (hinge - bottom), which
            // is the lower part of the skirt.
            int[] flareCounts = new int[Sectors];
            foreach (Vector3 v in skirt.vertices)
            {
                if (v.y > Mathf.Lerp(bottom, hinge, 0.35f))
                    continue;
                // Rounds to the nearest sector centre, and the modulo folds 16 back to 0; Bind
                // uses floor instead, so that it can interpolate between neighbours.
                int sector =
                    Mathf.RoundToInt(
                        Mathf.Repeat(Mathf.Atan2(v.x, v.z) / (Mathf.PI * 2f), 1f) * Sectors
                    ) % Sectors;
                // Per-vertex flare is the angle between straight down and the line from the 14 cm
                // hinge ring to the vertex; a vertex at radius 0.34 that lies 0.4 below the hinge
                // gives atan2(0.2, 0.4) ≈ 0.46 rad.
                flareAngles[sector] += Mathf.Atan2(
                    Mathf.Max(0f, new Vector2(v.x, v.z).magnitude - 0.14f),
                    Mathf.Max(0.01f, hinge - v.y)
                );
                flareCounts[sector]++;
            }
            Reference = new GameObject("Miku garment pose frame").transform;
            // Using the pelvis bind pose as the local transform puts this frame onto the skinned
            // mesh's own space while the pelvis is in its bind pose, and the frame then follows
            // the pelvis; that is why skirt coordinates serve directly as local positions under
            // it.
            Reference.SetParent(body.Pelvis, false);
            Matrix4x4 pelvisBind = bindposes[pelvis];
            Reference.localPosition = pelvisBind.GetColumn(3);
            Reference.localRotation = pelvisBind.rotation;
            Reference.localScale = pelvisBind.lossyScale;
            for (int i = 0; i < Sectors; i++)
            {
                float angle = i * Mathf.PI * 2f / Sectors;
                directions[i] = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Averages the per-vertex flares; a sector with no sampled vertices falls back to
                // 0.5 rad.
                flareAngles[i] = flareCounts[i] > 0 ? flareAngles[i] / flareCounts[i] : 0.5f;
                restDirections[i] =
                    Vector3.down * Mathf.Cos(flareAngles[i])
                    + directions[i] * Mathf.Sin(flareAngles[i]);
                Transform sectorTransform = new GameObject(
                    "Miku skirt sector " + i
                ).transform;
                sectorTransform.SetParent(Reference, false);
                // The sector sits on a 14 cm ring at hinge height; sector 4, for example, sits at
                // (0.14, hinge, 0).
                sectorTransform.localPosition = directions[i] * 0.14f
                    + new Vector3(0f, hinge, 0f);
                sectors[i] = sectorTransform;
                Bones[firstSector + i] = sectorTransform;
                // At rest the sector is unrotated in mesh space, so the inverse of its rest
                // transform is just the negative translation.
                bindposes[firstSector + i] = Matrix4x4.Translate(-sectorTransform.localPosition);

                Transform hem = new GameObject("Miku skirt hem " + i).transform;
                hem.SetParent(sectorTransform, false);
                // The hem length makes its vertical drop 82% of hinge minus bottom. With hinge -
                // bottom = 0.5 and flare 0.46 rad, the length is 0.41 / 0.896 ≈ 0.458.
                hem.localPosition = restDirections[i]
                    * ((hinge - bottom) * 0.82f / Mathf.Cos(flareAngles[i]));
                hems[i] = hem;
                Bones[firstSector + Sectors + i] = hem;
                // The hem's rest position in mesh space is the sector offset plus the hem offset,
                // so the bind pose undoes both.
                bindposes[firstSector + Sectors + i] = Matrix4x4.Translate(
                    -(sectorTransform.localPosition + hem.localPosition)
                );
            }
        }

        /// <summary>
        /// Returns a copy of source skinned to this rig; coat picks the coat weighting, and outer,
        /// if given, is the garment a skirt must fit inside.
        /// </summary>
        internal Mesh Bind(Mesh source, bool coat, Mesh outer = null)
        {
            // Compares by reference. The Mesh check leaves out entries whose mesh Unity has
            // destroyed, because Unity's overloaded == reports those as null.
            foreach (CachedBinding cached in Cache)
                if (
                    cached.Source == source
                    && cached.Skirt == restSkirt
                    && cached.Outer == outer
                    && cached.Coat == coat
                    && cached.PreserveCoatShape == preserveCoatShape
                    && cached.Pelvis == pelvis
                    && cached.BoneCount == firstSector
                    && cached.Mesh != null
                )
                    return cached.Mesh;
            // Instantiate copies the mesh, so the source keeps its own vertices, weights and
            // triangles.
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + " pose bound";
            Vector3[] vertices = mesh.vertices;
            Vector3[] outerVertices = outer != null ? outer.vertices : null;
            int[] outerTriangles = outer != null ? outer.triangles : null;
            // Null when there is no outer garment; FitRadius then returns radii unchanged.
            List<int>[] outerFacesByHeight = BuildHeightBuckets(outerVertices, outerTriangles);
            bool[] coveredVertices = new bool[vertices.Length];
            BoneWeight[] weights = mesh.boneWeights;
            Matrix4x4[] bindmats = (Matrix4x4[])bindposes.Clone();
            // The source's own bind poses overwrite the first entries, so its body bones keep
            // their bind poses and the appended entries stay as the rig built them.
            Array.Copy(source.bindposes, bindmats, source.bindposes.Length);
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 v = vertices[i];
                // Three weighting cases: a shape-preserving coat; a plain coat above the hinge;
                // and everything else, which is skirts plus plain coats at or below the hinge.
                if (coat && preserveCoatShape)
                {
                    // Open-coat vertices around and below the hinge blend
                    // toward the two nearest skirt sectors; the torso above
                    // keeps its own weights.
                    float blend = Mathf.SmoothStep(0f, 1f,
                        Mathf.InverseLerp(hinge + 0.12f, hinge - 0.16f, v.y));
                    float sector = Mathf.Repeat(
                        Mathf.Atan2(v.x, v.z) / (Mathf.PI * 2f), 1f) * Sectors;
                    // Floor picks the sector at or before the vertex angle, and the fractional
                    // part weights the next sector; an angle just short of a full turn gives a
                    // value near 16, so first is 15 and the next sector wraps to 0.
                    int first = Mathf.FloorToInt(sector) % Sectors;
                    weights[i] = BlendCoat(
                        weights[i], firstSector + first,
                        firstSector + (first + 1) % Sectors,
                        sector - Mathf.Floor(sector), blend);
                }
                else if (coat && v.y > hinge)
                {
                    // Pelvis influence is 1 at the hinge and fades to 0 at 12 cm above it, pulling
                    // the coat waist onto the pelvis.
                    weights[i] = BlendWaist(weights[i], 1f - Mathf.SmoothStep(
                        0f,
                        1f,
                        (v.y - hinge) / 0.12f
                    ));
                }
                else
                {
                    // Just below the hinge, hand the vertex over from the
                    // pelvis to the two nearest skirt sectors.
                    float sectorBlend = Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.InverseLerp(hinge, hinge - 0.04f, v.y)
                    );
                    // Gives 2.0 for a vertex at 45° between +z and +x, so first is 2 and fraction
                    // is 0.
                    float rawSector = Mathf.Repeat(
                        Mathf.Atan2(v.x, v.z) / (Mathf.PI * 2f),
                        1f
                    ) * Sectors;
                    int first = Mathf.FloorToInt(rawSector) % Sectors;
                    float fraction = rawSector - Mathf.Floor(rawSector);
                    // The weights sum to 1. The pelvis fades out over the first 4 cm below the
                    // hinge, and fraction splits the rest between this sector and the next.
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = pelvis,
                        weight0 = 1f - sectorBlend,
                        boneIndex1 = firstSector + first,
                        weight1 = sectorBlend * (1f - fraction),
                        boneIndex2 = firstSector + ((first + 1) % Sectors),
                        weight2 = sectorBlend * fraction,
                    };
                    // 0 down to 30% of the drop from hinge to bottom, rising to 1 at 85%, so the
                    // lower skirt follows the hems.
                    float hemBlend = Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.InverseLerp(
                            hinge - (hinge - bottom) * 0.30f,
                            hinge - (hinge - bottom) * 0.85f,
                            v.y
                        )
                    );
                    // A shape-preserving coat never follows the hem bones.
                    if (coat && preserveCoatShape)
                        hemBlend = 0f;
                    // Only vertices already fully on the sector pair switch to hem weights; the
                    // pelvis weight is zero there, so the two sectors and two hems fit in four
                    // slots and still sum to 1.
                    if (sectorBlend >= 0.9999f && hemBlend > 0f)
                    {
                        weights[i] = new BoneWeight
                        {
                            boneIndex0 = firstSector + first,
                            weight0 = (1f - hemBlend) * (1f - fraction),
                            boneIndex1 = firstSector + ((first + 1) % Sectors),
                            weight1 = (1f - hemBlend) * fraction,
                            boneIndex2 = firstSector + Sectors + first,
                            weight2 = hemBlend * (1f - fraction),
                            boneIndex3 = firstSector + Sectors + ((first + 1) % Sectors),
                            weight3 = hemBlend * fraction,
                        };
                    }
                    if (!coat && !preserveCoatShape)
                    {
                        // Pull the vertex in by a small margin that fades out
                        // within 10 cm below the top, then fit it inside the
                        // outer garment.
                        float margin = 0.012f * (1f - Mathf.SmoothStep(
                            0f,
                            1f,
                            (top - v.y) / 0.10f
                        ));
                        // A vertex on the vertical axis gives a zero direction, so it stays on the
                        // axis whatever radius comes back.
                        Vector3 direction = new Vector3(v.x, 0f, v.z).normalized;
                        float radius = new Vector2(v.x, v.z).magnitude;
                        List<int> outerFaces = outerFacesByHeight != null
                            ? outerFacesByHeight[HeightBucket(v.y)]
                            : null;
                        // Also records whether an outer surface lies just outside the vertex, for
                        // the triangle pass below.
                        radius = FitRadius(
                            v.y,
                            direction,
                            radius - margin,
                            outerVertices,
                            outerTriangles,
                            outerFaces,
                            out coveredVertices[i]
                        );
                        // Only the radius changes; height and angle around the axis are kept.
                        vertices[i] = new Vector3(
                            direction.x * radius,
                            v.y,
                            direction.z * radius
                        );
                    }
                }
            }
            // This pass must follow the vertex loop, because coveredVertices is filled by
            // FitRadius there.
            if (!coat && outer != null && !preserveCoatShape)
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    // Each submesh's index list is filtered and replaced separately.
                    int[] triangles = mesh.GetTriangles(submesh);
                    var retained = new List<int>(triangles.Length);
                    for (int i = 0; i < triangles.Length; i += 3)
                    {
                        int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                        // Drop triangles near the top whose vertices are all
                        // covered by the outer garment.
                        bool allCovered = coveredVertices[a]
                            && coveredVertices[b]
                            && coveredVertices[c];
                        // nearTop requires every corner to lie within 10 cm of the skirt top.
                        // Covered triangles lower down are kept.
                        bool nearTop = Mathf.Min(
                            vertices[a].y,
                            Mathf.Min(vertices[b].y, vertices[c].y)
                        ) > top - 0.10f;
                        if (allCovered && nearTop)
                            continue;
                        retained.Add(a);
                        retained.Add(b);
                        retained.Add(c);
                    }
                    // Retained holds whole triangles only, so the index count stays a multiple of
                    // 3.
                    mesh.SetTriangles(retained, submesh);
                }
            mesh.vertices = vertices;
            mesh.boneWeights = weights;
            mesh.bindposes = bindmats;
            // Needed because fitting moved vertices inward.
            mesh.RecalculateBounds();
            // Entries are added but not evicted, so repeated calls with the same key return this
            // mesh.
            Cache.Add(
                new CachedBinding
                {
                    Source = source,
                    Skirt = restSkirt,
                    Outer = outer,
                    Mesh = mesh,
                    Coat = coat,
                    PreserveCoatShape = preserveCoatShape,
                    Pelvis = pelvis,
                    BoneCount = firstSector,
                }
            );
            return mesh;
        }

        /// <summary>
        /// Cache key fields plus the bound Mesh they produced; BoneCount holds firstSector.
        /// </summary>
        private sealed class CachedBinding
        {
            internal Mesh Source, Skirt, Outer, Mesh;
            internal bool Coat;
            internal bool PreserveCoatShape;
            internal int Pelvis;
            internal int BoneCount;
        }

        /// <summary>
        /// Maps a height to one of 64 equal bands between bottom and top, clamped to 0..63. With
        /// bottom 0 and top 0.64, a height of 0.25 falls in band 25. The 0.001 floor on the span
        /// avoids dividing by zero for a flat skirt.
        /// </summary>
        private int HeightBucket(float height)
        {
            return Mathf.Clamp(
                Mathf.FloorToInt((height - bottom) / Mathf.Max(0.001f, top - bottom) * 64f),
                0,
                63
            );
        }

        /// <summary>
        /// Returns null when there is no outer mesh. Otherwise each band lists the first index of
        /// every outer triangle whose height range overlaps it; triangles wholly outside the
        /// skirt's height range are skipped.
        /// </summary>
        private List<int>[] BuildHeightBuckets(Vector3[] vertices, int[] triangles)
        {
            if (vertices == null)
                return null;
            var buckets = new List<int>[64];
            for (int i = 0; i < buckets.Length; i++)
                buckets[i] = new List<int>();
            for (int i = 0; i < triangles.Length; i += 3)
            {
                float t = vertices[triangles[i]].y;
                float u = vertices[triangles[i + 1]].y;
                float w = vertices[triangles[i + 2]].y;
                float min = Mathf.Min(t, Mathf.Min(u, w));
                float max = Mathf.Max(t, Mathf.Max(u, w));
                if (max < bottom || min > top)
                    continue;
                for (int bucket = HeightBucket(min); bucket <= HeightBucket(max); bucket++)
                    buckets[bucket].Add(i);
            }
            return buckets;
        }

        /// <summary>
        /// Casts a horizontal ray outward from the axis at the vertex height, using a ray–triangle
        /// test. Because direction is a unit vector, t is the distance from the axis. A hit further
        /// than 10 cm out sets the limit to 1.2 cm inside the surface. A hit closer than 0.1, or
        /// behind the ray, is ignored.
        /// </summary>
        private static float FitRadius(
            float height,
            Vector3 direction,
            float radius,
            Vector3[] vertices,
            int[] triangles,
            List<int> faces,
            out bool covered
        )
        {
            covered = false;
            if (vertices == null)
                return radius;
            Vector3 origin = new Vector3(0f, height, 0f);
            float limit = radius;
            foreach (int index in faces)
            {
                Vector3 a = vertices[triangles[index]];
                Vector3 b = vertices[triangles[index + 1]];
                Vector3 c = vertices[triangles[index + 2]];
                // Bands are coarse, so each triangle is checked again against the exact height.
                if (height < Mathf.Min(a.y, Mathf.Min(b.y, c.y)) ||
                    height > Mathf.Max(a.y, Mathf.Max(b.y, c.y)))
                    continue;
                Vector3 edge0 = b - a;
                Vector3 edge1 = c - a;
                Vector3 pvec = Vector3.Cross(direction, edge1);
                float det = Vector3.Dot(edge0, pvec);
                // A ray parallel to the triangle's plane cannot hit it.
                if (Mathf.Abs(det) < 1e-9f)
                    continue;
                float invDet = 1f / det;
                Vector3 toTriangle = origin - a;
                float u = Vector3.Dot(toTriangle, pvec) * invDet;
                // The 0.0001 tolerance keeps rays that pass exactly along a shared edge from
                // slipping between two faces.
                if (u < -0.0001f || u > 1.0001f)
                    continue;
                Vector3 qvec = Vector3.Cross(toTriangle, edge0);
                float v = Vector3.Dot(direction, qvec) * invDet;
                if (v < -0.0001f || u + v > 1.0001f)
                    continue;
                // Example with radius 0.30: a hit at 0.31 marks the vertex covered and returns
                // max(0.265, 0.298) = 0.298; a hit at 0.20 returns the 0.265 floor.
                float t = Vector3.Dot(edge1, qvec) * invDet;
                // Only outer surfaces more than 10 cm from the axis limit
                // the radius.
                if (t > 0.1f)
                {
                    // A surface within 8 cm outside the vertex covers it.
                    if (t < radius + 0.08f)
                        covered = true;
                    limit = Mathf.Min(limit, t - 0.012f);
                }
            }
            // Never pull the vertex in by more than 3.5 cm.
            return Mathf.Max(radius - 0.035f, limit);
        }

        /// <summary>
        /// Scales the original weights by 1 - influence and adds influence on the pelvis. Equal
        /// indices are merged, the four largest are kept, and they are renormalized to sum to 1.
        /// For one bone at weight 1 with influence 0.4, the result is that bone at 0.6 and the
        /// pelvis at 0.4.
        /// </summary>
        private BoneWeight BlendWaist(BoneWeight original, float influence)
        {
            if (influence <= 0f)
                return original;
            Dictionary<int, float> combined = new Dictionary<int, float>();
            int[] idx = { original.boneIndex0, original.boneIndex1, original.boneIndex2, original.boneIndex3, pelvis };
            float[] raw = { original.weight0 * (1f - influence), original.weight1 * (1f - influence), original.weight2 * (1f - influence), original.weight3 * (1f - influence), influence };
            for (int i = 0; i < idx.Length; i++)
                combined[idx[i]] = (combined.TryGetValue(idx[i], out float old) ? old : 0f) + raw[i];
            var weights = new List<KeyValuePair<int, float>>(combined);
            weights.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Padding entries weigh zero, so they do not change the total.
            while (weights.Count < 4)
                weights.Add(new KeyValuePair<int, float>(pelvis, 0f));
            float total = weights[0].Value + weights[1].Value + weights[2].Value + weights[3].Value;
            return new BoneWeight
            {
                boneIndex0 = weights[0].Key,
                weight0 = weights[0].Value / total,
                boneIndex1 = weights[1].Key,
                weight1 = weights[1].Value / total,
                boneIndex2 = weights[2].Key,
                weight2 = weights[2].Value / total,
                boneIndex3 = weights[3].Key,
                weight3 = weights[3].Value / total,
            };
        }

        // Merges the original weights with two neighbouring sector bones and
        // keeps the four strongest influences.
        private static BoneWeight BlendCoat(
            BoneWeight original,
            int first,
            int second,
            float fraction,
            float influence
        )
        {
            if (influence <= 0f)
                return original;
            // Up to six distinct bones, the four original ones plus the two sectors, compete for
            // four slots; renormalizing restores a sum of 1 after the weakest are dropped.
            Dictionary<int, float> combined = new Dictionary<int, float>();
            int[] idx = {
                original.boneIndex0, original.boneIndex1, original.boneIndex2,
                original.boneIndex3, first, second
            };
            float[] raw = {
                original.weight0 * (1f - influence),
                original.weight1 * (1f - influence),
                original.weight2 * (1f - influence),
                original.weight3 * (1f - influence),
                influence * (1f - fraction),
                influence * fraction
            };
            for (int i = 0; i < idx.Length; i++)
                combined[idx[i]] = (combined.TryGetValue(idx[i], out float old)
                    ? old : 0f) + raw[i];
            var weights = new List<KeyValuePair<int, float>>(combined);
            weights.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Padding uses bone 0 with zero weight, which does not change the skin.
            while (weights.Count < 4)
                weights.Add(new KeyValuePair<int, float>(0, 0f));
            float total = weights[0].Value + weights[1].Value
                + weights[2].Value + weights[3].Value;
            return new BoneWeight
            {
                boneIndex0 = weights[0].Key,
                weight0 = weights[0].Value / total,
                boneIndex1 = weights[1].Key,
                weight1 = weights[1].Value / total,
                boneIndex2 = weights[2].Key,
                weight2 = weights[2].Value / total,
                boneIndex3 = weights[3].Key,
                weight3 = weights[3].Value / total,
            };
        }

        /// <summary>
        /// flying forces both blends and the seated terms to 0 and gives every sector the fixed
        /// 0.25 rad clearance.
        /// </summary>
        internal void UpdatePose(bool flying = false)
        {
            // Leg axes and knees in the pelvis frame.
            Matrix4x4 toFrame = Reference.worldToLocalMatrix;
            // Unit thigh-to-knee direction in the frame; a leg hanging straight down gives about
            // (0, -1, 0), so -y measures how much it points down.
            Vector3 leftLegAxis = toFrame.MultiplyVector(
                body.LeftKnee.position - body.LeftThigh.position
            ).normalized;
            Vector3 rightLegAxis = toFrame.MultiplyVector(
                body.RightKnee.position - body.RightThigh.position
            ).normalized;
            Vector3 worldDown = toFrame.MultiplyVector(Vector3.down).normalized;
            Vector3 leftKnee = toFrame.MultiplyPoint3x4(body.LeftKnee.position);
            Vector3 rightKnee = toFrame.MultiplyPoint3x4(body.RightKnee.position);
            // The side the left thigh is on, so that sector weighting by x works whichever way the
            // frame's x axis faces.
            float leftSide = Mathf.Sign(toFrame.MultiplyPoint3x4(body.LeftThigh.position).x);
            // Uses the lower of the two legs: 0 while its downward component is at least 0.85, 1
            // once it is 0.10 or less; two horizontal legs give 1.
            float legsRaised = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(
                    0.85f,
                    0.10f,
                    Mathf.Max(-leftLegAxis.y, -rightLegAxis.y)
                )
            );
            // 0 when the thighs' directions have a dot product of 0.20 or less, 1 at 0.80 or more,
            // so spread legs do not count as seated.
            float thighsAligned = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(
                    0.20f,
                    0.80f,
                    Vector3.Dot(leftLegAxis, rightLegAxis)
                )
            );
            float seated = legsRaised * thighsAligned;
            // Compares world down with the frame's down: an upright frame gives 1 and maps to 0; a
            // dot of 0.35 or less, a tilt of about 70° or more, maps to 1.
            float rotatedPelvis = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(0.85f, 0.35f, Vector3.Dot(worldDown, Vector3.down))
            );
            // Seated when both legs are raised together or the pelvis is
            // tilted, but never while flying.
            seated = flying ? 0f : Mathf.Max(seated, rotatedPelvis);
            SeatedBlend = seated;
            // Standing when both legs point down.
            StandingBlend = flying ? 0f : Mathf.SmoothStep(
                0f,
                1f,
                Mathf.InverseLerp(
                    0.65f,
                    0.90f,
                    Mathf.Min(-leftLegAxis.y, -rightLegAxis.y)
                )
            );
            // fullySeated reaches 1 once seated is 0.7, so seated-only effects saturate before
            // the seated blend does.
            float fullySeated = Mathf.SmoothStep(0f, 1f, seated / 0.7f);
            // The shared leg clearance gets thighs and knees in frame space; its hip term is
            // driven only when standingHipClearance was requested.
            legClearance.UpdateLegs(
                toFrame.MultiplyPoint3x4(body.LeftThigh.position),
                leftKnee,
                toFrame.MultiplyPoint3x4(body.RightThigh.position),
                rightKnee,
                standingHipClearance ? StandingBlend : 0f
            );
            for (int i = 0; i < Sectors; i++)
            {
                Vector3 direction = directions[i];
                // 1 for sectors on the left thigh's side, 0 on the other side, and 0.5 at the
                // front and back, because direction.x is 0 there; SmoothStep clamps outside ±0.35.
                float left = Mathf.SmoothStep(0f, 1f, (direction.x * leftSide + 0.35f) / 0.7f);
                float right = 1f - left;
                // How far a leg may lean toward a sector before it pushes it: the rest flare less
                // 0.12 rad, but never under 0.25 rad.
                float clearance = flying ? 0.25f
                    : Mathf.Max(0.25f, flareAngles[i] - 0.12f);
                float leftOpening = Opening(
                    leftLegAxis,
                    direction,
                    clearance
                );
                float rightOpening = Opening(
                    rightLegAxis,
                    direction,
                    clearance
                );
                // Take the larger leg opening when standing and the weighted
                // sum of both when seated.
                float sharedOpening = Mathf.Lerp(
                    Mathf.Max(leftOpening * left, rightOpening * right),
                    leftOpening * left + rightOpening * right,
                    seated
                );
                // Caps the seated swing so that the flare plus the opening stays within 0.72π.
                float maxSwing = Mathf.Max(0f, Mathf.PI * 0.72f - flareAngles[i]);
                sharedOpening = Mathf.Lerp(
                    sharedOpening,
                    Mathf.Min(sharedOpening, maxSwing),
                    seated
                );
                // When seated, open each sector toward the outward flare of
                // the nearer leg.
                Vector3 combinedLegAxis = Vector3.Lerp(
                    rightLegAxis,
                    leftLegAxis,
                    left
                ).normalized;
                // Horizontal part of the blended leg direction; its length and the downward part
                // give the leg's own flare angle.
                Vector3 outwardLegAxis = new Vector3(
                    combinedLegAxis.x,
                    0f,
                    combinedLegAxis.z
                );
                float legFlare = Mathf.Atan2(
                    outwardLegAxis.magnitude,
                    -combinedLegAxis.y
                );
                // Only sectors facing the way the leg points outward get relief; sectors behind it
                // get 0.
                float radialSenseWeight = Mathf.Max(
                    0f,
                    Vector3.Dot(outwardLegAxis.normalized, direction)
                );
                // Relief is how far the leg's flare exceeds the sector's, plus 0.04 rad. It is
                // clamped to the same cap as maxSwing.
                float chairSideRelief = Mathf.Clamp(
                    legFlare - flareAngles[i] + 0.04f,
                    0f,
                    maxSwing
                ) * radialSenseWeight;
                // At fullySeated 1 the leg-based opening is replaced entirely by the relief. A
                // horizontal forward leg (flare ≈ 1.571) against a forward sector with flare 0.5
                // gives 1.111 rad.
                sharedOpening = Mathf.Lerp(
                    sharedOpening,
                    chairSideRelief,
                    fullySeated
                );
                openings[i] = sharedOpening;
            }
            // A separate loop because smoothing reads both neighbours' openings, which must all be
            // computed first.
            for (int i = 0; i < Sectors; i++)
            {
                Vector3 direction = directions[i];
                // When seated, blends toward a 1-2-1 average with the neighbours, so adjacent
                // sectors do not open unevenly.
                float opening = Mathf.Lerp(
                    openings[i],
                    0.25f * (
                        openings[(i + Sectors - 1) % Sectors]
                        + 2f * openings[i]
                        + openings[(i + 1) % Sectors]
                    ),
                    fullySeated
                );
                // Rotate the sector about its hinge by the opening angle.
                Vector3 target = Vector3.down * Mathf.Cos(opening)
                    + direction * Mathf.Sin(opening);
                // Position is restored on every call; only rotation carries the pose.
                sectors[i].localPosition = directions[i] * 0.14f + Vector3.up * hinge;
                sectors[i].localRotation = Quaternion.FromToRotation(Vector3.down, target);
                // When seated, let the hem hang slightly toward world down.
                Vector3 hangTarget = Quaternion.Inverse(sectors[i].localRotation)
                    * worldDown;
                // The hem turns at most 15% of the way from its rest direction toward world down,
                // and only as fullySeated rises.
                hems[i].localRotation = Quaternion.Slerp(
                    Quaternion.identity,
                    Quaternion.FromToRotation(restDirections[i], hangTarget),
                    fullySeated * 0.15f
                );
                // Recomputes the constructor's hem length, so the hem position does not drift
                // between calls.
                Vector3 hemOffset = restDirections[i]
                    * ((hinge - bottom) * 0.82f / Mathf.Cos(flareAngles[i]));
                hems[i].localPosition = hemOffset;
            }
        }

        /// <summary>
        /// The surface shares this rig's frame, bone array, hinge height and leg clearance
        /// instance, so it sees the leg data written by UpdatePose.
        /// </summary>
        internal GarmentSurfaceClearance CreateSurface(
            Mesh mesh,
            bool coat = false
        )
        {
            return new GarmentSurfaceClearance(
                mesh,
                Reference,
                Bones,
                legClearance,
                hinge,
                coat
            );
        }

        /// <summary>
        /// Angle in radians of the leg leaning toward a sector's radial, less the clearance,
        /// clamped to 0..0.95. A leg of (0, -0.8, 0.6) against radial +z gives 0.6435 - 0.25 ≈
        /// 0.39; a horizontal leg gives about 1.52 - 0.25, which clamps to 0.95.
        /// </summary>
        private static float Opening(
            Vector3 leg,
            Vector3 radial,
            float clearance
        )
        {
            // A leg leaning away from the sector gives a negative dot, which is clamped to 0
            // below, so the sector does not open.
            float forward = Vector3.Dot(leg, radial);
            return Mathf.Clamp(
                Mathf.Atan2(Mathf.Max(0f, forward), Mathf.Max(0.05f, -leg.y))
                    - clearance,
                0f,
                0.95f
            );
        }

        /// <summary>
        /// Destroying the frame's GameObject also destroys the sector and hem objects parented
        /// under it.
        /// </summary>
        public void Dispose()
        {
            if (Reference != null)
                UnityEngine.Object.Destroy(Reference.gameObject);
        }
    }
}
