/*
 * Scores the player's cover from foliage and posture. Evaluate takes the foliage hit counts from
 * VegetationSampler's per-player buffer and the profile's crouch flag, Compute turns each source
 * into its configured bonus, and the clamped sum and the three parts are published through
 * SetHiding.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Evaluates the player's cover overlay into PlayerProfile.HidingScalar: the
    /// concealment of standing in high grass or a bush, and of crouching.
    /// Stateless: one call per profile per frame.
    /// </summary>
    public static class HidingSystem
    {
        /// <summary>
        /// Evaluates and publishes the hiding overlay. Whether the system is switched
        /// on is the guard: Off publishes a zero overlay rather than leaving the
        /// previous one standing, so disabling the system means no cover at all.
        /// </summary>
        public static float Evaluate(PlayerProfile profile, float now)
        {
            if (profile == null) return 0f;
            StealthConfigModel cfg = SOMConfig.Active;
            if (!cfg.EnableHidingSystem)
            {
                // The scalar and all three parts are zeroed.
                profile.SetHiding(0f, 0f, 0f, 0f);
                return 0f;
            }

            // The foliage pair comes from the player's own buffer.
            VegetationSampler.TryGetCover(profile, now, out int grassHits, out int bushHits);

            float scalar = Compute(
                bushHits,
                grassHits,
                profile.IsCrouching,
                cfg,
                out float bush,
                out float grass,
                out float crouch);
            profile.SetHiding(scalar, bush, grass, crouch);
            return scalar;
        }

        /// <summary>
        /// The sources, each binary, summed and clamped: 0 nothing helps,
        /// 1 full concealment.
        /// </summary>
        public static float Compute(
            int bushHits,
            int grassHits,
            bool crouching,
            StealthConfigModel cfg,
            out float bush,
            out float grass,
            out float crouch)
        {
            bush = 0f;
            grass = 0f;
            crouch = 0f;
            // Without a config, every output is 0.
            if (cfg == null) return 0f;

            // Any hit count above 0 earns the full bonus; one hit and fifty hits score alike.
            if (bushHits > 0) bush = cfg.BushBonus;
            if (grassHits > 0) grass = cfg.GrassBonus_Hiding;
            if (crouching) crouch = cfg.CrouchBonus;

            // Example: BushBonus 0.3, GrassBonus_Hiding 0.2 and CrouchBonus 0.6 sum to 1.1, which
            // clamps to 1.
            return Mathf.Clamp01(bush + grass + crouch);
        }
    }
}
