using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Per-creature packet memory used by <see cref="GroupEvaluator"/> to
    /// throttle "call for help" emissions.
    /// </summary>
    public struct GroupMemory
    {
        public float NextAllyCallTime;

        /// <summary>Cached neighbour count from the last bulk census.</summary>
        public int NearbyAllyCount;

        /// <summary>Time of the last census; not positive = never stamped.</summary>
        public float CensusTime;

        /// <summary>Maximum census age (seconds).</summary>
        public const float CensusMaxAge = 3f;

        /// <summary>
        /// True iff the neighbour count was stamped within
        /// <see cref="CensusMaxAge"/>.
        /// </summary>
        public bool CensusIsCurrent(float now)
        {
            // CensusTime of zero or less means never stamped, so a census taken at sim time 0 also
            // counts as stale.
            if (CensusTime <= 0f) return false;
            float dt = now - CensusTime;
            // A negative dt, from a clock reset, also counts as stale.
            return dt >= 0f && dt < CensusMaxAge;
        }

        /// <summary>Store a bulk census result; <paramref name="now"/> is the
        /// sim-frame clock.</summary>
        public void SetCensus(int nearbyAllies, float now)
        {
            // Negative counts are stored as zero.
            NearbyAllyCount = nearbyAllies > 0 ? nearbyAllies : 0;
            CensusTime = now;
        }
    }

    /// <summary>
    /// Group-behaviour directive evaluation: <c>call for help</c>, coordinated
    /// attack hints, and alert radii when the creature is in a fight.
    /// </summary>
    public static class GroupEvaluator
    {
        /// <summary>
        /// Same value as StealthBrain.NearbyAllyRadius; keep the two in step.
        /// </summary>
        public const float NEARBY_ALLY_RADIUS = 30f;
        public const float ALLY_CALL_COOLDOWN = 3f;
        /// <summary>
        /// The Alerted stage waits 3 × 1.5 = 4.5 s between calls; the Engaged stage waits 3 s.
        /// </summary>
        public const float AlertedCooldownMultiplier = 1.5f;
        public const int MinAlliesForCoordinatedAttack = 2;
        public const int MinAlliesForAlertedCall = 1;

        /// <summary>
        /// Fills <c>decision.GroupBehavior</c> from the cached neighbour count.
        /// <paramref name="now"/> is the sim-frame clock (cooldowns are sim time).
        /// </summary>
        /// <param name="mem">Per-creature packet memory (mutated for cooldown).</param>
        public static void EvaluateGroupBehavior(
            CreatureState cs,
            in PlayerProfile p,
            in Directives dir,
            ref Track trk,
            StealthConfigModel cfg,
            StealthDecision decision,
            ref GroupMemory mem,
            float now)
        {
            if (decision == null) return;

            decision.GroupBehavior = new GroupBehavior();

            // A stale census counts as no allies, so no call is made until a fresh count is
            // stored.
            int neighbors = mem.CensusIsCurrent(now) ? mem.NearbyAllyCount : 0;
            bool inGroup = neighbors > 0;

            VanillaAlertness state = trk.State;
            // NextAllyCallTime starts at 0, so the first call is ready at once.
            bool cooldownReady = now >= mem.NextAllyCallTime;

            if (state == VanillaAlertness.Engaged && inGroup)
            {
                if (cooldownReady)
                {
                    decision.GroupBehavior.CallForHelp = true;
                    decision.GroupBehavior.AlertRadius = NEARBY_ALLY_RADIUS;
                    decision.GroupBehavior.CoordinatedAttack = neighbors >= MinAlliesForCoordinatedAttack;
                    decision.GroupBehavior.MinAlliesForGroupAction = MinAlliesForCoordinatedAttack;
                    // The cooldown is stamped only when a call is actually emitted.
                    mem.NextAllyCallTime = now + ALLY_CALL_COOLDOWN;
                }
            }
            else if (state == VanillaAlertness.Alerted && inGroup)
            {
                // Alerted-stage calls are weaker; only emit when at
                // least MinAlliesForAlertedCall ally is reachable.
                if (cooldownReady && neighbors >= MinAlliesForAlertedCall)
                {
                    decision.GroupBehavior.CallForHelp = true;
                    decision.GroupBehavior.AlertRadius = NEARBY_ALLY_RADIUS;
                    decision.GroupBehavior.CoordinatedAttack = false;
                    decision.GroupBehavior.MinAlliesForGroupAction = MinAlliesForAlertedCall;
                    mem.NextAllyCallTime = now + (ALLY_CALL_COOLDOWN * AlertedCooldownMultiplier);
                }
            }
            else
            {
                // Unaware, Suspicious, or lone creatures leave radius and group fields at their
                // defaults.
                decision.GroupBehavior.CallForHelp = false;
            }

            decision.Debug.NearbyAlliesCount = neighbors;
            decision.Debug.ShouldCallForHelp = decision.GroupBehavior.CallForHelp;
            decision.Debug.AlertRadius = decision.GroupBehavior.AlertRadius;
        }
    }
}
