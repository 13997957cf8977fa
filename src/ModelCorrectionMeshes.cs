/*
 * Applies a correction asset to a mesh once: it replaces bone weights and appends one blend shape
 * per pose, then records the original weights and the new shape indices. Validate runs first and
 * caches rejected mesh/correction pairs, so a failing pair warns only once. Prepare then changes
 * the mesh. Both caches are weak tables keyed by the mesh, so entries do not keep meshes alive.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MikuGlider
{
    internal static class ModelCorrectionMeshes
    {
        /// <summary>
        /// OriginalWeights are the weights from before the edits. Shapes maps each pose index to
        /// its blend shape index on the mesh.
        /// </summary>
        internal sealed class AppliedMesh
        {
            internal MeshCorrection Correction;
            internal BoneWeight[] OriginalWeights;
            internal int[] Shapes;
        }

        private static readonly ConditionalWeakTable<Mesh, AppliedMesh> Applied =
            new ConditionalWeakTable<Mesh, AppliedMesh>();
        /// <summary>
        /// An open-instance delegate to the Vector3-array overload of AddBlendShapeFrame, whose
        /// first argument is the target mesh.
        /// </summary>
        private static readonly Action<Mesh, string, float, Vector3[], Vector3[], Vector3[]> AddShape =
            (Action<Mesh, string, float, Vector3[], Vector3[], Vector3[]>)Delegate.CreateDelegate(
                typeof(Action<Mesh, string, float, Vector3[], Vector3[], Vector3[]>),
                typeof(Mesh).GetMethod("AddBlendShapeFrame",
                    new[] { typeof(string), typeof(float), typeof(Vector3[]), typeof(Vector3[]), typeof(Vector3[]) }));
        /// <summary>
        /// The inner value is only a presence marker for a rejected correction.
        /// </summary>
        private static readonly ConditionalWeakTable<Mesh, ConditionalWeakTable<MeshCorrection, object>> Rejected =
            new ConditionalWeakTable<Mesh, ConditionalWeakTable<MeshCorrection, object>>();

        internal static AppliedMesh GetApplied(Mesh mesh)
        {
            return mesh != null && Applied.TryGetValue(mesh, out AppliedMesh value) ? value : null;
        }

        internal static bool Validate(Mesh mesh, MeshCorrection correction)
        {
            if (GetApplied(mesh) != null)
            {
                // Once a mesh is prepared, any correction passes without being checked again.
                return true;
            }

            ConditionalWeakTable<MeshCorrection, object> rejectedMeshCorrections =
                Rejected.GetValue(mesh, _ => new ConditionalWeakTable<MeshCorrection, object>());
            if (rejectedMeshCorrections.TryGetValue(correction, out _))
            {
                // A known bad pair returns false without validating or logging again.
                return false;
            }

            try
            {
                ModelCorrections.Validate(mesh, correction);
                return true;
            }
            catch (InvalidDataException exception)
            {
                rejectedMeshCorrections.Add(correction, new object());
                Debug.LogWarning("Miku Glider skipped incompatible correction asset for " + mesh.name + ": " + exception.Message);
                return false;
            }
        }

        internal static AppliedMesh Prepare(Mesh mesh, MeshCorrection correction)
        {
            if (Applied.TryGetValue(mesh, out AppliedMesh value))
            {
                // An already prepared mesh returns its first state, even if this correction
                // differs.
                return value;
            }

            AppliedMesh state = new AppliedMesh
            {
                Correction = correction,
                OriginalWeights = mesh.boneWeights,
                Shapes = new int[correction.poses.Length]
            };
            // Edits go into a clone so the saved original weights stay unchanged.
            BoneWeight[] weights = (BoneWeight[])state.OriginalWeights.Clone();
            foreach (VertexWeightEdit edit in correction.weights)
            {
                weights[edit.vertex] = edit.value;
            }

            for (int poseIndex = 0; poseIndex < correction.poses.Length; poseIndex++)
            {
                PoseShapeEdit pose = correction.poses[poseIndex];
                // A dense delta array is zero for vertices the pose does not list. Pose vertices
                // and deltas are parallel arrays.
                Vector3[] vertexDeltas = new Vector3[mesh.vertexCount];
                for (int i = 0; i < pose.vertices.Length; i++)
                {
                    vertexDeltas[pose.vertices[i]] = pose.deltas[i];
                }

                Vector3[] basePositions = mesh.vertices;
                Vector3[] posedPositions = (Vector3[])basePositions.Clone();
                for (int i = 0; i < posedPositions.Length; i++)
                {
                    posedPositions[i] += vertexDeltas[i];
                }
                // Normal deltas are derived by comparing the base and posed geometry.
                Vector3[] normalDeltas = ModelPoseCorrections.CalculateNormalDeltas(
                    basePositions, posedPositions, mesh.normals, mesh.triangles);
                // The count taken before adding equals the new shape's index. On a mesh with 3
                // shapes, pose 0 gets index 3.
                state.Shapes[poseIndex] = mesh.blendShapeCount;
                // There is a single frame at weight 100, and no tangent deltas are supplied.
                AddShape(mesh, "MikuManual:" + pose.name, 100f, vertexDeltas, normalDeltas, null);
            }

            mesh.boneWeights = weights;
            // State is recorded only after every shape and the new weights are in place.
            Applied.Add(mesh, state);
            return state;
        }
    }
}
