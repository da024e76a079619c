using System;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // Drives a passive creature's alert from its tracks on each AI tick.
    // Clears a passive creature's player target before its AI tick once SoM's own track for
    // that player has gone cold: measured recently, no sense this tick, no detection, and no
    // rung above Suspicious. Only Player targets are touched; exempt or undriven creatures
    // keep vanilla's target.
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI", new Type[] { typeof(float) })]
    static class P_AnimalAI_UpdateAI
    {
        // Diagnostics. TargetsCleared counts the calls that dropped the target; Declined counts
        // the ones the track kept.
        internal static long TargetsCleared    { get; private set; }
        internal static long Declined          { get; private set; }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static void Prefix(AnimalAI __instance)
        {
            try
            {
                if (!Runtime.Perceiving) return;
                if (__instance == null) return;

                // This may clear a target, so an unclassified creature must keep its vanilla target.
                if (!CreatureRegistry.TryGet(__instance, out var cs) || cs == null) return;
                if (!cs.Drivable) return;

                if (StealthExemption.IsExempt(__instance)) return;

                // The animal's alert follows its tracks on every AI tick, target or not.
                AlertDriver.DriveFromTracks(cs, Time.time);

                Character tgt = __instance.m_target;
                if (tgt == null) return;

                // Player-path filter: AnimalAI.m_target accepts any Character; we only
                // intervene when the target is a Player.
                if (!(tgt is Player p)) return;

                // Id 0 means the player could not be resolved, so vanilla's target is kept.
                long id = PlayerRegistry.IdOf(p);
                if (id == 0L) return;

                TrackTable tt = cs.Tracks;
                if (tt == null || !tt.TryGet(id, out int idx)) return;
                ref Track t = ref tt.At(idx);

                // Never cleared before SoM has measured it.
                if (t.LastEvalTime <= 0f) return;

                // Last measurement is too old to act on; vanilla keeps the target.
                if (Time.time - t.LastEvalTime > Budget.AnswerExpirySeconds) { Declined++; return; }

                // Any current sense, detection or raised rung → vanilla's target stands.
                if (t.CanSee || t.CanHear)          { Declined++; return; }
                if (t.Detection > 0f)               { Declined++; return; }
                // Suspicious and below can be cleared; Alerted and above keep vanilla's target.
                if (t.State > VanillaAlertness.Suspicious) { Declined++; return; }

                __instance.m_target = null;
                TargetsCleared++;
                // ZDOID.None marks the new target as empty in the log.
                StealthDebugger.LogTargetChange(__instance, ZDOID.None);
            }
            catch (Exception ex) { Runtime.ReportFault("P_AnimalAI_UpdateAI", ex); }
        }

        internal static void Clear()
        {
            TargetsCleared = 0L;
            Declined       = 0L;
        }

        internal static string DebugSummary()
        {
            return string.Format("[SoM][AnimalAI] targets cleared={0} declined={1}",
                TargetsCleared, Declined);
        }
    }
}
