/*
 * Answers CanSenseTarget from SoM's track for that creature and target, weighing in the creature's
 * mist vision; a definite opinion replaces vanilla's result, and anything else falls through to
 * vanilla.
 */
using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    // Prefix mirror of CanSeeTarget: same gate chain, combined sense view.
    [HarmonyPatch(typeof(BaseAI), "CanSenseTarget", new Type[] { typeof(Character) })]
    static class P_BaseAI_CanSenseTarget
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal) return false;
            try
            {
                // When TryResolve fails, cs and idx are not used and vanilla decides.
                if (!SenseGate.TryResolve(__instance, target, out var cs, out int idx)) return true;

                SenseOpinion op = SenseGate.Sense(in cs.Tracks.At(idx), UnityEngine.Time.time, SenseGate.MistVisionOf(cs));
                if (op == SenseOpinion.None) return true;

                __result = (op == SenseOpinion.Yes);
                return false;
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("P_BaseAI_CanSenseTarget", ex);
                return true; // any engine exception must not block vanilla AI
            }
        }
    }
}
