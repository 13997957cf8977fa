/*
 * Builds a small left arm with a skinned palm above a made-up height function and checks
 * SeatedPalmContact against it. One test lowers the hand onto a flat surface over two seconds of
 * frames and reads the private activation array by reflection. The other checks that with no
 * surface the arm stays exactly as posed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class SeatedPalmContactTests
{
    // A left arm with a flat palm at y .5 facing down: 1.2 cm thick below the hand bone, 1.5 above.
    static (SeatedPalmContact, Transform[]) Arm(Func<Vector3, float, float> height)
    {
        Transform parent = null;
        Transform Bone(string name, float x, float y, float z)
        {
            var bone = new GameObject("joint_" + name + "_L").transform;
            bone.SetParent(parent, false);
            bone.position = new Vector3(x, y, z);
            return bone;
        }
        var shoulder = parent = Bone("Shoulder", .2f, 1, 0);
        var elbow = parent = Bone("Elbow", .2f, .72f, .1f);
        var hand = parent = Bone("Hand", .2f, .5f, .3f);
        // Parent stays at the hand, so the three finger bones are its children; the bones array
        // runs shoulder, elbow, hand, then fingers.
        var bones = new[] { shoulder, elbow, hand, Bone("Index01", .17f, .5f, .38f), Bone("Middle01", .2f, .5f, .38f), Bone("Pinky01", .23f, .5f, .37f) };
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // Two 3 × 3 vertex grids, 3 cm apart in x and 4 cm in z, form the lower and upper faces of
        // the palm.
        foreach (var y in new[] { .488f, .515f })
            for (var i = 0; i < 9; i++) vertices.Add(new Vector3(.17f + i % 3 * .03f, y, .3f + i / 3 * .04f));
        for (var layer = 0; layer < 18; layer += 9)
            for (var quad = 0; quad < 4; quad++)
            {
                // a is the corner of one of the grid's four quads (0, 1, 3 or 4 within the layer),
                // and each quad is split into two triangles.
                var a = layer + quad % 2 + quad / 2 * 3;
                triangles.AddRange(new[] { a, a + 1, a + 3, a + 1, a + 4, a + 3 });
            }
        var mesh = new Mesh { vertices = vertices.ToArray(), triangles = triangles.ToArray(), bindposes = Array.ConvertAll(bones, b => b.worldToLocalMatrix),
            boneWeights = vertices.ConvertAll(_ => new BoneWeight { boneIndex0 = 2, weight0 = 1 }).ToArray() };
        return (new SeatedPalmContact(bones, mesh, null, height), bones);
    }

    [Fact]
    public void SeatedHandRestsOnSurface()
    {
        var (contact, bones) = Arm((p, r) => .48f);
        var pose = Array.ConvertAll(bones, b => b.localRotation);
        var reference = new GameObject("reference").transform;
        var activation = (float[])typeof(SeatedPalmContact).GetField("activation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(contact);
        var first = 0f;
        for (var frame = 0; frame < 120; frame++)
        {
            // The animation poses the arm afresh every frame.
            for (var i = 0; i < bones.Length; i++) bones[i].localRotation = pose[i];
            var last = activation[0];
            Assert.True(contact.Apply(0, reference, 1, 1 / 60f, 0));
            // activation[0] must never fall between frames.
            Assert.True(activation[0] >= last);
            if (frame == 0) first = activation[0];
        }
        // Activation ramps up over the two seconds: small on the first frame, nearly full by the
        // end.
        Assert.InRange(first, .01f, .2f);
        Assert.True(activation[0] > .99f);
        // The surface is at .48, so the hand bone ends roughly the palm's 1.2 cm underside above
        // it.
        Assert.InRange(bones[2].position.y - .48f, .0115f, .0145f);
    }

    [Fact]
    public void HandWithoutSurfaceIsLeftAlone()
    {
        var (contact, bones) = Arm((p, r) => float.NegativeInfinity);
        var pose = Array.ConvertAll(bones, b => b.localRotation);
        var reference = new GameObject("reference").transform;
        // A height of negative infinity means no surface, so Apply reports false and leaves every
        // rotation as posed.
        Assert.False(contact.Apply(0, reference, 1, 1 / 60f, .02f));
        Assert.False(contact.Apply(1, reference, 1, 1 / 60f, 0));
        Assert.Equal(pose, Array.ConvertAll(bones, b => b.localRotation));
    }
}
