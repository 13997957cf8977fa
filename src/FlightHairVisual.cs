/*
 * Hides the two wingsuit hair MeshRenderers on a mount, its own and its first child's, and draws
 * skinned copies of the skin's "wing-base" and "wing-blades" meshes on an eight-bone chain laid
 * along the mount's local Z. Attach adds, reuses or removes the component, and rebuilds when the
 * skin object changes or the rig is gone. Each LateUpdate eases a flight blend, writes a
 * travelling sine sway into the bones, mirrors each source's render state onto its copy and forces
 * the source off. OnDisable and Clear restore the sources' forced-off flags and reset or destroy
 * what Build made.
 */
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider;

/// <summary>
/// Replaces the wingsuit hair meshes with Miku's skinned hair that sways in flight.
/// </summary>
[DefaultExecutionOrder(1000)]
internal sealed class FlightHairVisual : MonoBehaviour
{
    private const int BoneCount = 8;
    private readonly MeshRenderer[] sources = new MeshRenderer[2];
    private readonly SkinnedMeshRenderer[] renderers = new SkinnedMeshRenderer[2];
    /// <summary>
    /// Each source's forced-off flag from the first frame it was hidden; restored on disable and
    /// shown on the copy.
    /// </summary>
    private readonly bool[] hiddenBefore = new bool[2];
    private readonly bool[] hidden = new bool[2];
    private readonly Mesh[] meshes = new Mesh[2];
    private Transform[] bones;
    private GameObject rig;
    private RegisteredSkin skin;
    private Player owner;
    private float phase;
    private float flightBlend;

    internal static void Attach(Transform mount, RegisteredSkin skin, Player owner, float phase)
    {
        if (mount == null) return;
        var visual = mount.GetComponent<FlightHairVisual>();
        if (skin == null)
        {
            // A null skin removes the visual entirely, restoring the original renderers first.
            if (visual != null) { visual.Clear(); Destroy(visual); }
            return;
        }
        if (visual == null) visual = mount.gameObject.AddComponent<FlightHairVisual>();
        visual.owner = owner;
        visual.phase = phase;
        if (!ReferenceEquals(visual.skin, skin) || visual.rig == null)
            visual.Build(skin);
    }

    private void Build(RegisteredSkin variant)
    {
        Clear();
        // Build needs a first child for the second source renderer.
        if (transform.childCount == 0) return;

        sources[0] = GetComponent<MeshRenderer>();
        sources[1] = transform.GetChild(0).GetComponent<MeshRenderer>();
        if (sources[0] == null || sources[1] == null) return;
        skin = variant;

        rig = new GameObject("Miku flight hair");
        rig.transform.SetParent(transform, false);
        bones = new Transform[BoneCount];
        Mesh[] sourceMeshes =
        {
            skin.Assets.GetMesh("wing-base"),
            skin.Assets.GetMesh("wing-blades")
        };
        var localVertices = new Vector3[2][];
        var minimumZ = float.PositiveInfinity;
        var maximumZ = float.NegativeInfinity;
        for (var meshIndex = 0; meshIndex < 2; meshIndex++)
        {
            localVertices[meshIndex] = sourceMeshes[meshIndex].vertices;
            // Both meshes are placed by their source renderer's transform and measured in mount
            // space, so one Z range covers them.
            var conversion = transform.worldToLocalMatrix * sources[meshIndex].transform.localToWorldMatrix;
            for (var i = 0; i < localVertices[meshIndex].Length; i++)
            {
                var point = conversion.MultiplyPoint3x4(localVertices[meshIndex][i]);
                localVertices[meshIndex][i] = point;
                minimumZ = Mathf.Min(minimumZ, point.z);
                maximumZ = Mathf.Max(maximumZ, point.z);
            }
        }
        // The 0.001 floor keeps step non-zero for a flat mesh.
        var length = Mathf.Max(maximumZ - minimumZ, 0.001f);
        var step = length / (BoneCount - 1);
        for (var i = 0; i < BoneCount; i++)
        {
            var bone = new GameObject("Hair " + i).transform;
            bone.SetParent(i == 0 ? rig.transform : bones[i - 1], false);
            // Bone 0 sits at the lowest Z and each later bone one step farther along its parent's
            // Z.
            bone.localPosition = new Vector3(0f, 0f, i == 0 ? minimumZ : step);
            bones[i] = bone;
        }
        for (var meshIndex = 0; meshIndex < 2; meshIndex++)
        {
            var mesh = Instantiate(sourceMeshes[meshIndex]);
            mesh.name = sourceMeshes[meshIndex].name + " animated";
            meshes[meshIndex] = mesh;
            var weights = new BoneWeight[localVertices[meshIndex].Length];
            for (var i = 0; i < weights.Length; i++)
            {
                // With step 0.1, a vertex 0.25 past minimumZ gives 2.5 and is split 0.5/0.5
                // between bones 2 and 3; the far end maps to bone 6 weight 0 and bone 7 weight 1.
                var position = Mathf.Clamp((localVertices[meshIndex][i].z - minimumZ) / step, 0, BoneCount - 1);
                var lower = Mathf.Min((int)position, BoneCount - 2);
                weights[i] = new BoneWeight
                {
                    boneIndex0 = lower,
                    boneIndex1 = lower + 1,
                    weight0 = 1f - (position - lower),
                    weight1 = position - lower
                };
            }
            var bind = new Matrix4x4[BoneCount];
            for (var i = 0; i < BoneCount; i++)
                bind[i] = bones[i].worldToLocalMatrix * sources[meshIndex].transform.localToWorldMatrix;
            mesh.boneWeights = weights;
            mesh.bindposes = bind;

            var holder = new GameObject("Animated " + sourceMeshes[meshIndex].name).transform;
            holder.SetParent(sources[meshIndex].transform, false);
            var renderer = holder.gameObject.AddComponent<SkinnedMeshRenderer>();
            renderer.sharedMesh = mesh;
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            renderer.quality = SkinQuality.Bone2;
            var bounds = mesh.bounds;
            // Bounds grow by their own diagonal to allow for sway.
            bounds.Expand(bounds.size.magnitude);
            renderer.localBounds = bounds;
            renderers[meshIndex] = renderer;
        }
    }

    private void LateUpdate()
    {
        if (rig == null) return;
        // The blend moves at 5 per second, reaching full flight sway in 0.2 s.
        flightBlend = Mathf.MoveTowards(flightBlend,
            GliderEquipment.FindWingsuit(owner)?.IsFlying == true ? 1f : 0f,
            Time.deltaTime * 5f);
        // Bone 0 stays still; influence rises from 1/7 to 1, and the phase lag of influence × 5
        // makes the wave travel toward the tip, peaking at 5° pitch and 2° yaw on the last bone.
        for (var i = 1; i < bones.Length; i++)
        {
            var influence = i / (float)(bones.Length - 1);
            var time = Time.time * 6.4f - influence * 5f + phase;
            bones[i].localRotation = Quaternion.Euler(
                Mathf.Sin(time) * 5f * influence * flightBlend,
                Mathf.Sin(time + 1.3f) * 2f * influence * flightBlend, 0f);
        }

        for (var i = 0; i < renderers.Length; i++)
        {
            var source = sources[i];
            var animated = renderers[i];
            // The prior flag is recorded only once, before this component forces the source off.
            if (!hidden[i])
            {
                hiddenBefore[i] = source.forceRenderingOff;
                hidden[i] = true;
            }
            animated.sharedMaterial = source.sharedMaterial;
            animated.gameObject.layer = source.gameObject.layer;
            animated.renderingLayerMask = source.renderingLayerMask;
            animated.shadowCastingMode = source.shadowCastingMode;
            animated.enabled = source.enabled;
            animated.forceRenderingOff = hiddenBefore[i];
            source.forceRenderingOff = true;
        }
    }

    private void OnDisable()
    {
        flightBlend = 0f;
        if (bones != null)
            foreach (var bone in bones)
                if (bone != null) bone.localRotation = Quaternion.identity;
        for (var i = 0; i < sources.Length; i++)
        {
            if (hidden[i] && sources[i] != null)
                sources[i].forceRenderingOff = hiddenBefore[i];
            hidden[i] = false;
            // Copies are disabled so neither they nor the sources draw twice.
            if (renderers[i] != null) renderers[i].enabled = false;
        }
    }

    private void Clear()
    {
        // OnDisable runs first so the sources are visible again before the copies are destroyed.
        OnDisable();
        for (var i = 0; i < renderers.Length; i++)
        {
            if (renderers[i] != null) Destroy(renderers[i].gameObject);
            if (meshes[i] != null) Destroy(meshes[i]);
            renderers[i] = null;
            meshes[i] = null;
        }
        if (rig != null) Destroy(rig);
        rig = null;
        bones = null;
        // Clearing skin makes the next Attach rebuild.
        skin = null;
    }

    private void OnDestroy() => Clear();
}
