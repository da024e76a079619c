using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    // When SoM's per-player track gives an opinion on sight, it replaces the vanilla
    // result; on Defer the vanilla body runs.
    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new Type[] { typeof(Character) })]
    static class P_BaseAI_CanSeeTarget
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            // Another prefix already skipped the original, so this one does not overrule it.
            if (!__runOriginal) return false;
            try
            {
                if (!SenseGate.TryResolve(__instance, target, out var cs, out int idx)) return true;

                // Sight takes the creature's mist vision into account; hearing does not.
                SenseOpinion op = SenseGate.Sight(in cs.Tracks.At(idx), UnityEngine.Time.time, SenseGate.MistVisionOf(cs));
                if (op == SenseOpinion.None) return true;

                // Returning false skips vanilla's own line-of-sight check, so SoM's verdict is
                // final.
                __result = (op == SenseOpinion.Yes);
                return false;
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("P_BaseAI_CanSeeTarget", ex);
                return true; // any engine exception will not leave vanilla AI without its eyes
            }
        }
    }
}
