using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    // ============================================================
    //  Scheduler
    // ============================================================

    /// <summary>
    /// Everything rate-limited in SoM hangs off one per-frame tick: registries, per-player
    /// senses, then a budgeted cursor that visits each creature in a fixed order.
    /// </summary>
    public static class Scheduler
    {
        /// <summary>Per-track hook invoked after each decision.</summary>
        public delegate void ActHandler(
            CreatureState cs, ref Track trk, PlayerProfile player, in Directives dir,
            StealthDecision decision, bool decided, float now);

        /// <summary>Per-creature pass invoked after every track has been evaluated.</summary>
        public delegate void PublishHandler(CreatureState cs, in Directives dir, float now);

        public static ActHandler Act;

        public static PublishHandler Publish;

        // ---- cursor invariant state ---------------------------------------------------------
        static int _cursor;          // next creature index to visit; wraps at CreatureRegistry.Count
        static bool _primed;
        static bool _wasUp;          // mission armed last tick, for the idle -> up transition
        /// <summary>
        /// Starts at a value the registry version is not expected to hold, so the first cursor pass
        /// always takes the rebase branch.
        /// </summary>
        static int _cursorVersion = int.MinValue;

        public const float PerfLogInterval = 10f;
        static float _lastPerfLogTime = float.NegativeInfinity;

        public static long TicksRun { get; private set; }

        public static int CursorPosition => _cursor;

        /// <summary>
        /// Ticks with Unity's frame delta.
        /// </summary>
        public static void Tick()
            => Tick(UnityEngine.Time.deltaTime);

        public static void Tick(float dt)
        {
            float now = UnityEngine.Time.time;

            // Tear down on mission end.
            bool up = ZNet.instance != null && ZNetScene.instance != null
                      && SOMConfig.StealthOverrideEnabled;

            // Shutdown runs once on the transition from up to down; further idle ticks return
            // straight away.
            if (!up) { if (_wasUp) Shutdown(); return; }

            _wasUp = true;

            // Reads the flag from the previous tick, so consumers only go live one tick after the
            // creature registry first ticks without a fault.
            Runtime.Active = _primed;
            TicksRun++;

            // ---- rate manager ---------------------------------------------------------
            Budget.BeginFrame(dt);

            // ---- priming: indexes first, consumers read on the next tick ------------
            try { CreatureRegistry.Tick(now); _primed = true; }
            catch (Exception ex) { ReportOnce("Scheduler.CreatureRegistry", ex); }

            // Each stage has its own try, so a fault in one stage still lets the later stages run
            // this frame.
            try { PlayerRegistry.Tick(now); }
            catch (Exception ex) { ReportOnce("Scheduler.PlayerRegistry", ex); }

            try { VegetationSampler.Tick(now); }
            catch (Exception ex) { ReportOnce("Scheduler.VegetationSampler", ex); }

            // Senses are per player; one pass per player per tick.
            try { SensePlayers(now); }
            catch (Exception ex) { ReportOnce("Scheduler.SensePlayers", ex); }

            // Opened after the registries and senses, so the evaluation budget is spent only on
            // creature work.
            Budget.OpenEvaluationWindow();

            // ---- one creature walk, only while perception is live ----
            if (Runtime.Perceiving)
            {
                // Skipped while inactive or degraded, so creature state is left alone in that
                // case.
                try { RunCursor(now, dt); }
                catch (Exception ex) { ReportOnce("Scheduler.RunCursor", ex); }
            }

            try { AllyCall.Tick(now); }
            catch (Exception ex) { ReportOnce("Scheduler.AllyCall", ex); }

            // Diagnostics: a fault here is logged but does not degrade.
            try { StealthMetrics.Tick(now, dt); }
            catch (Exception ex) { ReportOnce("Scheduler.StealthMetrics", ex); }

            try { MetricsExport.Tick(now); }
            catch (Exception ex) { ReportOnce("Scheduler.MetricsExport", ex); }

            MaybeLogPerformance(now);
        }

        // Senses are per PLAYER, so this walk is single-pass over the player registry,
        // not a second creature pattern. The cursor below owns the one creature walk.
        static void SensePlayers(float now)
        {
            int n = PlayerRegistry.Count;
            for (int i = 0; i < n; i++)
            {
                PlayerProfile p = PlayerRegistry.At(i);
                if (p == null) continue;

                // Order matters: visibility and noise first, then hiding and camouflage, which
                // read the state just updated.
                VisibilitySystem.Update(p, now);
                NoiseSystem.Update(p);
                // Hiding evaluation after vis and noise so a just-changed cover/silence
                // state is acted on this tick.
                HidingSystem.Evaluate(p, now);
                // Camouflage evaluation after HidingSystem.
                CamoSystem.Evaluate(p, now);
                p.MarkSensed(now);
                p.EmitSenseDebug();
            }
        }

        // ---- CursorInvariant -------------------------------------------------------------

        /// <summary>
        /// Visits creatures in registry order from where the last tick stopped, up to the
        /// budget's visit quota, so a creature always gets the same cadence slot.
        /// </summary>
        static void RunCursor(float now, float dt)
        {
            // An empty registry resets the cursor so the next walk starts at the front.
            int total = CreatureRegistry.Count;
            if (total <= 0) { _cursor = 0; return; }

            // Rebase on structural change of the registry.
            int structural = CreatureRegistry.StructuralVersion;
            if (structural != _cursorVersion)
            {
                _cursorVersion = structural;
                // A cursor equal to the count is kept; the loop below wraps it and records a
                // completed lap.
                if (_cursor > total) _cursor = 0;
            }

            int budget = Budget.VisitQuota(total, dt);

            for (int visited = 0; visited < budget; visited++)
            {
                // Re-read every step because visits may remove creatures, and At must never be
                // given a stale index.
                total = CreatureRegistry.Count;     // may shrink mid-pass
                if (total <= 0) break;

                if (_cursor >= total)
                {
                    _cursor = 0;
                    // A lap is counted each time the cursor wraps, including more than once in a
                    // single tick when the quota exceeds the count.
                    Budget.NoteLapComplete(total, PlayerRegistry.Count, now);
                }

                CreatureState cs = CreatureRegistry.At(_cursor);
                _cursor++;

                // A null slot still uses one unit of the quota.
                if (cs == null) continue;

                try { Visit(cs, now); }
                catch (Exception ex) { ReportOnce("Scheduler.Visit", ex); }
            }
        }

        static void Visit(CreatureState cs, float now)
        {
            // The exemption refresh and damage subscription run on every visit, even for creatures
            // that are not due.
            cs.RefreshExemption(now);

            DamageHook.Subscribe(cs);

            if (!cs.Drivable)
            {
                cs.Tier = 3;
                return;
            }

            // With no player present, the distance is infinite, which gives the farthest tier.
            if (PlayerRegistry.TryGetNearest(cs.Tf.position, out PlayerProfile nearest, out float distSq))
            {
                cs.NearestPlayerDistSq = distSq;
                cs.NearestPlayerId     = nearest.PlayerId;
            }
            else
            {
                cs.NearestPlayerDistSq = float.PositiveInfinity;
                cs.NearestPlayerId     = 0L;
            }

            Directives directives = ResolveDirectives(cs, now);

            if (directives.Exempt)
            {
                cs.Tier = 3;
                return;
            }

            StealthConfigModel cfg = SOMConfig.Active;
            // The tier uses the larger of the two sense ranges, so a creature that can hear
            // farther than it sees is not demoted.
            float range = Mathf.Max(directives.VisualRange(cfg.MaxVisualRange),
                                    directives.HearingRange(cfg.MaxHearingRange));

            // Tier first, cadence second: a far creature must not burn a cadence slot
            // that a nearby creature needed.
            int tier = Budget.TierFor(cs.NearestPlayerDistSq, range);
            cs.Tier = tier;

            var tracks = cs.Tracks;
            // A creature with no tracks is re-checked every 1.5 s whatever its tier.
            float cadence = tracks != null && !tracks.IsEmpty ? Budget.CadenceFor(tier) : 1.5f;
            // Between evaluations, answers are still aged, so a positive reading cannot outlast
            // its trust window.
            if (now < cs.NextEvalTime)
            {
                ExpireStaleAnswers(cs, now);
                return;                 // not due
            }
            if (!Budget.MayEvaluate(tier))
            {
                // An admission refusal is a rate decision, not a cadence one, so it does NOT
                // push NextEvalTime out: the creature comes back the moment the budget recovers.
                Budget.NoteStarvedVisit();
                ExpireStaleAnswers(cs, now);
                return;
            }

            EvaluateTracks(cs, tracks, directives, range, now);

            cs.LastEvalTime = now;
            // NextEvalTime only moves after a real evaluation; starvation and not-due returns
            // leave it unchanged.
            cs.NextEvalTime = now + cadence;
            Budget.NoteEvaluation();
        }

        // A positive sense answer that is no longer trustworthy is refused, never carried.
        static void ExpireStaleAnswers(CreatureState cs, float now)
        {
            var tracks = cs.Tracks;
            if (tracks == null) return;

            for (int i = 0, n = tracks.Count; i < n; i++)
            {
                ref Track t = ref tracks.At(i);
                // Tracks that hold no positive answer are skipped, so the expiry count only
                // records real withdrawals.
                if (!t.CanSee && !t.CanHear && !t.HadLos) continue;
                if (Budget.PositiveIsTrustworthy(in t, now)) continue;

                t.CanSee  = false;     // refuse on expiry; never carry the answer
                t.CanHear = false;
                t.HadLos  = false;
                Budget.NoteExpiredAnswer();
            }
        }

        // ---- the decider over the track table -----------------------------------

        // Reused decision object for the per-creature pass, kept off the managed heap.
        static readonly StealthDecision _decision = new StealthDecision();

        /// <summary>
        /// The shared _decision object makes this non-reentrant: Act must consume it before the
        /// next track reuses it.
        /// </summary>
        static void EvaluateTracks(
            CreatureState cs, TrackTable tracks, in Directives dir, float radius, float now)
        {
            if (tracks == null) return;

            // ---- add tracks for every perceivable player within range -------
            radius = Budget.SanitiseRadius(radius) * 1.15f;       // 15% hysteresis band
            float rr = radius * radius;
            Vector3 from = cs.Tf.position;
            int playerCount = PlayerRegistry.Count;
            for (int p = 0; p < playerCount; p++)
            {
                var player = PlayerRegistry.At(p);
                if (player == null || player.PlayerId == 0L) continue;

                if (!player.IsPerceivable) continue;

                {
                    Vector3 d = player.Position - from;
                    if (Vector3.SqrMagnitude(d) > rr) continue;
                }

                // Only adds tracks; tracks of players who left the radius stay and are still
                // evaluated below.
                tracks.GetOrAdd(player.PlayerId, now);
            }

            // The group census backs the group bonus.
            int groupAllyCount = 0;
            bool groupHasAlertEvidence = false;
            if (cs.Group.CensusIsCurrent(now))
            {
                groupAllyCount        = cs.Group.NearbyAllyCount;
                // Evidence is assumed whenever the census is current and counts any nearby ally.
                groupHasAlertEvidence = groupAllyCount > 0;
            }

            var act = Act;
            // The count is taken after the additions, so new tracks are evaluated in this same
            // pass.
            int n = tracks.Count;
            for (int i = 0; i < n; i++)
            {
                ref Track t = ref tracks.At(i);

                long playerId = t.PlayerId;
                if (playerId == 0L || !PlayerRegistry.TryGet(playerId, out PlayerProfile player)
                    || player == null)
                    continue;

                // Elapsed time since the last evaluation, clamped so a paused/slow frame
                // cannot instant-convert a track.
                float elapsed = t.LastEvalTime > 0f ? now - t.LastEvalTime : 0f;
                if (float.IsNaN(elapsed) || elapsed < 0f) elapsed = 0f;
                else if (elapsed > 0.5f) elapsed = 0.5f;

                // Snapshot last tick's senses for the transition detector.
                bool couldSee  = t.CanSee;
                bool couldHear = t.CanHear;
                VanillaAlertness stateBefore = t.State;

                bool decided = StealthBrain.Evaluate(
                    cs, ref t, in player, in dir, elapsed, now, groupAllyCount, groupHasAlertEvidence, _decision);

                if (act != null)
                    act(cs, ref t, player, in dir, _decision, decided, now);

                // Takes the pre-evaluation snapshot so edges compare last tick's senses and state
                // with this tick's.
                StealthMetrics.NoteEdges(playerId, couldSee, couldHear, stateBefore, ref t);
            }

            // Once per creature per evaluation, after every player has been evaluated.
            var publish = Publish;
            if (publish != null) publish(cs, in dir, now);
        }

        // ---- directive resolution ----------------

        /// <summary>
        /// Re-resolves and publishes the creature's directives when they are stale;
        /// otherwise builds them from the values already stored on the creature.
        /// </summary>
        static Directives ResolveDirectives(CreatureState cs, float now)
        {
            if (cs.DirectivesStale(now))
            {
                // A fresh resolve writes the result onto the creature, so later visits can rebuild
                // it without resolving again.
                Directives d = Directives.Resolve(cs.Ai, now);
                if (d.Exempt) cs.ClearDirectives(now);
                else cs.ApplyDirectives(d.ForceAlert, d.IgnoreLoS, d.SenseRangeMul,
                                        d.Profile != null ? d.Profile.Name : "", now);
                return d;
            }

            // Rebuilt from stored fields; an empty profile name maps to the default profile.
            Directives r = Directives.Default;
            r.Exempt        = cs.IsExempt;
            r.ForceAlert    = cs.DirForceAlert;
            r.IgnoreLoS     = cs.DirIgnoreLoS;
            r.SenseRangeMul = cs.DirSenseRangeMul;
            r.Profile       = string.IsNullOrEmpty(cs.DirProfile)
                ? ProfileTable.Default : ProfileTable.Get(cs.DirProfile);
            r.Source        = DirectiveSource.Zdo;
            r.Resolved      = true;
            r.ResolvedAt    = cs.DirectivesCheckedTime;
            return r;
        }

        /// <summary>
        /// Tears down all per-mission state. Called from the tick's own idle branch.
        /// </summary>
        public static void Shutdown()
        {
            // Flags reset first, so a fault while clearing the registries still leaves the
            // scheduler idle.
            Runtime.Active = false;
            _wasUp         = false;
            _primed        = false;
            _cursor        = 0;
            _cursorVersion = int.MinValue;
            _lastPerfLogTime = float.NegativeInfinity;
            TicksRun         = 0L;

            // A registry fault must not strand the pools, the token budget or the error log.
            try { CreatureRegistry.Clear(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.CreatureRegistry", ex); }
            try { PlayerRegistry.Clear(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.PlayerRegistry", ex); }
            try { VegetationSampler.Clear(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.VegetationSampler", ex); }
            try { AwarenessSystem.ClearAll(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.AwarenessSystem", ex); }
            try { Pools.Reset(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.Pools", ex); }
            try { StealthMetrics.Clear(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.StealthMetrics", ex); }
            try { MetricsExport.Clear(); }
            catch (Exception ex) { ReportOnce("Scheduler.Shutdown.MetricsExport", ex); }

            // Run outside any try, after every guarded clear; the error latches re-arm last so
            // faults from this teardown stay suppressed only within it.
            Budget.Reset();
            Runtime.ResetErrorSuppression();
            ResetErrorSuppression();
        }

        static void MaybeLogPerformance(float now)
        {
            if (SOMConfig.LogPerformance == null || !SOMConfig.LogPerformance.Value) return;
            // Logs at most once every 10 s; the first call always logs because the last time
            // starts at negative infinity.
            if (now - _lastPerfLogTime < PerfLogInterval) return;
            _lastPerfLogTime = now;

            ShadowsOfMidgard.Log?.LogInfo($"{Budget.DebugSummary()} "
                + $"creatures={CreatureRegistry.Count} players={PlayerRegistry.Count} "
                + $"cursor={_cursor} ticks={TicksRun}");
        }

        /// <summary>
        /// This set is separate from Runtime's, so a site reported here is still reported once
        /// there, and the reverse.
        /// </summary>
        static void ReportOnce(string site, Exception ex)
        {
            if (_reported.Add(site))
                ShadowsOfMidgard.Log?.LogError($"[SoM] Exception in {site} "
                    + $"(further occurrences suppressed): {ex}");
        }

        static readonly HashSet<string> _reported = new HashSet<string>();
        public static void ResetErrorSuppression() => _reported.Clear();

        public static string DebugSummary()
        {
            return $"[SoM][Scheduler] active={Runtime.Active} perceiving={Runtime.Perceiving} "
                + $"primed={_primed} cursor={_cursor}/{CreatureRegistry.Count} "
                + $"players={PlayerRegistry.Count} act={Act != null} publish={Publish != null}";
        }
    }
}
