using System;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // Refreshes the player roster on each spawn.
    [HarmonyPatch(typeof(Player), "OnSpawned", new Type[] { typeof(bool) })]
    static class P_Player_OnSpawned
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                // Fallback for the prefab scan normally done in ZNetScene.Awake.
                ArmorClassifier.ScanIfNeeded();
                // The prefab scan above runs even when SoM is inactive; only the roster refresh is
                // gated.
                if (!Runtime.Active) return;
                PlayerRegistry.RefreshRoster(Time.time);
            }
            catch (Exception ex) { Runtime.ReportFault("P_Player_OnSpawned", ex); }
        }
    }
}
