using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ShadowsOfMidgard
{
    // Routes the sneak speed that Character.UpdateWalking stores after its IsEncumbered test
    // through SneakSpeed.Apply. A method of another shape is left as it is, and the reason
    // SneakSpeed.Attach gives is logged once.
    [HarmonyPatch(typeof(Character), "UpdateWalking", new Type[] { typeof(float) })]
    static class P_Character_UpdateWalking
    {
        // Harmony runs the transpiler again whenever a patch is added to the method, so the
        // refusal is latched to be logged only the first time.
        private static bool _refusalLogged;

        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            if (SneakSpeed.Attach(code, out string why)) return code;

            if (!_refusalLogged)
            {
                _refusalLogged = true;
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM/Sneak] the sneak speed bonus could not be attached (" + why + "); the game's own sneak speed stands.");
            }
            // Attach changes nothing when it refuses, so these are the instructions as given.
            return code;
        }
    }
}
