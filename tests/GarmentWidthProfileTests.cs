/*
 * Tests the height-to-half-width profile measured from a garment mesh, and the arm clearance that
 * uses it. The fixture is a two-ring cone, so widths between the rings have exact expected values.
 */
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class GarmentWidthProfileTests
{
    // A cone of two 8-vertex rings: half width 0.18 at the waist (y 0), 0.38 at the hem (y -0.5).
    static Mesh Cone()
    {
        var vertices = new Vector3[16];
        for (var i = 0; i < 16; i++)
        {
            var radius = i < 8 ? .18f : .38f;
            var angle = i % 8 * Mathf.PI / 4;
            vertices[i] = new Vector3(radius * Mathf.Cos(angle), i < 8 ? 0 : -.5f, radius * Mathf.Sin(angle));
        }
        return new Mesh { vertices = vertices };
    }

    [Fact]
    public void MeasuresConeWidthByHeight()
    {
        var profile = GarmentWidthProfile.ForMesh(Cone());
        Assert.Equal(0f, profile.Top, 5);
        Assert.Equal(-.5f, profile.Bottom, 5);
        // Between the rings the width is linear: at -0.25, halfway down, it is 0.18 + 0.5·0.20 =
        // 0.28. Above Top or below Bottom it holds the width of the nearest ring.
        Assert.Equal(.18f, profile.AtHeight(0), 4);
        Assert.Equal(.38f, profile.AtHeight(-.5f), 4);
        Assert.Equal(.28f, profile.AtHeight(-.25f), 4);
        Assert.Equal(.18f, profile.AtHeight(.3f), 4);
        Assert.Equal(.38f, profile.AtHeight(-1), 4);
        // A mesh with no vertices still yields a profile instead of null.
        Assert.NotNull(GarmentWidthProfile.ForMesh(new Mesh()));
    }

    [Fact]
    public void ArmClearancePushesOnlyWristInsideSkirt()
    {
        Transform Bone(string name, Vector3 position, Transform parent)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.position = position;
            return bone;
        }
        // The left wrist hangs at x 0.2 inside the 0.23 half width at y -0.1; the right one is 0.6 out.
        var left = Bone("joint_Shoulder_L", new Vector3(.2f, .4f, 0), null);
        var right = Bone("joint_Shoulder_R", new Vector3(-.6f, .4f, 0), null);
        var bones = new[] { left, Bone("joint_Wrist_L", new Vector3(.2f, -.1f, 0), left), right, Bone("joint_Wrist_R", new Vector3(-.6f, -.1f, 0), right) };
        // A single 1/60 s step with an identity matrix pushes the left wrist past x 0.25. The
        // right wrist, well outside the skirt, keeps its exact position.
        new GarmentArmClearance(bones, Cone()).Apply(Matrix4x4.identity, 1 / 60f);
        Assert.True(bones[1].position.x > .25f);
        Assert.Equal(-.6f, bones[3].position.x, 5);
        Assert.Equal(-.1f, bones[3].position.y, 5);
    }
}
