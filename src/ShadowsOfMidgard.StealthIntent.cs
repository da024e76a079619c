/*
 * Holds one creature's latched stealth decision as a plain value, so a per-frame path can replay
 * it without recomputing. CaptureFrom copies the decision fields and timestamps, IsFresh gates
 * replay on Valid and the 1.5 second cap, RehydrateInto writes the copy back, and Invalidate drops
 * it. Because this is a struct, these methods change the copy they are called on, so it has to
 * live in a field or local variable, not be reached through a property getter.
 */
using System;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// A latched stealth decision: captured when the decision is computed, so a later per-frame path
    /// only replays it instead of recomputing it. A <see cref="MaxAgeSeconds"/> timestamp bounds
    /// how long a latch may be replayed.
    /// </summary>
    public struct StealthIntent
    {
        /// <summary>False until a capture has happened.</summary>
        public bool Valid;

        public long PlayerId;

        // The latched decision, exactly the fields the replay overwrites. ShouldSearch is absent by design: RehydrateInto derives it from Action.
        public AIBehaviorAction Action;
        public VanillaAlertness State;
        public float Detection;
        public MovementDirective Movement;
        public Vector3? SearchTarget;

        public GroupBehavior Group;

        /// <summary>Unity realtime seconds.</summary>
        public float CapturedAt;

        /// <summary>World-sim tick at capture.</summary>
        public long CapturedTick;

        /// <summary>Latch-age cap in seconds.</summary>
        public const float MaxAgeSeconds = 1.5f;

        public bool IsFresh(float now)
        {
            // With a capture at 20.0, a replay at 21.5 is fresh and one at 21.6 is not.
            return Valid && now - CapturedAt <= MaxAgeSeconds;
        }

        public void CaptureFrom(StealthDecision d, long playerId, float now, long tick)
        {
            Valid = true;
            PlayerId = playerId;
            Action = d.RecommendedAction;
            State = d.State;
            Detection = d.DetectionLevel;
            Movement = d.Movement;
            SearchTarget = d.SearchTarget;
            Group = d.GroupBehavior;
            CapturedAt = now;
            CapturedTick = tick;
        }

        /// <summary>Writes the latched decision back into a decision object.</summary>
        public void RehydrateInto(StealthDecision into)
        {
            // A null target is ignored; otherwise every latched field is written over, and a
            // Search action captured without a target yields ShouldSearch false.
            if (into == null)
            {
                return;
            }
            into.RecommendedAction = Action;
            into.State = State;
            into.DetectionLevel = Detection;
            into.Movement = Movement;
            into.SearchTarget = SearchTarget;
            into.GroupBehavior = Group;
            // ShouldSearch is recomputed from the captured action rather than inherited.
            into.ShouldSearch = SearchTarget.HasValue
                                && (Action == AIBehaviorAction.Search
                                    || Action == AIBehaviorAction.Investigate);
        }

        public void Invalidate()
        {
            // The other decision fields keep their old values, but IsFresh returns false from here
            // until the next CaptureFrom.
            Valid = false;
            PlayerId = 0L;
            SearchTarget = null;
        }
    }
}
