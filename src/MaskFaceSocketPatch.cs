/*
 * A Harmony prefix on SetupInstance that, for the plugin's mask hat only, swaps the parent
 * transform for the face socket found under it; when no socket is found, the original parent is
 * kept.
 */
namespace MikuGlider;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Reflection;
using HarmonyLib;using Pigeon.Movement;using UnityEngine;
using Object = UnityEngine.Object;

[HarmonyPatch(typeof(SkinUpgradeProperty_Hat), "SetupInstance")]
internal static class MaskFaceSocketPatch
{
    static void Prefix(SkinUpgradeProperty_Hat __instance, ref Transform parent)
    {
        if (ReferenceEquals(__instance, MikuGliderPlugin.Mask?.Hat)) { var socket = PorcelainMask.FaceSocket(parent); if (socket is not null) parent = socket; }
    }
}
