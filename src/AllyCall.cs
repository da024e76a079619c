/*
 * Queues calls for help from creatures and performs them later, one per Tick, waking nearby
 * bystanders against the caller's target. Request validates the call, clamps its radius, coalesces
 * a second call from the same caller and appends to a fixed 32-slot ring. Tick pops the oldest
 * request and passes it to Perform. Perform re-checks the gates, drops stale or dead calls,
 * resolves the target player, then scans the engine's AI roster, or the registry if that fails.
 * Consider decides each bystander and raises it through AlertDriver.RaiseAlert. It can also raise
 * the bystander's track and hand a monster the target. CountAllies is a separate census that does
 * not touch the queue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShadowsOfMidgard
{
    public static class AllyCall
    {
        /// <summary>
        /// With 1, a full 32-deep queue needs 32 ticks to drain.
        /// </summary>
        public const int MaxDrainsPerTick = 1;
        public const int Capacity = 32;
        // How old a request may be when it is finally performed.
        public const float MaxRequestAge = 1f;
        /// <summary>
        /// Larger requested radii are clamped to this value. A request for 45 becomes 30.
        /// </summary>
        public const float MaxAlertRadius = 30f;

        /// <summary>
        /// Circular queue: _head is the oldest slot and _count the number queued. With _head 30 and
        /// _count 4, slots 30, 31, 0 and 1 are in use, and the next free slot is (30+4)%32 = 2.
        /// </summary>
        static readonly Pending[] _ring = new Pending[Capacity];

        static int _head;
        static int _count;

        static int _requested;
        static int _performed;
        static int _droppedFull;
        static int _droppedStale;
        static int _droppedDead;
        static int _coalesced;
        static int _alliesReached;
        static int _exemptSkipped;

        /// <summary>EnableCallForHelp: OFF = no creature ever calls for help.</summary>
        public static bool Enabled => SOMConfig.Active.EnableCallForHelp;

        // Another species' answer is rolled once per bystander and kept this long.
        public const float OtherSpeciesRollSeconds = 60f;
        /// <summary>
        /// Keyed by the bystander's instance id, holding an expiry time and the rolled answer.
        /// Expired entries are overwritten, not removed, and only Clear empties the dictionary.
        /// </summary>
        static readonly Dictionary<int, (float Until, bool Answers)> _rolls = new Dictionary<int, (float Until, bool Answers)>();

        public static int PendingCount => _count;
        public static int AlliesReached => _alliesReached;

        /// <summary>
        /// Stores the caller's AI rather than its state, so the state is looked up again at perform
        /// time.
        /// </summary>
        struct Pending
        {
            public BaseAI Caller;
            public long TargetPlayerId;
            public float Radius;
            public float RequestTime;
        }

        /// <summary>
        /// Returns true only when the call was queued.
        /// </summary>
        public static bool Request(CreatureState caller, long targetPlayerId, float radius, float now)
        {
            if (!AlertDriver.Available)
            {
                return false;
            }

            if (!Runtime.Perceiving)
            {
                return false;
            }

            if (caller == null || !caller.Drivable)
            {
                return false;
            }

            var ai = caller.Ai;
            if (ai == null)
            {
                return false;
            }

            // A NaN or non-positive radius is rejected outright rather than clamped.
            if (float.IsNaN(radius) || radius <= 0f)
            {
                return false;
            }

            if (radius > MaxAlertRadius)
            {
                radius = MaxAlertRadius;
            }

            // One caller, one request, one perform.
            for (int i = 0; i < _count; i++)
            {
                // Only the _count live slots are scanned. A caller still queued is coalesced even
                // if its new radius or target differ, so the first request's values stand.
                int j = (_head + i) % Capacity;
                if (_ring[j].Caller == ai)
                {
                    _coalesced += 1;
                    return false;
                }
            }

            // Checked after coalescing, so a duplicate from a full queue counts as coalesced, not
            // dropped.
            if (_count >= Capacity)
            {
                // Dropping one request costs this caller its call to arms this once.
                _droppedFull += 1;
                WarnOverflow(now);
                return false;
            }

            // The slot just past the newest entry, wrapping at Capacity.
            int slot = (_head + _count) % Capacity;
            _ring[slot].Caller = ai;
            _ring[slot].TargetPlayerId = targetPlayerId;
            _ring[slot].Radius = radius;
            _ring[slot].RequestTime = now;
            _count += 1;
            _requested += 1;
            return true;
        }

        public static void Tick(float now)
        {
            if (_count == 0)
            {
                return;
            }

            for (int n = 0; n < MaxDrainsPerTick && _count > 0; n++)
            {
                int idx = _head;
                Pending req = _ring[idx];
                // Clearing the slot drops the ring's reference to the AI.
                _ring[idx] = default(Pending);
                _head = (_head + 1) % Capacity;
                _count -= 1;

                // The request is already dequeued, so a call that throws is lost, not retried.
                try
                {
                    Perform(in req, now);
                }
                catch (Exception ex)
                {
                    ReportOnce("AllyCall.Perform", ex);
                }
            }
        }

        static void Perform(in Pending req, float now)
        {
            // Re-gated here, not only at Request time: a call queued earlier must not
            // wake anything if perception has since gone dark.
            if (!AlertDriver.Available)
            {
                return;
            }

            if (!Runtime.Perceiving)
            {
                return;
            }

            var caller = req.Caller;
            // BaseAI is a Unity object, so this also catches a caller destroyed since queuing.
            if (caller == null)
            {
                _droppedDead += 1;
                return;
            }

            // A request older than 1s is dropped, as is one stamped after now. Requested at 12.0,
            // it performs at 12.9 and is stale at 13.2.
            if (now - req.RequestTime > MaxRequestAge || now < req.RequestTime)
            {
                _droppedStale += 1;
                return;
            }

            CreatureState csCaller;
            if (!CreatureRegistry.TryGet(caller, out csCaller) || csCaller == null || !csCaller.Drivable)
            {
                _droppedDead += 1;
                return;
            }

            var callerChar = csCaller.Creature;
            if (callerChar == null || callerChar.IsDead())
            {
                _droppedDead += 1;
                return;
            }

            Player targetPlayer = null;
            Character targetChar = null;
            // An id of 0, an unknown profile or a dead player all leave targetChar null. Consider
            // then skips the target-hostility check and giving a target.
            if (req.TargetPlayerId != 0L)
            {
                PlayerProfile prof;
                if (PlayerRegistry.TryGet(req.TargetPlayerId, out prof) && prof != null)
                {
                    var player = prof.Player;
                    if (player != null && !player.IsDead())
                    {
                        targetPlayer = player;
                        targetChar = player;
                    }
                }
            }

            var origin = csCaller.Tf.position;
            // Distances are compared squared. A radius of 30 gives 900.
            float radiusSq = req.Radius * req.Radius;

            int reached = 0;
            int examined = 0;

            var roster = TryRoster();
            if (roster != null)
            {
                for (int i = 0; i < roster.Count; i++)
                {
                    examined += 1;
                    if (Consider(roster[i], caller, origin, radiusSq, targetChar, now))
                    {
                        reached += 1;
                    }
                }
            }
            else
            {
                // With the roster unreadable the call reaches only creatures SoM itself knows about.
                for (int i = 0; i < CreatureRegistry.Count; i++)
                {
                    var cs = CreatureRegistry.At(i);
                    if (cs == null)
                    {
                        continue;
                    }

                    examined += 1;
                    if (Consider(cs.Ai, caller, origin, radiusSq, targetChar, now))
                    {
                        reached += 1;
                    }
                }
            }

            // Counted as performed even when no ally was reached.
            _performed += 1;
            _alliesReached += reached;

            StealthDebugger.LogAllyCall(callerChar, targetPlayer, req.Radius, examined, reached);
        }

        /// <summary>
        /// Returns true when the bystander was woken, which adds it to reached. That holds even if
        /// RaiseAlert declined because it was already alert or debounced.
        /// </summary>
        static bool Consider(BaseAI other, BaseAI callerAi, Vector3 origin, float radiusSq, Character targetChar, float now)
        {
            if (other == null)
            {
                return false;
            }

            if (other == callerAi)
            {
                return false;
            }

            var ch = other.m_character;
            if (ch == null)
            {
                return false;
            }

            if (ch.IsDead())
            {
                return false;
            }

            if (other.IsSleeping())
            {
                return false;
            }

            var delta = other.transform.position - origin;
            if (delta.sqrMagnitude > radiusSq)
            {
                return false;
            }

            // Eligibility is decided at the raise, never by a cache built earlier.
            if (callerAi.IsEnemy(ch))
            {
                // A bystander hostile to the caller is never recruited.
                return false;
            }

            // With a known target, only bystanders hostile to that target answer.
            if (targetChar != null && !other.IsEnemy(targetChar))
            {
                return false;
            }

            // The caller's own kind always answers; another species only when its roll passed.
            if (!Kin.SameFamily(callerAi.m_character, ch) && !OtherSpeciesAnswers(other, now))
            {
                return false;
            }

            if (StealthExemption.IsExempt(other))
            {
                _exemptSkipped += 1;
                return false;
            }

            // The owner raises the ally's own track of the player to Alerted, as a hit raises it to
            // Engaged, so its own brain goes after the player instead of standing idle.
            long playerId = PlayerRegistry.IdOf(targetChar as Player);
            if (playerId != 0L && CreatureRegistry.TryGet(other, out var cs) && cs != null && cs.IsOwner && cs.Tracks != null)
                cs.Tracks.GetOrAdd(playerId, now).RaiseTo(VanillaAlertness.Alerted, SOMConfig.Active.AlertedThreshold, targetChar.transform.position, now);

            // The result is ignored, so an already-alert ally still gets its track raise and
            // target.
            AlertDriver.RaiseAlert(other, now);

            var monster = other as MonsterAI;
            if (monster != null && targetChar != null)
            {
                // Only MonsterAI bystanders are handed the target.
                BehaviorSystem.TryGiveTarget(monster, targetChar);
            }

            return true;
        }

        /// <summary>
        /// Rolled once per bystander per 60s, the same answer for every caller in that time. With a
        /// chance of 25, a value of 0.2 gives 20 &lt; 25 and the bystander answers. A chance of 0
        /// never answers.
        /// </summary>
        static bool OtherSpeciesAnswers(BaseAI other, float now)
        {
            int key = other.GetInstanceID();
            if (!_rolls.TryGetValue(key, out var roll) || now >= roll.Until)
            {
                roll = (now + OtherSpeciesRollSeconds, UnityEngine.Random.value * 100f < SOMConfig.Active.OtherSpeciesCallChance);
                _rolls[key] = roll;
            }
            return roll.Answers;
        }

        /// <summary>
        /// The census: the caller's own kind within the call radius, alive and not its enemy.
        /// </summary>
        public static int CountAllies(CreatureState cs)
        {
            if (cs == null || cs.Ai == null || cs.Creature == null) return 0;
            Vector3 origin = cs.Tf.position;
            float radiusSq = GroupEvaluator.NEARBY_ALLY_RADIUS * GroupEvaluator.NEARBY_ALLY_RADIUS;
            int allies = 0;
            for (int i = 0; i < CreatureRegistry.Count; i++)
            {
                CreatureState other = CreatureRegistry.At(i);
                if (other == null || other == cs || !other.Alive) continue;
                Character ch = other.Creature;
                if (ch == null || cs.Ai.IsEnemy(ch) || !Kin.SameFamily(cs.Creature, ch)) continue;
                if ((other.Tf.position - origin).sqrMagnitude <= radiusSq) allies++;
            }
            return allies;
        }

        /// <summary>
        /// After one failure it returns null until Clear. It also returns null when the probe found
        /// the roster member unbound.
        /// </summary>
        static List<BaseAI> TryRoster()
        {
            if (_rosterFailed)
            {
                return null;
            }

            if (VanillaBind.Probed && !VanillaBind.Ok(VanillaBind.BaseAI_BaseAIInstances))
            {
                return null;
            }

            try
            {
                return RosterPrimary();
            }
            catch (Exception ex)
            {
                _rosterFailed = true;
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM/AllyCall] BaseAI.BaseAIInstances could not be read; ally calls now reach only "
                    + "the creatures SoM itself has registered - owned, non-exempt AI. That is strictly "
                    + "fewer recipients, never more. " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Kept out of line, as AnimalHasTarget is, so a failure to bind BaseAIInstances is thrown
        /// at this call, inside TryRoster's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static List<BaseAI> RosterPrimary()
        {
            return BaseAI.BaseAIInstances;
        }

        /// <summary>
        /// Resets the queue, counters, warning time, roster failure and rolls. The report set is
        /// cleared only by ResetErrorSuppression.
        /// </summary>
        public static void Clear()
        {
            for (int i = 0; i < _ring.Length; i++)
            {
                _ring[i] = default(Pending);
            }

            _head = 0;
            _count = 0;
            _requested = 0;
            _performed = 0;
            _droppedFull = 0;
            _droppedStale = 0;
            _droppedDead = 0;
            _coalesced = 0;
            _alliesReached = 0;
            _exemptSkipped = 0;
            _lastOverflowWarning = float.NegativeInfinity;
            _rosterFailed = false;
            _rolls.Clear();
        }

        public static string DebugSummary()
        {
            return "[SoM/AllyCall] queued=" + _count + "/" + Capacity
                + " requested=" + _requested + " performed=" + _performed + " "
                + "alliesReached=" + _alliesReached + " exemptSkipped=" + _exemptSkipped
                + " coalesced=" + _coalesced + " "
                + "dropped[full=" + _droppedFull + " stale=" + _droppedStale
                + " dead=" + _droppedDead + "] "
                + "rosterFailed=" + _rosterFailed;
        }

        const float OverflowWarnInterval = 60f;
        /// <summary>
        /// Negative infinity lets the first overflow warning log at once.
        /// </summary>
        static float _lastOverflowWarning = float.NegativeInfinity;
        static bool _rosterFailed;
        static readonly HashSet<string> _reported = new HashSet<string>();

        /// <summary>
        /// If the first drop comes at 100s it logs. A drop at 130s stays silent and one at 161s
        /// logs again.
        /// </summary>
        static void WarnOverflow(float now)
        {
            if (now - _lastOverflowWarning < OverflowWarnInterval)
            {
                return;
            }

            _lastOverflowWarning = now;
            ShadowsOfMidgard.Log?.LogWarning(
                "[SoM/AllyCall] the " + Capacity + "-deep call queue is full; " + _droppedFull
                + " call(s) have been dropped this session. Creatures that could not queue simply do "
                + "not shout this time and will try again after their own cooldown, so this can only "
                + "reduce coordinated aggression, never inflate it. If it persists, calls are arriving "
                + "faster than " + MaxDrainsPerTick + " per frame can be performed - which means either "
                + "the frame rate has collapsed or far more creatures are Engaged at once than the "
                + "3s cooldown was sized for. Re-reported at "
                + "most every " + OverflowWarnInterval.ToString("F0") + "s.");
        }

        static void ReportOnce(string site, Exception ex)
        {
            // Each site logs once until ResetErrorSuppression.
            if (!_reported.Add(site))
            {
                return;
            }

            ShadowsOfMidgard.Log?.LogError(
                "[SoM] Exception in " + site + " (further occurrences suppressed) - the call for help "
                + "was dropped and the allies were left exactly as vanilla had them: " + ex);
        }

        public static void ResetErrorSuppression()
        {
            _reported.Clear();
        }
    }
}
