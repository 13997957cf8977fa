/*
 * Loads and checks JSON corrections for a skin's meshes: replacement bone weights per vertex, and
 * named pose shapes with drivers, bone rotations, optional hand grip anchors and vertex
 * displacements. Parse makes the structural checks that need no mesh, such as schema version,
 * counts and unique keys. A caller matches a Unity mesh to its entry through Find, which compares
 * the part of the mesh name after the first dot. Validate then checks that entry against the
 * mesh's content hash, bind pose count and vertex count. The remaining classes are plain
 * serialized records whose field initializers serve as defaults for absent JSON fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

namespace MikuGlider
{
    [Serializable]
    internal sealed class ModelCorrections
    {
        /// <summary>
        /// Unknown JSON members are errors at every nesting level, type-name metadata is never
        /// honoured, nesting deeper than 16 is refused, and the custom resolver maps BoneWeight
        /// members to their m_ names.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings =
            new JsonSerializerSettings
            {
                MissingMemberHandling = MissingMemberHandling.Error,
                TypeNameHandling = TypeNameHandling.None,
                MaxDepth = 16,
                ContractResolver = new CorrectionContractResolver()
            };

        /// <summary>
        /// Required.Always makes deserialization throw when the property is absent or null, so
        /// these initializers matter only for construction in code.
        /// </summary>
        [JsonProperty(Required = Required.Always)]
        public int schemaVersion = 1;
        [JsonProperty(Required = Required.Always)]
        public MeshCorrection[] meshes = Array.Empty<MeshCorrection>();

        internal static ModelCorrections Parse(string text)
        {
            ModelCorrections corrections = JsonConvert.DeserializeObject<ModelCorrections>(
                text,
                JsonSettings);
            // schemaVersion must be exactly 1, and at most 32 mesh entries are accepted.
            if (corrections == null || corrections.schemaVersion != 1 ||
                corrections.meshes == null || corrections.meshes.Length > 32)
            {
                throw new InvalidDataException("Unsupported model corrections.");
            }
            // Keys are compared ordinally and case-sensitively, the same way Find compares them.
            HashSet<string> keys = new HashSet<string>();
            foreach (MeshCorrection mesh in corrections.meshes)
            {
                // Rejects null entries, empty or repeated keys, an empty fingerprint, null weight
                // or pose arrays, and more than 24 poses. Deeper content checks wait for Validate,
                // which needs the mesh.
                if (mesh == null || string.IsNullOrEmpty(mesh.key) ||
                    !keys.Add(mesh.key) || string.IsNullOrEmpty(mesh.fingerprint) ||
                    mesh.weights == null || mesh.poses == null || mesh.poses.Length > 24)
                {
                    throw new InvalidDataException("Invalid mesh correction.");
                }
            }
            return corrections;
        }

        /// <summary>
        /// Returns null when no entry has the mesh's key, because Array.Find yields the default
        /// value for reference types.
        /// </summary>
        internal MeshCorrection Find(Mesh mesh)
        {
            string key = Key(mesh);
            return Array.Find(meshes, item => item.key == key);
        }

        /// <summary>
        /// Drops everything up to and including the first dot: 'variant.body' gives 'body', 'a.b.c'
        /// gives 'b.c', and a name without a dot is returned whole. For meshes named by
        /// SkinAssets.CreateMesh, this gives back the embedded mesh name as long as the variant key
        /// has no dot.
        /// </summary>
        internal static string Key(Mesh mesh)
        {
            int separator = mesh.name.IndexOf('.');
            return separator >= 0 ? mesh.name.Substring(separator + 1) : mesh.name;
        }

        /// <summary>
        /// Hashes the mesh content with SHA-256 and returns 64 lowercase hex characters. The bytes
        /// are the vertex count, the positions, the 16 matrix elements of each bind pose,
        /// per-vertex bone indices then weights, the submesh count, and each submesh's length
        /// followed by its indices. Normals and UVs are not included, so changing only those leaves
        /// the fingerprint the same. Any change to this write order changes every fingerprint, and
        /// existing corrections then fail Validate.
        /// </summary>
        internal static string Fingerprint(Mesh mesh)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (SHA256 sha = SHA256.Create())
            {
                writer.Write(mesh.vertexCount);
                foreach (Vector3 vertex in mesh.vertices)
                {
                    writer.Write(vertex.x);
                    writer.Write(vertex.y);
                    writer.Write(vertex.z);
                }
                foreach (Matrix4x4 pose in mesh.bindposes)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        writer.Write(pose[i]);
                    }
                }
                foreach (BoneWeight weight in mesh.boneWeights)
                {
                    writer.Write(weight.boneIndex0);
                    writer.Write(weight.boneIndex1);
                    writer.Write(weight.boneIndex2);
                    writer.Write(weight.boneIndex3);
                    writer.Write(weight.weight0);
                    writer.Write(weight.weight1);
                    writer.Write(weight.weight2);
                    writer.Write(weight.weight3);
                }
                writer.Write(mesh.subMeshCount);
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    int[] indices = mesh.GetIndices(submesh);
                    writer.Write(indices.Length);
                    foreach (int index in indices)
                    {
                        writer.Write(index);
                    }
                }
                // Pushes any buffered bytes into the MemoryStream before ToArray reads it.
                writer.Flush();
                return BitConverter.ToString(sha.ComputeHash(stream.ToArray()))
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }

        internal static void Validate(Mesh mesh, MeshCorrection correction)
        {
            // The fingerprint comparison runs first, so an entry made for other geometry is
            // rejected before any of its indices is checked against this mesh.
            if (correction.fingerprint != Fingerprint(mesh))
            {
                throw new InvalidDataException(
                    "Model correction was made for a different mesh: " + correction.key);
            }
            // Tracks edited vertices so each vertex gets at most one weight edit; the set is
            // cleared and reused for pose vertices below.
            HashSet<int> editedVertices = new HashSet<int>();
            int bindPoseCount = mesh.bindposes.Length;
            foreach (VertexWeightEdit edit in correction.weights)
            {
                if (edit == null || edit.vertex < 0 || edit.vertex >= mesh.vertexCount ||
                    !editedVertices.Add(edit.vertex))
                {
                    throw new InvalidDataException("Invalid correction vertex.");
                }
                int[] indices =
                {
                    edit.value.boneIndex0,
                    edit.value.boneIndex1,
                    edit.value.boneIndex2,
                    edit.value.boneIndex3
                };
                float[] weights =
                {
                    edit.value.weight0,
                    edit.value.weight1,
                    edit.value.weight2,
                    edit.value.weight3
                };
                float sum = 0f;
                HashSet<int> used = new HashSet<int>();
                // Every slot is checked, including zero-weight slots, so unused slots still need
                // an index inside the bind pose range; with no bind poses every weight edit fails.
                // A bone may repeat only where the repeat has zero weight: bones 5 and 5 with
                // weights 0.5 and 0 pass, while 0.5 and 0.5 fail.
                for (int i = 0; i < 4; i++)
                {
                    if (!Finite(weights[i]) || weights[i] < 0f || indices[i] < 0 ||
                        indices[i] >= bindPoseCount ||
                        (weights[i] > 0f && !used.Add(indices[i])))
                    {
                        throw new InvalidDataException("Invalid skin weight.");
                    }
                    sum += weights[i];
                }
                // This tolerance is much tighter than the 0.01 allowed in the mesh resource:
                // weights 0.5, 0.3 and 0.2 pass, while 0.5, 0.3 and 0.19 fail.
                if (Mathf.Abs(sum - 1f) > 0.0001f)
                {
                    throw new InvalidDataException("Skin weights must sum to one.");
                }
            }
            HashSet<string> poseNames = new HashSet<string>();
            foreach (PoseShapeEdit pose in correction.poses)
            {
                // Pose names must be non-blank and unique within this entry. Each pose needs 1 to
                // 16 drivers, and parallel vertices and deltas arrays no longer than the mesh's
                // vertex count.
                if (pose == null || string.IsNullOrWhiteSpace(pose.name) ||
                    !poseNames.Add(pose.name) ||
                    pose.drivers == null || pose.drivers.Length < 1 ||
                    pose.drivers.Length > 16 || pose.vertices == null ||
                    pose.deltas == null || pose.vertices.Length != pose.deltas.Length ||
                    pose.vertices.Length > mesh.vertexCount)
                {
                    throw new InvalidDataException("Invalid pose correction.");
                }
                foreach (PoseShapeDriver driver in pose.drivers)
                {
                    if (driver == null)
                    {
                        throw new InvalidDataException("Missing pose driver.");
                    }
                    Quaternion rotation = driver.rotation;
                    // It must be within 0.001 of 1.
                    float rotationSqrLength =
                        rotation.x * rotation.x + rotation.y * rotation.y +
                        rotation.z * rotation.z + rotation.w * rotation.w;
                    // A driver must name an existing bone and carry a name. Its radius must be 1
                    // to 90, its inner radius must be at least 0 and below the radius, and its
                    // rotation must be unit length; the squared length is what gets tested.
                    if (driver.bone < 0 || driver.bone >= bindPoseCount ||
                        string.IsNullOrEmpty(driver.name) || !Finite(driver.radius) ||
                        driver.radius < 1f || driver.radius > 90f ||
                        !Finite(driver.innerRadius) || driver.innerRadius < 0f ||
                        driver.innerRadius >= driver.radius ||
                        !Finite(rotationSqrLength) ||
                        Mathf.Abs(rotationSqrLength - 1f) > 0.001f)
                    {
                        throw new InvalidDataException("Invalid pose driver.");
                    }
                }
                // An empty array is accepted; only null is rejected.
                if (pose.boneRotations == null)
                {
                    throw new InvalidDataException("Missing pose bone rotations.");
                }
                if (pose.gripAnchor != null)
                {
                    PoseGripAnchor anchor = pose.gripAnchor;
                    // contactPosition falls back to position when absent, so both go through the
                    // same finiteness checks.
                    Vector3 anchorPosition = anchor.contactPosition ?? anchor.position;
                    // Only the arm-right entry on a mesh with 28 bind poses may use an outer
                    // distance up to 0.35; every other anchor is capped at 0.1.
                    float maxOuterDistance = correction.key == "arm-right" && bindPoseCount == 28
                        ? 0.35f
                        : 0.1f;
                    Quaternion anchorRotation = anchor.rotation;
                    float anchorRotationSqrLength =
                        anchorRotation.x * anchorRotation.x +
                        anchorRotation.y * anchorRotation.y +
                        anchorRotation.z * anchorRotation.z +
                        anchorRotation.w * anchorRotation.w;
                    // The anchor must sit on bone 3, carry a name and a path, have finite
                    // positions and a unit rotation, and satisfy 0 < innerDistance < outerDistance
                    // <= the cap. The class defaults of 0.02 and 0.06 meet this.
                    if (anchor.bone != 3 || string.IsNullOrEmpty(anchor.name) ||
                        string.IsNullOrEmpty(anchor.path) ||
                        !Finite(anchor.position.x) || !Finite(anchor.position.y) ||
                        !Finite(anchor.position.z) || !Finite(anchorPosition.x) ||
                        !Finite(anchorPosition.y) || !Finite(anchorPosition.z) ||
                        !Finite(anchorRotationSqrLength) ||
                        Mathf.Abs(anchorRotationSqrLength - 1f) > 0.001f ||
                        !Finite(anchor.innerDistance) || !Finite(anchor.outerDistance) ||
                        anchor.innerDistance <= 0f ||
                        anchor.outerDistance <= anchor.innerDistance ||
                        anchor.outerDistance > maxOuterDistance)
                    {
                        throw new InvalidDataException("Invalid hand grip anchor.");
                    }
                    // True only for the single left-arm case that also asks for wrist rotation;
                    // the flag rules below build on it.
                    bool wristTransition = correction.key == "arm-left wrist transition" &&
                        bindPoseCount == 37 &&
                        anchor.name == "jnt_L_handRoot_01" && anchor.rotateAtWrist;
                    // followArm is limited to two setups: the left wrist transition above, or
                    // arm-right with 28 bind poses anchored to jnt_R_handRoot_01. Because
                    // wristTransition already requires rotateAtWrist, a left-arm anchor with
                    // followArm must also rotate at the wrist.
                    if (anchor.followArm && !wristTransition &&
                        (correction.key != "arm-right" || bindPoseCount != 28 ||
                          anchor.name != "jnt_R_handRoot_01"))
                    {
                        throw new InvalidDataException(
                            "Arm alignment requires a first-person arm rig.");
                    }
                    // Together with the previous check, this makes rotateAtWrist and followArm
                    // always appear together, and only on the left wrist transition.
                    if (anchor.rotateAtWrist && (!wristTransition || !anchor.followArm))
                    {
                        throw new InvalidDataException(
                            "Wrist rotation requires the aligned left forearm.");
                    }
                    // The remaining flag rules: followArm excludes weightOnly, releaseOnly needs
                    // weightOnly, and sustainOnContact needs weightOnly without releaseOnly.
                    // Example: weightOnly with sustainOnContact passes; weightOnly, releaseOnly
                    // and sustainOnContact together fail.
                    if (anchor.followArm && anchor.weightOnly)
                    {
                        throw new InvalidDataException(
                            "A weight-only contact cannot move the arm.");
                    }
                    if (anchor.releaseOnly && !anchor.weightOnly)
                    {
                        throw new InvalidDataException(
                            "A release pose must use a weight-only grip anchor.");
                    }
                    if (anchor.sustainOnContact && (!anchor.weightOnly || anchor.releaseOnly))
                    {
                        throw new InvalidDataException(
                            "A sustained correction requires a holding contact.");
                    }
                }
                HashSet<int> rotatedBones = new HashSet<int>();
                foreach (PoseBoneRotation rotation in pose.boneRotations)
                {
                    // Each of these flags marks a narrow exception keyed by mesh key, bind pose
                    // count, bone number and bone name. They are computed before the null check
                    // below, so each one tests rotation != null itself.
                    bool wristTwist = correction.key == "body" &&
                        bindPoseCount == 72 && rotation != null &&
                        ((rotation.bone >= 17 && rotation.bone <= 35) ||
                         (rotation.bone >= 40 && rotation.bone <= 58)) &&
                        rotation.name != null &&
                        rotation.name.StartsWith("joint_", StringComparison.Ordinal);
                    bool rightHandMotion = bindPoseCount == 28 &&
                        correction.key == "arm-right" && rotation != null &&
                        rotation.bone == 3 && rotation.name == "jnt_R_handRoot_01";
                    bool rightFingerMotion = bindPoseCount == 28 &&
                        correction.key == "arm-right" && rotation != null &&
                        ((rotation.bone == 4 && rotation.name == "jnt_R_IndexA") ||
                         (rotation.bone == 19 && rotation.name == "jnt_R_PinkyA"));
                    bool leftBreadFingerMotion = bindPoseCount == 37 &&
                        correction.key == "arm-left wrist transition" &&
                        rotation != null && rotation.bone == 24 &&
                        rotation.name == "jnt_L_ThumbA";
                    bool coupledForearmMotion = bindPoseCount == 28 &&
                        correction.key == "arm-right" && rotation != null &&
                        rotation.bone == 2 && rotation.name == "jnt_R_hand_01" &&
                        pose.gripAnchor != null && pose.gripAnchor.followArm;
                    // Normally a rotated bone must lie from 4 up to min(28, bindPoseCount) - 1,
                    // for example 4..19 on a 20-bone mesh. wristTwist, rightHandMotion and
                    // coupledForearmMotion lift that range; the finger flags do not, and matter
                    // only for the position check below. Each bone may be rotated at most once per
                    // pose.
                    if (rotation == null || ((!wristTwist && !rightHandMotion &&
                            !coupledForearmMotion) &&
                        (rotation.bone < 4 || rotation.bone >= Math.Min(28, bindPoseCount))) ||
                        string.IsNullOrEmpty(rotation.name) ||
                        !rotatedBones.Add(rotation.bone))
                    {
                        throw new InvalidDataException("Invalid finger pose bone.");
                    }
                    // contactRotation is accepted only when the pose has a grip anchor. Rotations
                    // that are not absolute must stay within 90 degrees of identity.
                    if (!ValidRotation(rotation.rotation, rotation.absolute) ||
                        (rotation.contactRotation.HasValue &&
                         (pose.gripAnchor == null ||
                          !ValidRotation(rotation.contactRotation.Value, rotation.absolute))))
                    {
                        throw new InvalidDataException("Invalid finger pose rotation.");
                    }
                    // motionFraction must be in 0..1, and a value below 1 needs a motionReference.
                    // A reference is forbidden on absolute rotations and must itself be a unit
                    // rotation. Example: a fraction of 0.5 without a reference fails; the default
                    // of 1 needs none.
                    if (!Finite(rotation.motionFraction) ||
                        rotation.motionFraction < 0f || rotation.motionFraction > 1f ||
                        (rotation.motionReference.HasValue &&
                         (rotation.absolute ||
                           !ValidRotation(rotation.motionReference.Value, true))) ||
                        (rotation.motionFraction != 1f &&
                         !rotation.motionReference.HasValue))
                    {
                        throw new InvalidDataException("Invalid finger animation range.");
                    }
                    // Only the four special-case flags allow a local position override, which must
                    // be finite and at most 0.5 long.
                    if (rotation.position.HasValue)
                    {
                        Vector3 localPosition = rotation.position.Value;
                        if ((!wristTwist && !rightHandMotion &&
                             !rightFingerMotion && !leftBreadFingerMotion) ||
                            !Finite(localPosition.x) || !Finite(localPosition.y) ||
                            !Finite(localPosition.z) || localPosition.magnitude > 0.5f)
                        {
                            throw new InvalidDataException("Invalid hand joint position.");
                        }
                    }
                }
                // Clearing here lets a vertex appear in both weight edits and poses, or in several
                // poses, while still forbidding repeats inside one pose.
                editedVertices.Clear();
                for (int i = 0; i < pose.vertices.Length; i++)
                {
                    Vector3 delta = pose.deltas[i];
                    // Each displacement must target an in-range vertex and be finite, with a
                    // length of at most 2.
                    if (pose.vertices[i] < 0 || pose.vertices[i] >= mesh.vertexCount ||
                        !editedVertices.Add(pose.vertices[i]) ||
                        !Finite(delta.x) || !Finite(delta.y) || !Finite(delta.z) ||
                        delta.magnitude > 2f)
                    {
                        throw new InvalidDataException("Invalid pose displacement.");
                    }
                }
            }
        }

        /// <summary>
        /// The squared length must be within 0.001 of 1. Unless the rotation is absolute, it must
        /// also be within 90 degrees of identity as measured by Quaternion.Angle.
        /// </summary>
        private static bool ValidRotation(Quaternion q, bool absolute)
        {
            float sqrLength = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return Finite(sqrLength) && Mathf.Abs(sqrLength - 1f) <= 0.001f &&
                (absolute || Quaternion.Angle(Quaternion.identity, q) <= 90f);
        }

        /// <summary>
        /// Rejects NaN and both infinities. NaN would otherwise pass range tests written as
        /// rejections, since every comparison with NaN is false.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private sealed class CorrectionContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Renames only members declared on Unity's BoneWeight, so weight0 becomes m_Weight0
            /// and boneIndex2 becomes m_BoneIndex2. Members of the correction classes keep their
            /// own names.
            /// </summary>
            protected override JsonProperty CreateProperty(
                MemberInfo member,
                MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                if (member.DeclaringType == typeof(BoneWeight))
                {
                    property.PropertyName = "m_" +
                        char.ToUpperInvariant(member.Name[0]) + member.Name.Substring(1);
                }
                return property;
            }
        }
    }

    /// <summary>
    /// One entry per mesh, matched by key and tied to its geometry by fingerprint.
    /// </summary>
    [Serializable]
    internal sealed class MeshCorrection
    {
        public string key = "";
        public string fingerprint = "";
        public string weapon = "";
        public VertexWeightEdit[] weights = Array.Empty<VertexWeightEdit>();
        public PoseShapeEdit[] poses = Array.Empty<PoseShapeEdit>();
    }

    [Serializable]
    internal sealed class VertexWeightEdit
    {
        public int vertex;
        public BoneWeight value;
    }

    /// <summary>
    /// vertices and deltas are parallel arrays: deltas[i] displaces vertex vertices[i].
    /// </summary>
    [Serializable]
    internal sealed class PoseShapeEdit
    {
        public PoseGripAnchor gripAnchor;
        public string name = "";
        public string sourcePose = "";
        public string weapon = "";
        public PoseShapeDriver[] drivers = Array.Empty<PoseShapeDriver>();
        public string group = "";
        public int[] vertices = Array.Empty<int>();
        public Vector3[] deltas = Array.Empty<Vector3>();
        public PoseBoneRotation[] boneRotations = Array.Empty<PoseBoneRotation>();
    }

    /// <summary>
    /// The defaults of bone 3, inner 0.02 and outer 0.06 already pass Validate, but name and path
    /// must still be supplied.
    /// </summary>
    [Serializable]
    internal sealed class PoseGripAnchor
    {
        public int bone = 3;
        public string name = "";
        public string path = "";
        public Vector3 position = Vector3.zero;
        public Quaternion rotation = Quaternion.identity;
        public Vector3? contactPosition;
        public float innerDistance = 0.02f;
        public float outerDistance = 0.06f;
        public bool followArm;
        public bool rotateAtWrist;
        public bool weightOnly;
        public bool releaseOnly;
        public bool sustainOnContact;
    }

    /// <summary>
    /// The defaults (identity rotation, motionFraction 1, no reference, not absolute) pass the
    /// rotation and range checks in Validate.
    /// </summary>
    [Serializable]
    internal sealed class PoseBoneRotation
    {
        public int bone;
        public string name = "";
        public Quaternion rotation = Quaternion.identity;
        public Quaternion? contactRotation;
        public Quaternion? motionReference;
        public float motionFraction = 1f;
        public bool absolute;
        public Vector3? position;
    }

    /// <summary>
    /// The default radius of 30 with an inner radius of 0 is within Validate's limits.
    /// </summary>
    [Serializable]
    internal sealed class PoseShapeDriver
    {
        public int bone;
        public string name = "";
        public Quaternion rotation = Quaternion.identity;
        public float radius = 30f;
        public float innerRadius;
    }
}
