/*
 * Concatenates per-submesh triangle index arrays into one index buffer in the mesh's current index
 * format, and describes each submesh by its start and count within that buffer.
 */
using UnityEngine.Rendering;

namespace MikuGlider;

/// <summary>Exact triangle-list packing for standalone MeshData.</summary>
static class MeshIndices
{
    internal static void Assign(UnityEngine.Mesh mesh, int[][] submeshes)
    {
        int total = 0;
        var descriptors = new SubMeshDescriptor[submeshes.Length];
        for (int submesh = 0; submesh < submeshes.Length; submesh++)
        {
            // Each submesh starts at the running total. With lengths 6 and 9 the descriptors are
            // (0, 6) and (6, 9), and the total is 15.
            descriptors[submesh] = new SubMeshDescriptor(total, submeshes[submesh].Length, UnityEngine.MeshTopology.Triangles);
            // checked makes an index total above int.MaxValue throw OverflowException instead of
            // wrapping.
            total = checked(total + submeshes[submesh].Length);
        }
        mesh.SetIndexBufferParams(total, mesh.indexFormat);
        if (mesh.indexFormat == IndexFormat.UInt16)
        {
            var values = new ushort[total];
            int index = 0;
            // The checked cast throws OverflowException for any index above 65535 or below 0,
            // instead of silently wrapping in a 16-bit buffer.
            foreach (int[] submesh in submeshes) foreach (int vertex in submesh) values[index++] = checked((ushort)vertex);
            mesh.SetIndexBufferData(values, 0, 0, total, MeshUpdateFlags.DontRecalculateBounds);
        }
        else
        {
            var values = new int[total];
            int index = 0;
            foreach (int[] submesh in submeshes) foreach (int vertex in submesh) values[index++] = vertex;
            mesh.SetIndexBufferData(values, 0, 0, total, MeshUpdateFlags.DontRecalculateBounds);
        }
        // Submeshes are set after the index data, so every descriptor range lies inside the buffer
        // sized above.
        mesh.SetSubMeshes(descriptors);
    }
}
