// Stand-in for Unity's Mesh: keeps vertex attributes, bind poses, bone weights, the raw index buffer with its format,
// submeshes, bounds and blend shapes, and hands back copies as Unity does. Unity's length checks are kept (errors are
// logged through Debug and the value ignored); UploadMeshData(true) makes the mesh unreadable, after which the vertex
// and index getters log an error and return empty arrays. Nothing is uploaded anywhere.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        struct Frame { public float weight; public Vector3[] vertices, normals, tangents; }
        struct BlendShape { public string name; public Frame[] frames; }

        Vector3[] m_Vertices = Array.Empty<Vector3>(), m_Normals = Array.Empty<Vector3>();
        Vector4[] m_Tangents = Array.Empty<Vector4>();
        Vector2[][] m_UVs = new Vector2[8][];
        Matrix4x4[] m_Bindposes = Array.Empty<Matrix4x4>();
        BoneWeight[] m_BoneWeights = Array.Empty<BoneWeight>();
        IndexFormat m_IndexFormat;
        byte[] m_IndexData = Array.Empty<byte>();
        List<SubMeshDescriptor> m_SubMeshes = new() { new SubMeshDescriptor(0, 0) };
        List<BlendShape> m_Shapes = new();

        public Mesh() => name = "";

        public bool isReadable { get; private set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => m_Vertices.Length;
        public int blendShapeCount => m_Shapes.Count;

        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        T[] Read<T>(T[] data, string what)
        {
            if (isReadable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false; Read/Write must be enabled in import settings)");
            return Array.Empty<T>();
        }

        bool Fits(int length, string what)
        {
            if (length == 0 || length == m_Vertices.Length) return true;
            Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            return false;
        }

        // ---- vertex data ----
        public Vector3[] vertices
        {
            get => Read(m_Vertices, "vertices");
            set
            {
                value ??= Array.Empty<Vector3>();
                foreach (int index in ReadIndices(0, IndexCount))
                    if (index >= value.Length)
                    {
                        Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                        return;
                    }
                int n = value.Length;
                if (n != m_Vertices.Length)
                {
                    Resize(ref m_Normals, n);
                    Resize(ref m_Tangents, n);
                    Resize(ref m_BoneWeights, n);
                    for (int i = 0; i < m_UVs.Length; i++) if (m_UVs[i] != null) Resize(ref m_UVs[i], n);
                }
                m_Vertices = (Vector3[])value.Clone();
            }
        }

        static void Resize<T>(ref T[] array, int n) { if (array.Length > 0) Array.Resize(ref array, n); }

        public Vector3[] normals { get => Read(m_Normals, "normals"); set { value ??= Array.Empty<Vector3>(); if (Fits(value.Length, "normals")) m_Normals = (Vector3[])value.Clone(); } }
        public BoneWeight[] boneWeights { get => Read(m_BoneWeights, "bone weights"); set { value ??= Array.Empty<BoneWeight>(); if (Fits(value.Length, "boneWeights")) m_BoneWeights = (BoneWeight[])value.Clone(); } }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_Bindposes.Clone(); set => m_Bindposes = value == null ? Array.Empty<Matrix4x4>() : (Matrix4x4[])value.Clone(); }
        public Vector2[] uv { get => Read(m_UVs[0] ?? Array.Empty<Vector2>(), "uv"); set => SetUVs(0, value); }

        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(this.vertices); }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            uvs ??= Array.Empty<Vector2>();
            if (Fits(uvs.Length, "uv")) m_UVs[channel] = uvs.Length == 0 ? null : (Vector2[])uvs.Clone();
        }

        // ---- index buffer and submeshes ----
        int IndexSize => m_IndexFormat == IndexFormat.UInt16 ? 2 : 4;
        int IndexCount => m_IndexData.Length / IndexSize;

        int[] ReadIndices(int start, int count)
        {
            var result = new int[count];
            for (int i = 0; i < count; i++)
                result[i] = m_IndexFormat == IndexFormat.UInt16
                    ? BitConverter.ToUInt16(m_IndexData, 2 * (start + i))
                    : BitConverter.ToInt32(m_IndexData, 4 * (start + i));
            return result;
        }

        static byte[] Pack(int[] indices, IndexFormat format)
        {
            if (format == IndexFormat.UInt32) return MemoryMarshal.AsBytes(indices.AsSpan()).ToArray();
            var shorts = Array.ConvertAll(indices, i => (ushort)i);
            return MemoryMarshal.AsBytes(shorts.AsSpan()).ToArray();
        }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set { var all = ReadIndices(0, IndexCount); m_IndexFormat = value; m_IndexData = Pack(all, value); }
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            var all = ReadIndices(0, IndexCount);
            Array.Resize(ref all, indexCount);
            m_IndexFormat = format;
            m_IndexData = Pack(all, format);
        }

        // Copies raw bytes like Unity: the element type should match the index format.
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default)
            where T : struct
        {
            // The flags argument is never read, so indices copied in here are not checked against
            // the vertex count. Unity checks them unless MeshUpdateFlags.DontValidateIndices is
            // set.
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            int offset = meshBufferStart * Unsafe.SizeOf<T>();
            if (meshBufferStart < 0 || offset + bytes.Length > m_IndexData.Length)
                throw new ArgumentOutOfRangeException(nameof(count), "Bad start/count arguments: the data does not fit the index buffer (" + IndexCount + " indices).");
            bytes.CopyTo(m_IndexData.AsSpan(offset));
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMeshDescriptor(IndexCount, 0));
            }
        }

        public void SetSubMeshes(SubMeshDescriptor[] desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            foreach (var d in desc)
            {
                if (d.indexStart < 0 || d.indexCount < 0 || d.indexStart + d.indexCount > IndexCount)
                    throw new ArgumentException("SubMesh index range [" + d.indexStart + ", " + (d.indexStart + d.indexCount) + ") is outside the index buffer (" + IndexCount + ").");
                if ((flags & MeshUpdateFlags.DontValidateIndices) == 0)
                    foreach (int i in ReadIndices(d.indexStart, d.indexCount))
                        if (i + d.baseVertex < 0 || i + d.baseVertex >= vertexCount)
                            throw new ArgumentException("SubMesh index " + (i + d.baseVertex) + " is out of bounds (vertex count " + vertexCount + ").");
            }
            m_SubMeshes = new List<SubMeshDescriptor>(desc);
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        void CheckSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
        }

        int[] SubMeshIndices(int submesh, bool applyBaseVertex)
        {
            var d = m_SubMeshes[submesh];
            var result = ReadIndices(d.indexStart, d.indexCount);
            if (applyBaseVertex && d.baseVertex != 0) for (int i = 0; i < result.Length; i++) result[i] += d.baseVertex;
            return result;
        }

        public int[] GetIndices(int submesh, bool applyBaseVertex = true)
        {
            CheckSubMesh(submesh);
            return isReadable ? SubMeshIndices(submesh, applyBaseVertex) : Read(Array.Empty<int>(), "indices");
        }

        public int[] GetTriangles(int submesh, bool applyBaseVertex = true)
        {
            CheckSubMesh(submesh);
            if (m_SubMeshes[submesh].topology != MeshTopology.Triangles) return Array.Empty<int>();
            return GetIndices(submesh, applyBaseVertex);
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < m_SubMeshes.Count; s++) all.AddRange(GetTriangles(s));
                return all.ToArray();
            }
            set => SetTrianglesCore(value ?? Array.Empty<int>(), 0, true, 0, true);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTrianglesCore(triangles, submesh, calculateBounds, baseVertex, false);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetTrianglesCore(triangles.ToArray(), submesh, calculateBounds, baseVertex, false);

        // Replaces one submesh's triangles (or, for `triangles =`, the whole index buffer) and repacks the buffer.
        void SetTrianglesCore(int[] tris, int submesh, bool calculateBounds, int baseVertex, bool only)
        {
            if (!only && (submesh < 0 || submesh >= m_SubMeshes.Count)) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (tris.Length % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return; }
            foreach (int i in tris)
                if (i + baseVertex < 0 || i + baseVertex >= vertexCount)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: " + tris.Length + ", VertexCount: " + vertexCount);
                    return;
                }
            var lists = new List<int[]>();
            var old = only ? new List<SubMeshDescriptor> { new SubMeshDescriptor(0, 0) } : m_SubMeshes;
            for (int s = 0; s < old.Count; s++) lists.Add(only ? null : SubMeshIndices(s, false));
            lists[submesh] = (int[])tris.Clone();
            var all = new List<int>();
            var descs = new List<SubMeshDescriptor>();
            for (int s = 0; s < lists.Count; s++)
            {
                descs.Add(new SubMeshDescriptor(all.Count, lists[s].Length, s == submesh ? MeshTopology.Triangles : old[s].topology)
                { baseVertex = s == submesh ? baseVertex : old[s].baseVertex });
                all.AddRange(lists[s]);
            }
            if (m_IndexFormat == IndexFormat.UInt16 && all.Exists(i => i > ushort.MaxValue))
            {
                Debug.LogError("Failed setting triangles. Indices above 65535 need IndexFormat.UInt32.");
                return;
            }
            m_IndexData = Pack(all.ToArray(), m_IndexFormat);
            m_SubMeshes = descs;
            if (calculateBounds) RecalculateBounds();
        }

        // ---- derived data ----
        static Bounds BoundsOf(IEnumerable<Vector3> points)
        {
            bool any = false;
            Vector3 min = default, max = default;
            foreach (var p in points)
            {
                if (!any) { min = max = p; any = true; }
                else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return any ? new Bounds((min + max) * 0.5f, max - min) : default;
        }

        public void RecalculateBounds()
        {
            bounds = BoundsOf(m_Vertices);
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                var d = m_SubMeshes[s];
                var used = SubMeshIndices(s, true);
                int first = used.Length == 0 ? 0 : int.MaxValue, last = -1;
                foreach (int i in used) { first = Math.Min(first, i); last = Math.Max(last, i); }
                d.firstVertex = first;
                d.vertexCount = last - first + 1;
                d.bounds = BoundsOf(Array.ConvertAll(used, i => m_Vertices[i]));
                m_SubMeshes[s] = d;
            }
        }

        public void RecalculateTangents()
        {
            int n = vertexCount;
            var uv = m_UVs[0];
            if (m_Normals.Length != n || uv == null) { Debug.LogError("Mesh.RecalculateTangents needs normals and UV0: " + name); return; }
            var tan = new Vector3[n];
            var bit = new Vector3[n];
            foreach (var (a, b, c) in Triangles())
            {
                Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                Vector2 t1 = uv[b] - uv[a], t2 = uv[c] - uv[a];
                float det = t1.x * t2.y - t2.x * t1.y;
                float r = Math.Abs(det) < 1e-12f ? 0f : 1f / det;
                var s = (e1 * t2.y - e2 * t1.y) * r;
                var t = (e2 * t1.x - e1 * t2.x) * r;
                tan[a] += s; tan[b] += s; tan[c] += s;
                bit[a] += t; bit[b] += t; bit[c] += t;
            }
            m_Tangents = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                var normal = m_Normals[i];
                var t = (tan[i] - normal * Vector3.Dot(normal, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bit[i]) < 0f ? -1f : 1f;
                m_Tangents[i] = new Vector4(t.x, t.y, t.z, w);
            }
        }

        IEnumerable<(int, int, int)> Triangles()
        {
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_SubMeshes[s].topology != MeshTopology.Triangles) continue;
                var idx = SubMeshIndices(s, true);
                for (int i = 0; i + 2 < idx.Length; i += 3) yield return (idx[i], idx[i + 1], idx[i + 2]);
            }
        }

        // ---- blend shapes ----
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != vertexCount ||
                (deltaNormals != null && deltaNormals.Length != vertexCount) || (deltaTangents != null && deltaTangents.Length != vertexCount))
                throw new ArgumentException("Mesh.AddBlendShapeFrame: the delta arrays must have vertexCount (" + vertexCount + ") elements.");
            var frame = new Frame
            {
                weight = frameWeight,
                vertices = (Vector3[])deltaVertices.Clone(),
                normals = (Vector3[])deltaNormals?.Clone(),
                tangents = (Vector3[])deltaTangents?.Clone()
            };
            int index = GetBlendShapeIndex(shapeName);
            if (index < 0) { m_Shapes.Add(new BlendShape { name = shapeName, frames = new[] { frame } }); return; }
            var shape = m_Shapes[index];
            if (frameWeight <= shape.frames[^1].weight)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: frame weights of blend shape '" + shapeName + "' must increase.");
            var frames = shape.frames;
            Array.Resize(ref frames, frames.Length + 1);
            frames[^1] = frame;
            m_Shapes[index] = new BlendShape { name = shapeName, frames = frames };
        }

        public string GetBlendShapeName(int shapeIndex) => m_Shapes[shapeIndex].name;
        public int GetBlendShapeIndex(string blendShapeName) => m_Shapes.FindIndex(s => s.name == blendShapeName);
    }
}
