// Stand-in for HarmonyX's extra Harmony members, on top of Lib.Harmony (0Harmony): only the members
// the mod uses.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch this Harmony instance applied (HarmonyX's Harmony.UnpatchSelf).</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
