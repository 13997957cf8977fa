/*
 * Drives corrective blend shapes and copied grip bones on one skinned mesh each frame. Attach
 * checks a correction profile against the renderer's skeleton by index and bone name, prepares the
 * applied mesh, and adds or reuses the component. Failed checks are remembered per renderer, so an
 * unchanged mesh, profile and bone array is not retried. LateUpdate turns driver-bone rotations
 * and active weapon children into per-pose activations, normalises them per group, poses the grip
 * copies and writes blend shape weights. RendererBoneBinding chooses the renderer's bone array:
 * seated over grip over wrist over the array it captured first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MikuGlider
{
    /// <summary>
    /// The attribute runs this component's callbacks after components with a lower execution order
    /// value.
    /// </summary>
    [DefaultExecutionOrder(1400)]
    internal sealed class ModelPoseCorrections : MonoBehaviour
    {
        /// <summary>
        /// Weakly keyed by renderer, so an entry lives only as long as its renderer. It holds the
        /// mesh, profile and bones of a failed attach, and Attach returns early while all three
        /// still match.
        /// </summary>
        private static readonly ConditionalWeakTable<SkinnedMeshRenderer, RejectedBinding> Rejected =
            new ConditionalWeakTable<SkinnedMeshRenderer, RejectedBinding>();

        private SkinnedMeshRenderer surface;
        /// <summary>
        /// The applied-mesh record this component drives. The component counts as live only while
        /// GetApplied(surface.sharedMesh) returns this same instance.
        /// </summary>
        private ModelCorrectionMeshes.AppliedMesh state;
        private ModelCorrections profile;
        private Transform[] bones;
        /// <summary>
        /// Per-pose activation in 0..1, indexed like state.Shapes and correction.poses.
        /// </summary>
        private float[] activations;
        /// <summary>
        /// Per-pose closeness of the hand to its anchor target: 1 in contact, 0 out of reach.
        /// </summary>
        private float[] handleContacts;
        /// <summary>
        /// The last weight written per shape. NaN marks a weight as unknown, so the next frame
        /// writes it.
        /// </summary>
        private float[] appliedWeights;
        /// <summary>
        /// Per-pose group index. Poses in the same group share the divisor held in groupTotals.
        /// </summary>
        private int[] poseGroups;
        /// <summary>
        /// Per-group sum of activations, rebuilt every frame. Each pose's weight is divided by this
        /// sum, with a floor of 1.
        /// </summary>
        private float[] groupTotals;
        private Transform weaponRoot, weaponChildrenParent;
        private string weaponNamePrefix = "";
        /// <summary>
        /// gripBones holds copies indexed like bones, with null where no copy is needed.
        /// renderedBones is bones with those copies substituted. anchorTargets holds one resolved
        /// weapon transform per pose.
        /// </summary>
        private Transform[] weaponChildren = Array.Empty<Transform>(), gripBones, renderedBones, anchorTargets;
        private string[] weaponNames = Array.Empty<string>();
        private Quaternion[] gripOffsets;
        /// <summary>
        /// anchorsDirty starts true, which forces anchor targets to be resolved on the first
        /// weapon-cache update.
        /// </summary>
        private bool gripBound, anchorsDirty = true;
        private FirstPersonWristVisual wrist;
        private RendererBoneBinding binding;

        /// <summary>
        /// Bone index 3 is treated as the hand throughout: the anchor name check, the wrist update
        /// and this property all use it.
        /// </summary>
        internal bool UpdatesWrist => enabled && state != null && surface != null &&
            ReferenceEquals(GetApplied(surface.sharedMesh), state) && gripBones != null &&
            gripBones.Length > 3 && gripBones[3] != null;

        internal Transform[] SourceBones => bones;

        internal static ModelCorrectionMeshes.AppliedMesh GetApplied(Mesh mesh)
        {
            return ModelCorrectionMeshes.GetApplied(mesh);
        }

        /// <summary>
        /// Call before swapping a renderer's mesh. It drops any seated binding, clears shapes and
        /// grip copies on an existing component, and detaches the wrist visual by passing nulls.
        /// </summary>
        internal static void PrepareMeshChange(SkinnedMeshRenderer renderer)
        {
            if (renderer == null) return;
            RendererBoneBinding.ReleaseSeated(renderer);
            renderer.GetComponent<ModelPoseCorrections>()?.ResetShapes();
            FirstPersonWristVisual.Attach(renderer, null, null);
        }

        /// <summary>Attaches live pose evaluation to a model that has owned corrected meshes.</summary>
        internal static void Attach(SkinnedMeshRenderer renderer, ModelCorrections profile,
            Transform weaponRoot = null, string weaponNamePrefix = "")
        {
            if (renderer == null) return;
            // Releasing the seated array first means the renderer.bones reads below see the grip,
            // wrist or native arrangement rather than the seated one.
            RendererBoneBinding.ReleaseSeated(renderer);
            // Without a mesh, a profile or any profile meshes, an existing component is cleared
            // instead of attached.
            if (renderer.sharedMesh == null || profile == null || profile.meshes.Length == 0)
            {
                renderer.GetComponent<ModelPoseCorrections>()?.ResetShapes();
                return;
            }

            Mesh originalMesh = renderer.sharedMesh;
            // A combination that failed before is skipped, so its warning is not logged again
            // every call.
            if (Rejected.TryGetValue(renderer, out RejectedBinding rejected) &&
                rejected.Matches(originalMesh, profile, renderer.bones)) return;
            try
            {
                AttachValidated(renderer, profile);
                ModelPoseCorrections component = renderer.GetComponent<ModelPoseCorrections>();
                // A successful attach that produced state clears the stale rejection record.
                if (rejected != null && component != null && component.state != null) Rejected.Remove(renderer);
                // A new weapon root or prefix empties the name cache and marks anchors dirty. The
                // next UpdateWeaponCache then rebuilds the children and resolves the anchor
                // targets again.
                if (component != null && (component.weaponRoot != weaponRoot ||
                    component.weaponNamePrefix != weaponNamePrefix))
                {
                    component.weaponRoot = weaponRoot;
                    component.weaponNamePrefix = weaponNamePrefix;
                    component.weaponChildren = Array.Empty<Transform>();
                    component.weaponNames = Array.Empty<string>();
                    component.anchorsDirty = true;
                }
            }
            catch (Exception exception) when (exception is System.IO.InvalidDataException ||
                exception is InvalidOperationException)
            {
                // Only these two exception types are caught. Remove comes before Add because
                // ConditionalWeakTable.Add throws when the key already exists.
                renderer.GetComponent<ModelPoseCorrections>()?.ResetShapes();
                Rejected.Remove(renderer);
                Rejected.Add(renderer, new RejectedBinding(originalMesh, profile, renderer.bones));
                Debug.LogWarning("Miku Glider skipped incompatible manual corrections for " +
                    originalMesh.name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The fast path applies when the mesh, applied state and profile are the same objects and
        /// the renderer still shows either the source or the grip array. It only forces a rebind
        /// and refreshes enabled.
        /// </summary>
        private static void AttachValidated(SkinnedMeshRenderer renderer, ModelCorrections profile)
        {
            ModelPoseCorrections component = renderer.GetComponent<ModelPoseCorrections>();
            Mesh mesh = renderer.sharedMesh;
            ModelCorrectionMeshes.AppliedMesh applied = GetApplied(mesh);
            if (component != null && component.state != null && ReferenceEquals(component.surface.sharedMesh, mesh) &&
                ReferenceEquals(applied, component.state) &&
                ReferenceEquals(component.profile, profile) && component.MatchesSource(renderer.bones))
            {
                component.BindGripBones(true);
                component.enabled = applied.Shapes.Length > 0;
                return;
            }

            // A profile with no correction for this mesh resets the component.
            MeshCorrection correction = profile.Find(mesh);
            if (correction == null)
            {
                if (component != null) component.ResetShapes();
                return;
            }
            // Old copies are destroyed before validation, because they are rebuilt from the new
            // bone list.
            if (component != null) component.ReleaseGripBones();
            if (!ModelCorrectionMeshes.Validate(mesh, correction)) return;
            Transform[] modelBones = renderer.bones;
            // Every bind pose needs a renderer bone at the same index.
            if (modelBones.Length < mesh.bindposes.Length)
                throw new InvalidOperationException("Correction skeleton has fewer bones than its mesh: " + correction.key);
            // Each pose's anchor, drivers and finger rotations are checked by index and by name.
            // Any mismatch throws, and Attach then records the combination as rejected.
            foreach (PoseShapeEdit pose in correction.poses)
            {
                // An anchor requires bone 3 to exist and to carry the anchor's name.
                if (pose.gripAnchor != null && (modelBones.Length <= 3 || modelBones[3] == null ||
                    modelBones[3].name != pose.gripAnchor.name))
                    throw new InvalidOperationException("Grip anchor skeleton differs: " + correction.key);
                // The hand must hang under the arm root through listed bones, so CreateGripBones
                // copies it with the arm.
                Transform link = pose.gripAnchor?.followArm == true ? modelBones[pose.gripAnchor.bone] : null;
                while (link != null && link != modelBones[0]) link = Array.IndexOf(modelBones, link.parent) >= 0 ? link.parent : null;
                // The parent walk above stops at null whenever a parent is not in the bone list.
                // Reaching bone 0 therefore proves an unbroken listed chain from the hand up to
                // the arm root.
                if (pose.gripAnchor?.followArm == true && (modelBones[0] == null || link == null))
                    throw new InvalidOperationException("Grip anchor requires an arm root: " + correction.key);
                foreach (PoseShapeDriver driver in pose.drivers)
                    if (driver == null || driver.bone < 0 || driver.bone >= modelBones.Length || modelBones[driver.bone] == null ||
                        modelBones[driver.bone].name != driver.name)
                        throw new InvalidOperationException("Pose correction skeleton differs: " + correction.key);
                foreach (PoseBoneRotation rotation in pose.boneRotations)
                    if (rotation.bone < 0 || rotation.bone >= modelBones.Length || modelBones[rotation.bone] == null ||
                        modelBones[rotation.bone].name != rotation.name)
                        throw new InvalidOperationException("Finger correction skeleton differs: " + correction.key);
            }

            // bones and state must be assigned before CreateGripBones, which reads both.
            ModelCorrectionMeshes.AppliedMesh state = ModelCorrectionMeshes.Prepare(mesh, correction);
            ModelPoseCorrections owner = component != null
                ? component : renderer.gameObject.AddComponent<ModelPoseCorrections>();
            owner.surface = renderer;
            owner.state = state;
            owner.profile = profile;
            owner.bones = renderer.bones;
            owner.wrist = renderer.GetComponent<FirstPersonWristVisual>();
            if (owner.wrist != null) owner.wrist.PoseOwner = owner;
            owner.anchorsDirty = true;
            owner.CreateGripBones();
            owner.activations = new float[state.Shapes.Length];
            owner.handleContacts = new float[state.Shapes.Length];
            owner.appliedWeights = new float[state.Shapes.Length];
            owner.poseGroups = new int[state.Shapes.Length];
            // Poses sharing a group string share an index, with null treated as empty and indices
            // assigned in first-seen order. For example, groups "a", null, "a" become 0, 1, 0, and
            // groupTotals gets length 2.
            var groups = new Dictionary<string, int>();
            for (int i = 0; i < state.Shapes.Length; i++)
            {
                string key = correction.poses[i].group ?? "";
                if (!groups.TryGetValue(key, out int group)) groups.Add(key, group = groups.Count);
                owner.poseGroups[i] = group;
            }
            owner.groupTotals = new float[groups.Count];
            // NaN never equals any float, so the first LateUpdate writes every weight.
            for (int i = 0; i < owner.appliedWeights.Length; i++) owner.appliedWeights[i] = float.NaN;
            owner.enabled = state.Shapes.Length > 0;
        }

        /// <summary>
        /// The renderer's bones count as unchanged when they are either the grip-substituted array
        /// or the original source array.
        /// </summary>
        private bool MatchesSource(Transform[] current)
        {
            return RendererBoneBinding.SameBones(current, renderedBones) || RendererBoneBinding.SameBones(current, bones);
        }

        /// <summary>
        /// A bone needs a copy if a pose rotates it, or if a moving anchor uses it: bone 0 for
        /// arm-following anchors, the anchor bone otherwise. Descendants of needed bones are then
        /// marked too.
        /// </summary>
        private void CreateGripBones()
        {
            var needed = new bool[bones.Length];
            bool animated = false;
            foreach (PoseShapeEdit pose in state.Correction.poses)
            {
                foreach (PoseBoneRotation edit in pose.boneRotations) { needed[edit.bone] = true; animated = true; }
                if (pose.gripAnchor != null && !pose.gripAnchor.weightOnly)
                {
                    needed[pose.gripAnchor.followArm ? 0 : pose.gripAnchor.bone] = true;
                    animated = true;
                }
            }
            // With nothing to animate, gripBones stays null, and UpdateGripBones returns
            // immediately.
            if (!animated) return;
            // Running as many passes as there are bones marks chains of any depth, whatever the
            // array order. For example, if bone 0 is needed and bone 5's parent is 2 whose parent
            // is 0, then 2 and 5 are marked within two passes.
            for (int pass = 0; pass < bones.Length; pass++)
            {
                for (int child = 0; child < bones.Length; child++)
                {
                    if (bones[child] == null || needed[child]) continue;
                    int parent = Array.IndexOf(bones, bones[child].parent);
                    if (parent >= 0 && needed[parent]) needed[child] = true;
                }
            }
            gripBones = new Transform[bones.Length];
            gripOffsets = new Quaternion[bones.Length];
            renderedBones = (Transform[])bones.Clone();
            for (int i = 0; i < bones.Length; i++)
            {
                if (!needed[i]) continue;
                var copy = new GameObject("Miku grip " + bones[i].name).transform;
                // DontSave keeps the runtime copies out of saved scenes.
                copy.gameObject.hideFlags = HideFlags.DontSave;
                gripBones[i] = renderedBones[i] = copy;
            }
            for (int i = 0; i < bones.Length; i++)
            {
                if (gripBones[i] == null) continue;
                int parent = Array.IndexOf(bones, bones[i].parent);
                // A copy is parented to its parent's copy if one exists, otherwise to the real
                // parent. Each copied subtree therefore hangs from the live skeleton at its top.
                // Passing false keeps local values, so CopyGripBone's local pose applies directly.
                gripBones[i].SetParent(parent >= 0 && gripBones[parent] != null ? gripBones[parent] : bones[i].parent, false);
                CopyGripBone(i, Quaternion.identity);
            }
            // The binding swaps renderer.bones for renderedBones.
            BindGripBones();
        }

        /// <summary>
        /// This skips work once bound unless forced. UpdateGripBones calls it every frame, so it
        /// rebinds after RestoreSourceBones clears gripBound.
        /// </summary>
        private void BindGripBones(bool force = false)
        {
            if (surface == null || renderedBones == null) return;
            if (!force && gripBound) return;
            binding = RendererBoneBinding.For(surface);
            binding.SetGrip(renderedBones);
            gripBound = true;
        }

        private void CopyGripBone(int i, Quaternion offset)
        {
            gripBones[i].localPosition = bones[i].localPosition;
            // The offset is applied in local space after the animated rotation.
            gripBones[i].localRotation = bones[i].localRotation * offset;
            gripBones[i].localScale = bones[i].localScale;
        }

        /// <summary>
        /// Measures the distance from the hand bone to the anchor's contact point in the target's
        /// space, then divides by the hand's lossy x scale. An inverted smoothstep gives 1 inside
        /// innerDistance and 0 beyond outerDistance. For example, with inner 0.02, outer 0.1 and
        /// distance 0.06: t is 0.5, smoothstep is 0.5, and contact is 0.5. A missing or inactive
        /// target gives 0.
        /// </summary>
        private float HandleContact(PoseGripAnchor anchor, Transform target)
        {
            if (target == null || !target.gameObject.activeInHierarchy) return 0f;
            Transform hand = bones[anchor.bone];
            float distance = Vector3.Distance(hand.position, target.TransformPoint(anchor.contactPosition ?? anchor.position));
            distance /= Mathf.Max(0.0001f, hand.lossyScale.x);
            float t = Mathf.InverseLerp(anchor.innerDistance, anchor.outerDistance, distance);
            return 1f - t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Works in three stages per frame: rotation offsets for finger and arm edits, blended
        /// local positions, then anchor placement. It finishes by updating the wrist and the
        /// binding.
        /// </summary>
        private void UpdateGripBones()
        {
            if (gripBones == null) return;
            // Offsets restart at identity every frame, so nothing accumulates between frames.
            for (int i = 0; i < gripOffsets.Length; i++) gripOffsets[i] = Quaternion.identity;
            for (int pose = 0; pose < activations.Length; pose++)
            {
                if (activations[pose] <= 0f) continue;
                foreach (PoseBoneRotation edit in state.Correction.poses[pose].boneRotations)
                {
                    // The target rotation blends toward contactRotation as the hand reaches the
                    // handle.
                    Quaternion target = edit.contactRotation == null ? edit.rotation
                        : Quaternion.Slerp(edit.rotation, edit.contactRotation.Value, handleContacts[pose]);
                    // An absolute edit stores the desired local rotation, so it is converted into
                    // an offset from the animated rotation.
                    Quaternion relative = edit.absolute ? Quaternion.Inverse(bones[edit.bone].localRotation) * target : target;
                    // The angle between the reference and the animated rotation is mapped from 0.5
                    // to 2 degrees through a smoothstep, then scaled by motionFraction. The offset
                    // inverse(animated) * partial * target makes the final local rotation partial
                    // * target. For example, at 1.25 degrees with fraction 1, partial lies halfway
                    // from the reference to the animated rotation.
                    if (edit.motionReference != null)
                    {
                        Quaternion animated = bones[edit.bone].localRotation, reference = edit.motionReference.Value;
                        float motion = Mathf.InverseLerp(.5f, 2f, Quaternion.Angle(reference, animated));
                        motion = edit.motionFraction * motion * motion * (3f - 2f * motion);
                        Quaternion partial = Quaternion.Slerp(reference, animated, motion);
                        relative = Quaternion.Inverse(animated) * partial * target;
                    }
                    // Each pose's share is its activation divided by its group total, floored at
                    // 1. Two poses in one group at 0.8 and 0.6 total 1.4 and get about 0.57 and
                    // 0.43, while a lone pose at 0.5 keeps 0.5. Offsets compose in pose order.
                    gripOffsets[edit.bone] *= Quaternion.Slerp(Quaternion.identity, relative,
                        activations[pose] / Mathf.Max(1, groupTotals[poseGroups[pose]]));
                }
            }
            // Use the skeleton hierarchy exactly as its exported bind poses expect. A second parent composition
            // makes rotated joints such as the elbow continue beyond their legal counter-rotation limits.
            for (int i = 0; i < gripBones.Length; i++) if (gripBones[i] != null) CopyGripBone(i, gripOffsets[i]);
            // Position edits run after CopyGripBone has reset each copy. They move a copy's local
            // position toward edit.position by the same share.
            for (int pose = 0; pose < activations.Length; pose++)
            {
                if (activations[pose] <= 0f) continue;
                foreach (PoseBoneRotation edit in state.Correction.poses[pose].boneRotations)
                {
                    if (edit.position == null) continue;
                    float weight = activations[pose] / Mathf.Max(1, groupTotals[poseGroups[pose]]);
                    gripBones[edit.bone].localPosition += (edit.position.Value - bones[edit.bone].localPosition) * weight;
                }
            }
            for (int pose = 0; pose < activations.Length; pose++)
            {
                // This stage skips weight-only anchors, missing targets and inactive poses.
                if (state.Correction.poses[pose].gripAnchor is not PoseGripAnchor anchor || anchor.weightOnly || anchorTargets == null ||
                    anchorTargets[pose] == null || activations[pose] <= 0f) continue;
                Transform hand = bones[anchor.bone], target = anchorTargets[pose], grip = gripBones[anchor.bone];
                Vector3 desired = target.TransformPoint(anchor.position);
                float weight = activations[pose] / Mathf.Max(1, groupTotals[poseGroups[pose]]);
                if (anchor.followArm)
                {
                    // Arm-following anchors move the arm root copy, bone 0, so the whole copied
                    // chain follows and the hand keeps its place in the arm.
                    Quaternion rotation = Quaternion.Slerp(grip.rotation, target.rotation * anchor.rotation, weight);
                    Transform root = gripBones[0];
                    if (anchor.rotateAtWrist)
                    {
                        // This mode keeps the authored arm but rotates the wrist about its authored joint.
                        // Preserve the animated hand location by translating the arm root alongside that joint.
                        root.position += weight * (desired - grip.position);
                        grip.rotation = rotation;
                    }
                    else
                    {
                        // The whole copied arm is rotated by delta and translated as one rigid
                        // body. The grip then lands at Lerp(grip, desired, weight) with the
                        // blended rotation, since delta * grip.position + translation equals that
                        // point.
                        Quaternion delta = rotation * Quaternion.Inverse(grip.rotation);
                        Vector3 translation = Vector3.Lerp(grip.position, desired, weight) - delta * grip.position;
                        root.SetPositionAndRotation(delta * root.position + translation, delta * root.rotation);
                    }
                }
                else
                {
                    // Hand-only anchors are also scaled by contact, so the hand copy moves toward
                    // the target only as the animated hand approaches it. Its world pose is set
                    // between the animated hand and the target.
                    weight *= handleContacts[pose];
                    grip.SetPositionAndRotation(Vector3.Lerp(hand.position, desired, weight),
                        Quaternion.Slerp(hand.rotation, target.rotation * anchor.rotation, weight));
                }
            }
            // The wrist receives the hand copy at index 3 and the copy at index 1.
            if (wrist != null && gripBones.Length > 3 && gripBones[3] != null) wrist.UpdatePose(gripBones[3], gripBones[1]);
            BindGripBones();
        }

        /// <summary>
        /// Drops the grip array from the binding, so the renderer falls back to seated, wrist or
        /// native bones, and clears the wrist pose. The copies are kept, so re-enabling can bind
        /// them again.
        /// </summary>
        private void RestoreSourceBones()
        {
            gripBound = false;
            binding?.ReleaseGrip();
            binding = null;
            if (wrist != null) wrist.UpdatePose(null, null);
        }

        /// <summary>
        /// Destroys the copies and clears every array built from them. The wrist's owner is cleared
        /// only when it still points at this component.
        /// </summary>
        private void ReleaseGripBones()
        {
            RestoreSourceBones();
            if (wrist != null && ReferenceEquals(wrist.PoseOwner, this)) wrist.PoseOwner = null;
            if (gripBones != null)
                for (int i = 0; i < gripBones.Length; i++)
                    if (gripBones[i] != null)
                    {
                        // Destroy is used in play mode and DestroyImmediate in edit mode, because
                        // Destroy is not allowed in edit mode.
                        if (Application.isPlaying) Destroy(gripBones[i].gameObject); else DestroyImmediate(gripBones[i].gameObject);
                    }
            gripBones = renderedBones = null;
            gripOffsets = null;
            anchorTargets = null;
            anchorsDirty = true;
        }

        /// <summary>
        /// Sums unnormalised face cross products onto each corner, for both the basis and the
        /// target positions. Vertices are grouped by basis position on a grid of 1e-6 units. Within
        /// a group, a vertex pools the sums of vertices whose shading normals agree above 0.999 and
        /// whose target positions coincide, which keeps hard edges and seams apart. The result is
        /// the normalised target direction minus the normalised basis direction, with its sign
        /// flipped if the basis sum opposes the shading normal. For example, basis (0,0,2), target
        /// (0,2,0) and shading (0,0,1) give (0,1,-1).
        /// </summary>
        internal static Vector3[] CalculateNormalDeltas(Vector3[] basis, Vector3[] target, Vector3[] shading,
            int[] triangles)
        {
            var basisArea = new Vector3[basis.Length];
            var targetArea = new Vector3[basis.Length];
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                Vector3 basisFace = Vector3.Cross(basis[b] - basis[a], basis[c] - basis[a]);
                Vector3 targetFace = Vector3.Cross(target[b] - target[a], target[c] - target[a]);
                basisArea[a] += basisFace; basisArea[b] += basisFace; basisArea[c] += basisFace;
                targetArea[a] += targetFace; targetArea[b] += targetFace; targetArea[c] += targetFace;
            }
            var groupsByPosition = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i < basis.Length; i++)
            {
                Vector3Int key = Vector3Int.RoundToInt(basis[i] * 1000000f);
                if (!groupsByPosition.TryGetValue(key, out List<int> list)) groupsByPosition.Add(key, list = new List<int>());
                list.Add(i);
            }
            var result = new Vector3[basis.Length];
            foreach (List<int> group in groupsByPosition.Values)
                foreach (int a in group)
                {
                    Vector3 basisSum = Vector3.zero, targetSum = Vector3.zero;
                    foreach (int b in group)
                        if (Vector3.Dot(shading[a], shading[b]) > .999f &&
                            (target[a] - target[b]).sqrMagnitude < 1e-10f)
                        { basisSum += basisArea[b]; targetSum += targetArea[b]; }
                    float basisLength = basisSum.magnitude, targetLength = targetSum.magnitude;
                    // Summing every incident face in an irregular game mesh lets quadrupled faces dominate sparse faces,
                    // causing adjacent corners to receive opposing projections. Preserve the authored polarity from the
                    // compatible area alone and use only the basis area as a unit direction.
                    if (basisLength > 1e-12f && targetLength > 1e-12f)
                        result[a] = (Vector3.Dot(basisSum, shading[a]) < 0f ? -1f : 1f) * (targetSum / targetLength - basisSum / basisLength);
                }
            return result;
        }

        /// <summary>
        /// Each driver maps its angle in degrees from the driver rotation through an inverted
        /// smoothstep: 1 within innerRadius, 0 beyond radius. The pose keeps the minimum over its
        /// drivers. With inner 10, radius 30 and angle 20, t is 0.5 and the driver gives 0.5. A
        /// pose with no drivers gives 1, and a destroyed driver bone gives 0.
        /// </summary>
        internal static float Activation(PoseShapeEdit pose, Transform[] bones)
        {
            float result = 1f;
            foreach (PoseShapeDriver driver in pose.drivers)
            {
                if (bones[driver.bone] == null) return 0f;
                float angle = Quaternion.Angle(bones[driver.bone].localRotation, driver.rotation);
                float t = Mathf.InverseLerp(driver.innerRadius, driver.radius, angle);
                result = Mathf.Min(result, 1f - t * t * (3f - 2f * t));
            }
            return result;
        }

        private void LateUpdate()
        {
            // The component disables itself once the renderer's mesh no longer holds this state.
            if (surface == null || state == null || !ReferenceEquals(GetApplied(surface.sharedMesh), state)) { enabled = false; return; }
            UpdateWeaponCache();
            Array.Clear(groupTotals, 0, groupTotals.Length);
            for (int i = 0; i < activations.Length; i++)
            {
                PoseShapeEdit pose = state.Correction.poses[i];
                // A pose's own weapon overrides the correction's weapon. An empty requirement
                // always matches.
                string required = string.IsNullOrEmpty(pose.weapon) ? state.Correction.weapon : pose.weapon;
                bool matches = MatchesWeapon(required);
                activations[i] = matches ? Activation(pose, bones) : 0f;
                // An anchor is evaluated when its pose is active, or when sustainOnContact lets
                // contact alone raise it.
                if (pose.gripAnchor is PoseGripAnchor anchor && matches && (activations[i] > 0f || anchor.sustainOnContact))
                {
                    if (weaponRoot != null && anchorTargets[i] == null) anchorTargets[i] = weaponRoot.Find(anchor.path);
                    handleContacts[i] = HandleContact(anchor, anchorTargets?[i]);
                    // Contact pulls activation toward 1. For example, activation 0.2 with contact
                    // 0.5 becomes 0.6.
                    if (anchor.sustainOnContact) activations[i] = Mathf.Lerp(activations[i], 1f, handleContacts[i]);
                    // Only accessories supporting the hand affect arm handling. Floating magazines and arrows
                    // otherwise make slight marker wobble look like an authored weapon pose.
                    else if (anchor.followArm || anchor.weightOnly) activations[i] *= anchor.releaseOnly
                        ? 1f - handleContacts[i] : handleContacts[i];
                }
                // Totals include every activation, so the normalisation below sees the final
                // values.
                groupTotals[poseGroups[i]] += activations[i];
            }
            // Grip bones run after the group totals are complete, because they divide by them.
            UpdateGripBones();
            for (int i = 0; i < activations.Length; i++)
            {
                // Blend shape weights use a 0 to 100 scale and are normalised per group. A weight
                // is written only when it changes.
                float weight = activations[i] * 100f / Mathf.Max(1, groupTotals[poseGroups[i]]);
                if (appliedWeights[i] != weight)
                {
                    surface.SetBlendShapeWeight(state.Shapes[i], weight);
                    appliedWeights[i] = weight;
                }
            }
        }

        /// <summary>
        /// Detects a changed child count or a changed child at an index. Names are read only when
        /// the child at an index changes, and a matching prefix is stripped with ordinal
        /// comparison. Dirty anchors are resolved by path under the weapon root. When a prefix is
        /// set and the path fails, every descendant, including inactive ones, is searched for
        /// prefix plus the path's last segment: path "grip/left" with prefix "w_" looks for
        /// "w_left".
        /// </summary>
        private void UpdateWeaponCache()
        {
            if (weaponRoot == null) return;
            int count = weaponRoot.childCount;
            if (weaponChildren.Length != count)
            {
                weaponChildren = new Transform[count];
                weaponNames = new string[count];
                anchorsDirty = true;
            }
            for (int i = 0; i < count; i++)
            {
                Transform child = weaponRoot.GetChild(i);
                if (weaponChildren[i] != child)
                {
                    weaponChildren[i] = child;
                    anchorsDirty = true;
                    string name = child.name;
                    weaponNames[i] = name.StartsWith(weaponNamePrefix, StringComparison.Ordinal)
                        ? name.Substring(weaponNamePrefix.Length) : name;
                }
            }
            if (anchorsDirty)
            {
                anchorTargets = new Transform[state.Correction.poses.Length];
                for (int i = 0; i < anchorTargets.Length; i++)
                    if (state.Correction.poses[i].gripAnchor is PoseGripAnchor anchor)
                    {
                        anchorTargets[i] = weaponRoot.Find(anchor.path);
                        if (anchorTargets[i] == null && !string.IsNullOrEmpty(weaponNamePrefix))
                        {
                            string leaf = anchor.path.Substring(anchor.path.LastIndexOf('/') + 1);
                            foreach (Transform candidate in weaponRoot.GetComponentsInChildren<Transform>(true))
                                if (candidate.name == weaponNamePrefix + leaf) { anchorTargets[i] = candidate; break; }
                        }
                    }
                anchorsDirty = false;
            }
        }

        /// <summary>
        /// A match requires a child with the stripped name whose own activeSelf is true. Without a
        /// weapon root, any non-empty requirement fails.
        /// </summary>
        private bool MatchesWeapon(string required)
        {
            if (string.IsNullOrEmpty(required)) return true;
            if (weaponRoot == null) return false;
            for (int i = 0; i < weaponChildren.Length; i++)
                if (weaponNames[i] == required && weaponChildren[i].gameObject.activeSelf) return true;
            return false;
        }

        /// <summary>
        /// Weights are zeroed only while the mesh still holds this state. Afterwards state is null,
        /// so only a later Attach can revive the component.
        /// </summary>
        internal void ResetShapes()
        {
            if (surface != null && state != null && ReferenceEquals(GetApplied(surface.sharedMesh), state))
                for (int i = 0; i < state.Shapes.Length; i++) surface.SetBlendShapeWeight(state.Shapes[i], 0f);
            ReleaseGripBones();
            state = null;
            profile = null;
            enabled = false;
        }

        /// <summary>
        /// Unbinds the grip array and zeros the weights. Resetting applied weights to NaN makes
        /// re-enabling write every weight again. The copies themselves survive.
        /// </summary>
        private void OnDisable()
        {
            RestoreSourceBones();
            if (surface != null && state != null && ReferenceEquals(GetApplied(surface.sharedMesh), state))
                for (int i = 0; i < state.Shapes.Length; i++) surface.SetBlendShapeWeight(state.Shapes[i], 0f);
            if (appliedWeights != null)
                for (int i = 0; i < appliedWeights.Length; i++) appliedWeights[i] = float.NaN;
        }

        private void OnDestroy()
        {
            ReleaseGripBones();
        }

        /// <summary>
        /// Snapshots the bone references and names at the moment of failure. Matches needs the same
        /// mesh and profile and, at each index, the same bone object carrying the same name.
        /// Renaming a bone or swapping the mesh therefore allows a retry.
        /// </summary>
        private sealed class RejectedBinding
        {
            private readonly Mesh mesh;
            private readonly ModelCorrections profile;
            private readonly Transform[] bones;
            private readonly string[] names;

            internal RejectedBinding(Mesh mesh, ModelCorrections profile, Transform[] bones)
            {
                this.mesh = mesh;
                this.profile = profile;
                this.bones = bones;
                names = Array.ConvertAll(bones, bone => bone == null ? null : bone.name);
            }

            internal bool Matches(Mesh mesh, ModelCorrections profile, Transform[] current)
            {
                if (!ReferenceEquals(this.mesh, mesh) || !ReferenceEquals(this.profile, profile) ||
                    bones.Length != current.Length) return false;
                for (int i = 0; i < bones.Length; i++)
                    if (!ReferenceEquals(bones[i], current[i]) ||
                        names[i] != (current[i] == null ? null : current[i].name)) return false;
                return true;
            }
        }
    }

    /// <summary>
    /// Coalesces every producer's SkinnedMeshRenderer.bones binding into one final transform array per frame.
    /// Cross-component start order must not decide whether a grip pose or wrist tracking survives.
    /// </summary>
    internal sealed class RendererBoneBinding
    {
        /// <summary>
        /// One binding per renderer. Its entry is removed once no producer holds an array, so the
        /// next For captures native again from the bones current at that time.
        /// </summary>
        private static readonly ConditionalWeakTable<SkinnedMeshRenderer, RendererBoneBinding> Owners =
            new ConditionalWeakTable<SkinnedMeshRenderer, RendererBoneBinding>();

        private readonly SkinnedMeshRenderer renderer;
        /// <summary>
        /// Captured from renderer.bones when the binding is first created. It is the fallback once
        /// every producer has released.
        /// </summary>
        private readonly Transform[] native;
        /// <summary>
        /// lastApplied lets Restore reapply only while the renderer still shows this binding's
        /// array. An array assigned by other code in the meantime is left in place.
        /// </summary>
        private Transform[] wrist, grip, seated, lastApplied;

        private RendererBoneBinding(SkinnedMeshRenderer renderer)
        {
            this.renderer = renderer;
            native = renderer.bones;
        }

        internal static RendererBoneBinding For(SkinnedMeshRenderer renderer)
        {
            return Owners.GetValue(renderer, value => new RendererBoneBinding(value));
        }

        internal bool Matches(Transform[] bones) { return SameBones(bones, lastApplied) || SameBones(bones, native); }
        internal void SetWrist(Transform[] bones) { wrist = bones; Apply(); }
        internal void SetGrip(Transform[] bones) { grip = bones; Apply(); }
        internal void SetSeated(Transform[] bones) { seated = bones; Apply(); }

        internal void ReleaseGrip() { grip = null; Restore(); }
        internal void ReleaseWrist() { wrist = null; Restore(); }
        internal void ReleaseSeated() { seated = null; Restore(); }

        /// <summary>
        /// Returns the array the seated bones would replace (grip, else wrist, else native), or the
        /// fallback when the renderer has no binding.
        /// </summary>
        internal static Transform[] BeforeSeated(SkinnedMeshRenderer renderer, Transform[] fallback)
        {
            return Owners.TryGetValue(renderer, out RendererBoneBinding owner)
                ? owner.grip ?? owner.wrist ?? owner.native : fallback;
        }

        /// <summary>
        /// The captured native array is returned only while the renderer shows the last applied
        /// array or native itself. Otherwise the current bones are returned unchanged.
        /// </summary>
        internal static Transform[] NativeBones(SkinnedMeshRenderer renderer)
        {
            Transform[] current = renderer.bones;
            return Owners.TryGetValue(renderer, out RendererBoneBinding owner) && owner.Matches(current)
                ? owner.native : current;
        }

        internal static void ReleaseSeated(SkinnedMeshRenderer renderer)
        {
            if (Owners.TryGetValue(renderer, out RendererBoneBinding owner) && owner.seated != null) owner.ReleaseSeated();
        }

        private void Apply()
        {
            // Priority is seated, then grip, then wrist, then native, so a release falls back to
            // the next producer still present.
            lastApplied = seated ?? grip ?? wrist ?? native;
            renderer.bones = lastApplied;
        }

        private void Restore()
        {
            if (renderer != null && SameBones(renderer.bones, lastApplied)) Apply();
            if (wrist == null && grip == null && seated == null) Owners.Remove(renderer);
        }

        /// <summary>
        /// Compares element by element by reference. Null on either side or differing lengths give
        /// false, so two null arrays do not match.
        /// </summary>
        internal static bool SameBones(Transform[] a, Transform[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }
    }
}
