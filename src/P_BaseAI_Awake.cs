/*
 * After each BaseAI wakes, registers it with CreatureRegistry and hooks its damage callback;
 * faults are reported, never thrown into the engine.
 */
using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    [HarmonyPatch(typeof(BaseAI), "Awake")]
    static class P_BaseAI_Awake
    {
        [HarmonyPostfix]
        static void Postfix(BaseAI __instance)
        {
            try
            {
                if (__instance == null) return;
                CreatureState cs = CreatureRegistry.Register(__instance);
                if (cs == null) return;
                // Runs only when registration produced a state to attach the hook to.
                DamageHook.Subscribe(cs);
            }
            catch (Exception ex) { Runtime.ReportFault("P_BaseAI_Awake", ex); }
        }
    }
}
