using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Backward Compatibility: Drop-in replacement for the disabled Awareness System
    /// Provides AwarenessData interface for other mods without performance panic from Valheim engine
    /// </summary>
    public static class AwarenessSystem
    {
        // =====================================================================
        //  VANILLA AWARENESS v2
        //
        //  CONTRACT
        //      GetData(c).CurrentState   -> VanillaAlertness
        //      GetData(c).DetectionLevel -> the creature's loudest track, 0..1
        //      LastKnownPosition         -> where it thinks the player is
        //      TimeSinceSeen / CanSee / CanHear / CanSense / TimeInCurrentState
        //
        //  COST
        //      read cost        a Dictionary look-up, re-projected at most once
        //                       per frame.
        //      memory           one Row per observed creature. Rows whose
        //                       creature is gone are collected by the sweep.
        //  This class is a cached projection of the creature's tracks; the
        //  evaluation itself happens elsewhere.
        // =====================================================================

        /// <summary>
        /// How often the dead-row sweep is allowed to run. It only runs when
        /// the live population actually changed, so this is a ceiling, not a
        /// schedule.
        /// </summary>
        private const float SweepMinInterval = 2f;

        /// <summary>
        /// Keyed by the character's object hash rather than by reference, so a row does not keep
        /// its Character alive; two live characters with equal hashes would share one row.
        /// </summary>
        private static readonly Dictionary<int, Row> _rows = new Dictionary<int, Row>(64);

        /// <summary>
        /// Live ids for the dead-row sweep. Cleared and refilled per sweep
        /// rather than reallocated.
        /// </summary>
        private static readonly HashSet<int> _liveIds = new HashSet<int>();
        /// <summary>
        /// Reused scratch lists, so a sweep allocates nothing on a frame where it runs.
        /// </summary>
        private static readonly List<int>    _deadIds = new List<int>();

        /// <summary>
        /// Structural version and wall-clock time of the last sweep. MinValue
        /// / -inf guarantee the first populated frame sweeps.
        /// </summary>
        private static int   _sweptVersion = int.MinValue;
        /// <summary>
        /// Negative infinity makes the interval check pass on the very first sweep, whatever
        /// Time.time reads at start.
        /// </summary>
        private static float _lastSweepTime = float.NegativeInfinity;

        /// <summary>Per-creature cached projection. Lives entirely in this class.</summary>
        private sealed class Row
        {
            /// <summary>
            /// The same AwarenessData instance is handed out on every call for this creature, so
            /// callers see it change in place on the next frame.
            /// </summary>
            public readonly AwarenessData Data = new AwarenessData();
            /// <summary>
            /// Simulation frame <c>Data</c> was projected for. MinValue rather
            /// than -1 because a level-load-at-start cannot guarantee a fixed
            /// starting Time.frameCount.
            /// </summary>
            public int   Frame = int.MinValue;
        }

        /// <summary>
        /// v1 public API, served from the evaluator's tracks.
        /// Never throws; the caller is a per-frame creature patch.
        /// </summary>
        public static AwarenessData GetData(Character c)
        {
            if (c == null) return new AwarenessData();
            try
            {
                // Runs before the look-up so a row for a departed creature is gone before this
                // frame's row can be added.
                SweepIfRegistryChanged(Time.time);

                CreatureState st;
                if (!CreatureRegistry.TryGet(c, out st) || st == null || st.Retired)
                {
                    // Not a creature this mod is tracking (or one mid-destroy).
                    // Do NOT adopt here - the read path must never widen the
                    // registry with unexamined characters. Drop any stale row.
                    if (_rows.Count != 0) _rows.Remove(KeyOf(c));
                    return new AwarenessData();
                }

                int h = KeyOf(c);
                Row row;
                if (!_rows.TryGetValue(h, out row))
                    _rows[h] = row = new Row();

                int frame = Time.frameCount;
                // Many callers can ask about one creature in the same frame; only the first one
                // pays for Project, and the rest get the cached result.
                if (row.Frame != frame)
                {
                    row.Frame = frame;
                    Project(row.Data, st);
                }
                return row.Data;
            }
            catch (Exception ex)
            {
                // Reported once per site, because this is called every frame and would otherwise
                // flood the log.
                ReportOnce("AwarenessSystem.GetData", ex);
                return new AwarenessData();
            }
        }

        /// <summary>
        /// v1 public API. Lists every live creature the registry knows about.
        /// </summary>
        public static IEnumerable<Character> GetAllTrackedCharacters()
        {
            try
            {
                int n = CreatureRegistry.Count;
                var result = new List<Character>(n);
                for (int i = 0; i < n; i++)
                {
                    var s = CreatureRegistry.At(i);
                    if (s == null || s.Retired) continue;
                    var c = s.Creature;
                    if (c != null) result.Add(c);
                }
                return result;
            }
            catch (Exception ex)
            {
                ReportOnce("AwarenessSystem.GetAllTrackedCharacters", ex);
                return new List<Character>();
            }
        }

        /// <summary>v1 public API. Projects every creature the registry knows about.</summary>
        public static IEnumerable<KeyValuePair<Character, AwarenessData>> GetAllData()
        {
            try
            {
                int n = CreatureRegistry.Count;
                var result = new List<KeyValuePair<Character, AwarenessData>>(n);
                for (int i = 0; i < n; i++)
                {
                    var s = CreatureRegistry.At(i);
                    if (s == null || s.Retired) continue;
                    var c = s.Creature;
                    if (c == null) continue;
                    // Goes through GetData so the list shares the per-frame cache and the row
                    // bookkeeping of single look-ups.
                    result.Add(new KeyValuePair<Character, AwarenessData>(c, GetData(c)));
                }
                return result;
            }
            catch (Exception ex)
            {
                ReportOnce("AwarenessSystem.GetAllData", ex);
                return new List<KeyValuePair<Character, AwarenessData>>();
            }
        }

        /// <summary>
        /// v1 public API. Drops this mod's projection of a creature's
        /// awareness. It does NOT touch the registry itself, so it is safe to
        /// call from the registry's own sweep.
        /// </summary>
        public static void Clear(Character c)
        {
            // ReferenceEquals rather than ==, so a destroyed Unity object whose == null is true
            // still has its row dropped.
            if (ReferenceEquals(c, null)) return;
            try { _rows.Remove(KeyOf(c)); }
            catch (Exception ex)
            {
                ReportOnce("AwarenessSystem.Clear", ex);
            }
        }

        /// <summary>
        /// v1 public API. Drops every projection and resets the sweep state.
        /// </summary>
        public static void ClearAll()
        {
            _rows.Clear();
            _liveIds.Clear();
            _deadIds.Clear();
            // The next populated frame must sweep.
            _sweptVersion = int.MinValue;
            _lastSweepTime = float.NegativeInfinity;
        }

        /// <summary>
        /// v1 public API, for callers that only want a yes/no probe on a
        /// specific target.
        /// </summary>
        /// <remarks>
        /// Uses the shared line-of-sight probe from the observer's eye point.
        /// Never throws.
        /// </remarks>
        public static bool HasLineOfSight(Character c, Player target)
        {
            if (c == null || target == null) return false;
            try
            {
                Vector3 from, to;
                LosAimPoint aim;
                return RaycastUtils.HasLineOfSight(
                    ObserverEyePoint(c), target, out from, out to, out aim);
            }
            catch (Exception ex)
            {
                ReportOnce("AwarenessSystem.HasLineOfSight", ex);
                return false;
            }
        }

        // =====================================================================
        //  Internals
        // =====================================================================

        /// <summary>
        /// Projects the creature's tracks onto the v1 fields.
        /// </summary>
        private static void Project(AwarenessData d, CreatureState st)
        {
            float            detection = 0f;
            VanillaAlertness state     = VanillaAlertness.Unaware;
            Vector3          lastKnown = Vector3.zero;
            // With no track, TimeSinceSeen reads an hour rather than zero, so a creature that
            // never saw anyone does not look as if it just did.
            float            timeSince = Track.NeverSeen;
            bool             canSee    = false;
            bool             canHear   = false;
            bool             canSense  = false;
            float            timeInSt  = 0f;
            float            confidence = 0f;
            bool             flee      = false;
            long             pid       = 0L;

            TrackTable tt = st.Tracks;
            int best = -1;
            if (tt != null && tt.TryGetBest(out best))
            {
                ref Track tb = ref tt.At(best);
                detection  = tb.Detection;
                state      = tb.State;
                timeSince  = tb.TimeSinceSeen;
                canSee     = tb.CanSee;
                canHear    = tb.CanHear;
                canSense   = tb.CanSense;
                timeInSt   = tb.TimeInCurrentState;
                confidence = tb.SensingConfidence;
                pid        = tb.PlayerId;
                // Zero, not stale: a target nobody has seen must not present an
                // old position as a current estimate.
                lastKnown  = tb.HasEverSeen ? tb.LastKnownPosition : Vector3.zero;
                flee       = tb.FleeRollPassed;
            }

            float selfNorm   = 1f;
            float playerNorm = 1f;
            // MaxValue marks an unknown distance: the creature is dead, no player was tracked, or
            // the player's pose is not valid.
            float distance   = float.MaxValue;
            if (st.Alive)
            {
                selfNorm = HealthFraction(st.Creature);
                PlayerProfile pp;
                if (pid != 0L && PlayerRegistry.TryGet(pid, out pp) && pp != null)
                {
                    playerNorm = HealthFraction(pp.Player);
                    if (pp.PoseValid)
                        distance = Vector3.Distance(st.Tf.position, pp.Position);
                }
            }
            // Fleeing overrides every state. Suspicious with a non-zero last known position moves
            // there; with zero, which means never seen, it scans instead.
            AIBehaviorAction action =
                flee                                  ? AIBehaviorAction.StrategicRetreat :
                state == VanillaAlertness.Suspicious  ? (lastKnown != Vector3.zero ? AIBehaviorAction.Investigate
                                                                                   : AIBehaviorAction.Search) :
                state == VanillaAlertness.Alerted     ? (canSense ? AIBehaviorAction.Investigate : AIBehaviorAction.Search) :
                state == VanillaAlertness.Engaged     ? AIBehaviorAction.Attack :
                                                        AIBehaviorAction.Idle;
            TargetPriority prio;
            float aggr;
            // Fleeing keeps Engaged or Alerted from claiming priority; it falls through to None. A
            // Suspicious creature that is fleeing still reports Secondary at 0.3.
            if (!flee && state == VanillaAlertness.Engaged)      { prio = TargetPriority.Immediate;  aggr = 1.0f; }
            else if (!flee && state == VanillaAlertness.Alerted) { prio = TargetPriority.Confirmed;  aggr = 0.7f; }
            else if (state == VanillaAlertness.Suspicious)       { prio = TargetPriority.Secondary;  aggr = 0.3f; }
            else                                                 { prio = TargetPriority.None;       aggr = 0f;    }

            // 1. The level.
            d.DetectionLevel      = detection;

            // 2. LastKnownPosition.
            d.LastKnownPosition   = lastKnown;

            // 3. TimeSinceSeen.
            d.TimeSinceSeen       = timeSince;

            // 4. "Can detect player".
            d.CanSense            = canSense;

            // 5. CanSee.
            d.CanSee              = canSee;

            // 6. CanHear.
            d.CanHear             = canHear;

            // 7. Vanilla alertness.
            d.CurrentState        = state;

            // 8. What the creature is doing about it.
            d.CurrentAction       = action;

            // 9. Locomotion intent. Not driven from here, so it stays zero.
            d.DesiredDirection    = Vector3.zero;
            // The speed and flee direction also stay at their zero defaults, because nothing here
            // drives locomotion.
            d.DesiredSpeed        = 0f;
            d.ShouldRun           = false;
            d.FleeDirection       = Vector3.zero;

            // 10. Group coordination - no owner yet.
            d.NearbyAlliesCount   = 0;
            // The group fields are fixed at zero or false on every projection.
            d.TimeUntilNextAllyCall = 0f;
            d.IsPartOfGroup       = false;

            // 11. Target priority.
            d.TargetPriority      = prio;

            // 12. Target distance.
            d.TargetDistance      = distance;

            // 13. Player health, in [0, 1].
            d.PlayerHealthPercent = playerNorm;

            // 14. Self health, same unit.
            d.SelfHealthPercent   = selfNorm;

            // 15. Flee reason.
            d.CurrentFleeReason   = flee ? FleeReason.StrategicRetreat : FleeReason.None;

            // 16. Flee trigger threshold, normalised.
            d.FleeStartHealth     = 1f;

            // 17. Flee tenure.
            d.TimeSpentFleeing    = flee ? timeInSt : 0f;

            // 18. State tenure.
            d.TimeInCurrentState   = timeInSt;

            // 19. Action tenure.
            d.TimeInCurrentAction  = timeInSt;

            // 20-24. Evaluation cache fields.
            d.FramesSinceLastEval  = 0;
            // The timestamp comes from the creature state; frames-since is always 0 because the
            // projection is redone for each frame it is read.
            d.LastEvalTime         = st.LastEvalTime;
            d.LastDecisionReason   = DecisionReason(state, flee, canSee, canHear);
            d.LastConfidence       = confidence;

            // 25. Engagement level, on the same normalised scale as the
            //     other fields.
            d.AggressionLevel      = aggr;
        }

        /// <summary>
        /// Why the evaluator reached its state. Display only: it names the
        /// CURRENT state.
        /// </summary>
        private static string DecisionReason(VanillaAlertness state, bool fleeing,
                                             bool canSee, bool canHear)
        {
            if (fleeing) return "Strategic retreat";
            switch (state)
            {
                case VanillaAlertness.Unaware:    return "Unaware - idle";
                case VanillaAlertness.Suspicious: return canHear ? "Suspicious - heard sound"
                                                                 : "Suspicious - investigating";
                case VanillaAlertness.Alerted:    return canSee  ? "Alerted - pursuing"
                                                                 : "Alerted - searching";
                case VanillaAlertness.Engaged:    return "Engaged - attacking";
                default:                          return "Unknown state";
            }
        }

        /// <summary>
        /// A creature's health as a normalised fraction ([0, 1]).
        /// Falls back to full health when it cannot be read.
        /// </summary>
        private static float HealthFraction(Character c)
        {
            if (c == null) return 1f;
            if (c.m_nview == null) return 1f;
            float max = c.GetMaxHealth();
            // Zero, negative or NaN max health would make the division meaningless, so it falls
            // back to full health. Example: 30 of 120 gives 0.25.
            if (max <= 0f || float.IsNaN(max)) return 1f;
            float hp = c.GetHealth();
            if (float.IsNaN(hp)) return 1f;
            return Mathf.Clamp01(hp / max);
        }

        /// <summary>
        /// The observer's eye point for the line-of-sight probe.
        /// </summary>
        /// <remarks>
        /// The eye bone is the origin; the collider's bounds centre, then the
        /// transform position, are used only for a carrier with no eye.
        /// </remarks>
        private static Vector3 ObserverEyePoint(Character c)
        {
            Transform eye = c.m_eye;
            if (eye != null) return eye.position;

            CapsuleCollider col = c.GetCollider();
            return col != null
                ? col.bounds.center
                : c.transform.position;
        }

        private static int KeyOf(Character c)
        {
            return c.GetHashCode();
        }

        /// <summary>
        /// Drops projections whose creature left the registry - and ONLY when
        /// the registry's population actually changed, so a calm world pays
        /// nothing here.
        /// <para>
        /// Correctness does not depend on this running: GetData re-validates
        /// the requested creature itself. It only stops the table growing with
        /// the number of creatures ever seen in a session.
        /// </para>
        /// </summary>
        private static void SweepIfRegistryChanged(float now)
        {
            // With no rows there is nothing to drop, so the registry is not walked.
            if (_rows.Count == 0) return;

            int ver = CreatureRegistry.StructuralVersion;
            // A population change still waits for SweepMinInterval, so frequent spawns cost at
            // most one sweep per 2 seconds.
            if (ver == _sweptVersion) return;
            if (now - _lastSweepTime < SweepMinInterval) return;
            // Recorded before the walk, so a walk that throws is not retried on every frame for
            // the same version.
            _sweptVersion = ver;
            _lastSweepTime = now;

            try
            {
                _liveIds.Clear();
                int n = CreatureRegistry.Count;
                for (int i = 0; i < n; i++)
                {
                    var s = CreatureRegistry.At(i);
                    // Retired states still count as live here, which keeps their rows until they
                    // leave the registry; GetData drops such a row when it is asked for.
                    if (s == null) continue;
                    var c = s.Creature;
                    if (!ReferenceEquals(c, null)) _liveIds.Add(KeyOf(c));
                }

                _deadIds.Clear();
                foreach (KeyValuePair<int, Row> kv in _rows)
                    if (!_liveIds.Contains(kv.Key)) _deadIds.Add(kv.Key);
                for (int i = 0; i < _deadIds.Count; i++)
                    _rows.Remove(_deadIds[i]);
            }
            catch (Exception ex)
            {
                ReportOnce("AwarenessSystem.Sweep", ex);
            }
            finally
            {
                // Cleared in finally so a failed pass leaves no partial ids for the next sweep.
                _deadIds.Clear();
                _liveIds.Clear();
            }
        }

        /// <summary>
        /// One line per call site for the life of the session, so a real bug
        /// is visible exactly once and a per-frame caller cannot flood the log.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>();

        private static void ReportOnce(string site, Exception ex)
        {
            // HashSet.Add returns false for a site already logged, so each site logs only its
            // first exception.
            if (!_reported.Add(site)) return;
            ShadowsOfMidgard.Log?.LogError(
                "[SoM/Compat] " + site + " threw and answered with the vanilla " +
                "floor (further occurrences suppressed). The frozen v1 " +
                "AwarenessData surface may be reporting defaults to other " +
                "mods: " + ex);
        }

    }
}
