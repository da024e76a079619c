/*
 * Cancels a creature's attack on a player whose SoM track is measured, trustworthy and still below
 * Alerted; in every other case, including an exception, vanilla's StartAttack runs.
 */
using HarmonyLib;
using System;

namespace ShadowsOfMidgard
{
    [HarmonyPatch(typeof(Humanoid), "StartAttack", new Type[] { typeof(Character), typeof(bool) })]
    static class P_Humanoid_StartAttack
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Low)]
        static bool Prefix(Humanoid __instance, bool __runOriginal)
        {
            // Another prefix has already cancelled the attack, so it stays cancelled.
            if (!__runOriginal) return false;
            try
            {
                if (!Runtime.Perceiving) return true;
                if (__instance == null) return true;
                if (__instance.IsPlayer()) return true;

                if (!CreatureRegistry.TryGet(__instance, out var creature) || creature == null) return true;
                if (!creature.Drivable) return true;

                if (creature.IsExempt || StealthExemption.IsExempt(creature.Ai)) return true;
                if (__instance.IsDead() || __instance.IsTamed()) return true;

                MonsterAI monster = creature.Monster;
                if (monster == null) return true;

                // The target is read from MonsterAI, not from the method's arguments, and only
                // player targets are gated.
                Character target = monster.GetTargetCreature();
                if (target == null || !target.IsPlayer()) return true;

                long id = PlayerRegistry.IdOf(target as Player);
                if (id == 0) return true;

                TrackTable tt = creature.Tracks;
                if (tt == null || !tt.TryGet(id, out int idx)) return true;

                ref Track track = ref tt.At(idx);
                // An unmeasured or untrustworthy track gives no basis for blocking, so the attack
                // goes ahead.
                if (!SenseGate.Measured(in track)) return true;
                if (!Budget.PositiveIsTrustworthy(in track, UnityEngine.Time.time)) return true;
                // Alerted or above: vanilla attacks as usual.
                if (track.State >= VanillaAlertness.Alerted) return true;

                StealthDebugger.LogCombatBlock(creature.Creature, "track below Alerted");
                // Returning false skips vanilla's StartAttack for this call only.
                return false;
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("P_Humanoid_StartAttack", ex);
                return true;
            }
        }
    }
}
