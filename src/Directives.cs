/*
 * Resolves, caches and applies per-creature perception directives read from the creature's
 * networked ZDO. Resolve walks from Character to ZNetView to ZDO and starts from Default. It then
 * picks an AIProfile by name and lets individual ZDO keys override that profile's flags. Callers
 * keep the struct and call Refresh, which re-resolves only once the cached value is stale. The
 * range, cone, detection and give-up helpers then scale vanilla base values by the resolved
 * multipliers.
 */
using System.Globalization;
using UnityEngine;

namespace ShadowsOfMidgard
{
public struct Directives
{
    public bool Exempt;
    public bool ForceAlert;
    public bool IgnoreLoS;
    public float SenseRangeMul;
    public AIProfile Profile;
    public DirectiveSource Source;
    public bool Resolved;
    public float ResolvedAt;

    public const float RefreshIntervalSeconds = 1.0f;

    public const float MinSenseRangeMul = 0.1f;
    public const float MaxSenseRangeMul = 10.0f;

    /// <summary>
    /// Source Unresolved with Resolved false makes this value stale at once, so the first Refresh
    /// always resolves.
    /// </summary>
    public static Directives Default => new Directives
    {
        Exempt        = false,
        ForceAlert    = false,
        IgnoreLoS     = false,
        SenseRangeMul = 1.0f,
        Profile       = ProfileTable.Default,
        Source        = DirectiveSource.Unresolved,
        Resolved      = false,
        ResolvedAt    = 0f,
    };

    /// <summary>
    /// For a value resolved at 10: at now 10.5 it is fresh and at 11 it is stale. At 9 it is also
    /// stale, because a negative age means the clock went backwards.
    /// </summary>
    public bool IsStale(float now)
    {
        if (!Resolved) return true;
        float age = now - ResolvedAt;
        return age < 0f || age >= RefreshIntervalSeconds;
    }

    public static bool Refresh(ref Directives d, Character c, float now)
    {
        if (!d.IsStale(now)) return false;
        d = Resolve(c, now);
        return true;
    }

    public static bool Refresh(ref Directives d, BaseAI ai, float now)
    {
        if (!d.IsStale(now)) return false;
        d = Resolve(ai, now);
        return true;
    }

    public static Directives Resolve(Character c, float now)
    {
        // With perception off, the creature resolves as exempt with source Inert.
        if (!Runtime.Perceiving)
            return Inert(now);

        if (c == null) return NoZdoResult(now);

        ZNetView nv = c.m_nview;
        if (nv == null || !nv.IsValid()) return NoZdoResult(now);

        ZDO zdo = nv.GetZDO();
        if (zdo == null) return NoZdoResult(now);

        return Resolve(zdo, now);
    }

    public static Directives Resolve(BaseAI ai, float now)
    {
        if (!Runtime.Perceiving)
            return Inert(now);

        if (ai == null) return NoZdoResult(now);
        return Resolve(ai.m_character, now);
    }

    public static Directives Resolve(Character c) => Resolve(c, Time.time);


	/// <summary>
	/// Every path, failures included, returns a Resolved value. A throwing ZDO is therefore retried
	/// at most once per refresh interval.
	/// </summary>
	public static Directives Resolve(ZDO zdo, float now)
    {
        if (zdo == null) return NoZdoResult(now);

        try
        {
            Directives d = Default;
            d.Source = DirectiveSource.Zdo;
            d.Resolved = true;
            d.ResolvedAt = now;

            // Exempt short-circuits here, so the profile and overrides stay at their defaults.
            if (zdo.GetInt(SoMKeys.ExemptHash, 0) == 1)
            {
                d.Exempt = true;
                return d;
            }

			string profileName = zdo.GetString(SoMKeys.ProfileHash, null);
            AIProfile baseProfile = string.IsNullOrEmpty(profileName)
                ? ProfileTable.Default
                : ProfileTable.Get(profileName);
            d.Profile = baseProfile;
			
			// The out overloads report whether the key exists. A present key overrides the profile
			// flag, with only the value 1 meaning true; an absent key inherits the profile's flag.
			d.ForceAlert = zdo.GetInt(SoMKeys.ForceAlertHash, out int fa)
                ? fa == 1 : baseProfile.ForceAlert;

            d.IgnoreLoS = zdo.GetInt(SoMKeys.IgnoreLoSHash, out int il)
                ? il == 1 : baseProfile.IgnoreLoS;

            // The sense multiplier comes only from the ZDO, never from the profile; if the key is
            // absent it is 1.0.
            d.SenseRangeMul = zdo.GetFloat(SoMKeys.SenseRangeMulHash, out float m)
                ? SanitizeSenseRangeMul(m) : 1.0f;

            return d;
        }
        catch (System.Exception ex)
        {
            ReportOnce("Directives.Resolve", ex);
            Directives d = Default;
            d.Source     = DirectiveSource.NoZdo;
            d.Resolved   = true;
            d.ResolvedAt = now;
            return d;
        }
    }

    /// <summary>
    /// Ranges stack both multipliers. For example, base 30 with SenseRangeMul 2 and a profile
    /// VisualRangeMul of 0.5 gives 30.
    /// </summary>
    public float VisualRange(float baseRange)    => baseRange * SafeMul * SafeProfile.VisualRangeMul;
    public float HearingRange(float baseRange)   => baseRange * SafeMul * SafeProfile.HearingRangeMul;
    /// <summary>
    /// The cone half-angle ignores SenseRangeMul and is clamped to 0 to 180 degrees.
    /// </summary>
    public float ConeHalfAngle(float baseHalfAngle) =>
        Mathf.Clamp(baseHalfAngle * SafeProfile.VisionConeMul, 0f, 180f);
    public float DetectionGain(float baseGain)   => baseGain  * SafeProfile.DetectionGainMul;
    public float DetectionDecay(float baseDecay) => baseDecay * SafeProfile.DetectionDecayMul;
    public float GiveUpTime(float baseSeconds)   => baseSeconds * SafeProfile.GiveUpTimeMul;
    public bool  MistVision(bool vanillaMistVision) => vanillaMistVision || SafeProfile.MistVision;

	/// <summary>
	/// These cover a default(Directives), whose SenseRangeMul is 0 and whose Profile is null.
	/// </summary>
	private float SafeMul => (SenseRangeMul > 0f) ? SenseRangeMul : 1f;
    private AIProfile SafeProfile => Profile ?? ProfileTable.Default;

    /// <summary>
    /// Builds semicolon-separated key=value text in invariant culture. Age is measured against
    /// Time.time, not against the time passed to Resolve.
    /// </summary>
    public string Describe()
    {
        var inv = CultureInfo.InvariantCulture;
        AIProfile p = SafeProfile;
        return $"som={SoMKeys.ContractVersion.ToString(inv)};src={SourceTag(Source)};" +
               $"brain={(Exempt ? "off" : "on")};exempt={(Exempt ? "1" : "0")};" +
               $"profile={p.Name};forcealert={(ForceAlert ? "1" : "0")};" +
               $"los={(IgnoreLoS ? "ignore" : "cast")};sensemul={SafeMul.ToString("0.00", inv)};" +
               (Resolved ? $"age={(Time.time - ResolvedAt).ToString("0.00", inv)};" : "age=n/a;") +
               $"p_vis={p.VisualRangeMul.ToString("0.00", inv)};p_hear={p.HearingRangeMul.ToString("0.00", inv)};" +
               $"p_cone={p.VisionConeMul.ToString("0.00", inv)};p_gain={p.DetectionGainMul.ToString("0.00", inv)};" +
               $"p_decay={p.DetectionDecayMul.ToString("0.00", inv)};p_giveup={p.GiveUpTimeMul.ToString("0.00", inv)};" +
               $"p_mist={(p.MistVision ? "1" : "0")}";
    }

    /// <summary>
    /// Resolves afresh and does not use any cached value.
    /// </summary>
    public static string Describe(Character c) => Resolve(c, Time.time).Describe();

    private static string SourceTag(DirectiveSource s)
    {
        switch (s)
        {
            case DirectiveSource.Inert:   return "inert";
            case DirectiveSource.NoZdo:   return "nozdo";
            case DirectiveSource.Zdo:     return "zdo";
            default:                      return "unresolved";
        }
    }

    private static Directives Inert(float now)
    {
        Directives d = Default;
        d.Exempt     = true;
        d.Source     = DirectiveSource.Inert;
        d.Resolved   = true;
        d.ResolvedAt = now;
        return d;
    }

    private static Directives NoZdoResult(float now)
    {
        Directives d = Default;
        d.Source     = DirectiveSource.NoZdo;
        d.Resolved   = true;
        d.ResolvedAt = now;
        return d;
    }

    private static float SanitizeSenseRangeMul(float raw)
    {
        if (float.IsNaN(raw) || float.IsInfinity(raw)) return 1.0f;

        if (raw <= 0f) return 1.0f;

        if (raw < MinSenseRangeMul) return MinSenseRangeMul;
        if (raw > MaxSenseRangeMul) return MaxSenseRangeMul;
        return raw;
    }
	
	/// <summary>
	/// This set is separate from BehaviorSystem's, so the same site name is deduplicated
	/// independently in each.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<string> _reported =
    new System.Collections.Generic.HashSet<string>();
	private static void ReportOnce(string site, System.Exception ex)
	{
		if (_reported.Add(site))
			ShadowsOfMidgard.Log?.LogError($"[SoM] Exception in {site} (further occurrences suppressed) - falling back to default directives: {ex}");
	}
}
}
