// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which NuGet Lib.Harmony lacks: removes every patch made under this
// instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
