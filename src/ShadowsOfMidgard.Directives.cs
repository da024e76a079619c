/*
 * Resolves the per-creature perception settings stored in a creature's ZDO: an opt-out flag,
 * force-alert and line-of-sight overrides, a sense range multiplier and a named AIProfile. Resolve
 * walks from BaseAI or Character down to the ZDO. It returns an inert result when
 * Runtime.Perceiving is off, and a brains-on default when there is no usable ZDO. Refresh
 * re-resolves a caller-held value only once it is stale. The scaling helpers combine caller base
 * values with the multiplier and profile through SafeMul and SafeProfile, so even a
 * zero-initialised struct acts as neutral.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// The resolved control surface for one creature: a range multiplier, override flags and a
    /// named profile. A struct with an unset multiplier or profile behaves as neutral through
    /// <see cref="SafeMul"/> and <see cref="SafeProfile"/>.
    /// </summary>
    public struct Directives
    {
        /// <summary>
        /// True when the Brain must yield: an explicit opt-out in the ZDO, or perception switched off
        /// entirely. A ZDO property is never read as opt-out by its own absence.
        /// </summary>
        public bool Exempt;

        public bool ForceAlert;
        public bool IgnoreLoS;

        /// <summary>Multiplies the creature's existing view and hearing ranges. Default 1.</summary>
        public float SenseRangeMul;

        public AIProfile Profile;

        /// <summary>
        /// Records which path produced the value (Inert, NoZdo, Zdo or Unresolved); Describe turns
        /// it into the src= label.
        /// </summary>
        public DirectiveSource Source;
        /// <summary>
        /// Resolved and ResolvedAt drive IsStale. Default leaves Resolved false, so the first
        /// Refresh on a default value always resolves.
        /// </summary>
        public bool Resolved;
        public float ResolvedAt;

        /// <summary>
        /// One second. A per-creature time stamp binds the refresh to each creature's own phase.
        /// </summary>
        public const float RefreshIntervalSeconds = 1f;

        /// <summary>
        /// Bounds applied by SanitizeSenseRangeMul to the value read from the ZDO.
        /// </summary>
        public const float MinSenseRangeMul = 0.1f;
        public const float MaxSenseRangeMul = 10f;

        /// <summary>
        /// "No directives present": standard perception, no overrides, the default profile.
        /// </summary>
        public static Directives Default
        {
            get
            {
                return new Directives
                {
                    Exempt = false,
                    ForceAlert = false,
                    IgnoreLoS = false,
                    SenseRangeMul = 1.0f,
                    Profile = ProfileTable.Default,
                    Source = DirectiveSource.Unresolved,
                    Resolved = false,
                    ResolvedAt = 0.0f
                };
            }
        }

        public bool IsStale(float now)
        {
            // With ResolvedAt 10.0, now 10.4 is fresh and now 11.0 is stale. A negative age, as
            // from a clock that went back, also counts as stale, so the value is re-read rather
            // than kept.
            if (!Resolved)
            {
                return true;
            }
            float age = now - ResolvedAt;
            return age < 0.0f || age >= RefreshIntervalSeconds;
        }

        /// <summary>
        /// Refresh <paramref name="d"/> if it is unresolved or aged out; returns whether anything was
        /// read.
        /// </summary>
        public static bool Refresh(ref Directives d, Character c, float now)
        {
            // A stale value is replaced as a whole struct; the return is true exactly when Resolve
            // ran.
            if (!d.IsStale(now))
            {
                return false;
            }
            d = Resolve(c, now);
            return true;
        }

        public static bool Refresh(ref Directives d, BaseAI ai, float now)
        {
            if (!d.IsStale(now))
            {
                return false;
            }
            d = Resolve(ai, now);
            return true;
        }

        /// <summary>
        /// Decode a creature's directives, failing open on everything unread. A null character, a ZDO
        /// that has not replicated yet and a missing ZDO all resolve to the default directives.
        /// </summary>
        public static Directives Resolve(Character c, float now)
        {
            // When perception is globally off, every creature gets Exempt with source Inert,
            // decided before any ZDO access.
            if (!Runtime.Perceiving)
            {
                return Inert(now);
            }

            // A null character is treated as brains-on, not inert.
            if (c == null)
            {
                return NoZdoResult(now);
            }

            ZNetView nview = c.m_nview;
            if (nview == null || !nview.IsValid())
            {
                return NoZdoResult(now);
            }

            ZDO zdo = nview.GetZDO();
            if (zdo == null)
            {
                return NoZdoResult(now);
            }

            return Resolve(zdo, now);
        }

        /// <summary>The BaseAI overload - resolves through its <c>m_character</c>.</summary>
        public static Directives Resolve(BaseAI ai, float now)
        {
            if (!Runtime.Perceiving)
            {
                return Inert(now);
            }
            if (ai == null)
            {
                return NoZdoResult(now);
            }
            // A null m_character then reaches the Character overload's null check and yields the
            // NoZdo default.
            return Resolve(ai.m_character, now);
        }

        /// <summary>Unstamped read for callers without their own clock; uses <c>Time.time</c>.</summary>
        public static Directives Resolve(Character c)
        {
            // Time.time is Unity's scaled game time, so these stamps match IsStale checks only
            // when the caller passes that same clock.
            return Resolve(c, Time.time);
        }

        /// <summary>
        /// The decode worker. Unset values fall back to the profile or to neutral defaults; an
        /// exception is reported once per site and yields the default directives.
        /// </summary>
        public static Directives Resolve(ZDO zdo, float now)
        {
            if (zdo == null)
            {
                return NoZdoResult(now);
            }

            try
            {
                // Starting from Default means every field not read below keeps its neutral value.
                Directives d = Default;
                d.Source = DirectiveSource.Zdo;
                d.Resolved = true;
                d.ResolvedAt = now;

                // Only an explicit 1 opts out; every other value keeps the brain on.
                if (zdo.GetInt(SoMKeys.ExemptHash, 0) == 1)
                {
                    // Returns at once, so an opted-out creature keeps the default profile and a
                    // multiplier of 1 even when the ZDO sets them.
                    d.Exempt = true;
                    return d;
                }

                // A non-empty unknown name resolves to the default profile through
                // ProfileTable.Get, which also reports it once.
                string name = zdo.GetString(SoMKeys.ProfileHash, null);
                AIProfile profile = (string.IsNullOrEmpty(name))
                    ? ProfileTable.Default
                    : ProfileTable.Get(name);
                d.Profile = profile;

                int force;
                // The ZDO value wins only when the key is present. A hunter profile with
                // ForceAlert stored as 0 is not force-alert, while a missing key keeps the
                // hunter's true. Any stored value other than 1 means false.
                d.ForceAlert = (zdo.GetInt(SoMKeys.ForceAlertHash, out force))
                    ? force == 1
                    : profile.ForceAlert;

                int los;
                d.IgnoreLoS = (zdo.GetInt(SoMKeys.IgnoreLoSHash, out los))
                    ? los == 1
                    : profile.IgnoreLoS;

                float mul;
                // A stored 0.05 becomes 0.1, 25 becomes 10, and -3 or NaN becomes 1.
                d.SenseRangeMul = (zdo.GetFloat(SoMKeys.SenseRangeMulHash, out mul))
                    ? SanitizeSenseRangeMul(mul)
                    : 1.0f; // unset -> 1.0, not the profile's value
                return d;
            }
            catch (Exception ex)
            {
                // The fallback is marked NoZdo and Resolved, so callers wait a full refresh
                // interval before the ZDO is tried again.
                ReportOnce("Directives.Resolve", ex);
                Directives d = Default;
                d.Source = DirectiveSource.NoZdo;
                d.Resolved = true;
                d.ResolvedAt = now;
                return d;
            }
        }

        /// <summary>baseRange * SenseRangeMul (read through <see cref="SafeMul"/>) * the
        /// profile's own visual multiplier.</summary>
        public float VisualRange(float baseRange)
        {
            // With base 30, SenseRangeMul 2 and the hunter profile's 1.5, the result is 90.
            return baseRange * SafeMul * SafeProfile.VisualRangeMul;
        }

        /// <summary>The hearing knob, same shape as the visual one.</summary>
        public float HearingRange(float baseRange)
        {
            return baseRange * SafeMul * SafeProfile.HearingRangeMul;
        }

        /// <summary>Vision cone widened or narrowed by the profile, clamped to [0, 180].</summary>
        public float ConeHalfAngle(float baseHalfAngle)
        {
            // The hunter's 3.0 turns a 50 degree half-angle into 150, and a 70 degree one into
            // 210, which is clamped to 180.
            return Mathf.Clamp(baseHalfAngle * SafeProfile.VisionConeMul, 0.0f, 180.0f);
        }

        /// <summary>
        /// The per-creature detection gain: <c>base * DetectionGainMul</c>.
        /// </summary>
        public float DetectionGain(float baseGain)
        {
            return baseGain * SafeProfile.DetectionGainMul;
        }

        /// <summary>The per-creature detection decay - smaller means detection decays slower.</summary>
        public float DetectionDecay(float baseDecay)
        {
            return baseDecay * SafeProfile.DetectionDecayMul;
        }

        /// <summary>
        /// The give-up clock scaled by the profile.
        /// </summary>
        public float GiveUpTime(float baseSeconds)
        {
            return baseSeconds * SafeProfile.GiveUpTimeMul;
        }

        /// <summary>The effective mist-vision capability: whatever the prefab already had,
        /// OR the profile's.</summary>
        public bool MistVision(bool vanillaMistVision)
        {
            return vanillaMistVision || SafeProfile.MistVision;
        }

        private float SafeMul
        {
            // A zero-initialised struct has SenseRangeMul 0, which reads as 1 here instead of
            // shrinking the creature's ranges to nothing.
            get { return SenseRangeMul > 0.0f ? SenseRangeMul : 1.0f; }
        }

        private AIProfile SafeProfile
        {
            // A default(Directives) has a null Profile, which reads as the identity profile.
            get { return Profile ?? ProfileTable.Default; }
        }

        /// <summary>A diagnostic label showing what the creature would actually get.</summary>
        public string Describe()
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            AIProfile p = SafeProfile;
            // Builds a semicolon-separated key=value line with invariant-culture numbers; age is
            // measured against Time.time and shows n/a until Resolved.
            return "som=" + SoMKeys.ContractVersion.ToString(ci)
                   + ";src=" + SourceTag(Source)
                   + ";brain=" + (Exempt ? "off" : "on")
                   + ";exempt=" + (Exempt ? "1" : "0")
                   + ";profile=" + p.Name
                   + ";forcealert=" + (ForceAlert ? "1" : "0")
                   + ";los=" + (IgnoreLoS ? "ignore" : "cast")
                   + ";sensemul=" + SafeMul.ToString("0.00", ci)
                   + ";age="
                   + (Resolved ? (Time.time - ResolvedAt).ToString("0.00", ci) : "n/a")
                   + ";p_vis=" + p.VisualRangeMul.ToString("0.00", ci)
                   + ";p_hear=" + p.HearingRangeMul.ToString("0.00", ci)
                   + ";p_cone=" + p.VisionConeMul.ToString("0.00", ci)
                   + ";p_gain=" + p.DetectionGainMul.ToString("0.00", ci)
                   + ";p_decay=" + p.DetectionDecayMul.ToString("0.00", ci)
                   + ";p_giveup=" + p.GiveUpTimeMul.ToString("0.00", ci)
                   + ";p_mist=" + (p.MistVision ? "1" : "0");
        }

        /// <summary>Resolve and describe in one call.</summary>
        public static string Describe(Character c)
        {
            return Resolve(c, Time.time).Describe();
        }

        private static string SourceTag(DirectiveSource s)
        {
            switch (s)
            {
                case DirectiveSource.Inert:
                    return "inert";
                case DirectiveSource.NoZdo:
                    return "nozdo";
                case DirectiveSource.Zdo:
                    return "zdo";
                default:
                    return "unresolved";
            }
        }

        /// <summary>
        /// Exempt with source Inert; called only from the Resolve overloads when Runtime.Perceiving
        /// is off.
        /// </summary>
        private static Directives Inert(float now)
        {
            Directives d = Default;
            d.Exempt = true;
            d.Source = DirectiveSource.Inert;
            d.Resolved = true;
            d.ResolvedAt = now;
            return d;
        }

        /// <summary>
        /// Brains-on defaults with source NoZdo, marked resolved so that a missing ZDO is retried
        /// after the refresh interval rather than on every call.
        /// </summary>
        private static Directives NoZdoResult(float now)
        {
            Directives d = Default;
            d.Source = DirectiveSource.NoZdo;
            d.Resolved = true;
            d.ResolvedAt = now;
            return d;
        }

        /// <summary>
        /// Clamp a decoded range multiplier into [0.1, 10]. NaN / Infinity / zero / negative all
        /// collapse to 1.0 rather than inverting, zeroing or exploding the creature's senses.
        /// </summary>
        private static float SanitizeSenseRangeMul(float raw)
        {
            if (float.IsNaN(raw) || float.IsInfinity(raw))
            {
                return 1.0f;
            }
            if (raw <= 0.0f)
            {
                return 1.0f;
            }
            if (raw < MinSenseRangeMul)
            {
                return MinSenseRangeMul;
            }
            if (raw > MaxSenseRangeMul)
            {
                return MaxSenseRangeMul;
            }
            return raw;
        }

        /// <summary>
        /// Sites whose exception has already been logged. The set is never cleared, so each site
        /// logs at most once for the life of the process.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>();

        private static void ReportOnce(string site, Exception ex)
        {
            if (_reported.Add(site))
            {
                ShadowsOfMidgard.Log?.LogError(
                    $"[SoM] Exception in {site} (further occurrences suppressed) - falling back to default directives: {ex}");
            }
        }
    }
}
