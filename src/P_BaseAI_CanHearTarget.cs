/*
 * Lets SoM's track for this creature and target answer CanHearTarget: a Yes or No opinion sets the
 * result and skips vanilla, while an unresolved pair or a None opinion lets vanilla run.
 */
using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    // Prefix mirror of CanSeeTarget: same gate chain, hearing view.
    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new Type[] { typeof(Character) })]
    static class P_BaseAI_CanHearTarget
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(BaseAI __instance, Character target, ref bool __result, bool __runOriginal)
        {
            // If another prefix has already skipped the original, this one keeps it skipped and
            // leaves the result alone.
            if (!__runOriginal) return false;
            try
            {
                if (!SenseGate.TryResolve(__instance, target, out var cs, out int idx)) return true;

                SenseOpinion op = SenseGate.Hearing(in cs.Tracks.At(idx), UnityEngine.Time.time);
                if (op == SenseOpinion.None) return true;

                __result = (op == SenseOpinion.Yes);
                return false;
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("P_BaseAI_CanHearTarget", ex);
                return true; // any engine exception must not block vanilla AI
            }
        }
    }
}
