/*
 * Tests the parse and validate rules for a skin's definition file and its mesh-corrections file.
 * Input comes from the embedded resources of the three skin prefixes and from small JSON strings
 * built inline. Rule breaches must throw InvalidDataException, while members the corrections
 * reader refuses outright must throw JsonSerializationException. The validation tests build a tiny
 * skinned triangle, derive a correction from it that Validate accepts (Body or Grip), and pass
 * that correction through Check. Check applies one edit at a time to a freshly made correction.
 * Skinned and Grip are internal because JobTests reuses them.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace MikuGlider.Tests;

public class DefinitionRuleTests
{
    [Fact]
    public void DefinitionParseChecksVersionCullModeTwistAndVectors()
    {
        // Each prefix selects one skin's resource set, and the same "Definition" name is read
        // under each of them.
        string Text(string prefix) => new EmbeddedResources(prefix).ReadText("Definition", 1024);
        var v1 = SkinModelDefinition.Parse(Text("MikuGlider"));
        var v2 = SkinModelDefinition.Parse(Text("MikuGliderV2"));
        Assert.Equal(new Vector3(.22f, .88f, 0), v1.inventoryWaistPose.wristPosition);
        // An omitted preserveSeatedHandHeading stays true; unknown members are ignored here.
        Assert.True(v1.preserveSeatedHandHeading);
        // All three values come from the V2 resource, which turns hand heading off, sets coat cull
        // mode 2 and sets a 0.2 twist length.
        Assert.Equal((false, 2, .2f), (v2.preserveSeatedHandHeading, v2.coatCullMode, v2.firstPersonWristTwistLength));
        Assert.Equal(90f, SkinModelDefinition.Parse(Text("MikuGliderV3")).legsHoldRotation.y);
        // An unknown member ("later") next to a valid version still parses, so the definition
        // reader tolerates extra members, unlike the corrections reader tested below.
        Assert.Equal(1, SkinModelDefinition.Parse("{\"schemaVersion\":1,\"later\":true}").schemaVersion);
        // Every string here must fail: a null document, an empty object with no version, version
        // 2, cull modes 3 and -1, a twist length that is negative, NaN or infinite, and NaN or
        // infinite components inside nested vectors. Newtonsoft accepts the bare NaN and Infinity
        // literals, so these cases reach the definition's own checks.
        foreach (var json in new[] { "null", "{}", "{\"schemaVersion\":2}", "{\"schemaVersion\":1,\"coatCullMode\":3}",
            "{\"schemaVersion\":1,\"coatCullMode\":-1}", "{\"schemaVersion\":1,\"firstPersonWristTwistLength\":-0.1}",
            "{\"schemaVersion\":1,\"firstPersonWristTwistLength\":NaN}", "{\"schemaVersion\":1,\"firstPersonWristTwistLength\":Infinity}",
            "{\"schemaVersion\":1,\"torsoHoldPosition\":{\"x\":NaN}}", "{\"schemaVersion\":1,\"inventoryWaistPose\":{\"elbowDegrees\":{\"y\":Infinity}}}" })
            Assert.Throws<InvalidDataException>(() => SkinModelDefinition.Parse(json));
    }

    /// <summary>
    /// Wraps mesh entries in a corrections document. The version prefix defaults to schemaVersion
    /// 1, and passing "" drops it. Corrections(Entry("body")) gives
    /// {"schemaVersion":1,"meshes":[{"key":"body","fingerprint":"f"}]}.
    /// </summary>
    static string Corrections(string meshes, string version = "\"schemaVersion\":1,") => "{" + version + "\"meshes\":[" + meshes + "]}";
    /// <summary>
    /// Builds the smallest mesh entry, a key plus fingerprint "f". The extra text is spliced in
    /// before the closing brace, so it must begin with a comma.
    /// </summary>
    static string Entry(string key, string extra = "") => "{\"key\":\"" + key + "\",\"fingerprint\":\"f\"" + extra + "}";

    [Fact]
    public void CorrectionsParseRejectsUnknownMembersVersionsAndIncompleteMeshes()
    {
        // The first mesh of each shipped corrections file must carry a 64-character fingerprint.
        foreach (var prefix in new[] { "MikuGlider", "MikuGliderV2", "MikuGliderV3" })
            Assert.Equal(64, ModelCorrections.Parse(new EmbeddedResources(prefix).ReadText("Corrections", 1 << 20)).meshes[0].fingerprint.Length);
        // Bone weights use Unity's serialized member names.
        var weight = ModelCorrections.Parse(Corrections(Entry("body", ",\"weights\":[{\"vertex\":2,\"value\":{\"m_Weight0\":0.75,\"m_BoneIndex0\":4}}]"))).meshes[0].weights[0].value;
        Assert.Equal((.75f, 4), (weight.weight0, weight.boneIndex0));
        // Keys are case-sensitive, so these two do not clash.
        Assert.Equal(2, ModelCorrections.Parse(Corrections(Entry("body") + "," + Entry("Body"))).meshes.Length);
        // These must fail during deserialization: an unknown member on a mesh entry, an unknown
        // "radius" member on a pose, a missing schemaVersion, a missing meshes array, and an
        // unknown top-level "comment" member.
        foreach (var json in new[] { Corrections(Entry("body", ",\"extra\":1")), Corrections(Entry("body", ",\"poses\":[{\"name\":\"p\",\"radius\":1}]")),
            Corrections(Entry("body"), ""), "{\"schemaVersion\":1}", Corrections(Entry("body"), "\"schemaVersion\":1,\"comment\":\"x\",") })
            Assert.Throws<JsonSerializationException>(() => ModelCorrections.Parse(json));
        // Thirty-three entries, each keyed with a fresh GUID so that no key repeats. Only the
        // count can make this document fail, and 33 must be refused.
        var tooMany = string.Join(",", Array.ConvertAll(new int[33], _ => Entry("k" + Guid.NewGuid())));
        // A list of 25 empty pose objects spliced into one entry, which Parse must refuse.
        var poses = ",\"poses\":[" + string.Join(",", Array.ConvertAll(new int[25], _ => "{}")) + "]";
        // These parse as JSON but must break a rule: a null document, version 2, too many meshes,
        // a repeated key, an entry without a fingerprint or without a key, explicit null weights
        // or poses, the 25-pose list, and a null mesh entry.
        foreach (var json in new[] { "null", Corrections(Entry("body"), "\"schemaVersion\":2,"), Corrections(tooMany), Corrections(Entry("body") + "," + Entry("body")),
            Corrections("{\"key\":\"body\"}"), Corrections("{\"fingerprint\":\"f\"}"), Corrections(Entry("body", ",\"weights\":null")),
            Corrections(Entry("body", ",\"poses\":null")), Corrections(Entry("body", poses)), Corrections("null") })
            Assert.Throws<InvalidDataException>(() => ModelCorrections.Parse(json));
    }

    // Three vertices of one triangle, all on bone 0, with the given number of bind poses.
    internal static Mesh Skinned(string name, int bones)
    {
        // Vertex 0 sits at the origin, vertex 1 at +x and vertex 2 at +y, so vertex indices 0 to 2
        // are valid and 3 is out of range.
        var mesh = new Mesh { name = name, vertices = [Vector3.zero, Vector3.right, Vector3.up] };
        // Bind pose i is a translation of -0.1·i on y (pose 3 moves y by -0.3), so every bone gets
        // a distinct matrix. The bone count sets the valid range of bone indices.
        mesh.bindposes = Array.ConvertAll(new int[bones], i => Matrix4x4.Translate(new Vector3(0, -i * .1f, 0)));
        // Only weight0 is set, so boneIndex0 keeps its default of 0 and all three vertices hang
        // fully on bone 0.
        mesh.boneWeights = [new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 }, new BoneWeight { weight0 = 1 }];
        mesh.triangles = [0, 1, 2];
        return mesh;
    }

    /// <summary>
    /// Builds the baseline correction that Validate accepts for a five-bone Skinned mesh. Key and
    /// fingerprint are computed from the mesh itself, so they always match it. The weight edit
    /// moves vertex 1 onto bones 4 and 3 with weights 0.75 and 0.25, which sum to 1. One pose,
    /// "bend", is driven by bone 2; it lifts vertex 2 by 0.01 and turns bone 4 by 5° about z.
    /// </summary>
    static MeshCorrection Body(Mesh mesh) => new()
    {
        key = ModelCorrections.Key(mesh),
        fingerprint = ModelCorrections.Fingerprint(mesh),
        weights = [new VertexWeightEdit { vertex = 1, value = new BoneWeight { boneIndex0 = 4, weight0 = .75f, boneIndex1 = 3, weight1 = .25f } }],
        poses = [new PoseShapeEdit
        {
            name = "bend",
            drivers = [new PoseShapeDriver { bone = 2, name = "joint_Elbow_L", innerRadius = 5 }],
            vertices = [2],
            deltas = [new Vector3(0, .01f, 0)],
            boneRotations = [new PoseBoneRotation { bone = 4, name = "joint_Thumb01_L", rotation = Quaternion.Euler(0, 0, 5) }]
        }]
    };

    /// <summary>
    /// make runs once per edit, so each edit is judged alone and edits never pile up. With valid
    /// true, Validate must simply return. Otherwise every single edit must raise
    /// InvalidDataException. With no edits, Check asserts nothing.
    /// </summary>
    static void Check(Mesh mesh, Func<Mesh, MeshCorrection> make, bool valid, params Action<MeshCorrection>[] edits)
    {
        foreach (var edit in edits)
        {
            var correction = make(mesh);
            edit(correction);
            if (valid) ModelCorrections.Validate(mesh, correction);
            else Assert.Throws<InvalidDataException>(() => ModelCorrections.Validate(mesh, correction));
        }
    }

    [Fact]
    public void ValidateRejectsOtherGeometryBadWeightsAndBadPoseShapes()
    {
        var mesh = Skinned("MikuGlider.body", 5);
        // The key drops the skin prefix of the mesh name, so "MikuGlider.body" gives "body".
        Assert.Equal("body", ModelCorrections.Key(mesh));
        PoseBoneRotation Rotation(MeshCorrection c) => c.poses[0].boneRotations[0];
        // Accepted variants: the untouched baseline; a 120° turn once it is marked absolute; a
        // motion fraction paired with a motion reference; and a third slot on bone 4 whose weight2
        // stays 0. Contrast the last one with the rejected boneIndex1 = 4 below.
        Check(mesh, Body, true, c => { },
            c => { Rotation(c).rotation = Quaternion.Euler(120, 0, 0); Rotation(c).absolute = true; },
            c => { Rotation(c).motionFraction = .5f; Rotation(c).motionReference = Quaternion.Euler(0, 0, 2); },
            c => c.weights[0].value.boneIndex2 = 4);
        // Each edit alone must be refused: another mesh's fingerprint, vertex 3, a vertex edited
        // twice, bone 5 when there are five poses, weights summing to 0.95, bone 4 weighted twice,
        // weights outside 0..1 that still sum to 1, a NaN weight, a repeated pose, missing
        // drivers, driver bone 5, changed driver radii, a non-unit rotation, a delta count that
        // does not match the vertices, a 3-unit delta, a repeated vertex, null or duplicate bone
        // rotations, rotation bone 3, the 120° turn or a motion fraction alone, an absolute
        // rotation with a reference, and a position or contact rotation without a grip anchor.
        Check(mesh, Body, false,
            c => c.fingerprint = ModelCorrections.Fingerprint(Skinned("other", 6)),
            c => c.weights[0].vertex = 3,
            c => c.weights = [c.weights[0], c.weights[0]],
            c => c.weights[0].value.boneIndex2 = 5,
            c => c.weights[0].value.weight0 = .7f,
            c => c.weights[0].value.boneIndex1 = 4,
            c => { c.weights[0].value.weight0 = 1.25f; c.weights[0].value.weight1 = -.25f; },
            c => c.weights[0].value.weight1 = float.NaN,
            c => c.poses = [c.poses[0], Body(mesh).poses[0]],
            c => c.poses[0].drivers = [],
            c => c.poses[0].drivers[0].bone = 5,
            c => c.poses[0].drivers[0].radius = .5f,
            c => c.poses[0].drivers[0].innerRadius = 30,
            c => c.poses[0].drivers[0].rotation = new Quaternion(0, 0, 0, .9f),
            c => c.poses[0].deltas = [],
            c => c.poses[0].deltas[0] = new Vector3(0, 3, 0),
            c => { c.poses[0].vertices = [2, 2]; c.poses[0].deltas = [Vector3.zero, Vector3.zero]; },
            c => c.poses[0].boneRotations = null,
            c => Rotation(c).bone = 3,
            c => c.poses[0].boneRotations = [Rotation(c), Rotation(c)],
            c => Rotation(c).rotation = Quaternion.Euler(120, 0, 0),
            c => Rotation(c).motionFraction = .5f,
            c => { Rotation(c).absolute = true; Rotation(c).motionReference = Quaternion.identity; },
            c => Rotation(c).position = new Vector3(0, .01f, 0),
            c => Rotation(c).contactRotation = Quaternion.identity);
    }

    /// <summary>
    /// Reuses Body but drops the weight edits and adds a grip anchor to pose "bend". A mesh with
    /// exactly 28 bind poses gets the right-hand variant: hand-root anchor, outer distance 0.3, and
    /// two rotations, the first one moved 0.01. Any other count gets the left variant: outer
    /// distance 0.08, rotateAtWrist, and a single thumb rotation with a position and a contact
    /// rotation.
    /// </summary>
    internal static MeshCorrection Grip(Mesh mesh)
    {
        var right = mesh.bindposes.Length == 28;
        var correction = Body(mesh);
        correction.weights = [];
        correction.poses[0].gripAnchor = right
            ? new PoseGripAnchor { name = "jnt_R_handRoot_01", path = "Grip", outerDistance = .3f, followArm = true }
            : new PoseGripAnchor { name = "jnt_L_handRoot_01", path = "Grip", outerDistance = .08f, followArm = true, rotateAtWrist = true };
        correction.poses[0].boneRotations = right
            ? [new PoseBoneRotation { bone = 3, name = "jnt_R_handRoot_01", rotation = Quaternion.identity, position = new Vector3(0, .01f, 0) },
               new PoseBoneRotation { bone = 2, name = "jnt_R_hand_01", rotation = Quaternion.identity }]
            : [new PoseBoneRotation { bone = 24, name = "jnt_L_ThumbA", rotation = Quaternion.identity, position = new Vector3(0, 0, .005f), contactRotation = Quaternion.identity }];
        return correction;
    }

    // A grip that holds without moving the arm: no followArm, so only the hand root's own rotation stays.
    static void Hold(MeshCorrection c)
    {
        c.poses[0].gripAnchor.followArm = false;
        // On the right arm, entry 0 is the hand-root rotation, so the hand rotation at entry 1 is
        // dropped.
        c.poses[0].boneRotations = [c.poses[0].boneRotations[0]];
    }

    [Fact]
    public void GripAnchorsFollowOrRotateOnlyOnTheirArmRigs()
    {
        var rightArm = Skinned("MikuGlider.arm-right", 28);
        var leftWrist = Skinned("MikuGlider.arm-left wrist transition", 37);
        // This mesh has 28 bones like the right arm but a left-arm name. Grip therefore hands it
        // the right-arm variant, which Validate must refuse.
        var otherArm = Skinned("MikuGlider.arm-left", 28);
        PoseGripAnchor Anchor(MeshCorrection c) => c.poses[0].gripAnchor;
        // Besides the plain grip, a held grip is accepted when it is weight-only and also has
        // either sustainOnContact or releaseOnly.
        Check(rightArm, Grip, true, c => { },
            c => { Hold(c); Anchor(c).weightOnly = Anchor(c).sustainOnContact = true; },
            c => { Hold(c); Anchor(c).weightOnly = Anchor(c).releaseOnly = true; });
        Check(leftWrist, Grip, true, c => { });
        // Following the arm, the hand root's own rotation and the wide outer distance belong to the 28-bone right arm.
        Check(otherArm, m => { var c = Grip(m); Anchor(c).outerDistance = .08f; return c; }, false, c => { }, Hold);
        // A held grip that keeps no bone rotations is refused on this rig too.
        Check(otherArm, m => { var c = Grip(m); Hold(c); c.poses[0].boneRotations = []; return c; }, false, c => { });
        // Each alone must be refused on the right arm: an anchor bone, an empty path, an inner
        // distance of 0.3, an outer distance of 0.36, a non-unit rotation, a NaN contact position,
        // the hand's name in place of the hand root's, rotating at the wrist, the three flags in
        // any other combination, keeping only the hand rotation, or a 0.6 position.
        Check(rightArm, Grip, false,
            c => Anchor(c).bone = 2,
            c => Anchor(c).path = "",
            c => Anchor(c).innerDistance = .3f,
            c => Anchor(c).outerDistance = .36f,
            c => Anchor(c).rotation = new Quaternion(0, 0, 0, 2),
            c => Anchor(c).contactPosition = new Vector3(float.NaN, 0, 0),
            c => Anchor(c).name = "jnt_R_hand_01",
            c => Anchor(c).rotateAtWrist = true,
            c => Anchor(c).weightOnly = true,
            c => { Hold(c); Anchor(c).releaseOnly = true; },
            c => { Hold(c); Anchor(c).weightOnly = Anchor(c).releaseOnly = Anchor(c).sustainOnContact = true; },
            c => { Hold(c); Anchor(c).sustainOnContact = true; },
            c => { Anchor(c).followArm = false; c.poses[0].boneRotations = [c.poses[0].boneRotations[1]]; },
            c => c.poses[0].boneRotations[0].position = new Vector3(0, .6f, 0));
        // On the 37-bone left wrist rig, the grip must rotate at the wrist, follow the arm, keep
        // its 0.08 outer distance, and be present at all.
        Check(leftWrist, Grip, false,
            c => Anchor(c).rotateAtWrist = false,
            c => Anchor(c).followArm = false,
            c => Anchor(c).outerDistance = .2f,
            c => c.poses[0].gripAnchor = null);
    }
}
