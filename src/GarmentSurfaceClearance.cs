namespace MikuGlider;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps a posed skirt or coat surface outside the legs. Works on its own copy of the bound mesh,
/// whose vertices are rewritten from the rest positions every frame.
/// </summary>
internal sealed class GarmentSurfaceClearance : IDisposable
{
    private readonly Transform reference;
    private readonly Transform[] bones;
    private readonly GarmentLegClearance legs;
    private readonly float hinge;
    private readonly float padding;
    private readonly Vector3[] rest;
    private readonly Vector3[] vertices;
    private readonly BoneWeight[] weights;
    private readonly Matrix4x4[] bindposes;
    private readonly Matrix4x4[] matrices;
    private readonly int[] cleared;
    private readonly int[] usedBones;
    private bool moved;

    internal Mesh Mesh { get; private set; }

    internal GarmentSurfaceClearance(Mesh mesh, Transform reference, Transform[] bones, GarmentLegClearance legs, float hinge, bool coat)
    {
        this.reference = reference;
        this.bones = bones;
        this.legs = legs;
        this.hinge = hinge;
        // The coat lies over the skirt, so it is kept a little further out to stay on top.
        padding = coat ? 0.012f : 0.004f;
        // The bound mesh is shared through PoseGarmentRig's cache, so only the copy is written.
        // Instantiate keeps vertex order, bind poses, weights and submeshes; the name is kept so
        // correction lookups see the bound mesh's key.
        Mesh = UnityEngine.Object.Instantiate(mesh);
        Mesh.name = mesh.name;
        rest = Mesh.vertices;
        vertices = (Vector3[])rest.Clone();
        weights = Mesh.boneWeights;
        bindposes = Mesh.bindposes;
        matrices = new Matrix4x4[bindposes.Length];
        var selected = new List<int>();
        var used = new HashSet<int>();
        for (var i = 0; i < rest.Length; i++)
        {
            // Above the hinge the waist stays on the pelvis and the coat's torso on the torso.
            if (rest[i].y >= hinge) continue;
            selected.Add(i);
            var weight = weights[i];
            used.Add(weight.boneIndex0);
            if (weight.weight1 > 0f) used.Add(weight.boneIndex1);
            if (weight.weight2 > 0f) used.Add(weight.boneIndex2);
            if (weight.weight3 > 0f) used.Add(weight.boneIndex3);
        }
        cleared = selected.ToArray();
        usedBones = new int[used.Count];
        used.CopyTo(usedBones);
    }

    /// <summary>
    /// Call after PoseGarmentRig.UpdatePose, which refreshes the legs in the reference frame.
    /// </summary>
    internal void Apply()
    {
        if (Mesh == null) return;
        var toReference = reference.worldToLocalMatrix;
        foreach (var bone in usedBones) matrices[bone] = toReference * bones[bone].localToWorldMatrix * bindposes[bone];
        var wasMoved = moved;
        moved = false;
        foreach (var i in cleared)
        {
            var local = rest[i];
            var weight = weights[i];
            var skinned = Skin(weight, local, true);
            // The push fades in over the 4 cm below the hinge where Bind hands the pelvis over to
            // the sectors, so the waist does not tear.
            var push = (legs.Project(skinned, padding) - skinned) * Mathf.Clamp01((hinge - local.y) / 0.04f);
            vertices[i] = local;
            if (push.sqrMagnitude < 1e-12f) continue;
            // Skinning is affine in the vertex, so the push maps back through the inverse of the
            // blended linear part (Cramer's rule on its columns).
            var x = Skin(weight, Vector3.right, false);
            var y = Skin(weight, Vector3.up, false);
            var z = Skin(weight, Vector3.forward, false);
            var yz = Vector3.Cross(y, z);
            var determinant = Vector3.Dot(x, yz);
            if (Mathf.Abs(determinant) < 1e-12f) continue;
            vertices[i] = local + new Vector3(Vector3.Dot(push, yz), Vector3.Dot(x, Vector3.Cross(push, z)), Vector3.Dot(x, Vector3.Cross(y, push))) / determinant;
            moved = true;
        }
        // Uploads only when a vertex is pushed now, or was last frame and must return to rest.
        if (moved || wasMoved) Mesh.vertices = vertices;
    }

    private Vector3 Skin(BoneWeight weight, Vector3 value, bool point)
    {
        var result = Map(matrices[weight.boneIndex0], value, point) * weight.weight0;
        if (weight.weight1 > 0f) result += Map(matrices[weight.boneIndex1], value, point) * weight.weight1;
        if (weight.weight2 > 0f) result += Map(matrices[weight.boneIndex2], value, point) * weight.weight2;
        if (weight.weight3 > 0f) result += Map(matrices[weight.boneIndex3], value, point) * weight.weight3;
        return result;
    }

    private static Vector3 Map(Matrix4x4 matrix, Vector3 value, bool point) => point ? matrix.MultiplyPoint3x4(value) : matrix.MultiplyVector(value);

    public void Dispose()
    {
        if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
        Mesh = null;
    }
}
