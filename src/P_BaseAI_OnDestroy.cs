/*
 * Drops a BaseAI's creature state from CreatureRegistry before the engine destroys it, pairing
 * with the registration done in the Awake postfix.
 */
using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    [HarmonyPatch(typeof(BaseAI), "OnDestroy")]
    static class P_BaseAI_OnDestroy
    {
        [HarmonyPrefix]
        static void Prefix(BaseAI __instance)
        {
            try
            {
                if (__instance == null) return;
                CreatureRegistry.Unregister(__instance);
            }
            catch (Exception ex) { Runtime.ReportFault("P_BaseAI_OnDestroy", ex); }
        }
    }
}
