/*
 * Scores how loud the player is. Update adds a movement term scaled from the profile's speed to an
 * armor term from the equipped pieces, multiplies that sum by what is left after the crouch and
 * weather reductions, clamps it to 0..1, and publishes the result and its four parts through
 * SetNoise.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Computes the player's noise overlay into PlayerProfile.SoundScalar.
    /// Stateless: one call per profile per frame, so it needs no replay guard.
    /// Until its switch is turned on it publishes a zero overlay rather than
    /// leaving the previous one standing.
    /// </summary>
    public static class NoiseSystem
    {
        /// <summary>The noise when the producer is disabled: plain silence, by design.</summary>
        private const float NoiseWhenDisabled = 0f;

        /// <summary>Computes and publishes the noise overlay; stateless and re-entrant.</summary>
        public static void Update(PlayerProfile profile)
        {
            if (profile == null) return;

            StealthConfigModel cfg = SOMConfig.Active;
            Player p = profile.Player;
            // With the switch off, no player, or an invalid pose, the result and every part are
            // zeroed.
            if (!cfg.EnableNoiseSystem || p == null || !profile.PoseValid)
            {
                profile.SetNoise(NoiseWhenDisabled, 0f, 0f, 0f, 0f);
                return;
            }

            float movement = MovementNoise(profile, cfg);
            float armor = ArmorNoise(p, cfg);
            float crouch = CrouchReduction(profile, cfg);
            float weather = WeatherReduction(cfg);

            // The mitigations scale the whole sound, movement and armor alike.
            float quiet = (1f - SensingMath.Clamp01(crouch))
                          * (1f - SensingMath.Clamp01(weather));

            // Each reduction is clamped before use, so a reduction above 1 silences rather than
            // going negative; for example, movement 0.6 plus armor 0.2 with crouch 0.5 and weather
            // 0.3 gives 0.8 × 0.5 × 0.7 = 0.28.
            float final = SensingMath.Clamp01((movement + armor) * quiet);

            profile.SetNoise(final, movement, armor, crouch, weather);
        }

        // --- Sources -----------------------------------------------------------

        /// <summary>The movement term: SpeedFactor times the configured weight.</summary>
        private static float MovementNoise(PlayerProfile profile, StealthConfigModel cfg)
        {
            return SensingMath.SpeedFactor(profile.Speed) * cfg.MovementNoise;
        }

        /// <summary>
        /// The armor term: the summed rated noise of the equipped pieces times the
        /// weight. Not scaled by movement.
        /// </summary>
        private static float ArmorNoise(Player p, StealthConfigModel cfg)
        {
            // Standing still in noisy armor therefore still makes noise, unless the reductions
            // remove it.
            return ArmorUtils.GetTotalArmorNoise(p) * cfg.ArmorNoise;
        }

        /// <summary>The crouch mitigation: the configured reduction while crouching.</summary>
        private static float CrouchReduction(PlayerProfile profile, StealthConfigModel cfg)
        {
            if (!profile.IsCrouching) return 0f;
            return cfg.CrouchNoiseReduction;
        }

        /// <summary>The weather mitigation: the configured reduction in rain, snow or mist.</summary>
        private static float WeatherReduction(StealthConfigModel cfg)
        {
            // Rain, snow and mist each give the same single reduction; together they do not add
            // up.
            if (EnvironmentUtils.IsRaining() || EnvironmentUtils.IsSnowing()
                || EnvironmentUtils.IsMisty())
                return cfg.WeatherNoiseReduction;
            return 0f;
        }
    }
}
