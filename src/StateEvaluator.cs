using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Computes <see cref="Track.State"/> transitions from <see cref="Track.Detection"/>
    /// level.
    /// </summary>
    public static class StateEvaluator
    {
        public const float EngagedDropFactor = 0.70f;
        public const float AlertedDropFactor = 0.50f;
        public const float UnawareFloor = 0.02f;

        /// <summary>
        /// Evaluates the next stealth state from the detection level and
        /// returns it. Mutates <paramref name="trk"/> through
        /// <see cref="Track.EnterState"/>, the time-in-state counter and the
        /// force-alert override.
        /// </summary>
        /// <param name="cs">Pooled creature state (not directly read by this evaluator).</param>
        /// <param name="p">Snapshotted player.</param>
        /// <param name="dir">Directives.</param>
        /// <param name="trk">Track.</param>
        /// <param name="cfg">Active tuning.</param>
        /// <param name="decision">Decision to populate with state output.</param>
        /// <param name="dt">Real seconds since last eval.</param>
        public static VanillaAlertness EvaluateStateTransitions(
            CreatureState cs,
            in PlayerProfile p,
            in Directives dir,
            ref Track trk,
            StealthConfigModel cfg,
            StealthDecision decision,
            float dt)
        {
            // NaN or negative dt adds nothing to the time-in-state counter.
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;
            if (cfg == null) cfg = SOMConfig.Active;
            // With no config there are no thresholds, so the state is kept unchanged.
            if (cfg == null) return trk.State;

            float detection = trk.Detection;
            VanillaAlertness oldState = trk.State;
            VanillaAlertness newState = oldState;

            // Rising is immediate: each threshold only raises the state and never lowers it here.
            if (detection >= cfg.EngagedThreshold)
            {
                newState = VanillaAlertness.Engaged;
            }
            else if (detection >= cfg.AlertedThreshold)
            {
                // Between the thresholds an Engaged state is kept; only the drop checks below can
                // lower it.
                if (newState < VanillaAlertness.Alerted)
                    newState = VanillaAlertness.Alerted;
            }
            else if (detection >= cfg.SuspiciousThreshold)
            {
                if (newState < VanillaAlertness.Suspicious)
                    newState = VanillaAlertness.Suspicious;
            }

            // Hysteresis: stepping DOWN from Engaged requires dropping below
            // AlertedThreshold * 0.7; from Alerted below SuspiciousThreshold * 0.5;
            // from Suspicious below UnawareFloor.
            if (newState == VanillaAlertness.Engaged
                && detection < cfg.AlertedThreshold * EngagedDropFactor)
            {
                newState = VanillaAlertness.Alerted;
            }

            // The checks cascade, so one large drop can step Engaged all the way to Unaware in a
            // single evaluation.
            if (newState == VanillaAlertness.Alerted
                && detection < cfg.SuspiciousThreshold * AlertedDropFactor)
            {
                newState = VanillaAlertness.Suspicious;
            }

            if (newState == VanillaAlertness.Suspicious
                && detection < UnawareFloor)
            {
                newState = VanillaAlertness.Unaware;
            }

            if (newState != oldState)
            {
                // EnterState is expected to reset the time in state, so dt is added only while the
                // state is held.
                trk.EnterState(newState);
            }
            else
            {
                trk.TimeInCurrentState += dt;
            }

            // Force-alert override is applied on top of whatever Detection
            // says, after the state transition.
            Perception.ApplyForceAlert(ref trk, in dir);

            if (decision != null)
            {
                decision.State = trk.State;
                decision.DetectionLevel = detection;
                decision.Debug.State = trk.State;
                decision.Debug.DetectionLevel = detection;
            }

            return trk.State;
        }
    }
}
