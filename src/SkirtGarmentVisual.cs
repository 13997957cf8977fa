/*
 * A MonoBehaviour on a body's host that adds extra skinned renderers driven by a PoseGarmentRig
 * built from the body's native bones. These are a skirt surface, optional coat flaps and optional
 * sleeves. Attach reuses the component and rebuilds only when its inputs change. Each LateUpdate
 * syncs the material and visibility from the body's material slot and hides the garments when the
 * body stops showing this skin. It then updates the pose rig, surfaces, seated arms and sleeves in
 * that order. A failed build is logged and not retried until the body mesh or material index
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Animancer;
using BepInEx.Logging;
using UnityEngine;

namespace MikuGlider
{
    /// <summary>
    /// Unity runs this component's LateUpdate after components with a lower execution order.
    /// </summary>
    [DefaultExecutionOrder(1600)]
    internal sealed class SkirtGarmentVisual : MonoBehaviour
    {
        private RegisteredSkin skin;
        private SkinnedMeshRenderer body;
        private SkinnedMeshRenderer skirt;
        private SkinnedMeshRenderer surfaceRenderer;
        private SkinnedMeshRenderer coat;
        private SkinnedMeshRenderer sleeves;
        private SleevePoseRig sleeveRig;
        /// <summary>
        /// Reused buffer that GetSharedMaterials refills each frame instead of allocating a new
        /// list.
        /// </summary>
        private readonly List<Material> materials = new List<Material>(4);
        private readonly SeatedPoseContext seatedContext = new SeatedPoseContext();
        private Pigeon.Movement.Player owner;
        private bool inventoryPreview;
        private bool ready;
        private bool failed;
        private Transform[] sourceBones;
        /// <summary>
        /// The body mesh at the time of a failed build; a retry is allowed once the mesh differs.
        /// </summary>
        private Mesh failedBodyMesh;
        private Transform root;
        private Material material;
        private Material coatMaterial;
        private int materialIndex;
        private PoseGarmentRig poseRig;
        private Mesh skirtMesh;
        private Mesh coatMesh;
        private GarmentSurfaceClearance skirtSurface;
        private GarmentSurfaceClearance coatSurface;
        private SeatedArmRig seatedArms;
        /// <summary>
        /// Set once seatedArms.Apply has run, so ResetArms only resets arms that were actually
        /// posed.
        /// </summary>
        private bool armsUpdated;

        internal SkinnedMeshRenderer SurfaceRenderer => surfaceRenderer;
        internal bool UsesPoseRig => ready && !failed && poseRig != null;
        internal double PoseUpdateMilliseconds { get; private set; }
        internal double InitializationMilliseconds { get; private set; }

        internal static void Attach(
            GameObject host,
            SkinnedMeshRenderer body,
            int mainIndex,
            RegisteredSkin skin,
            Pigeon.Movement.Player owner,
            bool inventoryPreview = false)
        {
            // Reuses an existing component, so repeated Attach calls on one host never stack
            // components.
            var garment = host.GetComponent<SkirtGarmentVisual>() ?? host.AddComponent<SkirtGarmentVisual>();
            Transform[] nativeBones = RendererBoneBinding.NativeBones(body);
            // NeedsRebuild runs before the fields are overwritten because it compares the stored
            // state against the new arguments.
            bool rebuild = garment.NeedsRebuild(skin, body, nativeBones, mainIndex, inventoryPreview);
            garment.skin = skin;
            garment.body = body;
            garment.owner = owner;
            garment.inventoryPreview = inventoryPreview;
            garment.materialIndex = mainIndex;
            if (rebuild)
            {
                garment.CreateRenderer(nativeBones);
            }
        }

        private bool NeedsRebuild(
            RegisteredSkin nextSkin,
            SkinnedMeshRenderer nextBody,
            Transform[] nativeBones,
            int nextMaterialIndex,
            bool nextInventoryPreview)
        {
            // Any change of skin, body renderer, preview mode or bone set forces a rebuild.
            // Otherwise a failed component retries only on a new body mesh or material index. A
            // healthy one rebuilds only if its root is gone or reparented. A bare index change
            // while healthy is handled by SynchronizeRenderer reading the updated field.
            if (!ReferenceEquals(skin, nextSkin)
                || !ReferenceEquals(body, nextBody)
                || inventoryPreview != nextInventoryPreview
                || !RendererBoneBinding.SameBones(sourceBones, nativeBones))
            {
                return true;
            }

            return failed
                ? !ReferenceEquals(failedBodyMesh, nextBody.sharedMesh)
                    || materialIndex != nextMaterialIndex
                : root == null || root.parent != nextBody.transform;
        }

        private void CreateRenderer(Transform[] nativeBones)
        {
            long started = Stopwatch.GetTimestamp();
            // Old objects and rigs are disposed first. sourceBones is set outside the try, so even
            // a failed build records the bone set that NeedsRebuild compares against.
            RemoveRenderer();
            sourceBones = nativeBones;
            try
            {
                root = new GameObject(skin.Definition.Key + " pose garments").transform;
                root.SetParent(body.transform, false);
                Mesh source = skin.Assets.GetMesh("skirt");
                SkinModelDefinition definition = skin.Assets.ModelDefinition;
                poseRig = new PoseGarmentRig(
                    nativeBones,
                    source,
                    body.sharedMesh,
                    definition.preserveSourceGarmentShape,
                    definition.standingHipClearance);
                // Coat flaps are optional. coatSource stays null when absent and is also passed to
                // the skirt binding.
                skin.Assets.TryGetMesh("coat-flaps", out Mesh coatSource);
                skirtMesh = poseRig.Bind(source, false, coatSource);
                skirt = CreateGarment(root.gameObject, skirtMesh);
                // This renderer stays disabled and CopyVisibility never touches it, so only the
                // surface renderer draws the skirt.
                skirt.enabled = false;
                skirtSurface = poseRig.CreateSurface(skirtMesh, false);
                var surface = new GameObject(skin.Definition.Key + " skirt surface");
                surface.transform.SetParent(root, false);
                surfaceRenderer = CreateGarment(surface, skirtSurface.Mesh);
                if (coatSource != null)
                {
                    var garment = new GameObject(skin.Definition.Key + " coat flaps");
                    garment.transform.SetParent(root, false);
                    coatMesh = poseRig.Bind(coatSource, true);
                    coatSurface = poseRig.CreateSurface(coatMesh, true);
                    coat = CreateGarment(garment, coatSurface.Mesh);
                }
                skin.Assets.TryGetMesh("sleeves", out Mesh sleevesSource);
                // Without a coat, null is passed for its surface mesh. The inventory waist pose is
                // passed only in preview mode.
                seatedArms = new SeatedArmRig(
                    body,
                    nativeBones,
                    poseRig.Bones,
                    skirtSurface.Mesh,
                    coatSurface?.Mesh,
                    sleevesSource,
                    definition,
                    skin.Assets.SeatedPose,
                    inventoryPreview ? definition.inventoryWaistPose : null);
                if (sleevesSource != null)
                {
                    var sleevesObject = new GameObject(skin.Definition.Key + " sleeves");
                    sleevesObject.transform.SetParent(root, false);
                    sleeveRig = new SleevePoseRig(sleevesSource, seatedArms.Bones, sleevesObject.transform);
                    sleeves = CreateGarment(sleevesObject, sleeveRig.Mesh);
                    sleeves.bones = sleeveRig.Bones;
                    seatedArms.BindSleeves(sleevesSource, sleeveRig);
                }
                ModelPoseCorrections.Attach(surfaceRenderer, skin.Assets.Corrections);
                if (coat != null)
                {
                    ModelPoseCorrections.Attach(coat, skin.Assets.Corrections);
                }
                if (sleeves != null)
                {
                    ModelPoseCorrections.Attach(sleeves, skin.Assets.Corrections);
                }
                // With no usable body material yet, the garments are built but hidden; UpdatePose
                // shows them once the material is valid.
                if (!SynchronizeRenderer())
                {
                    root.gameObject.SetActive(false);
                }
                failed = false;
                failedBodyMesh = null;
                ready = true;
            }
            catch (Exception exception)
            {
                // A failure removes any partly built objects and records the mesh that failed,
                // which blocks retries per NeedsRebuild.
                RemoveRenderer();
                failed = true;
                failedBodyMesh = body.sharedMesh;
                MikuGliderPlugin.Runtime?.Logger.LogError(
                    "Could not initialize pose garments for " + skin.Definition.Key + ": " + exception);
            }
            // Converts Stopwatch ticks to milliseconds; for example, 30000 ticks at a frequency of
            // 10,000,000 gives 3 ms.
            InitializationMilliseconds = (Stopwatch.GetTimestamp() - started)
                * 1000d / Stopwatch.Frequency;
        }

        private SkinnedMeshRenderer CreateGarment(GameObject host, Mesh mesh)
        {
            var renderer = host.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            // Garments share the pose rig's bones; the sleeves replace them with their own bones
            // after creation.
            renderer.bones = poseRig.Bones;
            renderer.rootBone = body.rootBone;
            renderer.quality = SkinQuality.Bone4;
            renderer.updateWhenOffscreen = false;
            // Expand grows the size by 0.6, so 0.3 per side of the body's bounds. With offscreen
            // updates off, these fixed bounds decide culling.
            Bounds bounds = body.localBounds;
            bounds.Expand(0.6f);
            renderer.localBounds = bounds;
            return renderer;
        }

        private void LateUpdate()
        {
            UpdatePose(Time.deltaTime);
        }

        internal void UpdatePose(float deltaTime)
        {
            if (!ready || body == null || poseRig == null)
            {
                return;
            }
            // Visible only while the body shows either of this skin's meshes and is enabled, and
            // the material slot is valid. Short-circuiting means SynchronizeRenderer runs only
            // when the first two checks pass.
            bool visible = skin.OwnsBody(body.sharedMesh)
                && body.enabled
                && SynchronizeRenderer();
            if (root.gameObject.activeSelf != visible)
            {
                root.gameObject.SetActive(visible);
            }
            // When hidden, or forced off while active, the pose is not updated and the arms are
            // reset.
            if (!visible || body.forceRenderingOff)
            {
                ResetArms();
                return;
            }
            long started = Stopwatch.GetTimestamp();
            // The flying flag is false when no wingsuit is found for the owner.
            poseRig.UpdatePose(GliderEquipment.FindWingsuit(owner)?.IsFlying == true);
            skirtSurface?.Apply();
            coatSurface?.Apply();
            float torsoWeight = seatedContext.PrepareFrame(
                owner,
                body,
                seatedArms.Playback);
            armsUpdated = true;
            // Standing blend is scaled by the untaken torso weight: StandingBlend 0.8 with
            // torsoWeight 0.25 passes 0.6.
            seatedArms.Apply(
                poseRig.Reference,
                torsoWeight,
                deltaTime,
                poseRig.StandingBlend * (1f - torsoWeight));
            sleeveRig?.UpdatePose();
            PoseUpdateMilliseconds = (Stopwatch.GetTimestamp() - started)
                * 1000d / Stopwatch.Frequency;
        }

        private bool SynchronizeRenderer()
        {
            body.GetSharedMaterials(materials);
            // Returns false for an out-of-range index or an empty slot. Materials are reassigned
            // only when the slot's reference changes, so the coat clone is rebuilt only then.
            if (materialIndex < 0
                || materialIndex >= materials.Count
                || materials[materialIndex] == null)
            {
                return false;
            }
            Material mainMaterial = materials[materialIndex];
            if (!ReferenceEquals(material, mainMaterial))
            {
                material = mainMaterial;
                skirt.sharedMaterial = material;
                surfaceRenderer.sharedMaterial = material;
                if (sleeves != null)
                {
                    sleeves.sharedMaterial = material;
                }
                UpdateCoatMaterial();
            }
            CopyVisibility(surfaceRenderer);
            if (coat != null)
            {
                CopyVisibility(coat);
            }
            if (sleeves != null)
            {
                CopyVisibility(sleeves);
            }
            return true;
        }

        private void CopyVisibility(SkinnedMeshRenderer renderer)
        {
            // Mirrors the body's visibility, layer, rendering mask, forced-off state and shadow
            // mode, so the garments show and hide with the body.
            renderer.enabled = body.enabled;
            renderer.gameObject.layer = body.gameObject.layer;
            renderer.renderingLayerMask = body.renderingLayerMask;
            renderer.forceRenderingOff = body.forceRenderingOff;
            renderer.shadowCastingMode = body.shadowCastingMode;
        }

        private void UpdateCoatMaterial()
        {
            if (coat == null)
            {
                return;
            }
            // The previous coat clone is destroyed first. A cull mode of 0 shares the main
            // material, while any other value gets a hidden, unsaved clone with _Cull set.
            if (coatMaterial != null)
            {
                Destroy(coatMaterial);
            }
            coatMaterial = null;

            int cullMode = skin.Assets.ModelDefinition.coatCullMode;
            if (cullMode == 0)
            {
                coat.sharedMaterial = material;
                return;
            }
            coatMaterial = new Material(material)
            {
                name = material.name + " coat",
                hideFlags = HideFlags.HideAndDontSave
            };
            coatMaterial.SetFloat("_Cull", cullMode);
            coat.sharedMaterial = coatMaterial;
        }

        private void RemoveRenderer()
        {
            // ready is cleared first so UpdatePose stops early. The root is deactivated before
            // Destroy because Destroy takes effect later in the frame.
            ready = false;
            armsUpdated = false;
            seatedArms?.Dispose();
            seatedArms = null;
            skirtSurface?.Dispose();
            skirtSurface = null;
            coatSurface?.Dispose();
            coatSurface = null;
            sleeveRig?.Dispose();
            sleeveRig = null;
            if (root != null)
            {
                root.gameObject.SetActive(false);
                Destroy(root.gameObject);
            }
            poseRig?.Dispose();
            poseRig = null;
            if (coatMaterial != null)
            {
                Destroy(coatMaterial);
            }
            root = null;
            skirt = null;
            surfaceRenderer = null;
            coat = null;
            sleeves = null;
            skirtMesh = null;
            coatMesh = null;
            coatMaterial = null;
            material = null;
        }

        private void ResetArms()
        {
            // Timing is always cleared, but the arms are reset only if Apply ran since the last
            // reset.
            PoseUpdateMilliseconds = 0d;
            if (!armsUpdated)
            {
                return;
            }
            seatedArms?.Reset();
            armsUpdated = false;
        }

        private void OnDisable()
        {
            // Disabling the component resets any posed arms.
            ResetArms();
        }

        private void OnDestroy()
        {
            // Destroying the component disposes every rig and surface and destroys the garment
            // objects and coat clone.
            RemoveRenderer();
        }
    }
}
