/*
 * Parses the binary model resource into MeshData records and rejects any stream that breaks its
 * structure or size limits. Read checks the header and the mesh count, then hands each uniquely
 * named mesh to ReadMesh. ReadMesh reads bind poses, then per-vertex records, then the submesh
 * index lists through ReadSubmeshes. Vertex and index totals are passed by ref, so the limits
 * apply across the whole file and not only to one mesh. After the last mesh the stream must be
 * fully consumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MikuGlider
{
    internal static class MeshResourceReader
    {
        /// <summary>
        /// Upper bound on the size of the model stream; SkinAssets passes it when opening the Model
        /// resource.
        /// </summary>
        internal const int MaximumBytes = 128 * 1024 * 1024;

        /// <summary>
        /// The caps below bound both array sizes and the work one resource can demand; the total
        /// limits span every mesh in one Read call.
        /// </summary>
        private const int MaximumMeshes = 64;
        private const int MaximumVerticesPerMesh = 250000;
        private const int MaximumTotalVertices = 1000000;
        private const int MaximumIndicesPerMesh = 3000000;
        private const int MaximumTotalIndices = 6000000;
        private const int MaximumSubmeshes = 16;
        private const int MaximumBindPoses = 256;

        internal static IReadOnlyList<MeshData> Read(Stream stream)
        {
            using (AssetBinaryReader reader = new AssetBinaryReader(stream))
            {
                reader.ExpectHeader("MIKUMSH1");
                int meshCount = reader.ReadCount(1, MaximumMeshes, "mesh count");
                List<MeshData> meshes = new List<MeshData>(meshCount);
                // Case-insensitive, so 'Body' and 'body' count as duplicates; this matches the
                // case-insensitive mesh dictionary in SkinAssets.
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int totalVertices = 0;
                int totalIndices = 0;
                for (int i = 0; i < meshCount; i++)
                {
                    string name = reader.ReadName(128);
                    if (!names.Add(name))
                    {
                        throw new InvalidDataException("Duplicate embedded mesh: " + name);
                    }
                    meshes.Add(ReadMesh(reader, name, ref totalVertices, ref totalIndices));
                }
                // Trailing bytes after the last mesh make the resource invalid instead of being
                // ignored.
                reader.RequireEnd();
                return meshes;
            }
        }

        private static MeshData ReadMesh(
            AssetBinaryReader reader,
            string name,
            ref int totalVertices,
            ref int totalIndices)
        {
            int vertexCount = reader.ReadCount(1, MaximumVerticesPerMesh, "vertex count");
            int submeshCount = reader.ReadCount(1, MaximumSubmeshes, "submesh count");
            int bindPoseCount = reader.ReadCount(0, MaximumBindPoses, "bind pose count");
            // checked turns overflow into an OverflowException; with at most 64 meshes of 250,000
            // vertices the sum stays under 16 million.
            totalVertices = checked(totalVertices + vertexCount);
            if (totalVertices > MaximumTotalVertices)
            {
                throw new InvalidDataException("The embedded model exceeds the total vertex limit.");
            }
            // Confirms the fixed-size part of the mesh is present before any array is allocated:
            // 64 bytes per bind pose (16 floats), 64 per vertex (3+3+2 floats, 4 weights and 4
            // indices at four bytes each) and 4 per submesh index count. Example: 10 poses, 1,000
            // vertices and 2 submeshes need at least 640 + 64,000 + 8 = 64,648 bytes.
            reader.RequireRemaining(
                bindPoseCount * 64L +
                vertexCount * 64L +
                submeshCount * 4L);

            Matrix4x4[] bindPoses = new Matrix4x4[bindPoseCount];
            for (int i = 0; i < bindPoses.Length; i++)
            {
                bindPoses[i] = reader.ReadMatrix();
            }
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uv = new Vector2[vertexCount];
            // Weights are kept only when the mesh has bind poses; an unskinned mesh still carries
            // a weight record per vertex, which is read and validated but not stored.
            BoneWeight[] weights = bindPoseCount > 0 ? new BoneWeight[vertexCount] : null;
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = reader.ReadVector3();
                normals[i] = reader.ReadVector3();
                uv[i] = reader.ReadVector2();
                BoneWeight weight = ReadWeight(reader);
                ValidateWeight(weight, bindPoseCount, name);
                if (weights != null)
                {
                    weights[i] = weight;
                }
            }
            int[][] submeshes = ReadSubmeshes(reader, submeshCount, vertexCount, name, ref totalIndices);
            return new MeshData(name, bindPoses, vertices, normals, uv, weights, submeshes);
        }

        private static BoneWeight ReadWeight(AssetBinaryReader reader)
        {
            return new BoneWeight
            {
                weight0 = reader.ReadFinite(),
                weight1 = reader.ReadFinite(),
                weight2 = reader.ReadFinite(),
                weight3 = reader.ReadFinite(),
                boneIndex0 = reader.ReadInt32(),
                boneIndex1 = reader.ReadInt32(),
                boneIndex2 = reader.ReadInt32(),
                boneIndex3 = reader.ReadInt32()
            };
        }

        /// <summary>
        /// Each of the four influences is checked first. Then a skinned vertex's weights must sum
        /// to 1 within 0.01 (0.6 + 0.395 = 0.995 passes, 0.98 fails), while an unskinned vertex
        /// must have a sum of exactly zero.
        /// </summary>
        private static void ValidateWeight(BoneWeight weight, int bindPoseCount, string name)
        {
            ValidateInfluence(weight.boneIndex0, weight.weight0, bindPoseCount, name);
            ValidateInfluence(weight.boneIndex1, weight.weight1, bindPoseCount, name);
            ValidateInfluence(weight.boneIndex2, weight.weight2, bindPoseCount, name);
            ValidateInfluence(weight.boneIndex3, weight.weight3, bindPoseCount, name);
            float sum = weight.weight0 + weight.weight1 + weight.weight2 + weight.weight3;
            if ((bindPoseCount > 0 && Math.Abs(sum - 1f) > 0.01f) ||
                (bindPoseCount == 0 && sum != 0f))
            {
                throw new InvalidDataException("Invalid vertex weight sum in mesh " + name + ".");
            }
        }

        /// <summary>
        /// Rejects weights outside 0..1 and negative indices. For skinned meshes the index must
        /// name an existing bind pose even when its weight is zero. For unskinned meshes every
        /// weight must be zero, while the index may be any non-negative value.
        /// </summary>
        private static void ValidateInfluence(int index, float weight, int bindPoseCount, string name)
        {
            if (weight < 0f || weight > 1f || index < 0 ||
                (bindPoseCount > 0 && index >= bindPoseCount) ||
                (bindPoseCount == 0 && weight != 0f))
            {
                throw new InvalidDataException("Invalid bone index or weight in mesh " + name + ".");
            }
        }

        private static int[][] ReadSubmeshes(
            AssetBinaryReader reader,
            int count,
            int vertexCount,
            string name,
            ref int totalIndices)
        {
            // meshIndices is the running count for this mesh only; totalIndices carries over from
            // earlier meshes.
            int[][] submeshes = new int[count][];
            int meshIndices = 0;
            for (int submesh = 0; submesh < count; submesh++)
            {
                int indexCount = reader.ReadCount(0, MaximumIndicesPerMesh, "triangle index count");
                meshIndices = checked(meshIndices + indexCount);
                totalIndices = checked(totalIndices + indexCount);
                // Both cumulative limits are tested after adding, so the submesh that pushes
                // either sum over its cap fails. Each count must also be a whole number of
                // triangles: 9 passes, 10 fails.
                if (indexCount % 3 != 0 || meshIndices > MaximumIndicesPerMesh ||
                    totalIndices > MaximumTotalIndices)
                {
                    throw new InvalidDataException("Invalid triangle count in mesh " + name + ".");
                }
                // Per-submesh byte check before allocation, at four bytes per index.
                reader.RequireRemaining((long)indexCount * sizeof(int));
                int[] indices = new int[indexCount];
                for (int i = 0; i < indices.Length; i++)
                {
                    int index = reader.ReadInt32();
                    // Indices must refer to a vertex of this mesh; vertexCount is known because
                    // vertices are read before submeshes.
                    if (index < 0 || index >= vertexCount)
                    {
                        throw new InvalidDataException(
                            "Triangle index is outside mesh " + name + ".");
                    }
                    indices[i] = index;
                }
                submeshes[submesh] = indices;
            }
            // Single submeshes may be empty, but a mesh with zero indices across all its submeshes
            // is rejected.
            if (meshIndices == 0)
            {
                throw new InvalidDataException("Embedded mesh has no triangles: " + name);
            }
            return submeshes;
        }
    }
}
