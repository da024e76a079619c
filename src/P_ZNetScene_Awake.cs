using System;
using HarmonyLib;

namespace ShadowsOfMidgard
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class P_ZNetScene_Awake
    {
        // Scans the prefabs once the scene has set up; Player.OnSpawned repeats the call as a
        // fallback.
        [HarmonyPostfix]
        static void Postfix()
        {
            // ScanIfNeeded is expected to run the scan only once, so the repeat call from
            // OnSpawned is harmless.
            try { ArmorClassifier.ScanIfNeeded(); }
            catch (Exception ex) { Runtime.ReportFault("P_ZNetScene_Awake", ex); }
        }
    }
}
