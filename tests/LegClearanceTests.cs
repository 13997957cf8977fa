using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class LegClearanceTests
{
    // Legs hang from hips at x ±0.1, y 1 to knees at y 0.5. Rings of radius 0.06 around each thigh, weighted to it,
    // fill all six slices; a single far vertex and a ring weighted only 0.4 to the thigh must not widen the profile.
    static GarmentLegClearance Legs()
    {
        string[] names = ["joint_Pelvis", "joint_Thigh_L", "joint_Knee_L", "joint_Thigh_R", "joint_Knee_R"];
        Vector3[] joints = [new(0, 1.05f, 0), new(.1f, 1, 0), new(.1f, .5f, 0), new(-.1f, 1, 0), new(-.1f, .5f, 0)];
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        void Ring(int thigh, float along, float radius, float weight)
        {
            for (var i = 0; i < 12; i++)
            {
                var angle = i * Mathf.PI / 6;
                vertices.Add(joints[thigh] + new Vector3(Mathf.Cos(angle) * radius, -along, Mathf.Sin(angle) * radius));
                weights.Add(new BoneWeight { boneIndex0 = thigh, weight0 = weight, weight1 = 1 - weight });
            }
        }
        for (var ring = 0; ring < 10; ring++)
        {
            Ring(1, (ring + .5f) * .05f, .06f, 1);
            Ring(3, (ring + .5f) * .05f, .06f, 1);
        }
        Ring(1, .375f, .2f, .4f);
        vertices.Add(joints[1] + new Vector3(.3f, -.28f, 0));
        weights.Add(new BoneWeight { boneIndex0 = 1, weight0 = 1 });
        var mesh = new Mesh { vertices = vertices.ToArray(), boneWeights = weights.ToArray(), bindposes = Array.ConvertAll(joints, j => Matrix4x4.Translate(-j)) };
        return new GarmentLegClearance(mesh, Array.ConvertAll(names, n => new GameObject(n).transform));
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, expected + " != " + actual);

    [Fact]
    public void LegClearancePushesPointsOutOfTheMeasuredThighs()
    {
        var legs = Legs();
        legs.UpdateLegs(new Vector3(.1f, 1, 0), new Vector3(.1f, .5f, 0), new Vector3(-.1f, 1, 0), new Vector3(-.1f, .5f, 0));
        // The measured radius is 0.06 plus the 0.018 margin, plus the padding.
        Near(new Vector3(.178f, .75f, 0), legs.Project(new Vector3(.15f, .75f, 0), 0));
        Near(new Vector3(.188f, .75f, 0), legs.Project(new Vector3(.15f, .75f, 0), .01f));
        Near(new Vector3(-.022f, .75f, 0), legs.Project(new Vector3(-.05f, .75f, 0), 0));
        foreach (var outside in new[] { new Vector3(.2f, .72f, 0), new Vector3(.2f, .625f, 0), new Vector3(.15f, .95f, 0), new Vector3(0, .75f, 0) })
            Assert.Equal(outside, legs.Project(outside, 0));
        // On the axis the point goes straight up; below the knee the cap is round.
        Near(new Vector3(.1f, .828f, 0), legs.Project(new Vector3(.1f, .75f, 0), 0));
        Near(new Vector3(.1f, .422f, 0), legs.Project(new Vector3(.1f, .47f, 0), 0));
        // Standing moves the fade toward the hip; a collapsed leg pushes nothing.
        legs.UpdateLegs(new Vector3(.1f, 1, 0), new Vector3(.1f, .5f, 0), new Vector3(-.1f, 1, 0), new Vector3(-.1f, 1, 0), 1);
        Near(new Vector3(.178f, .95f, 0), legs.Project(new Vector3(.15f, .95f, 0), 0));
        Assert.Equal(new Vector3(-.05f, .75f, 0), legs.Project(new Vector3(-.05f, .75f, 0), 0));
    }

    [Fact]
    public void ProbeSetFindsAnyPointInsideEitherCapsule()
    {
        float[] radii = [.05f, .05f, .05f, .05f, .05f, .05f];
        var left = new GarmentCollisionCapsule(new Vector3(0, 1, 0), Vector3.down, .5f, radii, .05f);
        var right = new GarmentCollisionCapsule(new Vector3(.5f, 1, 0), Vector3.down, .5f, radii, .05f);
        // Forty far points make the set split into 0.06 cells.
        var far = Array.ConvertAll(new int[40], i => new Vector3(2 + i * .1f, .8f, 0));
        bool Hits(params Vector3[] extra) => new GarmentProbeSet([.. far, .. extra]).Intersects(left, right);
        Assert.False(new GarmentProbeSet([]).Intersects(left, right));
        Assert.False(Hits());
        Assert.False(Hits(new Vector3(.05f, .75f, 0), new Vector3(.3f, .75f, 0)));
        Assert.True(Hits(new Vector3(.04f, .75f, 0)));
        Assert.True(Hits(new Vector3(.51f, .8f, .01f)));
        // This cell's centre lies outside the capsule, but one of its points is inside.
        Assert.True(Hits(new Vector3(.04f, .75f, 0), new Vector3(.059f, .75f, .059f)));
        Assert.True(new GarmentProbeSet([new Vector3(.04f, .75f, 0), new Vector3(3, 0, 0)]).Intersects(left, right));
    }
}
