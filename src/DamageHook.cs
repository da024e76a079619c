using System;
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

            // The lambda captures ai, so OnHurt looks up the current registry entry at each hit
            // rather than holding cs.
            creature.m_onDamaged += (dmg, attacker) => OnHurt(ai, attacker);
            cs.DamageHooked = true;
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
                if ((int)track.State <= (int)VanillaAlertness.Suspicious && creature.GetHealth() <= 0f)
                    StealthMetrics.NoteUndetectedKill(id);

                StealthConfigModel cfg = SOMConfig.Active;
                // When no config is active, 0.75 is used as the engaged threshold.
                float engaged = cfg != null ? cfg.EngagedThreshold : 0.75f;
                // Detection is only raised, never lowered, when already above the threshold.
                if (track.Detection < engaged) track.Detection = engaged;
                if ((int)track.State < (int)VanillaAlertness.Engaged)
                    track.EnterState(VanillaAlertness.Engaged);

                track.LastKnownPosition = attacker.transform.position;
                track.TimeSinceSeen = 0f;
                track.LastSeenTime = now;
            }
            catch (Exception ex) { Runtime.ReportFault("DamageHook.OnHurt", ex); }
        }
    }
}
