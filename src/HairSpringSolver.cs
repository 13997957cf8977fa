using UnityEngine;

namespace MikuGlider;

/// Ground-only spring simulation of the hair bones: one particle per bone, pulled towards the
/// authored pose, held at bone length and pushed out of the body capsules.
internal sealed class HairSpringSolver
{
    private const float RootStiffness = 90f;
    private const float TipStiffness = 35f;
    // Damping acts on the velocity relative to the parent, so a head moving steadily carries its
    // hair along; only the small air drag makes the hair trail behind.
    private const float Damping = 10f;
    private const float Drag = 0.5f;
    // Longer frames are simulated as this step, so a hitch cannot blow the springs up.
    private const float MaxStep = 1f / 20f;
    // A root jumping farther than this in one step (at scale 1) is a teleport, not motion.
    private const float TeleportDistance = 1f;
    private const float CollisionMargin = 0.01f;

    private readonly int[] parents;
    private readonly Vector3[] velocities;
    private bool valid;

    internal Vector3[] Positions { get; }
    internal float[] Freedom { get; }

    internal HairSpringSolver(HairAnimationData hair)
    {
        parents = hair.Parents;
        Positions = new Vector3[parents.Length];
        velocities = new Vector3[parents.Length];
        Freedom = new float[parents.Length];
        // Freedom is depth / (depth + bones still below): 0 at a root, 1 at a chain tip. Parents
        // come before their children, so one pass each way is enough.
        var depth = new int[parents.Length];
        var below = new int[parents.Length];
        for (var i = 0; i < parents.Length; i++)
            depth[i] = parents[i] < 0 ? 0 : depth[parents[i]] + 1;
        for (var i = parents.Length - 1; i >= 0; i--)
            if (parents[i] >= 0) below[parents[i]] = Mathf.Max(below[parents[i]], below[i] + 1);
        for (var i = 0; i < parents.Length; i++)
            Freedom[i] = depth[i] == 0 ? 0f : (float)depth[i] / (depth[i] + below[i]);
    }

    /// Idle on the ground only; the folding clip is still settling into the idle pose.
    internal static bool ShouldSimulate(HairAnimationState state, bool flying) =>
        !flying && state == HairAnimationState.Idle;

    internal void Invalidate() => valid = false;

    internal void Step(Vector3[] authoredPositions, SimulationCapsule[] colliders, float deltaTime, float scale)
    {
        var teleport = TeleportDistance * scale;
        for (var i = 0; valid && i < parents.Length; i++)
            if (parents[i] < 0 && (authoredPositions[i] - Positions[i]).sqrMagnitude > teleport * teleport)
                valid = false;
        if (!valid)
        {
            for (var i = 0; i < parents.Length; i++)
            {
                Positions[i] = authoredPositions[i];
                velocities[i] = Vector3.zero;
            }
            valid = true;
        }

        var dt = Mathf.Min(deltaTime, MaxStep);
        var margin = CollisionMargin * scale;
        for (var i = 0; i < parents.Length; i++)
        {
            var parent = parents[i];
            if (parent < 0)
            {
                velocities[i] = (authoredPositions[i] - Positions[i]) / dt;
                Positions[i] = authoredPositions[i];
                continue;
            }
            // The spring pulls towards the authored offset from the simulated parent, so a
            // chain at rest under a still root takes exactly the authored shape. The parent has
            // already moved this step, so its position from before the step is used.
            var offset = authoredPositions[i] - authoredPositions[parent];
            var previous = Positions[i];
            var stiffness = Mathf.Lerp(RootStiffness, TipStiffness, Freedom[i]);
            var target = Positions[parent] - velocities[parent] * dt + offset;
            velocities[i] += ((target - previous) * stiffness - (velocities[i] - velocities[parent]) * Damping - velocities[i] * Drag) * dt;
            var position = previous + velocities[i] * dt;
            var direction = position - Positions[parent];
            position = Positions[parent] + (direction.sqrMagnitude > 0.000001f * scale * scale
                ? direction.normalized * offset.magnitude
                : offset);
            foreach (var capsule in colliders)
            {
                var padded = new SimulationCapsule(capsule.Start, capsule.End, capsule.Radius + margin, capsule.EndRadius + margin);
                if (padded.Penetration(position) > 0f)
                    position = padded.ProjectOutside(position, authoredPositions[i]);
            }
            Positions[i] = position;
            // Velocity is the actual move, constraints included.
            velocities[i] = (position - previous) / dt;
        }
    }
}
