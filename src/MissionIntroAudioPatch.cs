/*
 * Before ShowNewObjective runs, the prefix records in __state whether a popup will actually be
 * shown: the text is non-empty, and either no objective is showing or override is requested. The
 * postfix passes the objective to mission audio only in that case.
 */
namespace MikuGlider;

using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(MissionHUD), nameof(MissionHUD.ShowNewObjective))]
internal static class MissionIntroAudioPatch
{
    static void Prefix(MissionHUD __instance, string popup, bool overrideCurrent, out bool __state)
    {
        __state = !string.IsNullOrEmpty(popup) && (!__instance.IsShowingNewObjective || overrideCurrent);
    }

    static void Postfix(string popup, bool showNewObjectiveText, bool isSideObjective, bool __state)
    {
        if (__state) MikuGliderPlugin.Runtime?.MissionAudio.OnObjectiveShown(popup, showNewObjectiveText, isSideObjective);
    }
}
