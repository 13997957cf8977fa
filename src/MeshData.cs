/*
 * Holds decoded mesh arrays as get-only properties for later conversion into Unity objects; the
 * constructor stores the arrays it is given without copying them.
 */
using UnityEngine;

namespace MikuGlider;

/// <summary>Immutable decoded rigid-skin mesh data before Unity object creation.</summary>
sealed class MeshData
{
    internal string Name { get; }
    internal Matrix4x4[] BindPoses { get; }
    internal Vector3[] Vertices { get; }
    internal Vector3[] Normals { get; }
    internal Vector2[] UV { get; }
    internal BoneWeight[] Weights { get; }
    /// <summary>
    /// One triangle index array per submesh; MeshIndices.Assign packs these back to back into a
    /// single index buffer.
    /// </summary>
    internal int[][] Submeshes { get; }

    internal MeshData(string name, Matrix4x4[] bindPoses, Vector3[] vertices, Vector3[] normals, Vector2[] uv, BoneWeight[] weights, int[][] submeshes)
    {
        Name = name; BindPoses = bindPoses; Vertices = vertices; Normals = normals; UV = uv; Weights = weights; Submeshes = submeshes;
    }
}
