/*
 * Holds an immutable set of per-creature perception tuning values: six float multipliers that
 * scale base ranges and rates, plus three flags. The constructor canonicalises the name through
 * ProfileTable and passes every multiplier through Sanitize. As a result, a profile never carries
 * a non-finite, non-positive or out-of-range multiplier.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
	public sealed class AIProfile
	{
		public readonly string Name;
		public readonly float VisualRangeMul;
		public readonly float HearingRangeMul;
		public readonly float VisionConeMul;
		public readonly float DetectionGainMul;
		public readonly float DetectionDecayMul;
		public readonly float GiveUpTimeMul;
		public readonly bool ForceAlert;
		public readonly bool IgnoreLoS;
		public readonly bool MistVision;
		public AIProfile(
            string name,
            float visualRangeMul    = 1.0f, float hearingRangeMul  = 1.0f,
            float visionConeMul     = 1.0f, float detectionGainMul = 1.0f,
            float detectionDecayMul = 1.0f, float giveUpTimeMul    = 1.0f,
            bool forceAlert = false, bool ignoreLoS = false, bool mistVision = false)
        {
            Name               = ProfileTable.Canonicalise(name);
            VisualRangeMul     = Sanitize(visualRangeMul);
            HearingRangeMul    = Sanitize(hearingRangeMul);
            VisionConeMul      = Sanitize(visionConeMul);
            DetectionGainMul   = Sanitize(detectionGainMul);
            DetectionDecayMul  = Sanitize(detectionDecayMul);
            GiveUpTimeMul      = Sanitize(giveUpTimeMul);
            ForceAlert         = forceAlert;
            IgnoreLoS          = ignoreLoS;
            MistVision         = mistVision;
        }

        /// <summary>
        /// Non-finite and non-positive inputs fall back to the neutral 1.0, not to the minimum;
        /// other values are clamped to [0.1, 10]. For example, 0 gives 1.0, 0.05 gives 0.1 and 25
        /// gives 10.
        /// </summary>
        private static float Sanitize(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return 1.0f;
            if (v <= 0f) return 1.0f;
            if (v < Directives.MinSenseRangeMul) return Directives.MinSenseRangeMul;
            if (v > Directives.MaxSenseRangeMul) return Directives.MaxSenseRangeMul;
            return v;
        }
	}
}
