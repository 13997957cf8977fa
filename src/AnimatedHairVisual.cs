/*
 * Builds a hair bone chain under the character's head from the skin's hair data, skins two tail
 * meshes to it, and poses those bones every frame from hair clips with optional spring physics on
 * top. Attach reuses or adds the component, and Bind rebuilds the rig only when the skin, body
 * renderer or head parent changed. Each LateUpdate hides the rig unless the body shows this skin's
 * mesh, mirrors the body's material and render flags, undoes last frame's spring bend, samples the
 * current clip with a crossfade, then captures that pose and bends it toward the solver's
 * positions.
 */
using System.Collections.Generic;
using Pigeon.Movement;
using UnityEngine;

namespace MikuGlider;

/// Drives Miku's imported hair animations and animated wingsuit hair.
[DefaultExecutionOrder(1000)]
internal sealed class AnimatedHairVisual : MonoBehaviour
{
    /// <summary>
    /// Seconds a new state crossfades from the rotations captured at the transition; at 0.09 s
    /// elapsed, elapsed / BlendDuration is 0.5 and SmoothStep gives 0.5.
    /// </summary>
    private const float BlendDuration = 0.18f;

    private RegisteredSkin skin;
    private SkinnedMeshRenderer body;
    private Player owner;
    private Transform root;
    private Transform[] bones;
    private SkinnedMeshRenderer[] tails;
    /// <summary>
    /// Bone rotations captured by TransitionTo; Animate slerps from these toward the sampled clip.
    /// </summary>
    private Quaternion[] blendFrom;
    private Material material;
    private int materialIndex;
    private HairAnimationState state;
    private float animationStarted;
    private bool wantedFlight;
    private HairSpringSolver spring;
    private CharacterBodyBones bodyBones;
    /// <summary>
    /// These three arrays hold the clip pose before spring bending: local rotations restore it next
    /// frame, while world rotations and positions drive the bend.
    /// </summary>
    private Quaternion[] authoredRotations;
    private Quaternion[] authoredWorldRotations;
    private Vector3[] authoredPositions;
    /// <summary>
    /// Index of the first child of each bone, or -1; a bone is bent only toward this one child.
    /// </summary>
    private int[] primaryChildren;
    /// <summary>
    /// True while bones hold spring offsets that must be undone before the next clip sample.
    /// </summary>
    private bool physicsApplied;
    private readonly List<Material> materials = new List<Material>(4);

    internal static void Attach(GameObject host,
        SkinnedMeshRenderer body,
        Transform head,
        int materialIndex,
        RegisteredSkin skin,
        Player owner)
    {
        var instance = host.GetComponent<AnimatedHairVisual>();
        if (instance == null)
            instance = host.AddComponent<AnimatedHairVisual>();
        instance.Bind(body, head, materialIndex, skin, owner);
    }

    private void Bind(SkinnedMeshRenderer renderer,
        Transform head,
        int mainIndex,
        RegisteredSkin variant,
        Player player)
    {
        // Rebuilds on first bind, a different skin object, a different body renderer, or a rig no
        // longer parented to this head; otherwise only the fields are refreshed.
        var recreate = root == null
            || !ReferenceEquals(skin, variant)
            || body != renderer
            || root.parent != head;
        skin = variant;
        body = renderer;
        owner = player;
        materialIndex = mainIndex;
        if (recreate)
            CreateRig(head);
    }

    private void CreateRig(Transform head)
    {
        RemoveRig();
        root = new GameObject(skin.Definition.Key + " animated hair").transform;
        root.SetParent(head, false);

        var hair = skin.Assets.Hair;
        bones = new Transform[hair.Parents.Length];
        blendFrom = new Quaternion[bones.Length];
        authoredRotations = new Quaternion[bones.Length];
        authoredWorldRotations = new Quaternion[bones.Length];
        authoredPositions = new Vector3[bones.Length];
        primaryChildren = new int[bones.Length];
        for (var b = 0; b < primaryChildren.Length; b++) primaryChildren[b] = -1;
        // Each parent must appear before its children in Parents, because bones[hair.Parents[i]]
        // is read while building bone i.
        for (var i = 0; i < bones.Length; i++)
        {
            var bone = new GameObject(hair.Names[i]).transform;
            bone.SetParent(hair.Parents[i] < 0 ? root : bones[hair.Parents[i]], false);
            bone.localPosition = hair.Positions[i];
            bone.localRotation = hair.RestRotations[i];
            bone.localScale = hair.Scales[i];
            bones[i] = bone;
            blendFrom[i] = bone.localRotation;
            authoredRotations[i] = bone.localRotation;
            var parent = hair.Parents[i];
            // Only the first child seen for a parent is kept, so later siblings never steer that
            // parent's bend.
            if (parent >= 0 && primaryChildren[parent] < 0)
                primaryChildren[parent] = i;
        }
        spring = new HairSpringSolver(hair);
        bodyBones = new CharacterBodyBones(body.bones);

        // Both tails share the one bone array, so a single pose drives both meshes.
        tails = new[] { CreateTail("hair-l"), CreateTail("hair-r") };
        // A fresh rig starts in Idle from this moment with no material cached, so the next
        // SynchronizeRenderers assigns one.
        state = HairAnimationState.Idle;
        wantedFlight = false;
        material = null;
        physicsApplied = false;
        animationStarted = Time.time;
    }

    private SkinnedMeshRenderer CreateTail(string meshName)
    {
        var holder = new GameObject(skin.Definition.Key + " " + meshName);
        holder.transform.SetParent(root, false);
        var renderer = holder.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = skin.Assets.GetMesh(meshName);
        renderer.bones = bones;
        renderer.rootBone = root;
        // Fixed 4×4×4 local bounds around the root stand in for per-frame bounds, since
        // updateWhenOffscreen is off.
        renderer.localBounds = new Bounds(Vector3.zero, new Vector3(4f, 4f, 4f));
        renderer.quality = SkinQuality.Bone4;
        renderer.updateWhenOffscreen = false;
        return renderer;
    }

    private void LateUpdate()
    {
        if (root == null || body == null)
            return;
        // The rig is shown only while the body renders this skin's own mesh and is enabled.
        var active = skin.OwnsBody(body.sharedMesh) && body.enabled;
        root.gameObject.SetActive(active);
        if (!active)
        {
            // The solver is invalidated on every frame without simulation, here and in the else
            // branch below.
            spring.Invalidate();
            return;
        }

        SynchronizeRenderers();
        // Undoing the bend first keeps spring offsets out of the rotations TransitionTo captures
        // and out of the crossfade.
        if (physicsApplied)
            RestoreAuthoredPose();
        var flying = GliderEquipment.FindWingsuit(owner)?.IsFlying == true;
        Animate(flying);
        // Simulation needs a rendered body, advancing time, and a state/flight combination the
        // solver accepts.
        physicsApplied = !body.forceRenderingOff
            && Time.deltaTime > 0f
            && HairSpringSolver.ShouldSimulate(state, flying);
        if (physicsApplied)
        {
            // Capture follows Animate so this frame's clip pose is the rest the spring bends away
            // from.
            CaptureAuthoredPose();
            SimulateGroundMotion();
        }
        else
            spring.Invalidate();
    }

    private void RestoreAuthoredPose()
    {
        for (var i = 0; i < bones.Length; i++)
            bones[i].localRotation = authoredRotations[i];
    }

    private void CaptureAuthoredPose()
    {
        for (var i = 0; i < bones.Length; i++)
        {
            authoredRotations[i] = bones[i].localRotation;
            authoredWorldRotations[i] = bones[i].rotation;
            authoredPositions[i] = bones[i].position;
        }
    }

    private void SimulateGroundMotion()
    {
        var scale = CharacterBodyBones.GetScale(body.transform);
        spring.Step(authoredPositions,
            bodyBones.UpdateHairCollisions(scale),
            Time.deltaTime,
            scale);
        // Setting world rotation from the captured world rotation means each bone's bend does not
        // stack on its parent's, though children still move with the parent's position.
        for (var parent = 0; parent < bones.Length; parent++)
        {
            var child = primaryChildren[parent];
            if (child < 0 || spring.Freedom[child] == 0f)
                continue;

            var restDirection = authoredPositions[child] - authoredPositions[parent];
            var simulatedDirection = spring.Positions[child] - spring.Positions[parent];
            // Vectors shorter than 0.001 have no reliable direction, so those pairs are skipped.
            if (restDirection.sqrMagnitude < 0.000001f
                || simulatedDirection.sqrMagnitude < 0.000001f)
                continue;

            var delta = Quaternion.FromToRotation(restDirection, simulatedDirection);
            // Looser hair may bend further: Freedom 0.5 gives a cap of 24.5°, Freedom 1 gives 42°.
            var maxAngle = Mathf.Lerp(7f, 42f, spring.Freedom[child]);
            delta = Quaternion.RotateTowards(Quaternion.identity, delta, maxAngle);
            bones[parent].rotation = delta * authoredWorldRotations[parent];
        }
    }

    private void SynchronizeRenderers()
    {
        // The body's materials are read into the reused list; materialIndex must be within its
        // range.
        body.GetSharedMaterials(materials);
        var bodyMaterial = materials[materialIndex];
        // Tails are reassigned only when the body's material reference changes.
        if (!ReferenceEquals(material, bodyMaterial))
        {
            material = bodyMaterial;
            foreach (var tail in tails)
                tail.sharedMaterial = material;
        }

        // Layer, rendering mask, forced-off flag and shadow mode are copied every frame so tails
        // follow any change on the body.
        foreach (var tail in tails)
        {
            tail.gameObject.layer = body.gameObject.layer;
            tail.renderingLayerMask = body.renderingLayerMask;
            tail.forceRenderingOff = body.forceRenderingOff;
            tail.shadowCastingMode = body.shadowCastingMode;
        }
    }

    private void Animate(bool flying)
    {
        // A change in flight starts Unfolding or Folding from the current pose, even midway
        // through the opposite clip.
        if (flying != wantedFlight)
        {
            wantedFlight = flying;
            TransitionTo(flying ? HairAnimationState.Unfolding : HairAnimationState.Folding);
        }

        var elapsed = Time.time - animationStarted;
        var clip = skin.Assets.Hair.GetClip(state);
        // When a one-shot clip ends it hands over to its loop, Gliding after Unfolding and Idle
        // after Folding, and sampling restarts at 0 with a fresh crossfade.
        if (elapsed >= clip.Duration)
        {
            if (state == HairAnimationState.Unfolding || state == HairAnimationState.Folding)
            {
                TransitionTo(state == HairAnimationState.Unfolding
                    ? HairAnimationState.Gliding
                    : HairAnimationState.Idle);
                elapsed = 0f;
                clip = skin.Assets.Hair.GetClip(state);
            }
        }

        var transition = Mathf.SmoothStep(0f, 1f, elapsed / BlendDuration);
        // Only Idle and Gliding loop; the fold clips are sampled as one-shots.
        var repeats = state == HairAnimationState.Idle || state == HairAnimationState.Gliding;
        for (var i = 0; i < bones.Length; i++)
        {
            var animated = clip.Sample(elapsed, i, repeats);
            bones[i].localRotation = Quaternion.Slerp(blendFrom[i], animated, transition);
        }
    }

    private void TransitionTo(HairAnimationState nextState)
    {
        for (var i = 0; i < bones.Length; i++)
            blendFrom[i] = bones[i].localRotation;
        state = nextState;
        animationStarted = Time.time;
    }

    private void RemoveRig()
    {
        if (root == null)
            return;
        // Deactivation hides the rig at once, since Destroy takes effect later; the tails go with
        // it as children of root.
        root.gameObject.SetActive(false);
        Destroy(root.gameObject);
        root = null;
    }

    private void OnDestroy() => RemoveRig();
}
