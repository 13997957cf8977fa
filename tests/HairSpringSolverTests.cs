/*
 * Tests the spring solver for hair chains. A moved root drags its chain, which lags and then
 * settles with bone lengths held. Capsules push particles out. Invalidate drops the simulated
 * state. Simulation is allowed only in the idle, grounded case.
 */
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class HairSpringSolverTests
{
    static HairSpringSolver Chain(int bones)
    {
        var parents = new int[bones];
        // Each bone's parent is the one before it, and -1 marks the root. The other five animation
        // inputs are null, which the solver must accept.
        for (var i = 0; i < bones; i++) parents[i] = i - 1;
        return new HairSpringSolver(new HairAnimationData(parents, null, null, null, null, null));
    }

    // A straight chain hanging 0.1 per bone below a root at (x, 0, 0).
    static Vector3[] Hanging(int bones, float x)
    {
        var points = new Vector3[bones];
        for (var i = 0; i < bones; i++) points[i] = new Vector3(x, -.1f * i, 0);
        return points;
    }

    static float Farthest(Vector3[] a, Vector3[] b)
    {
        var most = 0f;
        for (var i = 0; i < a.Length; i++) most = Mathf.Max(most, (a[i] - b[i]).magnitude);
        return most;
    }

    [Fact]
    public void MovedChainLagsThenSettles()
    {
        var solver = Chain(4);
        // Freedom rises linearly along the chain as i/(n-1), so the root, at 0, is pinned to its
        // authored place.
        Assert.Equal(new[] { 0f, 1 / 3f, 2 / 3f, 1f }, solver.Freedom);
        var none = new SimulationCapsule[0];
        // The first step seeds the chain from the authored pose. The next one moves the root 0.2
        // along x: the root follows exactly, while the tip is still short of halfway there.
        solver.Step(Hanging(4, 0), none, 1 / 60f, 1);
        var moved = Hanging(4, .2f);
        solver.Step(moved, none, 1 / 60f, 1);
        Assert.Equal(moved[0], solver.Positions[0]);
        Assert.True(solver.Positions[3].x < .1f);
        for (var frame = 0; frame < 300; frame++)
        {
            solver.Step(moved, none, 1 / 60f, 1);
            // Every frame must keep each bone 0.1 long to four places.
            for (var i = 1; i < 4; i++) Assert.Equal(.1f, (solver.Positions[i] - solver.Positions[i - 1]).magnitude, 4);
        }
        // After 300 frames, 5 s at 60 Hz, the chain is within 0.001 of the authored pose.
        Assert.True(Farthest(moved, solver.Positions) < .001f);
    }

    [Fact]
    public void ParticleInsideCapsuleIsPushedOut()
    {
        var solver = Chain(2);
        // The capsule lies along x at y -0.12 with radius 0.05, so the second particle, 0.02 above
        // its axis, starts 0.03 deep inside it.
        var capsule = new SimulationCapsule(new Vector3(-.1f, -.12f, 0), new Vector3(.1f, -.12f, 0), .05f);
        Assert.True(capsule.Penetration(Hanging(2, 0)[1]) > 0);
        for (var frame = 0; frame < 10; frame++)
        {
            solver.Step(Hanging(2, 0), new[] { capsule }, 1 / 60f, 1);
            // Penetration must be 0 from the very first step on.
            Assert.Equal(0f, capsule.Penetration(solver.Positions[1]));
        }
    }

    [Fact]
    public void InvalidateRestartsFromAuthored()
    {
        var solver = Chain(3);
        solver.Step(Hanging(3, 0), new SimulationCapsule[0], 1 / 60f, 1);
        solver.Invalidate();
        var moved = Hanging(3, .2f);
        solver.Step(moved, new SimulationCapsule[0], 1 / 60f, 1);
        // After Invalidate, the step snaps to the moved pose within 1e-5 instead of lagging behind
        // it as in the first test.
        Assert.True(Farthest(moved, solver.Positions) < .00001f);
    }

    [Fact]
    public void SimulatesOnlyIdleOnTheGround()
    {
        // Only Idle, with false as the second argument, is simulated; every state with true, and
        // every non-idle state, is not.
        Assert.True(HairSpringSolver.ShouldSimulate(HairAnimationState.Idle, false));
        foreach (var state in new[] { HairAnimationState.Idle, HairAnimationState.Unfolding, HairAnimationState.Gliding, HairAnimationState.Folding })
        {
            Assert.False(HairSpringSolver.ShouldSimulate(state, true));
            if (state != HairAnimationState.Idle) Assert.False(HairSpringSolver.ShouldSimulate(state, false));
        }
    }
}
