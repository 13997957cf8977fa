// One test per job, through the example's host: its world, its steps in its order (run once, lazily), and
// what each step read back from the objects and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MikuGlider.Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace MikuGlider.Tests;

/// <summary>
/// The orderer is named by type and assembly, so J01's unload runs after all the other jobs in this
/// class.
/// </summary>
[TestCaseOrderer("MikuGlider.Tests.UnloadLast", "MikuGlider.Tests")]
public class JobTests
{
    // The host can be built once per process (registries and patches are static); a config file with other keys.
    internal static readonly Lazy<Host> Shared = new(() =>
    {
        // Each process gets a fresh temporary directory, so the config file never carries over
        // from an earlier run.
        var dir = Directory.CreateTempSubdirectory("mikuglider-tests-").FullName;
        // The file sets only the two hotkeys, L and O. J02 expects the host to add the third
        // entry, EnableDalekMissionIntro, with its default value.
        File.WriteAllText(Path.Combine(dir, MikuGliderPlugin.Guid + ".cfg"), "[Hotkeys]\nCyclePerspective = L\nToggleWeapon = O\n");
        return new Host(new Host.Options { ConfigDir = dir });
    });

    /// <summary>
    /// Steps already run are not repeated, so each test asks for the lowest step whose results it
    /// reads. Asking for a higher step later only runs the missing steps.
    /// </summary>
    static Host Run(int step) => Shared.Value.Run(step);

    // Runs the host up to step and checks what it read back for the job.
    static Host Expect(int step, int job, params (string Key, string Value)[] expected)
    {
        var h = Run(step);
        // Comparing (key, value) pairs makes a failure message name the key that differed.
        foreach (var (key, value) in expected) Assert.Equal((key, value), (key, h.Get(job, key)));
        return h;
    }

    /// <summary>
    /// Splits on spaces and commas and keeps only the tokens that parse as invariant-culture
    /// floats. "angle 23.5, 40" gives [23.5, 40], and words and empty tokens are dropped.
    /// </summary>
    static float[] Floats(string text) => text.Split(' ', ',').Where(t => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        .Select(t => float.Parse(t, CultureInfo.InvariantCulture)).ToArray();

    [Fact]
    public void J01_LoadAndUnload()
    {
        // Step 9 is the unload. The patched-method count still reads 20 after OnDisable/OnDestroy,
        // while both enabled flags read False.
        var h = Expect(9, 1, ("patched methods", "20"), ("session enabled", "True"), ("errors logged", "0"));
        Assert.StartsWith("enabled False, session enabled False, patched methods 20", h.Get(1, "after OnDisable/OnDestroy"));
    }

    [Fact]
    public void J02_SettingsFromConfigFile() => Assert.Contains("CyclePerspective = L", File.ReadAllText(Expect(1, 2,
        ("CyclePerspective", "L"), ("ToggleWeapon", "O"), ("EnableDalekMissionIntro", "True"), ("entries in file", "3")).Get(2, "file")));

    [Fact]
    public void J03_RegisterThreeSkins()
    {
        // Job 3's results are already readable after step 2. The torso number is the submesh count
        // of each skin's death torso.
        var h = Run(2);
        foreach (var (key, n, torso) in new[] { ("MikuGlider", 1, 3), ("MikuGliderV2", 2, 4), ("MikuGliderV3", 3, 4) })
        {
            Assert.Contains($"\"Hatsune Miku v{n}\", Epic, 4 properties, body {key}.body, death torso {torso} submeshes", h.Get(3, key));
            Assert.Contains($"Registered Hatsune Miku v{n} (Epic). Correction profiles: 3.", h.Get(3, "log"));
        }
    }

    [Fact]
    public void J04_RegisterMask() => Expect(2, 4, ("MikuPorcelainMask", "id 1296649537, \"Porcelain Mask\", Hat, in Global upgrades: True, prefab Porcelain Mask"));

    [Fact]
    public void J05_GrantToProfileAndSaveOnce()
    {
        // All four cosmetics must be granted, with four log lines ending in the inventory phrase,
        // and saved once, not once per item.
        var h = Expect(2, 5, ("MikuGlider", "owned by Glider"), ("MikuGliderV2", "owned by Glider"), ("MikuGliderV3", "owned by Glider"),
            ("MikuPorcelainMask", "owned by Global"), ("saves", "1"));
        Assert.Equal(4, h.Get(5, "log").Split(" | ").Count(l => l.EndsWith("to the cosmetic inventory.")));
    }

    [Fact]
    public void J06_SavedSkinInstancesResolve() =>
        Expect(2, 6, ("SkinInstance(1296649048)", "MikuGliderV3"), ("SkinInstance(1296649537)", "MikuPorcelainMask"));

    [Fact]
    public void J07_SkinTexturesOnBodyAndArms() => Expect(3, 7,
        ("body materials", "MikuGlider.face-albedo (_BaseMap MikuGlider.face-albedo), MikuGlider.body-albedo (_BaseMap MikuGlider.body-albedo)"),
        ("arm materials", "MikuGlider.body-albedo, MikuGlider.body-albedo"), ("self rig materials", "MikuGlider.face-albedo, MikuGlider.body-albedo"));

    [Fact]
    public void J08_BodyAndBodyHatSwap() => Expect(3, 8, ("Local player", "override MikuGlider.body, rig MikuGlider.body"),
        ("Second player", "override MikuGliderV2.body-hat, rig MikuGliderV2.body-hat"), ("self rig", "MikuGlider.body"));

    [Fact]
    public void J09_AnimatedHair() => Assert.StartsWith("MikuGlider animated hair under joint_Head, active True, tails MikuGlider hair-l MikuGlider.body-albedo/MikuGlider hair-r MikuGlider.body-albedo",
        Run(3).Get(9, "Local player"));

    [Fact]
    public void J10_SkirtCoatSleevePosing()
    {
        // At step 4 the thigh-raise results exist. Their first number is a sector angle in
        // degrees, and the vertex count must not be "0".
        var h = Run(4);
        Assert.Contains("MikuGlider skirt surface [MikuGlider.body-albedo", h.Get(10, "Local player"));
        Assert.Contains("MikuGliderV2 coat flaps [MikuGliderV2.body-albedo coat _Cull 2], MikuGliderV2 sleeves", h.Get(10, "Second player"));
        Assert.True(Floats(h.Get(10, "thigh raised: skirt sector max angle"))[0] > 20f);
        Assert.NotEqual("0", h.Get(10, "thigh raised: skirt surface vertices moved out of the legs"));
    }

    [Fact]
    public void J11_FirstPersonWrist() => Expect(3, 11,
        ("Arm_L", "mesh MikuGlider.arm-left wrist transition, 37 bones, 9 wrist joints"), ("Arm_R", "mesh MikuGlider.arm-right, 28 bones, 0 wrist joints"));

    [Fact]
    public void J12_PoseCorrections()
    {
        var h = Run(3);
        // The patterns require nonzero counts, digits 1 to 9, for each correction and for the grip
        // bones.
        Assert.Matches(@"MikuManual:elbow bend [1-9].*MikuManual:gun hold [1-9].*grip bones [1-9]", h.Get(12, "Body"));
        Assert.Matches(@"MikuManual:grip [1-9].*grip bones 28", h.Get(12, "Arm_R"));

        // A follow-arm grip on a rig whose hand does not hang under the arm root through listed bones: no frame throws.
        var mesh = DefinitionRuleTests.Skinned("MikuGlider.arm-right", 28);
        var correction = DefinitionRuleTests.Grip(mesh);
        // Skinned leaves the normals unset, so they are set here for all three vertices.
        mesh.normals = [Vector3.back, Vector3.back, Vector3.back];
        (correction.poses[0].drivers[0].name, correction.poses[0].boneRotations) = ("jnt_R_hand_01", []);
        var arm = new GameObject("Loose arm").AddComponent<SkinnedMeshRenderer>();
        var bones = Enumerable.Range(0, 28).Select(i => new GameObject(i == 2 ? "jnt_R_hand_01" : i == 3 ? "jnt_R_handRoot_01" : "bone " + i).transform).ToArray();
        // Bones 1 and 2 chain under bone 0, so the hand (bone 2) hangs below bone 1. Every other
        // bone, the hand root included, sits directly under the renderer's object.
        for (int i = 0; i < 28; i++) bones[i].SetParent(i is 1 or 2 ? bones[i - 1] : arm.transform, false);
        (arm.sharedMesh, arm.bones) = (mesh, bones);
        var weapon = new GameObject("Weapon").transform;
        new GameObject("Grip").transform.SetParent(weapon, false);
        var exceptions = new List<string>();
        // Only LogType.Exception entries are collected, so warnings and errors from this frame do
        // not fail the test.
        Action<LogType, string> logged = (type, text) => { if (type == LogType.Exception) exceptions.Add(text); };
        Debug.Logged += logged;
        try
        {
            ModelPoseCorrections.Attach(arm, new ModelCorrections { meshes = [correction] }, weapon);
            h.Frame();
        }
        finally { Debug.Logged -= logged; UnityEngine.Object.Destroy(arm.gameObject); UnityEngine.Object.Destroy(weapon.gameObject); }
        Assert.Empty(exceptions);
    }

    [Fact]
    public void J13_MaskFittedPerSkinAndCharacter() => Expect(3, 13, ("Local player", "Porcelain Mask / MikuGlider under joint_Head"),
        ("Second player", "Porcelain Mask / MikuGliderV2 under joint_Head"), ("Bruiser player", "Porcelain Mask / Bruiser under joint_Head"));

    [Fact]
    public void J14_WingsuitFlightHairAndMaterials()
    {
        var h = Run(4);
        Assert.Equal("MikuGlider.body-albedo", h.Get(14, "wing and salvo materials"));
        // Splitting on the phrase and subtracting one counts its occurrences, so the phrase must
        // appear exactly twice.
        Assert.Equal(2, h.Get(14, "flight hair").Split("source hidden True, Animated MikuGlider.wing-blades+Animated MikuGlider.wing-base, chain 8 bones").Length - 1);
        Assert.True(Floats(h.Get(14, "flying: wing hair tip angle"))[0] > 0.5f);
    }

    [Fact]
    public void J15_FirstPersonWeaponLayer() => Expect(3, 15, ("layer 2", "state Gun Fire, stopped True, weight 0"));

    [Fact]
    public void J16_HairClipsAndSpring()
    {
        var h = Run(4);
        float[] idle = Floats(h.Get(16, "idle hair bone angles")), flying = Floats(h.Get(16, "flying hair bone angles")), landed = Floats(h.Get(16, "landed hair bone angles"));
        Assert.True(idle.Distinct().Count() > 1 && flying.Max() > idle.Max() + 10f, "the unfold and glide clips differ from idle");
        // After landing, the last hair bone angle must be back within 1° of its idle value.
        Assert.Equal(idle.Last(), landed.Last(), 1f);
        Assert.True(Floats(h.Get(16, "spring: hair root bend while the body walks")).Max() > 1f);
    }

    [Fact]
    public void J17_SeatedArmsPalmContactStandingClearance()
    {
        // All 28 bones are copied while "Sit Chair" plays, and none while flying.
        var h = Expect(4, 17, ("\"Sit Chair\" playing: bones copied", "28"), ("flying: bones copied", "0"));
        Assert.All(Floats(h.Get(17, "hand copies moved from the animated hands")), d => Assert.True(d > 0.005f));
        Assert.NotEqual("0", h.Get(17, "standing, hands in the skirt: bones copied"));
        Assert.All(Floats(h.Get(17, "standing clearance moved the hands by")), d => Assert.True(d > 0.005f));
    }

    [Fact]
    public void J18_Menu()
    {
        var h = Expect(5, 18, ("preview mesh per frame (mask, top hat, mask)", "MikuGlider.body, MikuGlider.body-hat, MikuGlider.body"),
            ("hair", "MikuGlider animated hair under joint_Neck"), ("ApplySkin materials given", "MikuGlider.body-albedo/MikuGlider.face-albedo"),
            ("ApplySkin materials set", "MikuGlider.face-albedo/MikuGlider.body-albedo"), ("gear window: bones copied after release", "0"),
            ("before close", "MikuGlider.body-hat"), ("after close", "MikuGlider.body"));
        Assert.Contains("MikuGlider skirt surface", h.Get(18, "garments"));
        // The regex fixes only the z euler of the right shoulder copy at 10.00; x and y may be any
        // tokens.
        Assert.Matches(@"joint_Shoulder_R copy \(\S+, \S+, 10\.00\)", h.Get(18, "waist pose (right arm copies, euler)"));
    }

    [Fact]
    public void J19_MaskPreview()
    {
        var shown = "Porcelain Mask / MikuGlider under joint_Head, enabled ";
        Expect(5, 19, ("mask preview per frame (mask, top hat, mask)", $"{shown}True, {shown}False, {shown}True"), ("after close: preview enabled", "False"));
    }

    [Fact]
    public void J20_Camera()
    {
        var h = Expect(6, 20, ("locks restored", "True"));
        Assert.Matches(@"third person True, mode FreeOrbit, orbit 3, body yaw 0, camera yaw [1-9]", h.Get(20, "1st L"));
        Assert.Matches(@"mode Shoulder, orbit 1.85, .* reticle marks 10, weapon copy shown, gun hidden False", h.Get(20, "2nd L"));
        Assert.Contains("weapon copy none, gun hidden True", h.Get(20, "weapon O"));
        Assert.Matches(@"third person False, mode FirstPerson, .* reticle marks 0, weapon copy none, gun hidden False", h.Get(20, "3rd L"));
    }

    [Fact]
    public void J21_MissionAudioCue()
    {
        // One decision per mission (the second popup adds none); new missions until the 50% roll plays.
        var h = Run(7);
        // Up to 40 new missions are started until a decision shows roll=play. If each roll is an
        // independent 50% draw, missing all 40 has odds near 1 in 10^12.
        for (int i = 0; i < 40 && !h.Get(21, "decisions").Contains("roll=play"); i++) h.NewMission();
        // Anchored at both ends, so the text must hold exactly one decision; a second popup in the
        // same mission must add none.
        Assert.Matches(@"^Dalek mission intro: KILL \(KillObjective\); roll=play \(50%\); Wwise playing ID \d+\.$", h.Get(21, "decisions"));
        Assert.Matches(@"^Play_VideoAudio #\d+: 48000 Hz x1, [1-9]\d* samples pulled, finished True$", h.Get(21, "Wwise inputs"));
    }

    [Fact]
    public void J22_DeathPartMaterials() => Expect(8, 22,
        ("Torso spawned", "MikuGlider.death-torso: MikuGlider.body-albedo, MikuGlider.face-albedo, MikuGlider.waist-joint"),
        ("Legs spawned", "MikuGlider.death-legs: MikuGlider.body-albedo, MikuGlider.waist-joint"), ("Torso despawned", "Torso, Torso 2"), ("Legs despawned", "Legs, Legs 2"));
}

// The unload ends the shared host's plug-in session for good, so its test runs after the other jobs.
public sealed class UnloadLast : ITestCaseOrderer
{
    /// <summary>
    /// OrderBy sorts false before true, so tests without "Unload" in their name come first. Each
    /// group is then ordered by method name, which runs J02 to J22 in number order.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
        cases.OrderBy(c => c.TestMethod.Method.Name.Contains("Unload")).ThenBy(c => c.TestMethod.Method.Name);
}
