/*
 * Turns the flee result already on the decision and the track's alertness state into a movement
 * directive, a search target and radius, and the search and give-up flags. It reads decision.Flee,
 * so it must run after FleeEvaluator, which is the order StealthBrain uses. A flee overrides every
 * state and heads for the flee target at a full run. Suspicious creatures walk toward the last
 * known position at the configured search speed, Alerted ones that no longer sense the target run
 * there, and every other case leaves the creature at zero direction and speed.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Computes the directional output of a creature based on the alertness
    /// and the flee pipeline.
    /// </summary>
    public static class MovementEvaluator
    {
        public const float SuspiciousSearchRadius = 10.0f;
        public const float AlertedSearchRadius = 15.0f;
        public const float AlertedSearchSpeed = 1.0f;

        /// <summary>
        /// Guards the flee division, so a flee target at the creature's own position yields a zero
        /// direction instead of dividing by a near-zero length.
        /// </summary>
        private const float DirectionEpsilon = 0.0001f;

        /// <summary>
        /// Evaluates movement directives for the current frame.
        /// </summary>
        /// <param name="cs">Pooled creature state.</param>
        /// <param name="p">Snapshotted player.</param>
        /// <param name="dir">Directives.</param>
        /// <param name="trk">Track.</param>
        /// <param name="cfg">Active tuning. May be null.</param>
        /// <param name="decision">Decision to populate.</param>
        public static void EvaluateMovement(CreatureState cs, in PlayerProfile p, in Directives dir, ref Track trk, StealthConfigModel cfg, StealthDecision decision)
        {
            if (decision == null) return;

            // The directive is reset before the alive check, so a dead or missing creature ends
            // with a zeroed directive. Its search and give-up flags are then left untouched.
            decision.Movement = new MovementDirective();

            if (cs == null || !cs.Alive) return;
            if (cfg == null) cfg = SOMConfig.Active;

            Vector3 selfPos = cs.Tf.position;

            VanillaAlertness state = trk.State;
            // A remembered position counts only while it is fresher than SearchDuration. With a
            // SearchDuration of 20, a target last seen 25 seconds ago gives hasTarget false and no
            // search.
            bool hasTarget = trk.HasEverSeen && trk.TimeSinceSeen < cfg.SearchDuration;

            // A flee wins over every alertness state, including Engaged.
            if (decision.Flee.ShouldFlee)
            {
                Vector3 toFlee = decision.Flee.FleeTarget - selfPos;
                float mag = toFlee.magnitude;
                decision.Movement.Direction = mag > DirectionEpsilon ? toFlee / mag : Vector3.zero;
                decision.Movement.Speed = 1f;
                decision.Movement.ShouldRun = true;
                decision.Movement.Strategy = MovementStrategy.AwayFromPlayer;
            }
            else
            {
                // There is no default case, so any state not listed keeps the zeroed directive
                // from the reset above.
                switch (state)
                {
                    case VanillaAlertness.Unaware:
                        decision.Movement.Direction = Vector3.zero;
                        decision.Movement.Speed = 0f;
                        decision.Movement.ShouldRun = false;
                        decision.Movement.Strategy = MovementStrategy.None;
                        break;

                    case VanillaAlertness.Suspicious:
                        if (hasTarget)
                        {
                            // normalized returns a zero vector when the creature already stands on
                            // the last known position.
                            Vector3 toTarget = (trk.LastKnownPosition - selfPos).normalized;
                            decision.Movement.Direction = toTarget;
                            decision.Movement.Speed = cfg.SearchSpeedFactor;
                            decision.Movement.ShouldRun = false;
                            decision.Movement.Strategy = MovementStrategy.TowardLastSeen;
                            decision.SearchTarget = trk.LastKnownPosition;
                            // The Suspicious search radius of 10 is narrower than the Alerted
                            // radius of 15.
                            decision.SearchRadius = SuspiciousSearchRadius;
                        }
                        else
                        {
                            decision.Movement.Direction = Vector3.zero;
                            decision.Movement.Speed = 0f;
                            decision.Movement.ShouldRun = false;
                            decision.Movement.Strategy = MovementStrategy.None;
                        }
                        break;

                    case VanillaAlertness.Alerted:
                        {
                            // Target sensed: no directed movement from here.
                            if (trk.CanSense)
                            {
                                // An Alerted creature that senses the target gets no movement
                                // here, and DetermineAction then recommends Pursue.
                                decision.Movement.Direction = Vector3.zero;
                                decision.Movement.Speed = 0f;
                                decision.Movement.ShouldRun = false;
                                decision.Movement.Strategy = MovementStrategy.None;
                            }
                            else if (hasTarget)
                            {
                                Vector3 toTarget = (trk.LastKnownPosition - selfPos).normalized;
                                decision.Movement.Direction = toTarget;
                                // Alerted search runs at speed 1, while Suspicious search walks at
                                // the configured factor.
                                decision.Movement.Speed = AlertedSearchSpeed;
                                decision.Movement.ShouldRun = true;
                                decision.Movement.Strategy = MovementStrategy.TowardLastSeen;
                                decision.SearchTarget = trk.LastKnownPosition;
                                decision.SearchRadius = AlertedSearchRadius;
                            }
                            else
                            {
                                decision.Movement.Direction = Vector3.zero;
                                decision.Movement.Speed = 0f;
                                decision.Movement.ShouldRun = false;
                                decision.Movement.Strategy = MovementStrategy.None;
                            }
                            break;
                        }

                    case VanillaAlertness.Engaged:
                        // Engaged creatures get no directed movement from this method, and
                        // DetermineAction recommends Attack.
                        decision.Movement.Direction = Vector3.zero;
                        decision.Movement.Speed = 0f;
                        decision.Movement.ShouldRun = false;
                        decision.Movement.Strategy = MovementStrategy.None;
                        break;
                }
            }

            // Set whatever movement case ran, so Suspicious creatures without a live target, and
            // Alerted ones that still sense it, do not search.
            decision.ShouldSearch =
                (state == VanillaAlertness.Suspicious || (state == VanillaAlertness.Alerted && !trk.CanSense))
                && hasTarget;

            // The comparison is strict, and the flag is set even during a flee. DetermineAction
            // checks the flee first, so a fleeing creature is not made Idle by it.
            decision.ShouldGiveUp = trk.TimeSinceSeen > dir.GiveUpTime(cfg.GiveUpTime);

            // The debug fields copy the final directive after the flee or state selection.
            decision.Debug.SuggestedDirection = decision.Movement.Direction;
            decision.Debug.SuggestedSpeed = decision.Movement.Speed;
            decision.Debug.Strategy = decision.Movement.Strategy;
        }
    }
}
