/*
 * Groups one creature's perception flags, chosen action and movement, group and flee figures,
 * timers and health values as public fields. It has no methods, so each field holds only the
 * starting value given here until other code assigns it.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Observable snapshot of one creature's stealth-AI memory and the last
    /// decision taken for it.
    /// </summary>
    public class AwarenessData
    {
        public float DetectionLevel;
        public float TimeSinceSeen;
        public Vector3 LastKnownPosition = Vector3.zero;
        public bool CanSense;
        public bool CanSee;
        public bool CanHear;
        public VanillaAlertness CurrentState;

        public AIBehaviorAction CurrentAction;
        public Vector3 DesiredDirection = Vector3.zero;
        public float DesiredSpeed;
        public bool ShouldRun;

        public int NearbyAlliesCount;
        public float TimeUntilNextAllyCall;
        public bool IsPartOfGroup;

        public TargetPriority TargetPriority;

        public FleeReason CurrentFleeReason;
        public Vector3 FleeDirection = Vector3.zero;
        public float TimeSpentFleeing;

        public float TimeInCurrentState;
        public float TimeInCurrentAction;

        /// <summary>
        /// Starts at float.MaxValue, the same value StealthBrain uses as the distance when the
        /// player pose is invalid.
        /// </summary>
        public float TargetDistance = float.MaxValue;
        /// <summary>
        /// The health fields start at 1, matching the full-health result HealthFraction gives when
        /// health cannot be read.
        /// </summary>
        public float PlayerHealthPercent = 1f;
        public float SelfHealthPercent = 1f;
        public float FleeStartHealth = 1f;

        public int FramesSinceLastEval;
        public float LastEvalTime;
        public float LastConfidence;
        public float AggressionLevel;
        public string LastDecisionReason = "";
    }
}
