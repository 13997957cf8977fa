/*
 * Tests for four behaviours: which mission-intro contexts qualify, the once-per-mission intro
 * chance, hotkeys read from BepInEx config files, and the camera and weapon-hiding overrides that
 * must give back only what they changed. Each test builds its own objects from scratch. Global
 * state it replaces (Keyboard.current, PlayerLook.Instance) and temporary files or GameObjects are
 * put back or removed in finally blocks, so one test cannot leak into another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Pigeon.Movement;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace MikuGlider.Tests;

public class SettingsAudioCameraTests
{
    [Fact]
    public void OnlyTheOpeningMainKillObjectiveIsEligible()
    {
        // Baseline that must pass: the objective text is shown and popup, kill title and main
        // title all hold the same upper-case text, with every other field at its default.
        var kill = new MissionIntroContext { ShowNewObjectiveText = true, Popup = "KILL", KillTitle = "KILL", MainTitle = "KILL" };
        Assert.True(kill.IsEligible);
        // Each with-copy changes exactly one thing from the eligible baseline. A lower-case popup,
        // a different main or kill title, all-empty or all-null texts, a later index, a side
        // objective, a late join or an ended mission must each be enough to fail.
        foreach (var context in new[] { kill with { ShowNewObjectiveText = false }, kill with { IsSideObjective = true }, kill with { LateJoined = true },
            kill with { MissionEnded = true }, kill with { MainObjectiveIndex = 1 }, kill with { ObjectiveTextIndex = 1 }, kill with { Popup = "Kill" },
            kill with { MainTitle = "DEFEND" }, kill with { KillTitle = "TÖTEN" }, kill with { Popup = "", KillTitle = "", MainTitle = "" },
            kill with { Popup = null, KillTitle = null, MainTitle = null } })
            Assert.False(context.IsEligible);
    }

    [Fact]
    public void MissionIntroChanceDecidesOncePerMission()
    {
        // Dequeue throws on an empty queue, so any random draw beyond these two fails the test. In
        // this trace 0 means play and 1 means skip.
        var bits = new Queue<int>([0, 1]);
        var chance = new MissionIntroChance(bits.Dequeue);
        object first = new(), second = new(), third = new();
        // The first mission draws 0 and plays. Asking again for the same mission is Ignored and
        // draws nothing.
        Assert.Equal(MissionIntroDecision.Play, chance.Decide(first, true));
        Assert.Equal(MissionIntroDecision.Ignored, chance.Decide(first, true));
        // A mission first seen while disabled keeps that decision once the intro is enabled.
        Assert.Equal(MissionIntroDecision.Disabled, chance.Decide(second, false));
        Assert.Equal(MissionIntroDecision.Ignored, chance.Decide(second, true));
        // The third mission draws the remaining 1 and is Skipped.
        Assert.Equal(MissionIntroDecision.Skipped, chance.Decide(third, true));
        // A null mission is Ignored without drawing a bit.
        Assert.Equal(MissionIntroDecision.Ignored, chance.Decide(null, true));
        // Exactly two bits were drawn, because the disabled mission, the repeats and the null call
        // consume none.
        Assert.Empty(bits);
    }

    [Fact]
    public void HotkeysIgnoreSharedWeaponKeyAndKeysOutsideTheEnum()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        HotkeySettings Settings(string name, string text)
        {
            var path = Path.Combine(folder, name + ".cfg");
            // Null text writes no file, so that instance runs on its defaults. Otherwise the text
            // lands under the [Hotkeys] section.
            if (text != null) File.WriteAllText(path, "[Hotkeys]\n" + text);
            return new HotkeySettings(new ConfigFile(path, false));
        }
        var previous = Keyboard.current;
        // A fresh Keyboard becomes current so the presses below are the only input. The old one
        // comes back in finally.
        var keyboard = Keyboard.current = new Keyboard();
        try
        {
            var defaults = Settings("defaults", null);
            var shared = Settings("shared", "CyclePerspective = L\nToggleWeapon = L\n");
            var odd = Settings("odd", "CyclePerspective = 999\nToggleWeapon = None\n");
            Assert.False(defaults.PerspectivePressed || defaults.WeaponPressed);
            keyboard.Press(Key.K);
            keyboard.Press(Key.L);
            // Defaults: with K and L down, the weapon key reads pressed and the perspective key
            // does not.
            Assert.Equal((false, true), (defaults.PerspectivePressed, defaults.WeaponPressed));
            // Both actions are bound to L. Perspective still fires, but the weapon reads false
            // because it shares the key.
            Assert.Equal((true, false), (shared.PerspectivePressed, shared.WeaponPressed));
            // 999 is not a Key value and None is never pressed, so neither action fires.
            Assert.Equal((false, false), (odd.PerspectivePressed, odd.WeaponPressed));
            // With no keyboard at all, the read returns false instead of failing.
            Keyboard.current = null;
            Assert.False(defaults.WeaponPressed);
        }
        finally
        {
            Keyboard.current = previous;
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Reflection handle to PlayerLook's private addPosition, used to check the shoulder offset
    /// directly.
    /// </summary>
    static readonly FieldInfo AddedPosition = typeof(PlayerLook).GetField("addPosition", BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void CameraOverridesUndoOnlyWhatTheyChanged()
    {
        var body = new GameObject("body");
        // Body yaw 350 makes the world-to-body yaw conversion wrap past 360.
        body.transform.rotation = Quaternion.Euler(0, 350, 0);
        var camera = new GameObject("camera");
        camera.transform.SetParent(body.transform, false);
        var previous = PlayerLook.Instance;
        var look = camera.AddComponent<PlayerLook>();
        try
        {
            var start = Quaternion.Euler(10, 0, 0);
            NativeCameraAccess.SetGlobalRotation(look, start);
            // Lock count starts at 1. Free orbit raises it to 2, and Dispose must bring it back to
            // 1.
            look.RotationLocksY = 1;
            var orbit = new CameraFrameOverrides(look);
            // World yaw 10 under a body at 350 is a 20 degree turn from the body.
            orbit.SetFreeOrbit(10);
            // Compared by angle with a small tolerance, since the quaternions pass through float
            // math.
            Assert.True(Quaternion.Angle(Quaternion.Euler(0, 20, 0) * start, NativeCameraAccess.GetGlobalRotation(look)) < .01f);
            Assert.Equal(2, look.RotationLocksY);
            // Bounds changed by other code during the orbit must survive its Dispose, because the
            // orbit never set them.
            look.OverrideOrbitDistanceBounds(2, 5);
            orbit.Dispose();
            // The second Dispose must change nothing.
            orbit.Dispose();
            Assert.Equal((start, 1, new Vector2(2, 5)), (NativeCameraAccess.GetGlobalRotation(look), look.RotationLocksY, NativeCameraAccess.GetDistanceBounds(look)));

            var shoulder = new CameraFrameOverrides(look);
            // Shoulder mode sets the bounds to 1.1..3.2 and adds the offset to addPosition.
            shoulder.SetShoulder(new Vector3(.5f, 0, 0));
            Assert.Equal((new Vector2(1.1f, 3.2f), new Vector3(.5f, 0, 0)), (NativeCameraAccess.GetDistanceBounds(look), (Vector3)AddedPosition.GetValue(look)));
            var turned = Quaternion.Euler(0, 30, 0);
            NativeCameraAccess.SetGlobalRotation(look, turned);
            // Rotation and position changed by others while shoulder mode is active. Dispose keeps
            // the turned rotation, restores bounds 2..5 and removes only its own 0.5 offset,
            // leaving up.
            look.AddPosition(Vector3.up);
            shoulder.Dispose();
            shoulder.Dispose();
            Assert.Equal((turned, 1, new Vector2(2, 5), Vector3.up),
                (NativeCameraAccess.GetGlobalRotation(look), look.RotationLocksY, NativeCameraAccess.GetDistanceBounds(look), (Vector3)AddedPosition.GetValue(look)));
        }
        finally
        {
            Object.Destroy(body);
            PlayerLook.Instance = previous;
        }
    }

    [Fact]
    public void HiddenWeaponGetsEachRenderersOwnValueBack()
    {
        var objects = new List<GameObject>();
        GameObject Make(string name, Transform parent = null)
        {
            var made = new GameObject(name);
            made.transform.SetParent(parent, false);
            objects.Add(made);
            return made;
        }
        Renderer Part(string name, Transform parent, bool hidden)
        {
            var renderer = Make(name, parent).AddComponent<MeshRenderer>();
            // Each renderer's preset value is what must come back. Only the scope starts hidden.
            renderer.forceRenderingOff = hidden;
            return renderer;
        }
        try
        {
            var player = Make("player").AddComponent<Player>();
            player.Animator = player.gameObject.AddComponent<PlayerAnimation>();
            var gun = Make("gun").AddComponent<Gun>();
            gun.GunModel = Make("model").transform;
            var barrel = Part("barrel", gun.GunModel, false);
            var scope = Part("scope", gun.GunModel, true);
            var laser = Part("laser", gun.GunModel, false);
            laser.gameObject.SetActive(false);
            var skin = Part("skin", null, false);
            // A null entry among the skin renderers must be tolerated.
            gun.SkinRenderers = [skin, null];
            var magazine = Part("magazine", null, false);
            // The magazine lives under the animator's MagRoot, outside the gun model.
            player.Animator.MagRoot = magazine.transform;
            player.SelectGear(gun);
            Renderer[] all = [barrel, scope, laser, skin, magazine];
            bool[] own = [false, true, false, false, false];
            // Snapshot of forceRenderingOff from index from to the end.
            bool[] State(int from = 0) => Array.ConvertAll(all[from..], r => r.forceRenderingOff);

            var visibility = new WeaponVisibility();
            visibility.Update(player, true);
            Assert.Equal(own, State());
            visibility.Toggle();
            // After Toggle, an update with false still leaves every renderer at its own value.
            // Only the true updates below hide them, and repeating that update keeps them hidden.
            visibility.Update(player, false);
            Assert.Equal(own, State());
            visibility.Update(player, true);
            visibility.Update(player, true);
            Assert.All(State(), Assert.True);
            // Switching weapons releases the old weapon's renderers; the animator's roots stay hidden.
            player.SelectGear(null);
            visibility.Update(player, true);
            // Barrel, laser and skin return to their own values, the scope keeps its own true, and
            // the magazine stays hidden.
            Assert.Equal([false, true, false, false, true], State());
            player.SelectGear(gun);
            visibility.Update(player, true);
            // The barrel is destroyed while hidden, so later checks start at index 1.
            Object.Destroy(barrel.gameObject);
            // A null player restores every renderer still tracked to its own value.
            visibility.Update(null, true);
            Assert.Equal(own[1..], State(1));
            visibility.Update(player, true);
            // Toggle alone restores the own values, without another Update.
            visibility.Toggle();
            Assert.Equal(own[1..], State(1));
        }
        finally
        {
            // Destroying every created object cleans up children and components too.
            foreach (var made in objects) Object.Destroy(made);
        }
    }
}
