/*
 * Drives one stealth tick per call. It refreshes the creature and player registries, vegetation
 * and player senses; then, while perceiving, it visits a budgeted number of creatures in
 * round-robin order, and afterwards runs ally calls and metrics. Each subsystem call has its own
 * try/catch, so one failure does not stop the rest, and the first exception per site is logged. A
 * visit resolves directives and picks a tier from the nearest-player distance. It then either
 * evaluates every track and calls the optional Act and Publish handlers, or only expires stale
 * positives. Shutdown runs when the world or the override goes away and clears every registry and
 * pool.
 */
using System;

using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Tick orchestration: every system refresh plus the budgeted evaluation cursor.
    /// </summary>
    public static class Scheduler
    {
        /// <summary>
        /// Counts only ticks that got past the world and config check. Shutdown resets it to 0.
        /// </summary>
        public static long TicksRun { get; private set; }

        /// <summary>
        /// Index of the next creature the cursor will visit. Reset to 0 when a lap
        /// completes, and whenever the roster has shrunk beneath it.
        /// </summary>
        public static int CursorPosition
        {
            get { return _cursor; }
        }

        private static int _cursor;
        /// <summary>
        /// Starting at int.MinValue makes the first RunCursor treat the creature roster version as
        /// changed.
        /// </summary>
        private static int _cursorVersion = int.MinValue;

        // Reused across every candidate visit. Owned by the scheduler rather than a
        // creature record: two creatures are never decided at the same time, so one
        // shared out-parameter buffer is sufficient.
        private static readonly StealthDecision _decision = new StealthDecision();

        // ---------------- State ----------------

        private static bool _primed;
        /// <summary>
        /// Shutdown runs once, on the transition from up to down, rather than on every frame while
        /// the world is absent.
        /// </summary>
        private static bool _wasUp;

        // ---------------- Cadence ----------------

        public const float PerfLogInterval = 10f;

        // NegativeInfinity so the first performance summary is logged at once.
        private static float _lastPerfLogTime = float.NegativeInfinity;

        // Handlers, null until wired.
        public delegate void ActHandler(
            CreatureState cs,
            ref Track trk,
            PlayerProfile player,
            in Directives dir,
            StealthDecision decision,
            bool decided,
            float now);

        /// <summary>
        /// Publish is called once per evaluated creature, after all of its tracks.
        /// </summary>
        public delegate void PublishHandler(
            CreatureState cs,
            in Directives dir,
            float now);

        /// <summary>
        /// Act and Publish stay null until some other code assigns them. EvaluateTracks reads each
        /// one once per evaluation.
        /// </summary>
        public static ActHandler Act;

        /// <summary>
        /// The call sites whose first exception has already been logged by ReportOnce.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

        public static PublishHandler Publish;

        // ---------------- The tick ----------------

        /// <summary>
        /// Run one tick with the current frame delta.
        /// </summary>
        public static void Tick()
        {
            // Time.deltaTime is the frame delta.
            Tick(Time.deltaTime);
        }

        /// <summary>
        /// Run one tick with the same frame delta the registry budgets against.
        /// Keep <see cref="Tick()"/> as a forwarder.
        /// </summary>
        public static void Tick(float dt)
        {
            // The timestamp comes from Time.time, while dt arrives as a parameter, so a caller may
            // budget with a different delta.
            float now = Time.time;

            // Without a live network, scene or enabled override, the tick does nothing apart from
            // a one-time Shutdown.
            if (ZNet.instance == null || ZNetScene.instance == null || !SOMConfig.StealthOverrideEnabled)
            {
                if (_wasUp)
                {
                    Shutdown();
                }

                return;
            }

            _wasUp = true;
            // Active uses _primed as it stood before this tick. On the first tick Active is false,
            // and _primed only becomes true once CreatureRegistry.Tick finishes without throwing.
            // Creature evaluation therefore starts on the tick after the first clean registry
            // pass.
            Runtime.Active = _primed; // Arm only after the first real registry pass.

            TicksRun += 1;
            // The budget frame is opened before any work so that visit quotas use this dt.
            Budget.BeginFrame(dt);

            // Senses refresh unconditionally; they are cheap and every system reads them.
            try { CreatureRegistry.Tick(now); _primed = true; } catch (Exception ex) { ReportOnce("Scheduler.CreatureRegistry", ex); }
            // The player registry runs before SensePlayers, so senses are computed from poses
            // refreshed this tick.
            try { PlayerRegistry.Tick(now); } catch (Exception ex) { ReportOnce("Scheduler.PlayerRegistry", ex); }
            try { VegetationSampler.Tick(now); } catch (Exception ex) { ReportOnce("Scheduler.VegetationSampler", ex); }
            try { SensePlayers(now); } catch (Exception ex) { ReportOnce("Scheduler.SensePlayers", ex); }

            // Clear last tick's answers before the cursor starts, so a creature the
            // budget skips this tick reports "cannot sense" rather than the previous
            // tick's membership.
            Budget.OpenEvaluationWindow();

            // Creature evaluation only runs while perceiving.
            if (Runtime.Perceiving)
            {
                // When not perceiving, creatures are not visited, but the evaluation window above
                // is still opened.
                try { RunCursor(now, dt); } catch (Exception ex) { ReportOnce("Scheduler.RunCursor", ex); }
            }

            // Runs after the perception reads, never before.
            try { AllyCall.Tick(now); } catch (Exception ex) { ReportOnce("Scheduler.AllyCall", ex); }

            // Metrics are sampled but nothing reads it unless asked.
            try { StealthMetrics.Tick(now, dt); } catch (Exception ex) { ReportOnce("Scheduler.StealthMetrics", ex); }
            try { MetricsExport.Tick(now); } catch (Exception ex) { ReportOnce("Scheduler.MetricsExport", ex); }

            // This runs outside any try block.
            MaybeLogPerformance(now);
        }

        /// <summary>
        /// Per-player sensing.
        /// </summary>
        private static void SensePlayers(float now)
        {
            // The count is read once. The player list only changes inside PlayerRegistry.Tick and
            // Clear, which already ran above.
            int n = PlayerRegistry.Count;
            for (int i = 0; i < n; i++)
            {
                PlayerProfile p = PlayerRegistry.At(i);
                if (p == null)
                {
                    continue;
                }

                // Each player is updated by the four sense systems in a fixed order before being
                // stamped.
                VisibilitySystem.Update(p, now);
                NoiseSystem.Update(p);
                HidingSystem.Evaluate(p, now);
                CamoSystem.Evaluate(p, now);

                // Stamp after all senses are fresh.
                p.MarkSensed(now);

                // Debug output for every player on every tick. It does nothing for a player whose
                // handle is destroyed.
                p.EmitSenseDebug();
            }
        }

        private static void RunCursor(float now, float dt)
        {
            int count = CreatureRegistry.Count;
            if (count <= 0)
            {
                // With no creatures, the lap restarts from the beginning.
                _cursor = 0;
                return;
            }

            // A roster structural change happened since the last tick. If the roster
            // shrank beneath the cursor, restart the lap.
            int version = CreatureRegistry.StructuralVersion;
            // The cursor is checked against the roster size only when the creature roster's
            // structural version has changed.
            if (version != _cursorVersion)
            {
                _cursorVersion = version;
                if (_cursor > count)
                {
                    _cursor = 0;
                }
            }

            // The quota can exceed the roster size. For example, a quota of 5 with 3 creatures and
            // the cursor at 0 visits 0, 1 and 2, wraps and records a lap, then visits 0 and 1
            // again.
            int budget = Budget.VisitQuota(count, dt);
            for (int i = 0; i < budget; i++)
            {
                // The roster is re-read on every iteration, since a visit may change it.
                count = CreatureRegistry.Count;
                // A visit may empty the roster, which ends the loop early.
                if (count <= 0)
                {
                    break;
                }

                // Wrapping here records a completed lap along with the current creature and player
                // counts.
                if (_cursor >= count)
                {
                    _cursor = 0;
                    Budget.NoteLapComplete(count, PlayerRegistry.Count, now);
                }

                CreatureState cs = CreatureRegistry.At(_cursor);
                // The cursor moves before the visit, so a visit that throws still lets the lap
                // advance.
                _cursor += 1;

                if (cs == null)
                {
                    continue;
                }

                // A fault in one creature is contained, and the remaining budget goes to the next
                // ones.
                try { Visit(cs, now); } catch (Exception ex) { ReportOnce("Scheduler.Visit", ex); }
            }
        }

        /// <summary>
        /// One budgeted visit: refresh per-creature state, pick a cadence tier from the CURRENT nearest-player distance, then evaluate on the cadence.
        /// </summary>
        private static void Visit(CreatureState cs, float now)
        {
            // Exemption is refreshed and the damage hook subscribed on every visit, whatever the
            // creature's tier or cadence.
            cs.RefreshExemption(now);
            DamageHook.Subscribe(cs);

            // Not every creature is under this mod's perception driver. Left on vanilla detection.
            if (!cs.Drivable)
            {
                // Creatures that are not drivable are parked at tier 3 and skip everything below.
                cs.Tier = Budget.TierDormant;
                return;
            }

            // One pass over the roster serves both the tier and the evaluation.
            PlayerProfile np;
            float nd;
            // The nearest-player result is stored on the creature. With no perceivable player it
            // becomes infinite distance and id 0.
            if (PlayerRegistry.TryGetNearest(cs.Tf.position, out np, out nd))
            {
                cs.NearestPlayerDistSq = nd;
                cs.NearestPlayerId = np.PlayerId;
            }
            else
            {
                cs.NearestPlayerDistSq = float.PositiveInfinity;
                cs.NearestPlayerId = 0;
            }

            Directives dir = ResolveDirectives(cs, now);
            if (dir.Exempt)
            {
                // Exempt creatures also go to tier 3, without evaluation or expiry. They still
                // publish: the digest carries the brain-off bit and the interop acknowledgement.
                cs.Tier = Budget.TierDormant;
                Publish?.Invoke(cs, in dir, now);
                return;
            }

            // Reach is the larger of the visual and hearing ranges, each against its configured cap.
            StealthConfigModel cfg = SOMConfig.Active;
            // Each range is taken against its configured cap, and the larger of the two sets the
            // creature's reach.
            float reach = Mathf.Max(dir.VisualRange(cfg.MaxVisualRange), dir.HearingRange(cfg.MaxHearingRange));

            // The tier comes from the squared nearest distance measured against the reach.
            int tier = Budget.TierFor(cs.NearestPlayerDistSq, reach);
            cs.Tier = tier;

            TrackTable tracks = cs.Tracks;
            // A creature with no tracks, or an empty table, waits a fixed 1.5 s between
            // evaluations. Otherwise the wait is the tier's cadence.
            float cadence = (tracks != null && !tracks.IsEmpty)
                ? Budget.CadenceFor(tier)
                : Budget.IdleCadence;

            // Before the cadence allows a new evaluation, only the age-based expiry of retained
            // answers runs.
            if (now < cs.NextEvalTime)
            {
                // Off-cadence: re-check every track's retained positive by age.
                ExpireStaleAnswers(cs, now);
                return;
            }

            // If the budget refuses this tier, the creature is counted as starved, but its old
            // positives can still expire.
            if (!Budget.MayEvaluate(tier))
            {
                Budget.NoteStarvedVisit();
                // The budget withholds the fresh observation, not the expiry of old answers.
                ExpireStaleAnswers(cs, now);
                return;
            }

            // The cadence was chosen before evaluation, so a table that was empty keeps the 1.5 s
            // wait even if this evaluation admits players.
            EvaluateTracks(cs, tracks, in dir, reach, now);
            cs.LastEvalTime = now;
            cs.NextEvalTime = now + cadence;
            Budget.NoteEvaluation();
        }

        /// <summary>
        /// Age-expiry of every retained POSITIVE (CanSee / CanHear / HadLos) that is no longer trustworthy. Runs on the off-cadence and starvation paths.
        /// </summary>
        private static void ExpireStaleAnswers(CreatureState cs, float now)
        {
            // A creature without a table has nothing to expire.
            TrackTable tracks = cs.Tracks;
            if (tracks == null)
            {
                return;
            }

            int n = tracks.Count;
            for (int i = 0; i < n; i++)
            {
                ref Track trk = ref tracks.At(i);
                // Tracks holding no positive answer are skipped.
                if (!trk.CanSee && !trk.CanHear && !trk.HadLos)
                {
                    continue;
                }
                // All three flags are dropped together once Budget judges the track untrustworthy
                // at this time, and each expiry is counted.
                if (!Budget.PositiveIsTrustworthy(in trk, now))
                {
                    trk.CanSee = false;
                    trk.CanHear = false;
                    trk.HadLos = false;
                    Budget.NoteExpiredAnswer();
                }
            }
        }

        // ---------------- Evaluation ----------------

        /// <summary>
        /// True when any bound track has reached the alerted state.
        /// </summary>
        private static bool AnyTrackAlerted(TrackTable tracks)
        {
            int n = tracks.Count;
            for (int i = 0; i < n; i++)
            {
                ref Track trk = ref tracks.At(i);
                // An id of 0 marks an unbound slot. The comparison depends on the declaration
                // order of VanillaAlertness.
                if (trk.PlayerId != 0 && trk.State >= VanillaAlertness.Alerted)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Admit nearby perceivable players to this creature's tracks, refresh the ally census,
        /// then evaluate each track and hand the result to the optional Act handler, and finally
        /// call the optional Publish handler once.
        /// </summary>
        private static void EvaluateTracks(CreatureState cs, TrackTable tracks, in Directives dir, float radius, float now)
        {
            if (tracks == null)
            {
                return;
            }

            // The admission radius is 15% larger than the sanitised reach. For example, a reach of
            // 40 gives 46, and it is compared squared as 2116.
            float admit = Budget.SanitiseRadius(radius) * Budget.TrackAdmitFraction;
            float admitSqr = admit * admit;
            Vector3 eye = cs.Tf.position;

            {
                int players = PlayerRegistry.Count;
                for (int p = 0; p < players; p++)
                {
                    PlayerProfile player = PlayerRegistry.At(p);
                    // Only bound, perceivable players are considered for admission.
                    if (player == null || player.PlayerId == 0 || !player.IsPerceivable)
                    {
                        continue;
                    }

                    Vector3 d = player.Position - eye;
                    if (d.sqrMagnitude > admitSqr)
                    {
                        continue;
                    }

                    // Players get a track once they come within the admission radius. Nothing in
                    // this method removes tracks for players who move away.
                    tracks.GetOrAdd(player.PlayerId, now);
                }
            }

            // One ally census per census period, only while at least one track is alerted.
            if (AllyCall.Enabled && !cs.Group.CensusIsCurrent(now) && AnyTrackAlerted(tracks))
            {
                // A census fault is reported and evaluation carries on with whatever census is
                // still current.
                try
                {
                    cs.Group.SetCensus(AllyCall.CountAllies(cs), now);
                }
                catch (Exception ex)
                {
                    Runtime.ReportFault("Scheduler.AllyCensus", ex);
                }
            }

            // Ally count + edge, snapshot BEFORE the loop.
            int nearbyCount = 0;
            bool allyEdge = false;
            // Both ally values stay at zero and false unless the census is current at this moment.
            if (cs.Group.CensusIsCurrent(now))
            {
                nearbyCount = cs.Group.NearbyAllyCount;
                allyEdge = nearbyCount > 0;
            }

            // Act is copied once, so a handler swapped mid-loop does not take effect until the
            // next evaluation.
            ActHandler act = Act;

            {
                // Tracks admitted above are included in this count.
                int n = tracks.Count;
                for (int i = 0; i < n; i++)
                {
                    ref Track trk = ref tracks.At(i);
                    long playerId = trk.PlayerId;

                    PlayerProfile pl;
                    // A track whose player has left the roster is skipped here, but it is not
                    // removed.
                    if (playerId == 0 || !PlayerRegistry.TryGet(playerId, out pl) || pl == null)
                    {
                        continue;
                    }

                    // Time since this track's last evaluation, clamped to [0, 0.5].
                    float dt = trk.LastEvalTime > 0f ? now - trk.LastEvalTime : 0f;
                    // A first evaluation (LastEvalTime 0) gives dt 0, and a 2 s gap is capped at
                    // 0.5. A NaN or negative gap becomes 0.
                    if (float.IsNaN(dt) || dt < 0f) dt = 0f;
                    else if (dt > StealthBrain.MaxEvalTimestep) dt = StealthBrain.MaxEvalTimestep;

                    // The previous answers are captured before evaluation so that the metrics can
                    // detect changes.
                    bool pvSee = trk.CanSee;
                    bool pvHear = trk.CanHear;
                    VanillaAlertness pvState = trk.State;

                    // The shared _decision is overwritten on every call, so Act must not keep a
                    // reference to it past its own call.
                    bool evaluated = StealthBrain.Evaluate(cs, ref trk, pl, in dir, dt, now, nearbyCount, allyEdge, _decision);

                    if (act != null)
                    {
                        // Act runs even when StealthBrain returned false, and it is told so
                        // through the decided flag.
                        act(cs, ref trk, pl, in dir, _decision, evaluated, now);
                    }

                    StealthMetrics.NoteEdges(playerId, pvSee, pvHear, pvState, ref trk);
                }
            }

            // ---- Publish ----
            // Single publish point, after every track has been evaluated. A null handler simply skips.
            PublishHandler publish = Publish;
            // The publish step is skipped entirely when no handler is set.
            if (publish != null)
            {
                publish(cs, in dir, now);
            }
        }

        /// <summary>
        /// Resolve fresh directives when the cached ones are stale, storing them on the
        /// creature; otherwise rebuild the directives from the creature's cached fields.
        /// </summary>
        private static Directives ResolveDirectives(CreatureState cs, float now)
        {
            if (cs.DirectivesStale(now))
            {
                // Fresh directives are resolved from the creature's AI only when the cache says
                // they are stale.
                Directives fresh = Directives.Resolve(cs.Ai, now);

                if (fresh.Exempt)
                {
                    // For an exempt creature the cached directives are cleared rather than stored.
                    cs.ClearDirectives(now);
                }
                else
                {
                    cs.ApplyDirectives(
                        fresh.ForceAlert,
                        fresh.IgnoreLoS,
                        fresh.SenseRangeMul,
                        fresh.Profile != null ? fresh.Profile.Name : "",
                        now);
                }

                // The freshly resolved struct is returned as is, even when it was exempt.
                return fresh;
            }

            // Starts from Default and overlays the cached fields. An empty cached profile name
            // maps to ProfileTable.Default.
            Directives cached = Directives.Default;
            cached.Exempt = cs.IsExempt;
            cached.ForceAlert = cs.DirForceAlert;
            cached.IgnoreLoS = cs.DirIgnoreLoS;
            cached.SenseRangeMul = cs.DirSenseRangeMul;
            cached.Profile = string.IsNullOrEmpty(cs.DirProfile)
                ? ProfileTable.Default
                : ProfileTable.Get(cs.DirProfile);
            // Marks these directives as rebuilt from the cache, with the time of the cached check.
            cached.Source = DirectiveSource.Zdo;
            cached.Resolved = true;
            cached.ResolvedAt = cs.DirectivesCheckedTime;

            return cached;
        }

        // ---------------- Shutdown ----------------

        /// <summary>
        /// Scene change / destroy. Resets cursor, tick count, registries, sampler, metrics
        /// and pooled buffers for reuse next scene.
        /// </summary>
        public static void Shutdown()
        {
            // Switching off Active first means Perceiving reads false while the registries are
            // being cleared.
            Runtime.Active = false;
            _wasUp = false;
            _primed = false;

            _cursor = 0;
            // Resetting the version to int.MinValue makes the next RunCursor treat the roster as
            // changed.
            _cursorVersion = int.MinValue;
            _lastPerfLogTime = float.NegativeInfinity;
            TicksRun = 0;

            // Each clear is guarded on its own, so one failure does not leave the later systems
            // populated.
            try { CreatureRegistry.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.CreatureRegistry", ex); }
            try { PlayerRegistry.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.PlayerRegistry", ex); }
            try { VegetationSampler.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.VegetationSampler", ex); }
            try { AwarenessSystem.ClearAll(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.AwarenessSystem", ex); }
            try { Pools.Reset(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.Pools", ex); }
            try { StealthMetrics.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.StealthMetrics", ex); }
            try { MetricsExport.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.MetricsExport", ex); }
            try { SneakSpeed.Clear(); } catch (Exception ex) { ReportOnce("Scheduler.Shutdown.SneakSpeed", ex); }

            // The budget reset runs without a guard.
            Budget.Reset();

            // This clears Runtime's fault set, the scheduler's own and those of the systems it
            // drives, so that each site can log once more in the next session.
            Runtime.ResetErrorSuppression();
            ResetErrorSuppression();
            StealthBrain.ResetErrorSuppression();
            BehaviorSystem.ResetErrorSuppression();
            AlertDriver.ResetErrorSuppression();
            AllyCall.ResetErrorSuppression();
        }

        // ---------------- Reporting ----------------

        /// <summary>
        /// LogPerformance-gated, rate-limited summary of the budget's own counters.
        /// </summary>
        private static void MaybeLogPerformance(float now)
        {
            // Logging only happens when the LogPerformance setting exists and is on.
            if (SOMConfig.LogPerformance == null || !SOMConfig.LogPerformance.Value)
            {
                return;
            }

            // Because the timer starts at NegativeInfinity, the first summary is logged at once,
            // and later ones come at least 10 s apart.
            if (now - _lastPerfLogTime < PerfLogInterval)
            {
                return;
            }

            _lastPerfLogTime = now;

            ShadowsOfMidgard.Log?.LogInfo(
                Budget.DebugSummary() +
                " creatures=" + CreatureRegistry.Count +
                " players=" + PlayerRegistry.Count +
                " cursor=" + _cursor +
                " ticks=" + TicksRun);
        }

        /// <summary>
        /// First-occurrence exception reporting, keyed by CALL SITE. Same shape as
        /// Runtime.Report, with its own set.
        /// </summary>
        private static void ReportOnce(string site, Exception ex)
        {
            // HashSet.Add returns false when the site is already present, so each call site logs
            // only its first exception.
            if (_reported.Add(site))
            {
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Exception in " + site + " (further occurrences suppressed): " + ex);
            }
        }

        /// <summary>Re-arm one-time error reporting.</summary>
        public static void ResetErrorSuppression()
        {
            // This clears only the scheduler's own set of reported sites.
            _reported.Clear();
        }

        // ---------------- Diagnostics ----------------

        /// <summary>
        /// One-line scheduler + registries summary (debug only).
        /// </summary>
        public static string DebugSummary()
        {
            // Combines the activity flags, the cursor over the creature count, the player count,
            // and whether Act and Publish are assigned.
            return
                "[SoM][Scheduler] " +
                "active=" + Runtime.Active +
                " perceiving=" + Runtime.Perceiving +
                " primed=" + _primed +
                " cursor=" + _cursor + "/" + CreatureRegistry.Count +
                " players=" + PlayerRegistry.Count +
                " act=" + (Act != null) +
                " publish=" + (Publish != null);
        }
    }
}
