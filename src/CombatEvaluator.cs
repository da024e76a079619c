using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Combat evaluator. Maps the engaged / alerted / suspicious track state onto the combat
    /// directive. Movement is not decided here.
    /// </summary>
    public static class CombatEvaluator
    {
        public const float HEALTH_CRITICAL_THRESHOLD = 0.25f;
        public const float HEALTH_LOW_THRESHOLD = 0.5f;

        public const float EngagedAttackRange = 2.5f;
        public const float AlertedAttackRange = 3f;

        private const float EngagedAggression = 1f;
        private const float AlertedAggression = 0.7f;
        private const float SuspiciousAggression = 0.3f;

        public static void EvaluateCombat(CreatureState cs, in PlayerProfile p, in Directives dir, ref Track trk, StealthConfigModel cfg, StealthDecision decision)
        {
            // Overload without a health reading: derive it from the creature itself.
            EvaluateCombat(cs, p, dir, ref trk, cfg, decision, SelfHealthPercent(cs));
        }

        /// <summary>
        /// <paramref name="selfHealthPercent"/> is consumed only on the Engaged row, where a
        /// wounded creature favours defense.
        /// </summary>
        public static void EvaluateCombat(CreatureState cs, in PlayerProfile p, in Directives dir, ref Track trk, StealthConfigModel cfg, StealthDecision decision, float selfHealthPercent)
        {
            // A null decision leaves nothing to write, so the call does nothing.
            if (decision == null) return;
            // Overwrite, never accumulate.
            decision.Combat = default;

            // Only the track state is read; the profile, directives and config play no part in the
            // result.
            VanillaAlertness state = trk.State;

            // A fleeing creature fails the Engaged and Alerted rows. If it is Engaged or Alerted
            // it falls to the final else and gets no attack or pursuit.
            if (state == VanillaAlertness.Engaged && !decision.Flee.ShouldFlee)
            {
                decision.Combat.ShouldAttack = true;
                decision.Combat.OptimalAttackRange = EngagedAttackRange;
                decision.Combat.ShouldKeepDistance = false;
                decision.Combat.AggressionLevel = EngagedAggression;
                // With the 0.5 threshold, a creature at 40% health defends and one at exactly 50%
                // does not.
                decision.Combat.FavorDefense = selfHealthPercent < HEALTH_LOW_THRESHOLD;
                decision.Combat.DamageThreshold = HEALTH_CRITICAL_THRESHOLD;
                decision.TargetPriority = TargetPriority.Immediate;
                decision.ShouldPursue = true;
            }
            else if (state == VanillaAlertness.Alerted && !decision.Flee.ShouldFlee)
            {
                decision.Combat.ShouldAttack = true;
                decision.Combat.OptimalAttackRange = AlertedAttackRange;
                decision.Combat.ShouldKeepDistance = true;
                decision.Combat.AggressionLevel = AlertedAggression;
                decision.Combat.FavorDefense = true;
                decision.Combat.DamageThreshold = HEALTH_LOW_THRESHOLD;
                decision.TargetPriority = TargetPriority.Confirmed;
                decision.ShouldPursue = true;
            }
            else if (state == VanillaAlertness.Suspicious)
            {
                // The Suspicious row is reached whether or not the creature flees, and it leaves
                // the attack range at 0 from the reset above.
                decision.Combat.ShouldAttack = false;
                decision.Combat.AggressionLevel = SuspiciousAggression;
                decision.Combat.FavorDefense = false;
                decision.TargetPriority = TargetPriority.Secondary;
                decision.ShouldPursue = false;
            }
            else
            {
                decision.Combat.ShouldAttack = false;
                decision.Combat.AggressionLevel = 0f;
                decision.Combat.FavorDefense = false;
                decision.TargetPriority = TargetPriority.None;
                decision.ShouldPursue = false;
            }

            // This mirrors the value chosen above, so the debug aggression always equals the
            // directive's, including 0 on the fallback row.
            decision.Debug.AggressionLevel = decision.Combat.AggressionLevel;
        }

        /// <summary>
        /// <paramref name="cs"/>'s own health as a fraction of its maximum, clamped to [0, 1];
        /// 1 (full) when the creature is missing, dead, or its health cannot be read.
        /// </summary>
        public static float SelfHealthPercent(CreatureState cs)
        {
            // A missing or dead creature reports full health, so it never triggers FavorDefense.
            if (cs == null || !cs.Alive)
            {
                return 1f;
            }

            Character me = cs.Creature;
            float max = me.GetMaxHealth();
            // A zero, negative or NaN maximum would make the division meaningless, so full health
            // is assumed.
            if (max <= 0f || float.IsNaN(max)) { return 1f; }

            float health = me.GetHealth();
            if (float.IsNaN(health)) { return 1f; }

            // Clamping keeps health above the maximum at 1 and negative health at 0; for example
            // 30 of 120 gives 0.25.
            return Mathf.Clamp01(health / max);
        }
    }
}
