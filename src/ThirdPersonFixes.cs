/*
 * Harmony patches on PlayerLook, ThirdPersonAnimator and PlayerAnimation that hand third-person
 * toggles, camera updates and animator interrupts to the plugin's camera controller, mostly only
 * while a session is enabled.
 */
namespace MikuGlider;

using System;
using HarmonyLib;
using Pigeon;
using Pigeon.Movement;
using UnityEngine;

/// <summary>Prepares camera state around third-person toggles and releases frame overrides after each camera update.</summary>
[HarmonyPatch(typeof(PlayerLook), nameof(PlayerLook.DisableThirdPerson))]
internal static class ThirdPersonDisabledPatch
{
    /// <summary>
    /// This runs whenever a runtime exists, even with the session disabled.
    /// </summary>
    static void Prefix(PlayerLook __instance) => MikuGliderPlugin.Runtime?.Camera.BeforeDisable(__instance);
}

[HarmonyPatch(typeof(PlayerLook), nameof(PlayerLook.EnableThirdPerson))]
internal static class ThirdPersonEnabledPatch
{
    static void Prefix(PlayerLook __instance)
    {
        var runtime = MikuGliderPlugin.Runtime;
        if (runtime?.SessionEnabled == true) runtime.Camera.BeforeEnable(__instance);
    }
}

[HarmonyPatch(typeof(PlayerLook), nameof(PlayerLook.HandleCameraControl))]
internal static class CameraControlPatch
{
    static void Prefix(PlayerLook __instance)
    {
        var runtime = MikuGliderPlugin.Runtime;
        if (runtime?.SessionEnabled == true) runtime.Camera.BeforeCameraUpdate(__instance);
    }
    static void Postfix(PlayerLook __instance)
    {
        var runtime = MikuGliderPlugin.Runtime;
        if (runtime?.SessionEnabled == true) runtime.Camera.AfterCameraUpdate(__instance);
    }
    /// <summary>
    /// The finalizer releases overrides whether or not HandleCameraControl threw and regardless of
    /// the session state; returning __exception passes any exception on unchanged.
    /// </summary>
    static Exception Finalizer(PlayerLook __instance, Exception __exception)
    {
        MikuGliderPlugin.Runtime?.Camera.ReleaseFrameOverrides(__instance);
        return __exception;
    }
}

[HarmonyPatch(typeof(ThirdPersonAnimator), "HandleInterrupts")]
internal static class ThirdPersonInterruptsPatch
{
    static bool Prefix(ThirdPersonAnimator __instance)
    {
        var runtime = MikuGliderPlugin.Runtime;
        // Returning false skips the original HandleInterrupts whenever the camera controller
        // reports that it controls this animator.
        return runtime == null || !runtime.SessionEnabled || !runtime.Camera.ControlsAnimator(__instance);
    }
}

[HarmonyPatch(typeof(PlayerAnimation), nameof(PlayerAnimation.ImportAnimationSet))]
internal static class WeaponAnimationSetPatch
{
    static void Postfix(PlayerAnimation __instance, bool ___isFirstPerson, Player ___playerMovement)
    {
        // This applies only to the local player's first-person animation set.
        if (!___isFirstPerson || ___playerMovement == null || !___playerMovement.IsLocalPlayer) return;
        var runtime = MikuGliderPlugin.Runtime;
        // The layer is stopped only when the third-person override mesh is a body that the skin
        // registry recognizes.
        if (runtime?.Skins.FindByBody(__instance.OverrideThirdPersonMesh) == null) return;
        var state = __instance.GetCurrentState(2);
        if (state != null) state.Layer.Stop();
    }
}
