/*
 * Checks that a pose-driven skirt surface pushes vertices out of a raised thigh and leaves every
 * other vertex alone. A pelvis with two thigh and knee chains is built, and a flared skirt is
 * bound to it. The left thigh is then raised 90° forward, and Apply runs. The private legClearance
 * field is read by reflection, so the test can ask the same leg model which points it would move.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class GarmentSurfaceClearanceTests
{
    static Transform Bone(string name, Transform parent, Vector3 position)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.position = position;
        return bone;
    }

    /// <summary>
    /// Redoes linear blend skinning of vertex i in the rig's Reference space. For each of the four
    /// slots it takes the bone's current world matrix times its bind pose, maps the vertex into
    /// Reference local space, scales it by the slot's weight, and sums the four results.
    /// </summary>
    static Vector3 Skin(PoseGarmentRig rig, Mesh mesh, Vector3[] vertices, int i)
    {
        var w = mesh.boneWeights[i];
        Vector3 P(int b, float f) => (rig.Reference.worldToLocalMatrix * rig.Bones[b].localToWorldMatrix * mesh.bindposes[b]).MultiplyPoint3x4(vertices[i]) * f;
        return P(w.boneIndex0, w.weight0) + P(w.boneIndex1, w.weight1) + P(w.boneIndex2, w.weight2) + P(w.boneIndex3, w.weight3);
    }

    [Fact]
    public void RaisedThighPushesSkirtOutAndLeavesTheRest()
    {
        var bones = new Transform[5];
        bones[0] = Bone("joint_Pelvis", null, new Vector3(0, 1, 0));
        for (var s = 0; s < 2; s++)
        {
            var x = s == 0 ? .09f : -.09f;
            bones[1 + 2 * s] = Bone("joint_Thigh" + (s == 0 ? "_L" : "_R"), bones[0], new Vector3(x, .95f, 0));
            bones[2 + 2 * s] = Bone("joint_Knee" + (s == 0 ? "_L" : "_R"), bones[1 + 2 * s], new Vector3(x, .55f, 0));
        }
        var binds = Array.ConvertAll(bones, b => b.worldToLocalMatrix);
        // A flared skirt clear of both legs at rest, top at 1 (hinge .975).
        var rest = new List<Vector3>();
        for (var ring = 0; ring < 5; ring++)
            for (var i = 0; i < 16; i++)
            {
                // The five rings run 0.1 apart from y 1 down to 0.6. The radius grows 0.2 per unit
                // of drop, so ring 0 has radius 0.24 and ring 4 has 0.32. Angle a steps 22.5°
                // around.
                float y = 1 - ring * .1f, r = .24f + (1 - y) * .2f, a = i * Mathf.PI / 8;
                rest.Add(new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r));
            }
        var skirt = new Mesh { vertices = rest.ToArray(), boneWeights = new BoneWeight[rest.Count], bindposes = binds };
        var rig = new PoseGarmentRig(bones, skirt, new Mesh { bindposes = binds });
        var bound = rig.Bind(skirt, false);
        var before = bound.vertices;
        var surface = rig.CreateSurface(bound);
        var legs = (GarmentLegClearance)typeof(PoseGarmentRig).GetField("legClearance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig);
        bones[1].localRotation = Quaternion.Euler(-90, 0, 0);
        rig.UpdatePose();
        surface.Apply();
        var after = surface.Mesh.vertices;
        var pushed = 0;
        for (var i = 0; i < before.Length; i++)
        {
            var p = Skin(rig, bound, before, i);
            // Vertices above the 0.975 hinge, or those that even a 0.05 margin would not move,
            // must come out unchanged. Vertices inside the legs at margin 0 must end on the leg
            // surface within 1e-4. Points between these two cases are not checked.
            if (before[i].y > .975f || legs.Project(p, .05f) == p) Assert.Equal(before[i], after[i]);
            else if (legs.Project(p, 0) != p)
            {
                var q = Skin(rig, bound, after, i);
                Assert.True((legs.Project(q, 0) - q).magnitude < 1e-4f);
                pushed++;
            }
        }
        Assert.True(pushed > 0);
        // The mesh returned by Bind keeps its vertices, so Apply writes to the surface's own mesh.
        Assert.Equal(before, bound.vertices);
        surface.Dispose();
        // A second Dispose must not throw, and afterwards Mesh is null.
        surface.Dispose();
        Assert.Null(surface.Mesh);
    }
}
