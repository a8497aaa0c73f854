// Stand-in for Harmony.UnpatchSelf(), which src/Plugin.cs calls and Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes only the patches that this Harmony instance made.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
