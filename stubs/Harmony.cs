// Stand-in for Harmony.UnpatchSelf(), which src/Plugin.cs calls and Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        // Removes every patch made under this instance's Id, by this or another instance of that Id.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
