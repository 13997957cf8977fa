// Stand-in for UnityEngine.Rendering's IndexFormat, MeshUpdateFlags, ShadowCastingMode and SubMeshDescriptor, and for
// UnityEngine.MeshTopology.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Quads, Lines, LineStrip and Points.
    /// </summary>
    public enum MeshTopology { Triangles = 0 }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

    /// <summary>
    /// Unity also has Off, TwoSided and ShadowsOnly.
    /// </summary>
    public enum ShadowCastingMode { On = 1 }

    [Flags]
    public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 8 }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = firstVertex = vertexCount = 0;
            bounds = default;
        }

        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}
