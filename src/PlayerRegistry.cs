/*
 * Keeps the dense list of tracked player profiles and an id index over the same objects. Both are
 * rebuilt from Player.GetAllPlayers() at most once per refresh interval, while every live pose is
 * refreshed on each Tick. Each rebuild bumps an epoch and stamps every player it finds, then drops
 * any profile left with an older stamp from both collections, so the list and the index always
 * hold the same records between calls. An id of 0 marks a player without a net view and is never
 * stored. Clear restores the starting state for a new scene.
 */
using System.Collections.Generic;

using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Live roster of Players, with their senses, rebuilt on a schedule.
    /// </summary>
    public static class PlayerRegistry
    {
        /// <summary>
        /// Times are in seconds. SetRefreshInterval keeps the interval within [0.05, 1] and starts
        /// at 0.25.
        /// </summary>
        public const float DefaultRefreshInterval = 0.25f;
        public const float MinRefreshInterval = 0.05f;
        public const float MaxRefreshInterval = 1f;
        private static float _refreshInterval = DefaultRefreshInterval;

        public static float RefreshInterval
        {
            get { return _refreshInterval; }
        }

        public static void SetRefreshInterval(float seconds)
        {
            // For example, a request of 2 becomes 1 with a warning, while 0.25 passes through
            // unchanged.
            float clamped = Mathf.Clamp(
                seconds,
                MinRefreshInterval,
                MaxRefreshInterval);

            // The warning fires only when clamping changed the value. An in-range request never
            // logs.
            if (!Mathf.Approximately(clamped, seconds))
            {
                ShadowsOfMidgard.Log?.LogWarning(
                    string.Format(
                        "[SoM] PlayerRegistry refresh interval {0} is outside [{1}, {2}]; using {3}.",
                        seconds,
                        MinRefreshInterval,
                        MaxRefreshInterval,
                        clamped));
            }

            _refreshInterval = clamped;
        }

        // Live list. CONTRACT: dense - every element is non-null. All mutation happens in
        // Tick() (time-gated, never in creature callbacks) and Clear(), so a consumer may
        // iterate per tick without defending against removal mid-pass.
        private static readonly List<PlayerProfile> _live = new List<PlayerProfile>(8);

        // Survivor index: id -> profile. Kept off the hot path; stages read the list.
        // The two are reconciled at the tail of RefreshRoster, which prunes any record whose
        // Epoch != the epoch of that pass.
        private static readonly Dictionary<long, PlayerProfile> _byId = new Dictionary<long, PlayerProfile>(8);

        // NegativeInfinity so the first Tick always refreshes the roster.
        private static float _lastRosterRefresh = float.NegativeInfinity;

        // Bumped once per roster rebuild. Lets a consumer detect "the live list changed"
        // with one compare instead of re-walking it.
        private static int _epoch;

        // Set once the zero-id skip has been logged; reset by Clear().
        private static bool _warnedZeroId;

        // ---------------- Queries ----------------

        public static int Count => _live.Count;

        /// <summary>Live profile at <paramref name="index"/>. Do not retain across ticks.</summary>
        public static PlayerProfile At(int index) => _live[index];

        /// <summary>Stable survivor lookup. Miss for 0 (the "not bound yet" sentinel) and for ids no longer in the roster.</summary>
        public static bool TryGet(long playerId, out PlayerProfile profile)
        {
            // RefreshRoster never stores id 0, so this early return only makes the sentinel miss
            // explicit.
            if (playerId == 0)
            {
                profile = null;
                return false;
            }

            return _byId.TryGetValue(playerId, out profile);
        }

        /// <summary>
        /// Returns null on a miss, so callers must check the result.
        /// </summary>
        public static PlayerProfile Get(long playerId)
        {
            PlayerProfile p;
            TryGet(playerId, out p);
            return p;
        }

        public static bool Contains(long playerId)
        {
            // Same sentinel rule as TryGet, without fetching the profile.
            return playerId != 0 && _byId.ContainsKey(playerId);
        }

        // ---------------- Local player ----------------

        // 0 = no local player resolved.
        private static long _localPlayerId;

        /// <summary>
        /// Updated only at the end of RefreshRoster, so it can lag by up to one refresh interval.
        /// It is 0 when no local player exists or the local player has no net view yet.
        /// </summary>
        public static long LocalPlayerId => _localPlayerId;

        /// <summary>Time of the last roster rebuild.</summary>
        public static float LastRosterRefreshTime => _lastRosterRefresh;

        /// <summary>
        /// Nearest perceivable player to <paramref name="point"/>.
        /// Returns false and leaves <paramref name="nearest"/> null when no perceivable player is live.
        /// </summary>
        public static bool TryGetNearest(Vector3 point, out PlayerProfile nearest, out float sqrDistance)
        {
            // If no perceivable player is found, these starting values are returned unchanged:
            // null and positive infinity.
            nearest = null;
            sqrDistance = float.PositiveInfinity;

            for (int i = 0; i < _live.Count; i++)
            {
                PlayerProfile p = _live[i];
                // A profile whose handle has died is still LIVE (dense, in the list) with
                // Position = last alive spot. IsPerceivable also covers a gone handle, since
                // PoseValid is false exactly then.
                if (!p.IsPerceivable)
                {
                    continue;
                }

                // Compares squared distances, so no square root is needed for the ranking.
                float dx = p.Position.x - point.x;
                float dy = p.Position.y - point.y;
                float dz = p.Position.z - point.z;
                float d2 = dx * dx + dy * dy + dz * dz;

                // A strict less-than means that on a tie the player earlier in the list wins.
                if (d2 < sqrDistance)
                {
                    sqrDistance = d2;
                    nearest = p;
                }
            }

            // True exactly when at least one perceivable player was seen.
            return nearest != null;
        }

        /// <summary>Value-only query for a caller that wants "how far away is the nearest player" with no further pass over the roster.</summary>
        public static float SqrDistanceToNearest(Vector3 point)
        {
            // Returns positive infinity when no perceivable player is live.
            float best;
            PlayerProfile ignored;
            TryGetNearest(point, out ignored, out best);
            return best;
        }

        // ---------------- Registration ----------------

        /// <summary>Player id, or 0 when the player is missing or has no net view yet (warmup frame).</summary>
        public static long IdOf(Player player)
        {
            // Unity's null check also catches a destroyed player object.
            if (player == null)
            {
                return 0;
            }

            if (player.m_nview == null)
            {
                return 0;
            }

            // Called only once a net view exists. A zero from this call is still treated as "not
            // bound" by every caller.
            return player.GetPlayerID();
        }

        // ---------------- Tick ----------------

        /// <summary>
        /// Scheduler entry point. Reconciles the live roster against the game's own
        /// Player.GetAllPlayers() every <see cref="RefreshInterval"/>, refreshes poses every tick.
        /// </summary>
        public static void Tick(float now)
        {
            // With the default 0.25, a rebuild at time 10.0 means the next one happens on the
            // first Tick at 10.25 or later. The first Tick after Clear always rebuilds.
            if (now - _lastRosterRefresh >= _refreshInterval)
            {
                RefreshRoster(now);
            }

            // Poses are cheap (a position read, a velocity read, one animator bool) and are
            // read every tick. Only the roster changes on the refresh interval.
            RefreshPoses(now);
        }

        /// <summary>
        /// Can be called directly. Doing so bypasses the interval check and restarts the interval
        /// timer.
        /// </summary>
        public static void RefreshRoster(float now)
        {
            // The epoch is bumped before any stamping, so records stamped on earlier passes can be
            // told apart from this one.
            _lastRosterRefresh = now;
            _epoch += 1;

            // If the game returns null, nothing is stamped and the prune below removes every
            // profile.
            List<Player> all = Player.GetAllPlayers();

            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Player p = all[i];
                    if (p == null)
                    {
                        continue;
                    }

                    // Players still in their warmup frame return 0 and are skipped until a later
                    // pass.
                    long id = IdOf(p);
                    if (id == 0)
                    {
                        // Warmup frames are normal, but a player who stays at 0 is not tracked
                        // at all, so log it once per load.
                        if (!_warnedZeroId)
                        {
                            _warnedZeroId = true;
                            ShadowsOfMidgard.Log?.LogInfo(
                                "[SoM] PlayerRegistry skipped a player whose GetPlayerID() is 0 (ZNetView not yet valid). " +
                                "This is normal for the first frames after a spawn; it is only a problem if a player is never tracked at all. " +
                                "Further occurrences are not logged.");
                        }

                        continue;
                    }

                    PlayerProfile profile;
                    if (_byId.TryGetValue(id, out profile))
                    {
                        // This id was already stamped earlier in this same pass.
                        if (profile.RosterEpoch == _epoch)
                        {
                            // An id can arrive twice in one GetAllPlayers() pass. The first
                            // copy wins, unless it is gone or dead while this one may be alive.
                            if (profile.Player == null || profile.IsDead)
                            {
                                profile.Bind(p, id);
                                profile.RefreshPose(now);
                            }
                            continue;
                        }

                        // Survived from an earlier pass: rebind the live handle and take a
                        // fresh pose.
                        if (!ReferenceEquals(profile.Player, p))
                        {
                            profile.Bind(p, id);
                            profile.RefreshPose(now);
                        }
                    }
                    else
                    {
                        // A new id gets a bound and posed profile that is added to both
                        // collections together.
                        profile = new PlayerProfile();
                        profile.Bind(p, id);
                        profile.RefreshPose(now);
                        _byId.Add(id, profile);
                        _live.Add(profile);
                    }

                    // Only players reaching this line survive the prune below.
                    profile.MarkPresent(_epoch);
                }
            }

            // ---- Prune (wholly inside RefreshRoster - the dense-list contract) ----
            // Any record not stamped this pass is no longer live: remove it from BOTH the
            // survivor index and the dense list in this one place. Doing this anywhere else
            // would open a window in which a consumer reads a list shorter than the index or
            // containing a destroyed handle - exactly the mid-pass removal the contract forbids.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                // Walking from the end means RemoveAt only shifts entries that have already been
                // checked.
                PlayerProfile p = _live[i];
                if (p.RosterEpoch != _epoch)
                {
                    // The index is keyed by PlayerId, which Bind set from the same id, so this
                    // removes the matching entry.
                    _byId.Remove(p.PlayerId);
                    _live.RemoveAt(i);
                }
            }

            // Refreshed after the roster so it reflects this pass.
            RefreshLocalPlayerId();
        }

        /// <summary>Pose-only refresh of every live profile, without the roster rebuild.</summary>
        public static void RefreshPoses(float now)
        {
            // This includes profiles whose handle has been destroyed. They stay in the list, not
            // perceivable, until a rebuild no longer finds their id.
            for (int i = 0; i < _live.Count; i++)
            {
                _live[i].RefreshPose(now);
            }
        }

        private static void RefreshLocalPlayerId()
        {
            // IdOf handles a missing local player and yields 0.
            _localPlayerId = IdOf(Player.m_localPlayer);
        }

        // ---------------- Cleanup ----------------

        /// <summary>
        /// Scene change / destroy. No consumer may hold an index or a profile across a Clear.
        /// </summary>
        public static void Clear()
        {
            // Dropping every profile also drops every epoch stamp, so restarting the epoch at 0
            // cannot match a stale record.
            _live.Clear();
            _byId.Clear();
            // This makes the first Tick after a Clear rebuild the roster at once.
            _lastRosterRefresh = float.NegativeInfinity;
            _epoch = 0;
            _localPlayerId = 0;
            _warnedZeroId = false;
        }
    }
}
