using System;

using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Stealth AI orchestrator. Runs the evaluator pipelines in a fixed order
    /// and composes their outputs into a single decision:
    ///
    /// PlayerProfile (p)   ----+--> Perception.Evaluate
    ///                         |       <- CreatureState (cs.Tf.position)
    ///                         |       <- Track (trk.LastKnownPosition, .Detection)
    ///                         v
    ///                    Track, StealthState
    ///                         |
    ///                         +--> StateEvaluator.EvaluateStateTransitions
    ///                         +--> FleeEvaluator.EvaluateFleeing
    ///                         +--> MovementEvaluator.EvaluateMovement
    ///                         +--> CombatEvaluator.EvaluateCombat
    ///                         +--> GroupEvaluator.EvaluateGroupBehavior
    /// </summary>
    public static class StealthBrain
    {
        /// <summary>
        /// Mirrors the GroupEvaluator constants; the brain itself does not read them.
        /// </summary>
        public const float NearbyAllyRadius = 30.0f;
        public const float AllyCallCooldown = 3.0f;
        public const float AlertedAllyCallCooldownMul = 1.5f;
        /// <summary>
        /// Maximum per-evaluation real-time delta. Anything above this is clamped
        /// to avoid spurious Detection accumulation after a long hitch.
        /// </summary>
        public const float MaxEvalTimestep = 0.5f;

        /// <summary>
        /// Convenience overload for callers that have no group census: forwards
        /// with no nearby allies and no group membership.
        /// </summary>
        public static bool Evaluate(CreatureState cs, ref Track trk, in PlayerProfile p, in Directives dir, float dt, float now, StealthDecision decision)
            => Evaluate(cs, ref trk, in p, in dir, dt, now, 0, false, decision);

        /// <summary>
        /// Main entry. Each call evaluates pipelines in a fixed
        /// order and writes the result onto <paramref name="decision"/>.
        /// </summary>
        /// <param name="cs">Pooled creature state.</param>
        /// <param name="trk">Per-creature mutable memory.</param>
        /// <param name="p">Snapshotted player.</param>
        /// <param name="dir">Per-actor directives.</param>
        /// <param name="dt">Real seconds since this creature's last eval.</param>
        /// <param name="now">Current sim time.</param>
        /// <param name="nearbyAllies">Count of nearby same-team creatures.</param>
        /// <param name="inGroup">True iff the creature belongs to a group.</param>
        /// <param name="decision">Decision to populate; mutated in place.</param>
        /// <returns>True iff the evaluation produced a usable decision; false on
        /// early-exit (perception off, exempt directive, no usable creature,
        /// sleeping, other target, etc.). On false, <paramref name="decision"/>
        /// is left in a reset state so callers can simply not consume it.</returns>
        public static bool Evaluate(
            CreatureState cs,
            ref Track trk,
            in PlayerProfile p,
            in Directives dir,
            float dt,
            float now,
            int nearbyAllies,
            bool inGroup,
            StealthDecision decision)
        {
            if (decision == null) return false;
            // Reset runs before any early return, so a false result always leaves a clean
            // decision.
            decision.Reset();

            try
            {
                if (!Runtime.Perceiving) return false;
                // Checked before cs.Creature and cs.Ai are used without a null test.
                if (cs == null || !cs.Drivable) return false;
                if (dir.Exempt) return false;
                if (p == null) return false;

                Character self = cs.Creature;
                BaseAI ai = cs.Ai;
                if (self.IsDead()) return false;
                if (ai.IsSleeping())
                {
                    // A sleeping creature loses its senses, so a stale sight or hearing flag does
                    // not carry over after it wakes.
                    trk.CanSee = false;
                    trk.CanHear = false;
                    trk.HadLos = false;
                    return false;
                }
                // Id 0 means no player is tracked; a track bound to another player is left for
                // that player's evaluation.
                if (trk.PlayerId == 0L || trk.PlayerId != p.PlayerId) return false;

                if (float.IsNaN(dt) || dt < 0f) dt = 0f;
                else if (dt > MaxEvalTimestep) dt = MaxEvalTimestep;

                PerceptionResult perception = Perception.Evaluate(cs, in p, in dir, ref trk, dt, now);
                decision.CanSee = trk.CanSee;
                decision.CanHear = trk.CanHear;
                decision.CanSense = trk.CanSense;
                decision.SensingConfidence = trk.SensingConfidence;
                decision.DetectionLevel = trk.Detection;

                decision.Debug.Visibility = p.Visibility;
                decision.Debug.Noise = p.Noise;
                decision.Debug.Hiding = p.Hiding;
                decision.Debug.Camo = p.Camo;
                decision.Debug.CanSee = decision.CanSee;
                decision.Debug.CanHear = decision.CanHear;
                decision.Debug.CanSense = decision.CanSense;

                BrainInput bi;
                // Every evaluator receives this config, not one held by the caller.
                bi.Cfg = SOMConfig.Active;
                bi.Dt = dt;
                bi.Now = now;
                bi.SelfHealth = HealthFraction(self);
                bi.TargetHealth = HealthFraction(p.Player);
                // With no valid pose and no perception distance, the distance is float.MaxValue,
                // so any range check reads the player as out of reach.
                bi.Distance = perception.Evaluated
                    ? perception.Distance
                    : (p.PoseValid ? Vector3.Distance(cs.Tf.position, p.Position) : float.MaxValue);
                bi.NearbyAllies = nearbyAllies > 0 ? nearbyAllies : 0;
                bi.InGroup = inGroup;

                decision.Debug.SelfHealthPercent = bi.SelfHealth;
                decision.Debug.PlayerHealthPercent = bi.TargetHealth;
                decision.Debug.NearbyAlliesCount = bi.NearbyAllies;

                StateEvaluator.EvaluateStateTransitions(cs, in p, in dir, ref trk, bi.Cfg, decision, bi.Dt);

                // Force-alert re-applied so the later evaluators see the gated
                // detection.
                Perception.ApplyForceAlert(ref trk, in dir);

                decision.State = trk.State;
                decision.Debug.State = trk.State;
                decision.Debug.DetectionLevel = trk.Detection;

                // Order matters: movement reads decision.Flee, and DetermineAction reads the
                // output of every evaluator.
                FleeEvaluator.EvaluateFleeing(cs, in p, in dir, ref trk, bi.Cfg, decision);
                MovementEvaluator.EvaluateMovement(cs, in p, in dir, ref trk, bi.Cfg, decision);
                CombatEvaluator.EvaluateCombat(cs, in p, in dir, ref trk, bi.Cfg, decision);
                // cs.Group is passed by ref so the call cooldown stamp persists on the pooled
                // state.
                GroupEvaluator.EvaluateGroupBehavior(cs, in p, in dir, ref trk, bi.Cfg, decision, ref cs.Group, bi.Now);

                DetermineAction(decision);
                FinalizeDecision(ref trk, in bi, decision);

                StealthDebugger.LogCombat(
                    self,
                    decision.Combat.ShouldAttack,
                    decision.Combat.AggressionLevel,
                    decision.Combat.FavorDefense);

                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("StealthBrain.Evaluate", ex);
                decision.Reset();
                return false;
            }
        }

        /// <summary>
        /// Combines the independent evaluator outputs into a single
        /// <c>RecommendedAction</c>. Order of precedence (highest first):
        ///   1. Flee                                     -> AIBehaviorAction.StrategicRetreat / Flee
        ///   2. Give up, or state Unaware                -> AIBehaviorAction.Idle
        ///   3. State Suspicious                         -> AIBehaviorAction.Search / Investigate
        ///   4. State Alerted, target sensed             -> AIBehaviorAction.Pursue
        ///   5. State Alerted, target not sensed         -> AIBehaviorAction.Search
        ///   6. State Engaged                            -> AIBehaviorAction.Attack
        ///   7. Default                                  -> AIBehaviorAction.Idle
        /// </summary>
        /// <remarks>
        /// A creature below Alerted has no genuine threat, so its call for help
        /// is suppressed: the flag, radius and group hints are cleared. The
        /// throttle stamp <c>cs.Group.NextAllyCallTime</c> is left intact.
        /// </remarks>
        private static void DetermineAction(StealthDecision d)
        {
            AIBehaviorAction chosen;

            if (d.Flee.ShouldFlee)
            {
                // Critical flees also set IsStrategicRetreat, so with the shown FleeEvaluator this
                // branch yields StrategicRetreat.
                chosen = d.Flee.IsStrategicRetreat ? AIBehaviorAction.StrategicRetreat : AIBehaviorAction.Flee;
            }
            else if (d.ShouldGiveUp || d.State == VanillaAlertness.Unaware)
            {
                chosen = AIBehaviorAction.Idle;
            }
            else if (d.State == VanillaAlertness.Suspicious)
            {
                chosen = d.ShouldSearch ? AIBehaviorAction.Search : AIBehaviorAction.Investigate;
            }
            else if (d.State == VanillaAlertness.Alerted)
            {
                chosen = d.CanSense ? AIBehaviorAction.Pursue : AIBehaviorAction.Search;
            }
            else if (d.State == VanillaAlertness.Engaged)
            {
                chosen = AIBehaviorAction.Attack;
            }
            else
            {
                chosen = AIBehaviorAction.Idle;
            }
            d.RecommendedAction = chosen;

            // Only an Alerted-or-above track is a genuine threat.
            if (d.GroupBehavior.CallForHelp && d.State < VanillaAlertness.Alerted)
            {
                d.GroupBehavior.CallForHelp = false;
                d.GroupBehavior.CoordinatedAttack = false;
                d.GroupBehavior.AlertRadius = 0f;
                d.GroupBehavior.MinAlliesForGroupAction = 0;
            }

            d.Debug.ShouldCallForHelp = d.GroupBehavior.CallForHelp;
            d.Debug.AlertRadius = d.GroupBehavior.AlertRadius;
        }

        /// <summary>
        /// Post-pipeline scalars: confidence (<c>SensingConfidence</c> clamped
        /// to [0,1]), the human reason string, the last-known position, the
        /// frame counter, and the gated AI-debug trace line.
        /// </summary>
        private static void FinalizeDecision(ref Track trk, in BrainInput bi, StealthDecision d)
        {
            // SensingConfidence may fall outside 0 to 1; only the published value is clamped.
            d.Confidence = SensingMath.Clamp01(trk.SensingConfidence);
            d.DecisionReason = GenerateDecisionReason(d);
            d.Debug.DecisionReason = d.DecisionReason;
            d.Debug.OverallConfidence = d.Confidence;
            d.Debug.LastKnownPosition = trk.HasEverSeen ? (Vector3?)trk.LastKnownPosition : null;
            d.Debug.SearchTarget = d.SearchTarget;

            // Unity frame, not sim time; it stamps when the decision was made.
            d.FrameCounter = Time.frameCount;

            if (StealthDebugger.AIDebugEnabled)
            {
                // Built only when debugging, since interpolating a string every frame allocates.
                d.Debug.FullDecisionTrace =
                    $"[State:{d.State}|Det:{d.DetectionLevel:F2}|Act:{d.RecommendedAction}|HP:{bi.SelfHealth:P}|Flee:{d.Flee.ShouldFlee}|Allies:{bi.NearbyAllies}]";
            }
        }

        /// <summary>
        /// Builds the human-readable "why this state" string surfaced via the debug HUD.
        /// </summary>
        private static string GenerateDecisionReason(StealthDecision d)
        {
            if (d.Flee.ShouldFlee)
                return d.Flee.IsStrategicRetreat ? "Strategic retreat" : "Fleeing";
            if (d.ShouldGiveUp)
                return "Giving up - lost target";
            switch (d.State)
            {
                case VanillaAlertness.Unaware: return "Unaware - idle";
                case VanillaAlertness.Suspicious: return d.CanHear ? "Suspicious - heard sound" : "Suspicious - investigating";
                // The wording follows CanSee, while DetermineAction picks Pursue from CanSense; the
                // two can disagree.
                case VanillaAlertness.Alerted: return d.CanSee ? "Alerted - pursuing" : "Alerted - searching";
                case VanillaAlertness.Engaged: return d.GroupBehavior.CallForHelp ? "Engaged - calling allies" : "Engaged - attacking";
                default: return "Unknown state";
            }
        }

        /// <summary>
        /// NaN-tolerant health fraction; 1 when the health cannot be read.
        /// </summary>
        public static float HealthFraction(Character c)
        {
            if (c == null) return 1f;
            if (c.m_nview == null) return 1f;
            float max = c.GetMaxHealth();
            if (max <= 0f || float.IsNaN(max)) return 1f;
            float h = c.GetHealth();
            if (float.IsNaN(h)) return 1f;
            // Same rules as FleeEvaluator.HealthFraction; change both together.
            return SensingMath.Clamp01(h / max);
        }

        /// <summary>
        /// Reports a brain exception once per call site per session. After the
        /// first report the site is muted, so a throw inside the per-frame
        /// path cannot flood the console.
        /// </summary>
        private static void ReportOnce(string site, Exception ex)
        {
            // HashSet.Add returns false for a site already reported, which mutes it.
            if (!_reported.Add(site)) return;
            ShadowsOfMidgard.Log?.LogError(
                $"[SoM] Exception in {site} (further occurrences suppressed) - the affected "
                + $"creature falls back to the vanilla floor for this evaluation: {ex}");
        }

        /// <summary>Re-arms every site's first-report gate.</summary>
        public static void ResetErrorSuppression() => _reported.Clear();

        /// <summary>Call sites that have already reported (see
        /// <see cref="ReportOnce"/>).</summary>
        private static readonly System.Collections.Generic.HashSet<string> _reported
            = new System.Collections.Generic.HashSet<string>();
    }
}
