using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // Hooks each creature's damage callback: a player that hurts a creature is engaged at
    // once, and a kill by a player the creature had not noticed is counted.
    static class DamageHook
    {
        internal static void Subscribe(CreatureState cs)
        {
            // DamageHooked prevents a second subscription, which would run OnHurt twice for each
            // hit.
            if (cs == null || cs.DamageHooked) return;
            if (!VanillaBind.DamageHookAvailable) return;

            Character creature = cs.Creature;
            if (creature == null) return;
            BaseAI ai = cs.Ai;
            if (ai == null) return;

            Hook(creature, ai);
            cs.DamageHooked = true;
        }

        /// <summary>
        /// Kept out of line so that a missing m_onDamaged member fails when this method is
        /// compiled, which DamageHookAvailable prevents, and not when Subscribe itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Hook(Character creature, BaseAI ai)
        {
            // The lambda captures ai, so OnHurt looks up the current registry entry at each hit
            // rather than holding cs.
            creature.m_onDamaged += (dmg, attacker) => OnHurt(ai, attacker);
        }

        static void OnHurt(BaseAI ai, Character attacker)
        {
            try
            {
                if (!Runtime.Perceiving) return;
                if (ai == null || attacker == null) return;
                if (!attacker.IsPlayer()) return;

                if (!CreatureRegistry.TryGet(ai, out var cs) || cs == null) return;
                if (cs.IsExempt || StealthExemption.IsExempt(ai)) return;

                Character creature = cs.Creature;
                if (creature == null || creature.IsDead() || creature.IsTamed()) return;
                // Only the owner changes tracks, because only the owner publishes them.
                if (!cs.IsOwner) return;

                TrackTable tt = cs.Tracks;
                if (tt == null) return;

                long id = PlayerRegistry.IdOf(attacker as Player);
                if (id == 0L) return;

                float now = Time.time;
                ref Track track = ref tt.GetOrAdd(id, now);

                // Checked before the track is raised below, so it sees the rung from before the
                // hit; a kill needs health at or below 0.
                if (track.State <= VanillaAlertness.Suspicious && creature.GetHealth() <= 0f)
                    StealthMetrics.NoteUndetectedKill(id);

                StealthConfigModel cfg = SOMConfig.Active;
                // When no config is active, 0.75 is used as the engaged threshold.
                float engaged = cfg != null ? cfg.EngagedThreshold : 0.75f;
                Track before = track;
                track.RaiseTo(VanillaAlertness.Engaged, engaged, attacker.transform.position, now);
                // The rise happens between evaluations, so it is counted here; a killing blow counts
                // only as the kill above.
                if (creature.GetHealth() > 0f)
                    StealthMetrics.NoteEdges(id, before.CanSee, before.CanHear, before.State, ref track);
            }
            catch (Exception ex) { Runtime.ReportFault("DamageHook.OnHurt", ex); }
        }
    }
}
