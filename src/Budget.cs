using System.Diagnostics;
using UnityEngine;

namespace ShadowsOfMidgard;

// The per-frame evaluation budget: how much of each frame the creature sweep
// may spend, which tier a creature falls in, and how many visits a frame owes.
//
// The budget is measured in real CPU time (Stopwatch), not in scaled game
// time, so a paused or slowed game does not shrink or stretch the allowance.
public static class Budget {
    // Tier thresholds as multiples of a creature's OWN sense radius.
    public const int TierNear = 0;
    /// <summary>
    /// Tiers index both _tierLimitMul and the switch in CadenceFor. TierCount matches the four
    /// multipliers.
    /// </summary>
    public const int TierActive = 1;
    public const int TierBackground = 2;
    public const int TierDormant = 3;   // nobody can be sensed here at all
    public const int TierCount = 4;

    // Cadence in seconds, by tier.
    public const float NearCadence = 0.1f;
    public const float ActiveCadence = 0.2f;
    public const float BackgroundCadence = 0.4f;
    public const float DormantCadence = 0.5f;
    public const float IdleCadence = 1.5f;

    // Tier boundaries: radius fractions, outer-inclusive and monotonic.
    //   dist  <= NearRadiusFraction       * senseRadius -> Near
    //   dist  <= ActiveRadiusFraction     * senseRadius -> Active
    //   dist  <= BackgroundRadiusFraction * senseRadius -> Background
    //   dist  >  Background's                           -> Dormant
    public const float NearRadiusFraction = 0.5f;
    /// <summary>
    /// With a 20 m sense radius, Near reaches 10 m, Active 20 m and Background 30 m, and anything
    /// further is Dormant.
    /// </summary>
    public const float ActiveRadiusFraction = 1.0f;
    public const float BackgroundRadiusFraction = 1.5f;

    // Distance (as a multiple of the creature's sense radius) beyond which it
    // does not keep a track of a player at all.
    public const float TrackAdmitFraction = 1.15f;

    // Bounds on the sense radius the fractions scale; a corrupt value reads as
    // the minimum rather than 0 or infinity.
    public const float MinSenseRadius = 5f;
    public const float MaxSenseRadius = 512f;

    // ── The frame allowance ─────────────────────────────────────────────────

    public const float FrameShare = 0.1f;
    /// <summary>
    /// The allowance is 10% of the frame delta, clamped to 0.3-2.0 ms. At 60 fps (16.7 ms) that
    /// gives 1.67 ms, at 144 fps 0.69 ms, and at 30 fps 3.3 ms held to 2.0.
    /// </summary>
    public const float MinFrameBudgetMs = 0.3f;
    public const float MaxFrameBudgetMs = 2.0f;

    // dt cap for the allowance: a long stall lowers this frame's spend rather
    // than raising it - a hitch means the frame is already late.
    public const float MaxHonouredFrameDelta = 0.5f;

    // ── Laps ────────────────────────────────────────────────────────────────

    // The lap length the sweep targets.
    public const float TargetLapPeriod = 0.1f;
    public const float LapWarnMultiple = 2.0f;

    // Per-frame visit quota bounds. MaxVisitsPerFrame is a ceiling, never a floor.
    public const int MinVisitsPerFrame = 1;
    public const int MaxVisitsPerFrame = 256;

    // A positive answer is fully trusted for the grace period, then falls
    // linearly to no confidence at the expiry.
    public const float AnswerGraceSeconds = 0.5f;
    public const float AnswerExpirySeconds = 1.5f;

    // Minimum seconds between two "sweep is falling behind" warnings.
    public const float WarnThrottleSeconds = 30f;
    // Weight of a new lap in the smoothed sweep period.
    private const float SweepSmoothing = 0.25f;

    // Frame-limit multipliers by tier: Near may spend the most, Dormant the least.
    private static readonly float[] _tierLimitMul = new float[] { 1.4f, 1f, 0.7f, 0.55f };

    // ── Frame-spend reads ───────────────────────────────────────────────────

    private static readonly Stopwatch _clock = Stopwatch.StartNew();
    // Cached because the conversion sits on a per-check path.
    private static readonly double _msPerTick = 1000.0 / Stopwatch.Frequency;


    private static long _frameStartTicks;
    /// <summary>
    /// Starting at the minimum gives MayEvaluate a small non-zero limit before the first
    /// BeginFrame.
    /// </summary>
    private static float _frameLimitMs = MinFrameBudgetMs;
    public static bool FrameHitched { get; private set; }

    private static int _lapEvaluations;
    private static int _lapStarved;
    private static bool _lapHadHitch;
    /// <summary>
    /// -1 means no lap is open yet, so the first NoteLapComplete call only opens one.
    /// </summary>
    private static long _lapStartTicks = -1L;
    /// <summary>
    /// Negative infinity lets the first behind-warning through the throttle.
    /// </summary>
    private static float _lastWarnTime = float.NegativeInfinity;

    /// <summary>
    /// Every tier outside 0-2, whether Dormant or an invalid value, gets DormantCadence.
    /// </summary>
    public static float CadenceFor(int tier) {
        switch (tier) {
            case TierNear: return NearCadence;
            case TierActive: return ActiveCadence;
            case TierBackground: return BackgroundCadence;
            default: return DormantCadence;
        }
    }

    /// <summary>
    /// This takes a SQUARED distance and squares the boundaries rather than taking a root.
    /// Boundaries are inclusive: with radius 20, a distance of 10 m gives 100 &lt;= 10*10, so Near.
    /// </summary>
    public static int TierFor(float sqrDistance, float senseRadius) {
        float radius = SanitiseRadius(senseRadius);
        float near = radius * NearRadiusFraction;
        if (sqrDistance <= near * near) { return TierNear; }
        float active = radius * ActiveRadiusFraction;
        if (sqrDistance <= active * active) { return TierActive; }
        float background = radius * BackgroundRadiusFraction;
        if (sqrDistance <= background * background) { return TierBackground; }
        return TierDormant;
    }

    /// <summary>
    /// NaN is tested first because every comparison with NaN is false, so it would slip past both
    /// bounds and come back as NaN. Infinity clamps to 512, and zero or negative to 5.
    /// </summary>
    public static float SanitiseRadius(float radius) {
        if (float.IsNaN(radius) || radius <= 0f) { return MinSenseRadius; }
        if (radius < MinSenseRadius) { return MinSenseRadius; }
        if (radius > MaxSenseRadius) { return MaxSenseRadius; }
        return radius;
    }

    // A smoothed sweep period above this counts as falling behind.
    public static float LapWarnPeriod => ActiveCadence;

    /// <summary>Milliseconds spent since the current spend window opened.</summary>
    public static float ElapsedMs => (float)((_clock.ElapsedTicks - _frameStartTicks) * _msPerTick);

    public static float FrameLimitMs => _frameLimitMs;

    /// <summary>
    /// True once spending has reached the Near tier's share of the frame's
    /// allowance.
    /// </summary>
    public static bool Exhausted => !MayEvaluate(TierNear);

    // ---- per-frame measurement ---------------------------------------------

    /// <summary>
    /// Open the spend window for this frame and derive its allowance from the
    /// frame delta, clamped to the minimum and maximum budget.
    /// </summary>
    public static void BeginFrame(float frameDt) {
        // The window opens here, so any work done before OpenEvaluationWindow counts as prelude.
        _frameStartTicks = _clock.ElapsedTicks;
        float dt = frameDt;
        // A NaN or negative delta reads as 0, which lands on the 0.3 ms floor.
        if (float.IsNaN(dt) || dt < 0f) { dt = 0f; }
        // Frames over 0.5 s are flagged as hitched. The cap itself never changes the allowance,
        // because any delta over 20 ms already reaches the 2.0 ms ceiling.
        FrameHitched = dt > MaxHonouredFrameDelta;
        if (FrameHitched) { dt = MaxHonouredFrameDelta; }
        float allowanceMs = dt * 1000f * FrameShare;
        if (allowanceMs < MinFrameBudgetMs) { allowanceMs = MinFrameBudgetMs; }
        else if (allowanceMs > MaxFrameBudgetMs) { allowanceMs = MaxFrameBudgetMs; }
        _frameLimitMs = allowanceMs;
        // A hitched lap is left out of the smoothed sweep period.
        if (FrameHitched) { _lapHadHitch = true; }
        FramesTotal++;
    }

    private static float _preludeMs;
    public static float PreludeMs => _preludeMs;
    /// <summary>
    /// This records the time since BeginFrame as prelude and then restarts the window, so the
    /// prelude is not charged against the allowance. The limit itself is left unchanged.
    /// </summary>
    public static void OpenEvaluationWindow() {
        _preludeMs = ElapsedMs;
        _frameStartTicks = _clock.ElapsedTicks;
    }

    /// <summary>
    /// Is there budget left to go through a creature of this tier? Each tier
    /// may spend its own multiple of the frame allowance; an unknown tier is
    /// treated as Dormant.
    /// </summary>
    public static bool MayEvaluate(int tier) {
        // The uint cast also sends negative tiers out of range, so they fall back to Dormant's
        // 0.55. With a 1.67 ms allowance, Near may run to 2.33 ms, Active 1.67, Background 1.17
        // and Dormant 0.92. Exhausted uses Near's 1.4, so lower tiers are refused before it turns
        // true.
        float limit = (uint)tier < (uint)_tierLimitMul.Length ? _tierLimitMul[tier] : _tierLimitMul[TierDormant];
        // The comparison is strict: at exactly the limit, the tier is refused.
        return ElapsedMs < _frameLimitMs * limit;
    }

    /// <summary>
    /// How many slots THIS frame owes, out of `count`, so that a full pass
    /// spends its count across one target lap at whatever rate the frame rate
    /// sustains.
    /// </summary>
    /// <param name="count">Creatures owed a visit this lap.</param>
    /// <param name="frameDt">This frame's delta.</param>
    public static int VisitQuota(int count, float frameDt) {
        // This check comes before the floor of one, so an empty list owes nothing.
        if (count <= 0) { return 0; }
        float dt = frameDt;
        if (float.IsNaN(dt) || dt < 0f) { dt = 0f; }
        // Capped like BeginFrame's allowance: a stall must not make one frame
        // pay for a whole window of missed laps.
        if (dt > MaxHonouredFrameDelta) { dt = MaxHonouredFrameDelta; }
        // ceil, not round: a fractional debt rounded away is a lap that
        // silently fails to complete.
        int want = Mathf.CeilToInt(count * (dt / TargetLapPeriod));
        // With 50 creatures at 60 fps, 50 * 0.1667 = 8.33, which ceils to 9. A zero delta gives 0,
        // which is raised to 1.
        if (want < MinVisitsPerFrame) { want = MinVisitsPerFrame; }
        if (want > MaxVisitsPerFrame) { want = MaxVisitsPerFrame; }
        // This clamp is applied last, so neither the floor of 1 nor the 256 ceiling can ask for
        // more than count.
        if (want > count) { want = count; }
        return want;
    }

    // ── Decision continuity ─────────────────────────────────────────────────

    /// <summary>
    /// Confidence in an answer `trackAge` seconds old, as 0..1. 1.0 = no
    /// evidence the answer is stale.
    /// </summary>
    /// <param name="trackAge">Elapsed staleness: Now - Track.LastEvalTime.</param>
    //   0.0-0.5s  — no decay
    //   0.5-1.5s  — linear fall to 0
    //   >= 1.5s   — no confidence
    public static float AnswerConfidence(float trackAge) {
        // At 1.0 s old, confidence is 1 - 0.5/1.0 = 0.5. Exactly 0.5 s gives 1, exactly 1.5 s
        // gives 0, and negative ages give 1.
        if (float.IsNaN(trackAge)) { return 0f; }
        if (trackAge <= AnswerGraceSeconds) { return 1f; }
        if (trackAge >= AnswerExpirySeconds) { return 0f; }
        return 1f - (trackAge - AnswerGraceSeconds) / (AnswerExpirySeconds - AnswerGraceSeconds);
    }

    /// <summary>
    /// True while a POSITIVE answer this old is still trustworthy as "player is
    /// here". Equivalent to AnswerConfidence > 0.
    /// </summary>
    public static bool PositiveIsTrustworthy(float trackAge) {
        // Ages under 1.5 s give true, matching where AnswerConfidence is above zero, and NaN gives
        // false.
        return !float.IsNaN(trackAge) && trackAge < AnswerExpirySeconds;
    }

    /// <summary>
    /// Convenience for callers holding a Track: does this track's answer still
    /// vouch for presence?
    /// </summary>
    // A track that was never evaluated carries no vouch at all.
    public static bool PositiveIsTrustworthy(in Track trk, float now) {
        // A LastEvalTime of 0 or below is the never-evaluated mark, so a real evaluation at time 0
        // also reads as no vouch.
        if (trk.LastEvalTime <= 0f) { return false; }
        return PositiveIsTrustworthy(now - trk.LastEvalTime);
    }

    // ── Accounting ──────────────────────────────────────────────────────────

    public static long FramesTotal { get; private set; }
    public static long EvaluationsTotal { get; private set; }
    public static long StarvedTotal { get; private set; }
    public static long ExpiredAnswersTotal { get; private set; }

    // ── Lap records ─────────────────────────────────────────────────────────

    // The period of the most recent complete lap, in seconds, and the sweep
    // work it cost.
    public static long LapsTotal { get; private set; }
    public static float LastSweepPeriod { get; private set; }
    // Smoothed over non-hitched laps.
    public static float MeasuredSweepPeriod { get; private set; }
    public static int LastLapEvaluations { get; private set; }
    public static int LastLapStarved { get; private set; }

    // True while the smoothed sweep period is above LapWarnPeriod.
    public static bool SweepBehind { get; private set; }

    /// <summary>
    /// This feeds both the running total and the per-lap count that NoteLapComplete copies into
    /// LastLapEvaluations and resets.
    /// </summary>
    public static void NoteEvaluation() { EvaluationsTotal++; _lapEvaluations++; }


    public static void NoteStarvedVisit() { StarvedTotal++; _lapStarved++; }
    /// <summary>
    /// Expired answers keep only a running total, with no per-lap count.
    /// </summary>
    public static void NoteExpiredAnswer() { ExpiredAnswersTotal++; }

    /// <summary>
    /// Close the lap when every creature has had its turn. The period is
    /// measured in real seconds, so the game's time scale does not change what
    /// the sweep is judged to have done. The first call only opens a lap.
    /// </summary>
    public static void NoteLapComplete(int creatures, int players, float now) {
        // This counts every call, including the first one that only opens a lap.
        LapsTotal++;
        long nowTicks = _clock.ElapsedTicks;
        if (_lapStartTicks < 0) {
            _lapStartTicks = nowTicks;
            _lapEvaluations = 0;
            _lapStarved = 0;
            _lapHadHitch = false;
            return;
        }
        // Ticks times ms-per-tick gives milliseconds, and the factor 0.001 turns them into
        // seconds.
        float period = (float)((nowTicks - _lapStartTicks) * _msPerTick * 0.001);
        // The next lap starts where this one ends, so no time falls between laps.
        _lapStartTicks = nowTicks;
        LastSweepPeriod = period;
        LastLapEvaluations = _lapEvaluations;
        LastLapStarved = _lapStarved;
        bool hadHitch = _lapHadHitch;
        _lapEvaluations = 0;
        _lapStarved = 0;
        _lapHadHitch = false;

        // A hitched lap still sets LastSweepPeriod, LastLapEvaluations and LastLapStarved. Only
        // the smoothing and SweepBehind skip it.
        if (hadHitch) {
            // A hitched lap is excluded from the smoothed period rather than
            // seeded into it.
            return;
        }
        // Zero means unseeded, so the first clean lap sets the value outright. After that, a
        // smoothed 0.10 s and a lap of 0.30 s give 0.10 + 0.20 * 0.25 = 0.15 s.
        MeasuredSweepPeriod = MeasuredSweepPeriod <= 0
            ? period
            : MeasuredSweepPeriod + (period - MeasuredSweepPeriod) * SweepSmoothing;

        // LapWarnPeriod is ActiveCadence, 0.2 s, which is twice the 0.1 s target.
        SweepBehind = MeasuredSweepPeriod > LapWarnPeriod;

        if (!SweepBehind) { return; }
        // The throttle runs on the caller's now rather than the Stopwatch, so its clock is
        // whatever time base the caller passes.
        if (now - _lastWarnTime < WarnThrottleSeconds) { return; }
        _lastWarnTime = now;

        ShadowsOfMidgard.Log?.LogWarning(
            $"[SoM][Budget] the evaluation sweep is falling behind: measured full-sweep period " +
            $"{MeasuredSweepPeriod:F3}s against a {TargetLapPeriod:F2}s target " +
            $"(warning threshold {LapWarnPeriod:F2}s). {creatures} creatures, {players} players, " +
            $"{LastLapEvaluations} evaluations and {LastLapStarved} starved visits on the last lap, " +
            $"frame allowance {FrameLimitMs:F2}ms. SoM is answering from its last measurement with a " +
            $"decay-toward-false horizon of {AnswerExpirySeconds:F1}s - it is NOT handing perception " +
            $"back to vanilla, which would cost more and perceive more. Further reports suppressed " +
            $"for {WarnThrottleSeconds:F0}s.");
    }

    /// <summary>Headline reads for diagnostics.</summary>
    public static string DebugSummary() =>
        $"[SoM][Budget] frames={FramesTotal} laps={LapsTotal} sweep={MeasuredSweepPeriod:F3}s " +
        $"(last {LastSweepPeriod:F3}s, target {TargetLapPeriod:F2}s) allowance={FrameLimitMs:F2}ms " +
        $"prelude={PreludeMs:F2}ms evals={EvaluationsTotal} starved={StarvedTotal} " +
        $"expired={ExpiredAnswersTotal} behind={SweepBehind}";

    /// <summary>
    /// This returns every counter and lap record to its load-time value, while _clock keeps
    /// running. With _lapStartTicks at -1, the next NoteLapComplete only opens a fresh lap.
    /// </summary>
    public static void Reset() {
        _frameStartTicks = _clock.ElapsedTicks;
        _frameLimitMs = MinFrameBudgetMs;
        FrameHitched = false;
        _preludeMs = 0f;
        FramesTotal = EvaluationsTotal = StarvedTotal = ExpiredAnswersTotal = 0;
        LapsTotal = 0;
        LastSweepPeriod = 0f;
        MeasuredSweepPeriod = 0f;
        LastLapEvaluations = LastLapStarved = 0;
        SweepBehind = false;
        _lapStartTicks = -1;
        _lapEvaluations = _lapStarved = 0;
        _lapHadHitch = false;
        _lastWarnTime = float.NegativeInfinity;
    }
}
