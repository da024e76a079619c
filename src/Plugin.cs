using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// The plugin the loader creates. Awake binds the settings, probes the game and installs the
    /// patch layer; every frame drives one scheduler tick and the stealth HUD; OnDestroy shuts
    /// everything down.
    /// </summary>
    [BepInPlugin(PatchInstaller.HarmonyId, "Shadows of Midgard", Version)]
    public class ShadowsOfMidgard : BaseUnityPlugin
    {
        public const string Version = "2.1.1";

        /// <summary>Null until Awake.</summary>
        public static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            SOMConfig.Init(Config);
            ProfileTable.FlushDeferredLog();
            SoMKeys.AssertNoVanillaCollision();
            // The probe must run before the installer, which degrades without its table.
            VanillaBind.Probe();
            PatchInstaller.Install();
        }

        private void Update()
        {
            Scheduler.Tick();
            // After the tick, so the HUD shows this frame's tracks and noise.
            Runtime.Guard("StealthHud.Tick", StealthHud.Tick);
        }

        private void OnDestroy()
        {
            StealthHud.Remove();
            Scheduler.Shutdown();
            PatchInstaller.Uninstall();
        }
    }

    // The senses' question of an AI: may this observer legitimately perceive this target at
    // all, and what does the mod's own measurement say about it.
    public static class SenseGate
    {
        // True only where every precondition for the mod to act on this pair holds. On
        // false the observer is perceiving without the mod and must be left to vanilla.
        public static bool TryResolve(BaseAI observer, Character target, out CreatureState cs, out int slot)
        {
            cs = null;
            slot = -1;
            if (!Runtime.Perceiving) return false;
            if (observer == null || target == null) return false;
            if (!target.IsPlayer()) return false;
            if (!CreatureRegistry.TryGet(observer, out cs) || cs == null) return false;

            Character self = cs.Creature;
            if (self == null || self.IsDead() || self.IsTamed()) return false;

            if (cs.IsExempt) return false;
            if (StealthExemption.IsExempt(observer)) return false;
            // A creature outside the mod's driver (an animal with DriveAnimals off, another
            // peer's creature) is left to vanilla, whatever its table still holds.
            if (!cs.Drivable) return false;

            // An id of 0 means an unregistered or non-player target and is never a valid row key.
            long playerId = PlayerRegistry.IdOf(target as Player);
            if (playerId == 0) return false;

            TrackTable tracks = cs.Tracks;
            if (tracks == null) return false;
            // Finding the row is a read, not a registration: a pair without a row has
            // no measurement to offer.

            if (!tracks.TryGet(playerId, out slot)) return false;

            return true;
        }

        // True when the row has been measured at least once. A row never evaluated - whose
        // verdicts are still the defaults - asserts nothing.
        public static bool Measured(in Track trk)
        {
            // Uses the evaluation stamp rather than the verdicts: a both-false pair is
            // still a measurement.
            return trk.LastEvalTime > 0f;
        }

        // The mod's judgement about sight specifically, independent of hearing.
        public static SenseOpinion Sight(in Track trk, float now, bool mistVision)
        {
            if (!Measured(in trk)) return SenseOpinion.None;
            if (!trk.CanSee) return SenseOpinion.No;
            // A denial is reported even when the positive would not be trustworthy. Only positives
            // are downgraded to None.
            if (!Budget.PositiveIsTrustworthy(in trk, now)) return SenseOpinion.None;
            if (!Perception.MayAssertPositiveSight(mistVision)) return SenseOpinion.None;
            return SenseOpinion.Yes;
        }

        // The mod's judgement about hearing specifically.
        public static SenseOpinion Hearing(in Track trk, float now)
        {
            if (!Measured(in trk)) return SenseOpinion.None;
            if (!trk.CanHear) return SenseOpinion.No;
            if (!Budget.PositiveIsTrustworthy(in trk, now)) return SenseOpinion.None;
            return SenseOpinion.Yes;
        }

        // Combined judgement: Yes when either sense asserts, No when both deny, None
        // (defer to vanilla) otherwise.
        public static SenseOpinion Sense(in Track trk, float now, bool mistVision)
        {
            if (!Measured(in trk)) return SenseOpinion.None;

            SenseOpinion sight = Sight(in trk, now, mistVision);
            SenseOpinion hearing = Hearing(in trk, now);
            // One asserting sense is enough for Yes. No needs both senses to deny, and anything
            // mixed with None defers.
            if (sight == SenseOpinion.Yes || hearing == SenseOpinion.Yes) return SenseOpinion.Yes;
            if (sight == SenseOpinion.No && hearing == SenseOpinion.No) return SenseOpinion.No;
            return SenseOpinion.None;
        }

        // Whether this observer sees through mist: either its live BaseAI says so, or its
        // registered profile does.
        public static bool MistVisionOf(CreatureState cs)
        {
            if (cs == null) return false;
            BaseAI ai = cs.Ai;
            // The live flag is read only when the field binding was resolved, and either source
            // may grant mist vision.
            bool live = ai != null && VanillaBind.MistVisionReadable && ai.m_mistVision;
            AIProfile profile = string.IsNullOrEmpty(cs.DirProfile)
                ? ProfileTable.Default : ProfileTable.Get(cs.DirProfile);
            return live || (profile != null && profile.MistVision);
        }
    }

    // Per-player visibility shared by every observing creature: light, movement and armour
    // raise it; shade, grass, weather and fog lower it.
    public static class VisibilitySystem
    {
        // A still, bare player in pitch dark and in the open is half visible.
        private const float BaseVisibility = 0.5f;

        public static void Update(PlayerProfile profile, float now)
        {
            if (profile == null) return;
            StealthConfigModel cfg = SOMConfig.Active;
            Player player = profile.Player;
            if (!cfg.EnableVisibilitySystem || player == null || !profile.PoseValid)
            {
                // Neutral: fully visible, no components, the same as ResetSenses.
                profile.SetVisibility(1f, 0f, 0f, 0f, 0f, 0f, 0f);
                return;
            }

            // Ambient light runs 0..2, so full daylight is 2.
            float light = cfg.LightPenalty * EnvironmentUtils.GetAmbientLight() * 0.5f;
            float shadow = InShade(profile.Position + Vector3.up) ? cfg.ShadowBonus : 0f;
            // Grass lowers visibility only while crouching in it.
            float grass = 0f;
            if (profile.IsCrouching && VegetationSampler.TryGetCover(profile, now, out int grassHits, out _) && grassHits > 0)
                grass = cfg.GrassBonus;
            float weather = (EnvironmentUtils.IsRaining() || EnvironmentUtils.IsSnowing() ? cfg.WeatherVisReduction : 0f)
                + cfg.FogVisReduction * EnvironmentUtils.GetFogDensity();
            float movement = cfg.MovementPenalty * SensingMath.SpeedFactor(profile.Speed);
            float armor = cfg.ArmorVisibility * ArmorUtils.GetTotalStealthPenalty(player);

            float visibility = Mathf.Clamp01(BaseVisibility + light - shadow - grass - weather + movement + armor);
            profile.SetVisibility(visibility, light, shadow, grass, weather, movement, armor);
        }

        // Shade: the sky is blocked, or something that casts a shadow stands overhead.
        private static bool InShade(Vector3 point)
        {
            return !RaycastUtils.SkyVisible(point) || Physics.Raycast(point, Vector3.up, 50f, LayerMasks.Shadow);
        }
    }

    // Per-player camouflage shared by every observing creature. The methods in this file
    // never sample - they consume whatever the sampler last recorded, falling back to
    // neutral where no measurement exists.
    public static class CamoSystem
    {
        private const Heightmap.Biome CamoFriendlyBiomes =
            Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest |
            Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;
        private const Heightmap.Biome PartialCamoBiomes = Heightmap.Biome.Mountain;
        private const float FullCamoSetPieces = 4f;

        private struct CamoBiomeRule
        {
            public readonly string Keyword;
            public readonly Heightmap.Biome Biomes;
            public CamoBiomeRule(string keyword, Heightmap.Biome biomes) { Keyword = keyword; Biomes = biomes; }
        }

        // Armour camo keyword -> the biomes it blends into.
        private static readonly CamoSystem.CamoBiomeRule[] ArmorBiomeMap =
        {
            new CamoSystem.CamoBiomeRule("forest", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest),
            new CamoSystem.CamoBiomeRule("troll",  Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest),
            new CamoSystem.CamoBiomeRule("swamp",  Heightmap.Biome.Swamp),
            new CamoSystem.CamoBiomeRule("root",   Heightmap.Biome.Swamp),
            new CamoSystem.CamoBiomeRule("snow",   Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoSystem.CamoBiomeRule("fenring", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoSystem.CamoBiomeRule("wolf",   Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoSystem.CamoBiomeRule("plains", Heightmap.Biome.Plains),
            new CamoSystem.CamoBiomeRule("lox",    Heightmap.Biome.Plains),
            new CamoSystem.CamoBiomeRule("mist",   Heightmap.Biome.Mistlands)
        };

        public static float Evaluate(PlayerProfile profile, float now)
        {
            if (profile == null) return 0f;

            StealthConfigModel cfg = SOMConfig.Active;
            if (!cfg.EnableCamoSystem)
            {
                // When the system is off, the stored breakdown is zeroed as well as the return
                // value, so readers of the profile never see stale camouflage.
                profile.SetCamo(0f, 0f, 0f);
                return 0f;
            }

            Heightmap.Biome biome = VegetationSampler.CurrentBiome(profile, now);
            float biomeTerm = BiomeTerm(biome, cfg);
            float armorTerm = ArmorTerm(profile.Player, biome, cfg);
            // The biome and armour terms are summed, then clamped to [0,1].
            float total = Mathf.Clamp01(biomeTerm + armorTerm);

            profile.SetCamo(total, biomeTerm, armorTerm);
            return total;
        }

        public static Heightmap.Biome BiomesFor(string camoKeyword)
        {
            if (string.IsNullOrEmpty(camoKeyword)) return 0;
            for (int i = 0; i < ArmorBiomeMap.Length; i++)
                if (string.Equals(ArmorBiomeMap[i].Keyword, camoKeyword, StringComparison.OrdinalIgnoreCase))
                    return ArmorBiomeMap[i].Biomes;
            return 0;
        }

        // A biome of 0 (nothing sampled) matches nothing.
        public static bool MatchesBiome(ArmorProfile profile, Heightmap.Biome biome)
        {
            if (profile == null || !profile.HasCamoTag) return false;
            if (biome == Heightmap.Biome.None) return false;
            // A keyword with no rule maps to 0 and matches no biome.
            return (BiomesFor(profile.CamoKeyword) & biome) != 0;
        }

        private static float BiomeTerm(Heightmap.Biome biome, StealthConfigModel cfg)
        {
            if ((biome & CamoFriendlyBiomes) != 0) return cfg.BiomeCamo;
            // Mountain earns half the biome bonus. Deep North and biomes not listed earn none.
            if ((biome & PartialCamoBiomes) != 0) return cfg.BiomeCamo * 0.5f;
            return 0f;
        }

        private static float ArmorTerm(Player player, Heightmap.Biome biome, StealthConfigModel cfg)
        {
            if (player == null) return 0f;
            // Nothing sampled means nothing to match against.
            if (biome == Heightmap.Biome.None) return 0f;

            Inventory inventory = player.GetInventory();
            if (inventory == null) return 0f;

            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return 0f;

            int matching = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || !item.m_equipped) continue;
                if (MatchesBiome(ArmorUtils.GetArmorProfile(item), biome)) matching++;
            }

            if (matching <= 0) return 0f;
            // Armour camouflage grows per matching equipped piece and saturates at four. Two
            // pieces give half of ArmorCamo, and five give the full amount.
            return cfg.ArmorCamo * Mathf.Min(1f, matching / FullCamoSetPieces);
        }
    }

    public static class HidingSystem
    {
        public static float Evaluate(PlayerProfile profile, float now)
        {
            if (profile == null) return 0f;

            StealthConfigModel cfg = SOMConfig.Active;
            if (!cfg.EnableHidingSystem)
            {
                profile.SetHiding(0f, 0f, 0f, 0f);
                return 0f;
            }

            // Consume, never sample. Foliage is sampled on the scheduler's cadence, so a
            // player who is not sampled this frame keeps the cover recorded when they
            // were.
            int grassHits;
            int bushHits;
            VegetationSampler.TryGetCover(profile, now, out grassHits, out bushHits);
            float total = Compute(bushHits, grassHits, profile.IsCrouching, cfg,
                out float bush, out float grass, out float crouch);
            profile.SetHiding(total, bush, grass, crouch);
            return total;
        }

        // Pure composition of the three contributing states' gains.
        public static float Compute(int bushHits, int grassHits, bool crouching,
            StealthConfigModel cfg, out float bush, out float grass, out float crouch)
        {
            bush = 0f;
            grass = 0f;
            crouch = 0f;
            if (cfg == null) return 0f;

            if (bushHits > 0) bush = cfg.BushBonus;
            if (grassHits > 0) grass = cfg.GrassBonus_Hiding;
            if (crouching) crouch = cfg.CrouchBonus;

            // The gains add and clamp, so bush, grass and crouch together cannot exceed full
            // concealment.
            return Mathf.Clamp01(bush + grass + crouch);
        }
    }

    public static class NoiseSystem
    {
        private const float NoiseWhenDisabled = 0f;

        public static void Update(PlayerProfile profile)
        {
            if (profile == null) return;
            StealthConfigModel cfg = SOMConfig.Active;
            Player player = profile.Player;
            // A missing player or an invalid pose is recorded as zero noise, the same as the
            // system being off, so stale noise never lingers on the profile.
            if (!cfg.EnableNoiseSystem || player == null || !profile.PoseValid)
            {
                profile.SetNoise(NoiseWhenDisabled, 0f, 0f, 0f, 0f);
                return;
            }

            float movementNoise = MovementNoise(profile, cfg);
            float armorNoise = ArmorNoise(player, cfg);
            float crouchReduction = CrouchReduction(profile, cfg);
            float weatherReduction = WeatherReduction(cfg);
            // The reductions multiply rather than add. A crouch of 0.5 and weather of 0.3 leave
            // (0.5)(0.7)=0.35 of the raw noise, and the result can never go negative.
            float reductionFactor =
                (1f - SensingMath.Clamp01(crouchReduction)) *
                (1f - SensingMath.Clamp01(weatherReduction));
            float noise = SensingMath.Clamp01((movementNoise + armorNoise) * reductionFactor);

            profile.SetNoise(noise, movementNoise, armorNoise, crouchReduction, weatherReduction);
        }

        private static float MovementNoise(PlayerProfile profile, StealthConfigModel cfg)
        {
            return SensingMath.SpeedFactor(profile.Speed) * cfg.MovementNoise;
        }

        private static float ArmorNoise(Player p, StealthConfigModel cfg)
        {
            return ArmorUtils.GetTotalArmorNoise(p) * cfg.ArmorNoise;
        }

        private static float CrouchReduction(PlayerProfile profile, StealthConfigModel cfg)
        {
            if (!profile.IsCrouching) return 0f;
            return cfg.CrouchNoiseReduction;
        }

        private static float WeatherReduction(StealthConfigModel cfg)
        {
            if (EnvironmentUtils.IsRaining() || EnvironmentUtils.IsSnowing() || EnvironmentUtils.IsMisty())
            {
                return cfg.WeatherNoiseReduction;
            }
            return 0f;
        }
    }

    public static class Perception
    {
        // Where an observer's senses are measured from, as a world point: its eye, else
        // the centre of its collider, else its transform.
        public static Vector3 ObserverEyePoint(Character observer)
        {
            if (observer == null) return Vector3.zero;
            Transform eye = observer.m_eye;
            if (eye != null) return eye.position;
            CapsuleCollider capsule = observer.GetCollider();
            if (capsule != null) return capsule.bounds.center;
            return observer.transform.position;
        }

        // True when a positive sight verdict may be asserted: the observer sees through
        // mist, or the mist gate is available to veto it.
        public static bool MayAssertPositiveSight(bool mistVision)
        {
            return mistVision || VanillaBind.MistGateAvailable;
        }

        // Line of sight proper: a single ray from the observer's eye to the target's aim
        // point, plus the mist veto.
        public static LosSample SampleLineOfSight(Vector3 eyePoint, Character target, bool mistVision)
        {
            LosAimPoint aim;
            Vector3 to = RaycastUtils.GetAimPoint(target, out aim);
            return SampleCore(eyePoint, to, aim, mistVision, false);
        }

        // Refreshes trk.HadLos and returns the cached-or-measured value. While an alerted
        // pair's last check is within the configured recheck interval, the cached value is
        // returned and the stamp is not moved; everywhere else the sample is taken.
        public static bool RefreshLineOfSight(CreatureState cs, in PlayerProfile p,
            in Directives dir, ref Track trk, float now, out LosSample sample)
        {
            sample = default(LosSample);
            if (cs == null || !cs.Alive || p == null || !p.PoseValid
                || p.AimRule == LosAimPoint.None)
            {
                // Nothing is asserted here. The row is forced to no-LoS and stamped, so the next
                // alerted call reuses "no LoS" for one interval rather than a stale positive.
                sample.PositiveAssertable = true;
                trk.HadLos = false;
                trk.LastLosCheckTime = now;
                return false;
            }

            Directives d = dir;
            bool mistVision = d.MistVision(cs.Ai != null && cs.Ai.m_mistVision);
            Vector3 from = ObserverEyePoint(cs.Creature);
            Vector3 to = p.AimPoint;
            LosAimPoint aim = p.AimRule;

            if (d.IgnoreLoS)
            {
                // IgnoreLoS skips the raycast, but mist can still veto the result.
                sample = SampleCore(from, to, aim, mistVision, true);
            }
            else
            {
                // Alerted states reuse a recent result; others take the full query.
                float interval = SOMConfig.Active.AlertedLosRecheckInterval;
                // Caching applies only at Alerted and above. Calm and suspicious rows always cast,
                // so a player slipping into cover is noticed on the next evaluation.
                bool cacheEligible = trk.State >= VanillaAlertness.Alerted;
                float age = now - trk.LastLosCheckTime;
                // The window is half-open and must not go backwards. With an interval of 0.5 s and
                // a check at t=10.0, a call at 10.3 reuses HadLos and a call at 10.5 casts again.
                // If the clock reads earlier than the stamp, age is negative and a fresh cast is
                // taken instead of trusting a stamp from the future.
                if (cacheEligible && interval > 0f && interval > age && age >= 0f)
                {
                    sample.From = from;
                    sample.To = to;
                    sample.Aim = aim;
                    sample.Cast = false;
                    sample.RayClear = trk.HadLos;
                    sample.Clear = trk.HadLos;
                    // A cached "blocked" may always be asserted. A cached "clear" may be asserted
                    // only when mist could still veto it or the observer sees through mist, which
                    // is the same rule SampleCore applies to fresh samples.
                    sample.PositiveAssertable = !trk.HadLos
                        || MayAssertPositiveSight(mistVision);
                    // Stamps deliberately NOT moved.
                    return trk.HadLos;
                }
                sample = SampleCore(from, to, aim, mistVision, false);
            }

            trk.HadLos = sample.Clear;
            trk.LastLosCheckTime = now;

            if (StealthDebugger.AIDebugEnabled)
                StealthDebugger.LogLineOfSight(cs.Creature, p.Player, sample.Clear,
                    sample.From, sample.To, sample.Aim);

            return sample.Clear;
        }

        // Raycast + mist veto, shared by the immediate and cached paths above.
        private static LosSample SampleCore(Vector3 from, Vector3 to, LosAimPoint aim,
            bool mistVision, bool skipRay)
        {
            LosSample s = default(LosSample);
            s.From = from;
            s.To = to;
            s.Aim = aim;

            // A malformed aim returns with Clear false and Cast false. It is marked assertable
            // only because a negative may always be asserted.
            if (aim == LosAimPoint.None)
            {
                // No usable aim point: nothing is cast and nothing is asserted.
                s.PositiveAssertable = true;
                return s;
            }
            if (skipRay)
            {
                // No cast at all: the ray is treated as clear.
                s.Cast = false;
                s.RayClear = true;
            }
            else
            {
                s.Cast = true;
                s.RayClear = RaycastUtils.HasLineOfSight(from, to);
            }

            // Mist is only queried when the ray is clear, the observer does not see
            // through mist, and the gate is available.
            if (s.RayClear && !mistVision && VanillaBind.MistGateAvailable)
            {
                s.MistSampled = true;
                s.MistBlocked = ParticleMist.IsMistBlocked(from, to);
            }

            // Mist is consulted only after a clear ray, so a blocked ray never pays for the mist
            // query. MistBlocked keeps its default of false whenever mist was not sampled.
            s.Clear = s.RayClear && !s.MistBlocked;
            // A negative verdict is always assertable. A positive one needs mist vision or an
            // available mist gate, so without the gate a clear ray yields no positive claim, since
            // mist could not have been ruled out.
            s.PositiveAssertable = !s.Clear || MayAssertPositiveSight(mistVision);
            return s;
        }

        // Supplies one pair's verdict and advances its detection.
        public static PerceptionResult Evaluate(
            CreatureState cs,
            in PlayerProfile p,
            in Directives dir,
            ref Track trk,
            float dt,
            float now)
        {
            PerceptionResult r = default(PerceptionResult);
            r.SightAssertable = true;
            r.Los.PositiveAssertable = true;

            // No judgement is supplied about an observer that is not evaluable, or about a
            // row that does not belong to this player.
            if (cs == null || !cs.Alive || p == null) return r;
            if (trk.PlayerId == 0 || trk.PlayerId != p.PlayerId) return r;

            StealthConfigModel cfg = SOMConfig.Active;
            Directives d = dir;

            // A NaN or negative dt is treated as a zero step. Without this, detection could grow
            // while decaying, and TimeSinceSeen could run backwards.
            if (float.IsNaN(dt) || dt < 0f) dt = 0f;

            // Stamped before every exit.
            trk.LastEvalTime = now;

            // A player who cannot currently be measured is a standing no-conclusion:
            // verdicts go to their defaults and detection decays.
            if (!p.IsPerceivable || !p.SensesValid)
            {
                NoMeasurement(ref trk, in d, cfg, dt, ref r);
                ApplyForceAlert(ref trk, in d);
                return r;
            }

            // Debug-fly and ghost mode are never perceived.
            Player player = p.Player;
            if (player != null)
            {
                if (player.InDebugFlyMode() || player.InGhostMode())
                {
                    NoMeasurement(ref trk, in d, cfg, dt, ref r);
                    ApplyForceAlert(ref trk, in d);
                    return r;
                }
            }

            Vector3 origin = cs.Tf.position;
            float distance = Vector3.Distance(origin, p.Position);
            r.Distance = distance;

            float visualRange = d.VisualRange(cfg.MaxVisualRange);
            float hearingRange = d.HearingRange(cfg.MaxHearingRange);

            // Linear falloff with distance, per sense.
            float distanceFactor = SensingMath.LinearFalloff(distance, visualRange);
            float hearingDistanceFactor = SensingMath.LinearFalloff(distance, hearingRange);

            float adjustedVisibility = p.EffectiveVisibility * distanceFactor;
            float adjustedNoise = p.Noise * hearingDistanceFactor;

            // Cone. Only outside alert: a player outside the vision cone is seen at a tenth
            // of the visibility at most, less the further behind the observer they stand.
            if (trk.State < VanillaAlertness.Alerted)
            {
                Vector3 toPlayer = p.Position - origin;
                // When the player stands on the observer's position, the direction falls back to
                // the observer's forward. That counts as dead ahead, which avoids normalising a
                // zero vector.
                Vector3 toPlayerDir = toPlayer.sqrMagnitude > 1e-8f ? toPlayer.normalized : cs.Tf.forward;
                float facing = Vector3.Dot(cs.Tf.forward, toPlayerDir);
                float coneCos = Mathf.Cos(d.ConeHalfAngle(cfg.VisionConeHalfAngle) * Mathf.Deg2Rad);
                if (facing < coneCos)
                {
                    // Outside the cone, visibility is scaled from 0.1 at the cone edge down to 0
                    // directly behind. For example, with a 60° half-angle coneCos is 0.5 and span
                    // is 1.5, so a player at 90° (facing 0) gets (0+1)/1.5*0.1 ≈ 0.067 of the
                    // visibility. The span guard covers a half-angle near 180°, where coneCos
                    // approaches -1.
                    float span = coneCos + 1f;
                    float coneFactor = span > 1e-6f ? SensingMath.Clamp01((facing + 1f) / span) * 0.1f : 0f;
                    adjustedVisibility *= coneFactor;
                }
            }

            // Line of sight is refreshed only after the cone has scaled visibility, because the
            // cone only scales visibility and never decides whether a ray is cast. On the cached
            // path of RefreshLineOfSight the stamp stays where it is, so an alerted pair re-casts
            // once the interval has run out.
            bool ray = RefreshLineOfSight(cs, in p, in d, ref trk, now, out LosSample los);
            r.Los = los;
            r.SightAssertable = los.PositiveAssertable;

            bool closeQuarters = ray && CloseQuartersSight(cs, player, in trk, distance, cfg);
            // Close quarters only counts with a clear line of sight, so an engaged creature never
            // sees through walls even when close.
            bool canSee = ray && (closeQuarters || (adjustedVisibility > cfg.VisionThreshold));
            bool canHear = adjustedNoise > cfg.HearingThreshold;

            // Confidence: 1 at close quarters; otherwise the sensed value against twice
            // its threshold.
            float confidence;
            // Confidence reaches 1 at twice the threshold. With a threshold of 0.3, a visibility
            // of 0.45 gives 0.45/0.6 = 0.75. Sight takes precedence over hearing when both are
            // sensed.
            if (closeQuarters) confidence = 1f;
            else if (canSee) confidence = SensingMath.Clamp01(adjustedVisibility / (cfg.VisionThreshold * 2f));
            else if (canHear) confidence = SensingMath.Clamp01(adjustedNoise / (cfg.HearingThreshold * 2f));
            else confidence = 0f;

            trk.CanSee = canSee;
            trk.CanHear = canHear;
            trk.SensingConfidence = confidence;

            // Detection build: sight at the alert pace, hearing at the suspicion pace,
            // nothing sensed decays it.
            float detectionDelta;
            // Only one sense drives the change in detection per pass: sight, else hearing, else
            // decay. Being seen and heard together builds no faster than being seen alone.
            if (canSee) detectionDelta = d.DetectionGain(cfg.AlertGain);
            else if (canHear) detectionDelta = d.DetectionGain(cfg.SuspicionGain);
            else detectionDelta = -d.DetectionDecay(cfg.DetectionDecay);

            // Detection is clamped to [0,1] after scaling by dt, so a large frame step saturates
            // rather than overshooting.
            trk.Detection = SensingMath.Clamp01(trk.Detection + detectionDelta * dt);

            bool sensed = canSee || canHear;
            // The last known position and seen time move only on a positive sense. Without one,
            // TimeSinceSeen keeps accumulating from the last contact.
            if (sensed)
            {
                trk.LastKnownPosition = p.Position;
                trk.TimeSinceSeen = 0f;
                trk.LastSeenTime = now;
            }
            else
            {
                trk.TimeSinceSeen += dt;
            }

            ApplyForceAlert(ref trk, in d);

            r.Evaluated = true;
            r.CanSee = canSee;
            r.CanHear = canHear;
            r.Sensed = sensed;
            r.AdjustedVisibility = adjustedVisibility;
            r.AdjustedNoise = adjustedNoise;
            r.Confidence = confidence;
            r.Detection = trk.Detection;
            r.CloseQuarters = closeQuarters;

            StealthDebugger.LogDetection(cs.Creature, p.Player, trk.State, trk.Detection);

            return r;
        }

        // A directive that forces alert lifts a row below Alerted into Alerted.
        public static void ApplyForceAlert(ref Track trk, in Directives dir)
        {
            if (!dir.ForceAlert) return;
            if (trk.State < VanillaAlertness.Alerted)
                trk.EnterState(VanillaAlertness.Alerted);
        }

        // Set once the close-quarters read has thrown; stays off for the session.
        private static bool _closeQuartersFailed;

        private static bool CloseQuartersSight(CreatureState cs, Player target, in Track trk, float dist, StealthConfigModel cfg)
        {
            // Close quarters is consulted only at Engaged and above, so calm, suspicious and
            // merely alerted creatures rely on the visibility model alone.
            if (trk.State < VanillaAlertness.Engaged) return false;
            float range = cfg.CloseQuartersRange;
            // The negated comparison also rejects a NaN range.
            if (!(range > 0f)) return false;
            if (_closeQuartersFailed) return false;
            if (target == null) return false;
            BaseAI ai = cs.Ai;
            if (ai == null) return false;
            Character self = cs.Creature;
            if (self == null) return false;

            // The first exception disables the check for the whole session, so a read that keeps
            // failing throws once instead of every frame. Clear() re-arms it.
            try
            {
                return VanillaCloseQuarters(ai, self, target, dist, range);
            }
            catch (Exception e)
            {
                _closeQuartersFailed = true;
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM/Perception] Close-quarters sight could not read BaseAI.m_viewRange, " +
                    "Character.GetRadius or Character.GetStealthFactor on this build; for the " +
                    "rest of this session an engaged creature sees you at close range only when " +
                    "the visibility model says so, so in the dark it may stop swinging at a " +
                    "player standing beside it. Everything else is unaffected. " +
                    e.GetType().Name + ": " + e.Message);
                return false;
            }
        }

        // Within range (less the observer's radius) and within the vanilla view range
        // scaled by the target's stealth factor.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool VanillaCloseQuarters(BaseAI ai, Character self, Player target, float dist, float range)
        {
            if (self.GetCollider() == null) return false;
            if (target.m_nview == null || !target.m_nview.IsValid()) return false;

            // The observer's radius is subtracted first, so a large creature reaches further. With
            // a range of 2 and a radius of 1.5, a player 3.4 m away still passes this test.
            if (dist - self.GetRadius() > range) return false;
            // Vanilla view range scaled by stealth factor: with m_viewRange 30 and a stealth
            // factor of 0.1, the player must be within 3 m.
            return dist <= ai.m_viewRange * target.GetStealthFactor();
        }

        /// <summary>Returns close-quarters sight to its untripped state.</summary>
        public static void Clear()
        {
            _closeQuartersFailed = false;
        }

        // Shared no-measurement outcome: decay and aging run against the prior state, which is
        // the correct answer to "we looked and could not tell".
        private static void NoMeasurement(ref Track trk, in Directives dir, StealthConfigModel cfg, float dt, ref PerceptionResult r)
        {
            trk.CanSee = false;
            trk.CanHear = false;
            trk.SensingConfidence = 0f;
            trk.Detection = SensingMath.Clamp01(trk.Detection - dir.DetectionDecay(cfg.DetectionDecay) * dt);
            trk.TimeSinceSeen += dt;
            trk.HadLos = false;
            r.Detection = trk.Detection;
        }
    }

    public static class SensingMath
    {
        public const float MaxPlayerSpeed = 7f;

        // Clamps to [0,1]; NaN and infinities read as 0.
        public static float Clamp01(float value)
        {
            // This ordering sends NaN and anything not positive to 0 first. Positive infinity
            // reaches the infinity check and also reads as 0, not 1.
            if (!(value > 0f)) return 0f;
            if (value < 1f) return value;
            if (float.IsInfinity(value)) return 0f;
            return 1f;
        }

        public static float SpeedFactor(float speed)
        {
            // Speed is normalised against MaxPlayerSpeed. At 3.5 m/s the factor is 0.5, and
            // anything at or above 7 m/s saturates to 1.
            return Clamp01(speed / MaxPlayerSpeed);
        }

        // 1 at the observer, 0 at or beyond range.
        public static float LinearFalloff(float distance, float range)
        {
            // A range that is zero, negative or NaN gives 0, so the sense detects nothing at any
            // distance.
            if (!(range > 0f)) return 0f;
            if (float.IsNaN(distance)) return 0f;
            return 1f - Clamp01(distance / range);
        }

        public static float LinearFalloffSqr(float sqrDistance, float range)
        {
            if (!(range > 0f)) return 0f;
            if (float.IsNaN(sqrDistance)) return 0f;
            // Zero or negative squared distance returns 1 before the square root, so Sqrt is never
            // given a negative value.
            if (sqrDistance <= 0f) return 1f;
            return 1f - Clamp01(Mathf.Sqrt(sqrDistance) / range);
        }
    }

    // Samples foliage cover and biome for one player per tick, round-robin over the roster.
    // A sample is trusted for a window sized from how long a full pass takes.
    public static class VegetationSampler
    {
        public const float SampleRadius = 1f;
        public const float MinResampleInterval = 0.25f;
        public const float MinCoverMaxAge = 0.5f;
        public const float CoverMaxAgeCeiling = 3f;
        private const float LapsOfSlack = 2f;
        private const float TruncationWarnInterval = 60f;

        private static int _cursor;
        private static bool _lapOpen;
        private static float _lapStartTime;
        private static float _lastLapSeconds;
        private static bool _warnedSlowLap;
        private static int _samplesTaken;
        private static int _lastHitCount;
        private static bool _lastSampleTruncated;
        private static int _truncatedSamples;
        private static long _lastTruncatedPlayerId;
        private static float _coverMaxAge = MinCoverMaxAge;
        private static float _lastTruncationWarning = float.NegativeInfinity;

        public static float CoverMaxAge => _coverMaxAge;
        public static float LastLapSeconds => _lastLapSeconds;
        public static int SamplesTaken => _samplesTaken;
        public static int LastHitCount => _lastHitCount;
        public static bool LastSampleTruncated => _lastSampleTruncated;
        public static int TruncatedSamples => _truncatedSamples;

        public static bool TryGetCover(PlayerProfile profile, float now, out int grassHits, out int bushHits)
        {
            if (!CoverIsCurrent(profile, now))
            {
                grassHits = 0;
                bushHits = 0;
                return false;
            }
            grassHits = profile.GrassHits;
            bushHits = profile.BushHits;
            return true;
        }

        public static bool CoverIsCurrent(PlayerProfile profile, float now)
        {
            if (profile == null) return false;
            float stamp = profile.LastVegetationTime;
            // An unset stamp of 0 never counts as current, so a player never sampled reads as no
            // cover.
            return stamp > 0f && now - stamp <= _coverMaxAge;
        }

        public static bool BiomeIsCurrent(PlayerProfile profile, float now)
        {
            if (profile == null) return false;
            float stamp = profile.LastBiomeTime;
            return stamp > 0f && now - stamp <= _coverMaxAge;
        }

        public static Heightmap.Biome CurrentBiome(PlayerProfile profile, float now)
        {
            if (!BiomeIsCurrent(profile, now)) return Heightmap.Biome.None;
            return profile.Biome;
        }

        public static void Tick(float now)
        {
            int count = PlayerRegistry.Count;
            if (count <= 0)
            {
                _cursor = 0;
                _lapOpen = false;
                return;
            }

            if (!_lapOpen)
            {
                _lapOpen = true;
                _lapStartTime = now;
            }

            // The roster may shrink between ticks, so the cursor is rewrapped before indexing.
            if (_cursor >= count) _cursor = 0;
            PlayerProfile profile = PlayerRegistry.At(_cursor);
            // The cursor advances and the lap closes even when the chosen profile is then skipped,
            // so lap timing reflects roster passes, not samples taken.
            _cursor++;
            if (_cursor >= count)
            {
                _cursor = 0;
                CloseLap(now);
            }

            if (profile == null) return;
            if (!profile.IsPerceivable) return;
            if (!AnyConsumerEnabled()) return;

            float last = profile.LastVegetationTime;
            // A player sampled within the last 0.25 s is skipped, which bounds the query rate with
            // small rosters.
            if (last > 0f && now - last < MinResampleInterval) return;

            Sample(profile, now);
        }

        public static void Clear()
        {
            _cursor = 0;
            _lapOpen = false;
            _lapStartTime = 0f;
            _lastLapSeconds = 0f;
            _coverMaxAge = MinCoverMaxAge;
            _warnedSlowLap = false;
            _samplesTaken = 0;
            _lastHitCount = 0;
            _lastSampleTruncated = false;
            _truncatedSamples = 0;
            _lastTruncatedPlayerId = 0;
            _lastTruncationWarning = float.NegativeInfinity;
        }

        private static void CloseLap(float now)
        {
            // The lap length is measured from the first tick of the lap to the tick that wraps the
            // cursor. The next lap starts there at once.
            _lastLapSeconds = Mathf.Max(0f, now - _lapStartTime);
            _lapStartTime = now;

            // Each sample is trusted for two full passes plus the resample floor. A 0.6 s lap
            // gives 0.6*2+0.25 = 1.45 s, clamped into [0.5, 3].
            float wanted = _lastLapSeconds * LapsOfSlack + MinResampleInterval;
            _coverMaxAge = Mathf.Clamp(wanted, MinCoverMaxAge, CoverMaxAgeCeiling);

            // The slow-lap warning is logged once per session, until Clear resets the flag.
            if (wanted > CoverMaxAgeCeiling && !_warnedSlowLap)
            {
                _warnedSlowLap = true;
                ShadowsOfMidgard.Log?.LogWarning(
                    string.Format("[SoM/VegetationSampler] a full pass over {0} player(s) took ", PlayerRegistry.Count) +
                    string.Format("{0:F2}s, which is longer than the {1:F1}s ceiling on how ", _lastLapSeconds, CoverMaxAgeCeiling) +
                    "long a foliage sample is trusted. Bush and grass cover will expire between visits, " +
                    "so players lose their hiding bonus intermittently. That is the safe direction - it " +
                    "can only make them easier to see, never harder - but it means the scheduler is " +
                    "ticking far slower than once per frame or the roster is much larger than the " +
                    "sampler was sized for. Further occurrences are not logged.");
            }
        }

        private static bool AnyConsumerEnabled()
        {
            StealthConfigModel cfg = SOMConfig.Active;
            return cfg.EnableHidingSystem || cfg.EnableVisibilitySystem || cfg.EnableCamoSystem;
        }

        private static void Sample(PlayerProfile profile, float now)
        {
            Vector3 position = profile.Position;
            // The biome is stamped with the same time as the vegetation sample, so both expire
            // together.
            profile.SetBiome(Heightmap.FindBiome(position), now);

            int grass = 0;
            int bush = 0;
            bool truncated = false;
            int hits = 0;

            int mask = LayerMasks.Vegetation;
            if (mask != 0)
            {
                Collider[] buffer = Pools.RentColliders();
                try
                {
                    hits = Physics.OverlapSphereNonAlloc(position, SampleRadius, buffer, mask);
                    if (hits < 0) hits = 0;
                    // The hit count is bounded to the buffer. A completely full buffer is treated
                    // as possibly truncated, since more colliders may have been in range.
                    if (hits > buffer.Length) hits = buffer.Length;
                    truncated = hits >= buffer.Length;

                    for (int i = 0; i < hits; i++)
                    {
                        Collider col = buffer[i];
                        if (col == null) continue;
                        string name = col.name;
                        if (name == null) continue;
                        // Matching is by substring of the collider name, case-insensitive. A
                        // single collider can count as both bush and grass.
                        if (name.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0) bush++;
                        if (name.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0) grass++;
                    }
                }
                finally
                {
                    // The rented buffer goes back to the pool even if the query or the loop
                    // throws.
                    Pools.ReturnColliders(ref buffer);
                }
            }

            profile.SetVegetation(grass, bush, now);
            _samplesTaken++;
            _lastHitCount = hits;
            _lastSampleTruncated = truncated;
            if (truncated) NoteTruncation(profile, grass, bush, now);
        }

        private static void NoteTruncation(PlayerProfile profile, int grass, int bush, float now)
        {
            _truncatedSamples++;
            _lastTruncatedPlayerId = profile.PlayerId;
            // The truncation count and player id always update, but the warning is rate-limited to
            // once per interval.
            if (now - _lastTruncationWarning < TruncationWarnInterval) return;
            _lastTruncationWarning = now;

            ShadowsOfMidgard.Log?.LogWarning(
                string.Format("[SoM/VegetationSampler] overlap query for player {0} filled its ", _lastTruncatedPlayerId) +
                string.Format("{0}-collider buffer, so bush={1} grass={2} are LOWER BOUNDS, not ", Pools.ColliderBufferSize, bush, grass) +
                string.Format("counts - any foliage the query did not get to write is missing from them. {0} ", _truncatedSamples) +
                "sample(s) so far this session. The under-count can only reduce the player's concealment, " +
                "never inflate it, so this is safe rather than exploitable; but if it persists, the counts are measuring " +
                string.Format("the buffer rather than the world. Sampling {0:F1} m on layers [", SampleRadius) +
                LayerMasks.Describe(LayerMasks.Vegetation) + "]. Re-reported at most every " +
                string.Format("{0:F0}s.", TruncationWarnInterval));
        }
    }
}
