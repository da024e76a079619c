/*
 * Holds one stealth query's result: sensing facts, evaluator outputs such as alertness, movement,
 * search, combat, flee and group behaviour, and a StealthDebugData struct of trace values.
 * Evaluators write into this object, and CombatEvaluator copies its aggression into Debug. Reset
 * returns the whole decision, including Debug, to a cleared state, and Clear is an alias for it.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// The per-query stealth decision: sensing facts, evaluator output and debug data.
    /// </summary>
    public class StealthDecision
    {
        // Facts

        public bool CanSense;
        public bool CanSee;
        public bool CanHear;
        public float SensingConfidence;

        // Evaluators

        public VanillaAlertness State;
        public float DetectionLevel;
        public TargetPriority TargetPriority;

        public AIBehaviorAction RecommendedAction;

        public MovementDirective Movement;
        public Vector3? SearchTarget;
        public float SearchRadius;
        public bool ShouldSearch;
        public bool ShouldGiveUp;

        /// <summary>
        /// CombatEvaluator assigns default to this struct before filling a branch, so values from
        /// an earlier alertness state never carry over.
        /// </summary>
        public CombatDirective Combat;
        public bool ShouldPursue;

        public FleeDirective Flee;
        public float FleeConfidence;

        public GroupBehavior GroupBehavior;

        public float Confidence;
        public string DecisionReason;

        public int FrameCounter;

        // Debug data for this decision.
        public StealthDebugData Debug;

        /// <summary>Back-compat clear helper; equivalent to <see cref="Reset"/>.</summary>
        public void Clear() => Reset();

        public void Reset()
        {
            CanSense = default;
            CanSee = default;
            CanHear = default;
            SensingConfidence = default;

            // These three are set to named values rather than left to default, so a cleared
            // decision reads Unaware, None and Idle whatever the enums' ordering.
            State = VanillaAlertness.Unaware;
            DetectionLevel = default;
            TargetPriority = TargetPriority.None;

            RecommendedAction = AIBehaviorAction.Idle;
            Movement = default;
            SearchTarget = default;
            SearchRadius = default;
            ShouldSearch = default;
            ShouldGiveUp = default;

            Combat = default;
            ShouldPursue = default;

            Flee = default;
            FleeConfidence = default;

            GroupBehavior = default;

            Confidence = default;
            DecisionReason = default;

            FrameCounter = default;

            // Debug is a struct field, so this call clears this instance's own copy in place
            // rather than a temporary.
            Debug.Reset();
        }
    }

    /// <summary>
    /// Debug / trace data for a stealth decision.
    /// </summary>
    public struct StealthDebugData
    {
        // Input-derived quantities captured alongside the sense/evaluate pass.
        public float Visibility;
        public float Noise;
        public float Hiding;
        public float Camo;

        public bool CanSee;
        public bool CanHear;
        public bool CanSense;

        public VanillaAlertness State;
        public float DetectionLevel;

        public Vector3? LastKnownPosition;
        public Vector3? SearchTarget;
        public Vector3? SuggestedDirection;
        public float? SuggestedSpeed;
        public MovementStrategy? Strategy;

        /// <summary>
        /// Nullable so that null means no evaluator wrote it; CombatEvaluator always sets it, even
        /// to 0 when the creature is neither engaged, alerted nor suspicious.
        /// </summary>
        public float? AggressionLevel;

        public float? SelfHealthPercent;
        public float? PlayerHealthPercent;

        public FleeReason? FleeReason;
        public float? FleeThreshold;
        public bool? IsStrategicRetreat;

        public int? NearbyAlliesCount;
        public bool? ShouldCallForHelp;
        public float? AlertRadius;

        public float OverallConfidence;
        public string DecisionReason;
        public string FullDecisionTrace;

        /// <summary>
        /// Assigning default to this zeroes every value field and sets every nullable and string to
        /// null in one step.
        /// </summary>
        public void Reset() => this = default;

        /// <summary>Back-compat clear helper; equivalent to <see cref="Reset"/>.</summary>
        public void Clear() => Reset();
    }
}
