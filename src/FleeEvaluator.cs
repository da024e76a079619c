/*
 * Decides whether a living creature at Alerted or higher should run from the player because of low
 * health, and writes the flee directive, its confidence and debug health values onto the decision.
 * Below a quarter health the creature always flees. Below half health it flees only if a single
 * random roll, stored on the Track and reused afterwards, passed. The flee target lies a fixed
 * distance straight away from the threat. Bosses and creatures carrying the BlightedSubBoss
 * component are excluded through IsFleePermitted, and HealthFraction turns unreadable health into
 * 1 so such creatures read as unhurt.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Health-driven flee / retreat evaluation. Holds the health thresholds
    /// and the retreat constants in one place.
    /// </summary>
    public static class FleeEvaluator
    {
        public const float STRATEGIC_RETREAT_DISTANCE = 50f;
        public const float HEALTH_CRITICAL_THRESHOLD = 0.25f;
        public const float HEALTH_LOW_THRESHOLD = 0.50f;

        public const float CriticalReturnWaitTime = 15.0f;
        public const float StrategicReturnWaitTime = 8.0f;

        public const float CriticalFleeConfidence = 0.95f;
        public const float StrategicConfidenceMax = 0.70f;

        /// <summary>
        /// Evaluates whether the creature should flee / strategically retreat.
        /// </summary>
        /// <param name="cs">Pooled creature state.</param>
        /// <param name="p">Snapshotted player.</param>
        /// <param name="dir">Directives.</param>
        /// <param name="trk">Track (for the cached strategic-retreat roll).</param>
        /// <param name="cfg">Active tuning.</param>
        /// <param name="decision">Decision to populate.</param>
        /// <returns>True iff the creature should flee this evaluation.</returns>
        public static bool EvaluateFleeing(CreatureState cs, in PlayerProfile p, in Directives dir, ref Track trk, StealthConfigModel cfg, StealthDecision decision)
        {
            // A fresh directive is written to the decision even when no branch fires, so a flee
            // result from an earlier evaluation never lingers.
            FleeDirective flee = new FleeDirective();
            float confidence = 0f;

            // These are nullable so the debug output shows no health at all when the gate below
            // skips the creature.
            float? selfHp = null;
            float? playerHp = null;

            if (cs != null && cs.Alive && trk.State >= VanillaAlertness.Alerted)
            {
                float selfHealth = HealthFraction(cs.Creature);
                selfHp = selfHealth;

                playerHp = HealthFraction(p != null ? p.Player : null);

                if (selfHealth < HEALTH_LOW_THRESHOLD && IsFleePermitted(cs.Creature))
                {
                    if (selfHealth < HEALTH_CRITICAL_THRESHOLD)
                    {
                        flee.ShouldFlee = true;
                        flee.Reason = FleeReason.HealthCritical;
                        flee.HealthThreshold = HEALTH_CRITICAL_THRESHOLD;
                        flee.IsStrategicRetreat = true;
                        flee.ReturnWaitTime = CriticalReturnWaitTime;
                        confidence = CriticalFleeConfidence;
                    }
                    else if (selfHealth < HEALTH_LOW_THRESHOLD)
                    {
                        // Strategic retreat: probabilistic chance, scaled by health.
                        float healthFactor = selfHealth / HEALTH_LOW_THRESHOLD;
                        // The chance falls linearly from 0.35 at health 0.25 to 0 at health 0.5.
                        // For health 0.3, healthFactor is 0.6 and the chance is 0.7 * 0.4 = 0.28.
                        float strategicChance =
                            Mathf.Lerp(StrategicConfidenceMax, 0f, healthFactor);

                        // The roll is made once per track and nothing here clears FleeRolled, so
                        // the outcome stays fixed while changing health keeps changing the
                        // reported confidence.
                        if (!trk.FleeRolled)
                        {
                            trk.FleeRolled = true;
                            // The comparison is strict, so a chance of 0 never passes.
                            trk.FleeRollPassed = strategicChance > UnityEngine.Random.value;
                        }

                        if (trk.FleeRollPassed)
                        {
                            flee.ShouldFlee = true;
                            flee.Reason = FleeReason.StrategicRetreat;
                            flee.HealthThreshold = HEALTH_LOW_THRESHOLD;
                            flee.IsStrategicRetreat = true;
                            flee.ReturnWaitTime = StrategicReturnWaitTime;
                            confidence = strategicChance;
                        }
                    }
                }

                if (flee.ShouldFlee)
                {
                    Vector3 selfPos = cs.Tf.position;
                    // Falls back to the last known position, then to the creature's own position.
                    // In that last case away is a zero vector and FleeTarget equals selfPos, which
                    // MovementEvaluator turns into a zero direction.
                    Vector3 threatPos = p != null && p.PoseValid
                        ? p.Position
                        : trk.HasEverSeen ? trk.LastKnownPosition : selfPos;

                    Vector3 away = (selfPos - threatPos).normalized;
                    flee.FleeTarget = selfPos + away * STRATEGIC_RETREAT_DISTANCE;
                }
            }

            if (decision != null)
            {
                decision.Flee = flee;
                decision.FleeConfidence = confidence;
                decision.Debug.FleeReason = flee.Reason;
                decision.Debug.FleeThreshold = flee.HealthThreshold;
                decision.Debug.IsStrategicRetreat = flee.IsStrategicRetreat;
                decision.Debug.SelfHealthPercent = selfHp;
                decision.Debug.PlayerHealthPercent = playerHp;
            }

            return flee.ShouldFlee;
        }

        /// <summary>
        /// Returns <c>false</c> for creatures that never flee: bosses
        /// (<c>m_boss == true</c>) and the blighted sub-boss, so they keep
        /// fighting at any health.
        /// </summary>
        public static bool IsFleePermitted(Character c)
        {
            if (c == null) return false;
            if (c.m_boss) return false;
            if (c.GetComponent("BlightedSubBoss") != null) return false;
            return true;
        }

        /// <summary>
        /// NaN-tolerant health fraction; 1 when the health cannot be read.
        /// </summary>
        public static float HealthFraction(Character c)
        {
            // Health exactly at a threshold is not below it: 30 of 120 gives 0.25, which takes the
            // strategic branch with a 0.35 chance rather than the critical one. Clamp01 keeps
            // overheal at 1 and negative health at 0.
            if (c == null) return 1f;
            if (c.m_nview == null) return 1f;
            float max = c.GetMaxHealth();
            if (max <= 0f || float.IsNaN(max)) return 1f;
            float h = c.GetHealth();
            if (float.IsNaN(h)) return 1f;
            return Mathf.Clamp01(h / max);
        }
    }
}
