/*
 * Loads every resource one skin variant needs from embedded resources, and owns the Unity meshes
 * and textures it creates. Load reads the definition and corrections JSON, an optional seated
 * pose, the binary model and four textures. For animated-hair variants it also reads hair
 * animation data, which must match the skeletons of the hair meshes. If a required step fails, the
 * partly filled instance is disposed before the error propagates, so Unity objects created so far
 * are destroyed. After Dispose, the lookups throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace MikuGlider
{
    internal sealed class SkinAssets : IDisposable
    {
        /// <summary>
        /// Keys are the embedded mesh names, compared case-insensitively; the Unity object names
        /// carry the variant prefix.
        /// </summary>
        private readonly Dictionary<string, Mesh> meshes =
            new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> textures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private readonly SkinVariantDefinition variant;
        private bool disposed;

        internal SkinModelDefinition ModelDefinition { get; private set; }
        internal HairAnimationData Hair { get; private set; }
        internal ModelCorrections Corrections { get; private set; }
        internal SeatedArmProfile SeatedPose { get; private set; }

        private SkinAssets(SkinVariantDefinition variant)
        {
            this.variant = variant;
        }

        /// <summary>
        /// Each resource has its own byte limit: 128 KiB for the definition, 16 MiB for the
        /// corrections, 256 KiB for the seated pose, and the readers' own maximums for model and
        /// hair.
        /// </summary>
        internal static SkinAssets Load(SkinVariantDefinition variant)
        {
            SkinAssets assets = new SkinAssets(variant);
            EmbeddedResources resources = new EmbeddedResources(variant.ResourcePrefix);
            try
            {
                assets.ModelDefinition = SkinModelDefinition.Parse(
                    resources.ReadText("Definition", 128 * 1024));
                assets.Corrections = ModelCorrections.Parse(
                    resources.ReadText("Corrections", 16 * 1024 * 1024));
                // The seated pose is optional: a missing resource leaves SeatedPose null, and IO,
                // data or text-decoding errors are logged and skipped. Any other exception still
                // aborts the whole load.
                try
                {
                    using (Stream seatedStream = resources.OpenOptional(
                               "SeatedPose",
                               256 * 1024))
                    {
                        if (seatedStream != null)
                        {
                            assets.SeatedPose = SeatedArmProfile.Read(
                                seatedStream,
                                variant.Key);
                        }
                    }
                }
                catch (Exception error) when (error is IOException ||
                    error is InvalidDataException || error is DecoderFallbackException)
                {
                    Debug.LogWarning(
                        "Miku Glider skipped the seated pose for " + variant.Key +
                        ": " + error.Message);
                }
                using (Stream meshStream = resources.Open(
                           "Model",
                           MeshResourceReader.MaximumBytes))
                {
                    foreach (MeshData data in MeshResourceReader.Read(meshStream))
                    {
                        assets.CreateMesh(data);
                    }
                }
                // Textures are read under their own resource prefix, separate from the model and
                // JSON resources.
                assets.LoadTextures(new EmbeddedResources(variant.TextureResourcePrefix));
                if (variant.AnimatedHair)
                {
                    using (Stream hairStream = resources.Open(
                               "Hair",
                               HairResourceReader.MaximumBytes))
                    {
                        assets.Hair = HairResourceReader.Read(hairStream);
                    }
                    // Runs after both the meshes and the hair data exist. It needs the hair-l and
                    // hair-r meshes, so a hair variant missing either one fails to load.
                    assets.ValidateHairMeshes();
                }
                return assets;
            }
            catch
            {
                assets.Dispose();
                throw;
            }
        }

        internal Mesh GetMesh(string name)
        {
            ThrowIfDisposed();
            Mesh mesh;
            if (!meshes.TryGetValue(name, out mesh))
            {
                throw new InvalidDataException(
                    "Missing mesh " + name + " in skin " + variant.Key + ".");
            }
            return mesh;
        }

        internal Texture2D GetTexture(string name)
        {
            ThrowIfDisposed();
            Texture2D texture;
            if (!textures.TryGetValue(name, out texture))
            {
                throw new InvalidDataException(
                    "Missing texture " + name + " in skin " + variant.Key + ".");
            }
            return texture;
        }

        /// <summary>
        /// Unlike GetMesh, a missing name returns false instead of throwing.
        /// </summary>
        internal bool TryGetMesh(string name, out Mesh mesh)
        {
            ThrowIfDisposed();
            return meshes.TryGetValue(name, out mesh);
        }

        private void CreateMesh(MeshData data)
        {
            Mesh mesh = new Mesh
            {
                name = variant.Key + "." + data.Name,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            // The mesh is registered before it is filled, so if a later step throws, Dispose still
            // finds and destroys it.
            meshes.Add(data.Name, mesh);
            // The switch happens above 65,535 vertices: 65,535 vertices keep 16-bit indices, while
            // 65,536 use 32-bit indices.
            mesh.indexFormat = data.Vertices.Length > ushort.MaxValue
                ? IndexFormat.UInt32
                : IndexFormat.UInt16;
            mesh.vertices = data.Vertices;
            mesh.normals = data.Normals;
            mesh.uv = data.UV;
            // Weights are non-null only for meshes read with bind poses, so unskinned meshes get
            // neither bind poses nor weights.
            if (data.Weights != null)
            {
                mesh.bindposes = data.BindPoses;
                mesh.boneWeights = data.Weights;
            }
            MeshIndices.Assign(mesh, data.Submeshes);
            // Bounds follow the final vertices, and tangents are derived from the normals and UVs
            // set above, so both run last.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            // Passing false keeps the mesh readable on the CPU. ModelCorrections.Fingerprint
            // depends on this, because it reads vertices, bind poses, weights and indices back
            // from the mesh.
            mesh.UploadMeshData(false);
        }

        private void LoadTextures(EmbeddedResources resources)
        {
            // One pixel total is shared by all four textures through the ref parameter.
            long totalPixels = 0L;
            LoadTexture(
                resources,
                "body-albedo",
                "BodyAlbedo",
                false,
                ref totalPixels);
            LoadTexture(
                resources,
                "face-albedo",
                "FaceAlbedo",
                false,
                ref totalPixels);
            LoadTexture(resources, "icon", "Icon", false, ref totalPixels);
            // The waist-joint texture is read from the common MikuGlider.Shared prefix rather than
            // the variant's own prefix.
            LoadTexture(
                new EmbeddedResources("MikuGlider.Shared"),
                "waist-joint",
                "WaistJoint",
                false,
                ref totalPixels);
        }

        private void ValidateHairMeshes()
        {
            foreach (string name in new[] { "hair-l", "hair-r" })
            {
                // Each hair mesh must have exactly one bind pose per entry in Hair.Parents.
                if (GetMesh(name).bindposes.Length != Hair.Parents.Length)
                {
                    throw new InvalidDataException(
                        "Hair mesh skeleton does not match its animation rig: " + name);
                }
            }
        }

        private void LoadTexture(
            EmbeddedResources resources,
            string name,
            string suffix,
            bool linear,
            ref long totalPixels)
        {
            Texture2D texture = TextureResourceReader.Read(
                resources,
                name,
                suffix,
                linear,
                ref totalPixels);
            // The dictionary key stays unprefixed; only the Unity object name gets the variant
            // key.
            texture.name = variant.Key + "." + name;
            textures.Add(name, texture);
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException("SkinAssets");
            }
        }

        /// <summary>
        /// A second call returns at once. Object.Destroy removes the Unity objects later in the
        /// frame, while clearing the maps drops the references immediately.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            foreach (Mesh mesh in meshes.Values)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            foreach (Texture2D texture in textures.Values)
            {
                UnityEngine.Object.Destroy(texture);
            }
            meshes.Clear();
            textures.Clear();
        }
    }

    [Serializable]
    internal sealed class SkinModelDefinition
    {
        public int schemaVersion;
        public int coatCullMode;
        public bool coatEnvelope;
        public bool preserveSeatedHandHeading = true;
        public bool preserveSourceGarmentShape;
        public bool standingArmClearance;
        public InventoryWaistPoseDefinition inventoryWaistPose;
        public bool standingHipClearance;
        public float firstPersonWristTwistLength;
        public Vector3 torsoHoldPosition = Vector3.zero;
        public Vector3 torsoHoldRotation = Vector3.zero;
        public Vector3 legsHoldPosition = Vector3.zero;
        public Vector3 legsHoldRotation = Vector3.zero;

        internal static SkinModelDefinition Parse(string json)
        {
            // Uses default Json.NET settings, so unlike the corrections, unknown members are
            // ignored. Absent fields keep their initializers, so a missing schemaVersion stays 0
            // and fails the check below.
            SkinModelDefinition definition = JsonConvert.DeserializeObject<SkinModelDefinition>(json);
            if (definition == null || definition.schemaVersion != 1)
            {
                throw new InvalidDataException(
                    "Unsupported skin definition; expected schemaVersion 1.");
            }
            if (definition.coatCullMode < 0 || definition.coatCullMode > 2)
            {
                throw new InvalidDataException("Unsupported coat culling mode.");
            }
            // Written as !(x >= 0) so that NaN, which fails every comparison, is rejected along
            // with negative values; the second test rejects positive infinity.
            if (!(definition.firstPersonWristTwistLength >= 0f) ||
                float.IsInfinity(definition.firstPersonWristTwistLength))
            {
                throw new InvalidDataException("Invalid first-person wrist twist length.");
            }
            SkinMeshValidator.ValidateVector(definition.torsoHoldPosition);
            SkinMeshValidator.ValidateVector(definition.torsoHoldRotation);
            SkinMeshValidator.ValidateVector(definition.legsHoldPosition);
            SkinMeshValidator.ValidateVector(definition.legsHoldRotation);
            // The waist pose is optional and is validated only when it is present.
            definition.inventoryWaistPose?.Validate();
            return definition;
        }
    }

    [Serializable]
    internal sealed class InventoryWaistPoseDefinition
    {
        public Vector3 wristPosition = Vector3.zero;
        public Vector3 middleTipPosition = Vector3.zero;
        public Vector3 shoulderDegrees = Vector3.zero;
        public Vector3 elbowDegrees = Vector3.zero;
        public Vector3 wristDegrees = Vector3.zero;

        internal void Validate()
        {
            SkinMeshValidator.ValidateVector(wristPosition);
            SkinMeshValidator.ValidateVector(middleTipPosition);
            SkinMeshValidator.ValidateVector(shoulderDegrees);
            SkinMeshValidator.ValidateVector(elbowDegrees);
            SkinMeshValidator.ValidateVector(wristDegrees);
        }
    }
}
