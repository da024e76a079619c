/*
 * Slows a creature by shrinking the move vector before Character applies it, keeping the direction
 * and changing only the length.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // Applies FleeSpeedFactor / SearchSpeedFactor to the creature's move direction
    // while its fresh SoM intent is a flee or search. Other actions are left alone.
    // Players, exempt, dead and tamed creatures are skipped. Prefix-only, no postfix.
    [HarmonyPatch(typeof(Character), "SetMoveDir", new Type[] { typeof(Vector3) })]
    static class P_Character_SetMoveDir
    {
        // Priority.Last makes this prefix run after the others, so it scales the vector they leave
        // behind.
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        static void Prefix(Character __instance, ref Vector3 dir)
        {
            try
            {
                if (!Runtime.Perceiving) return;
                if (__instance == null) return;
                if (__instance.IsPlayer()) return;

                float mag = dir.magnitude;
                // A near-zero vector has no direction to keep, and the division below would be by
                // almost nothing.
                if (mag <= 0.001f) return;

                if (!CreatureRegistry.TryGet(__instance, out var cs) || cs == null) return;
                if (!cs.Drivable) return;

                if (cs.IsExempt || StealthExemption.IsExempt(cs.Ai)) return;
                if (__instance.IsDead() || __instance.IsTamed()) return;
                if (!cs.SupportsTargeting) return;

                ref StealthIntent intent = ref cs.Intent;
                // A stale intent no longer reflects the creature's current decision, so speed
                // stays as vanilla set it.
                if (!intent.IsFresh(Time.time)) return;

                StealthConfigModel cfg = SOMConfig.Active;
                float speedFactor;
                if (intent.Action == AIBehaviorAction.Search
                 || intent.Action == AIBehaviorAction.Investigate)
                {
                    speedFactor = cfg?.SearchSpeedFactor ?? 0.5f;
                }
                else if (intent.Action == AIBehaviorAction.Flee
                      || intent.Action == AIBehaviorAction.StrategicRetreat)
                {
                    speedFactor = cfg?.FleeSpeedFactor ?? 0.6f;
                }
                else return;

                // A factor of 1 or more would not slow anything, so the vector is left untouched;
                // a negative factor is clamped to 0.
                if (speedFactor >= 1f) return;
                if (speedFactor < 0f) speedFactor = 0f;

                float scaled = mag * speedFactor;
                // Example: mag 1 with factor 0.05 gives 0.05, raised to 0.1; mag 0.08 with factor
                // 0.5 gives 0.04 and stays, since the floor applies only to inputs of at least
                // 0.1.
                if (mag >= 0.1f && scaled < 0.1f) scaled = 0.1f;   // residual nudge, not standstill
                dir = dir / mag * scaled;                          // Vector3 is a struct
            }
            catch (Exception ex) { Runtime.ReportFault("P_Character_SetMoveDir", ex); }
        }
    }
}
