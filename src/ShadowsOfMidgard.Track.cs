using System;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// One creature's tracked view of one player. A creature's conclusions are always based
    /// on its own partial picture of the world.
    ///
    /// This struct is owned by one creature's track table.
    /// </summary>
    public struct Track
    {
        public long PlayerId;

        /// <summary>Detection value. Persists through states.</summary>
        public float Detection;

        /// <summary>Current alertness state towards this player.</summary>
        public VanillaAlertness State;

        /// <summary>Seconds spent in the current state.</summary>
        public float TimeInCurrentState;

        /// <summary>Visual sense this tick.</summary>
        public bool CanSee;

        /// <summary>Auditory sense this tick.</summary>
        public bool CanHear;

        /// <summary>Last reading of line of sight.</summary>
        public bool HadLos;

        public float LastLosCheckTime;

        /// <summary>Sensing confidence accumulator.</summary>
        public float SensingConfidence;

        /// <summary>Player position at the last evaluation that could see this player.</summary>
        public Vector3 LastKnownPosition;

        /// <summary>Seconds since LastSeenTime was refreshed.</summary>
        public float TimeSinceSeen;

        /// <summary>
        /// One hour in seconds, used as TimeSinceSeen for a track that has never seen its player.
        /// </summary>
        public const float NeverSeen = 3600f;

        /// <summary>Timestamp of the last sighting.</summary>
        public float LastSeenTime;
        public float LastEvalTime;

        /// <summary>Whether the flee roll has been made for this track.</summary>
        public bool FleeRolled;

        /// <summary>Cached outcome of the flee roll; true = this creature is panicking.</summary>
        public bool FleeRollPassed;

        /// <summary>True when the creature is perceiving this player at all.</summary>
        public bool CanSense => CanHear || CanSee;

        /// <summary>
        /// Depends on game time being above zero at any sighting; a sighting stamped at time zero
        /// reads as never seen.
        /// </summary>
        public bool HasEverSeen => LastSeenTime > 0f;

        public void Reset(long playerId, float now)
        {
            PlayerId = playerId;
            Detection = 0f;
            State = VanillaAlertness.Unaware;
            TimeInCurrentState = 0f;
            CanSee = CanHear = HadLos = false;
            LastLosCheckTime = 0f;
            SensingConfidence = 0f;
            LastKnownPosition = Vector3.zero;
            TimeSinceSeen = NeverSeen;                    // reset time: never seen by this track
            LastSeenTime = 0f;
            // Stamped with the add time, so a new track does not count as least recently evaluated
            // and get evicted at once.
            LastEvalTime = now;
            FleeRolled = FleeRollPassed = false;
        }

        /// <summary>
        /// Apply a new state and clear every time-in-state-derived value from the old one
        /// (detection is deliberately excluded - it carries over).
        /// FleeRoll* are cleared so an old roll result is not carried into the new state.
        /// </summary>
        public void EnterState(VanillaAlertness next)
        {
            // Re-entering the current state keeps its timer and flee roll.
            if (next == State) return;
            State = next;
            TimeInCurrentState = 0f;
            FleeRolled = FleeRollPassed = false;
        }

        /// <summary>
        /// Raises the track to at least the given rung and detection, with the player seen now at
        /// the given position. Detection is only raised, never lowered.
        /// </summary>
        public void RaiseTo(VanillaAlertness rung, float detection, Vector3 at, float now)
        {
            if (Detection < detection) Detection = detection;
            if (State < rung) EnterState(rung);
            LastKnownPosition = at;
            TimeSinceSeen = 0f;
            LastSeenTime = now;
        }
    }

    /// <summary>
    /// Fixed-capacity list of one creature's tracks, one per player. When full, the track
    /// evaluated least recently is evicted.
    /// </summary>
    public sealed class TrackTable
    {
        // Track pool capacity. The constructor default is used only when no size has been configured.
        public const int DefaultCapacity = 10;     // fallback only, never a general cap
        public const int MinCapacity = 1;
        public const int MaxCapacity = 32;

        Track[] _tracks;
        int _count;
        int _cap;

        public static int ConfiguredCapacity => _configuredCapacity;
        public static void SetConfiguredCapacity(int players)
        {
            // Values outside 1 to 32 are clamped with a warning; for example, 50 becomes 32.
            int cap = Mathf.Clamp(players, MinCapacity, MaxCapacity);
            if (cap != players)
                ShadowsOfMidgard.Log?.LogWarning(
                    $"[SoM] MaxTrackedPlayersPerCreature {players} is outside "
                    + $"[{MinCapacity}, {MaxCapacity}]; using {cap}.");
            _configuredCapacity = cap;
        }
        static int _configuredCapacity = DefaultCapacity;

        public TrackTable() : this(_configuredCapacity) { }
        public TrackTable(int capacity)
        {
            _cap = Mathf.Clamp(capacity, MinCapacity, MaxCapacity);
            _tracks = new Track[_cap];
            _count = 0;
        }

        public int Count => _count;
        public int Capacity => _cap;
        public bool IsEmpty => _count == 0;

        public bool TryGet(long playerId, out int slot)
        {
            for (int i = 0; i < _count; i++)
            {
                if (_tracks[i].PlayerId == playerId)
                {
                    slot = i;
                    return true;
                }
            }
            slot = -1;
            return false;
        }

        /// <summary>Ref access by slot avoids struct copies on the hot path.</summary>
        public ref Track At(int slot)
        {
            // The unsigned compare rejects negative slots and slots at or past the count in a
            // single test.
            if ((uint)slot >= (uint)_count)
                throw new System.ArgumentOutOfRangeException(
                    "slot", slot, $"TrackTable has {_count} occupied slots.");
            return ref _tracks[slot];
        }

        // `now` stamps the LastEvalTime of a newly added track.
        public ref Track GetOrAdd(long playerId) => ref GetOrAdd(playerId, UnityEngine.Time.time);

        public ref Track GetOrAdd(long playerId, float now)
        {
            // 0 is "resolution failed"; granting it a slot would merge unrelated players
            // into one fictitious identity.
            if (playerId == 0L)
                throw new System.ArgumentException(
                    "playerId 0 is not a player identity - Player.GetPlayerID() returns 0 for "
                    + "an invalid ZNetView. Filter it before calling.", nameof(playerId));

            // Lookup by PlayerId: slots shift on removal, so PlayerId is the stable handle.
            for (int i = 0; i < _count; i++)
                if (_tracks[i].PlayerId == playerId) return ref _tracks[i];

            if (_count < _cap) // room - append at end
            {
                int idx = _count++;
                _tracks[idx].Reset(playerId, now);
                return ref _tracks[idx];
            }

            // at cap: evict the slot least recently evaluated
            int oldest = 0;
            float oldestTime = _tracks[0].LastEvalTime;
            for (int i = 1; i < _count; i++)
            {
                if (_tracks[i].LastEvalTime < oldestTime)
                {
                    oldestTime = _tracks[i].LastEvalTime;
                    oldest = i;
                }
            }
            _tracks[oldest].Reset(playerId, now);
            return ref _tracks[oldest];
        }

        /// <summary>Drop a track (player left).</summary>
        public bool Remove(long playerId)
        {
            for (int i = 0; i < _count; i++)
            {
                if (_tracks[i].PlayerId == playerId)
                {
                    RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Slot removal: the tracks after the slot shift down by one and the freed tail slot
        /// is zeroed. Nothing may rely on a slot being stable across a removal.
        /// </summary>
        void RemoveAt(int slot)
        {
            int last = _count - 1;
            // Example: with count 5, removing slot 1 shifts slots 2 to 4 down three places and
            // zeroes slot 4.
            int tail = last - slot;
            if (tail > 0)
                System.Array.Copy(_tracks, slot + 1, _tracks, slot, tail);
            _count--;
            // Zeroes the freed tail so a stale PlayerId is never matched by a later scan.
            _tracks[_count] = default;
        }

        /// <summary>
        /// Drop tracks whose LastEvalTime is older than "maxAge" (creature stopped
        /// evaluating that player). Returns the count dropped.
        /// </summary>
        public int PruneStale(float now, float maxAge)
        {
            int dropped = 0;
            // Walks backwards so the shift from RemoveAt never skips an unvisited track.
            for (int i = _count - 1; i >= 0; i--)
            {
                if (now - _tracks[i].LastEvalTime > maxAge)
                {
                    RemoveAt(i);
                    dropped++;
                }
            }
            return dropped;
        }

        public void Clear()
        {
            if (_count > 0) System.Array.Clear(_tracks, 0, _count);
            _count = 0;
        }

        /// <summary>
        /// Reset to the given capacity. A recycled array may be larger than that; it is
        /// reused, but the visible capacity is set to the requested value.
        /// </summary>
        public void ResetTo(int capacity)
        {
            Clear();
            _cap = Mathf.Clamp(capacity, MinCapacity, MaxCapacity);
            // The array only grows; a smaller request keeps the larger array and just lowers _cap.
            if (_tracks.Length < _cap) _tracks = new Track[_cap];
        }

        public bool TryGetBest(out int slot)
        {
            // Ties go to the lowest slot.
            if (_count == 0) { slot = -1; return false; }
            int best = 0;
            float bestDet = _tracks[0].Detection;
            for (int i = 1; i < _count; i++)
            {
                if (_tracks[i].Detection > bestDet)
                {
                    bestDet = _tracks[i].Detection;
                    best = i;
                }
            }
            slot = best;
            return true;
        }

        public VanillaAlertness HighestState()
        {
            var best = VanillaAlertness.Unaware;
            for (int i = 0; i < _count; i++)
                if (_tracks[i].State > best) best = _tracks[i].State;
            return best;
        }
    }
}
