using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Shared collider buffers for the physics sweeps, plus free lists for track tables
    /// and transient lists.
    /// </summary>
    public static class Pools
    {
        /// <summary>
        /// Every rented buffer has this length, and only buffers of exactly this length are taken
        /// back into the free list.
        /// </summary>
        public const int ColliderBufferSize = 128;
        /// <summary>
        /// At most four idle buffers are kept; a return beyond that is left to the garbage
        /// collector.
        /// </summary>
        const int MaxRetainedColliderBuffers = 4;
        static readonly List<Collider[]> _colliderFree = new List<Collider[]>(MaxRetainedColliderBuffers);

        // One bool of latch per shape.
        static bool _warnedColliderDoubleReturn;
        static bool _warnedTableDoubleReturn;

        /// <summary>
        /// Pops the most recently returned buffer, so the one most likely still warm is reused; an
        /// empty free list allocates a fresh buffer.
        /// </summary>
        public static Collider[] RentColliders()
        {
            int last = _colliderFree.Count - 1;
            if (last < 0) return new Collider[ColliderBufferSize];
            Collider[] b = _colliderFree[last];
            _colliderFree.RemoveAt(last);
            return b;
        }

        /// <summary>
        /// Clears the buffer and nulls the caller's variable before pooling, so the pool never
        /// holds collider references that would keep scene objects alive.
        /// </summary>
        public static void ReturnColliders(ref Collider[] buffer)
        {
            if (buffer == null) return;
            Collider[] got = buffer;
            buffer = null;
            Array.Clear(got, 0, got.Length);                    // drop cached collider refs

            // Nulling the caller's slot stops THIS caller adding a double-return. It does
            // nothing about a borrower that copied the reference before the return.
            for (int i = 0; i < _colliderFree.Count; i++)
            {
                // The scan is linear, which stays cheap because the free list never exceeds four
                // entries.
                if (_colliderFree[i] == got)                    // same reference, not same contents
                {
                    if (!_warnedColliderDoubleReturn)
                    {
                        _warnedColliderDoubleReturn = true;
                        ShadowsOfMidgard.Log?.LogError(
                            "[SoM] Pools.ReturnColliders: the same buffer was returned twice. "
                            + "Ignoring the second return; fix the call site.");
                    }
                    return;
                }
            }
            // A buffer of another length is dropped rather than pooled, so every later rent can
            // rely on the fixed size.
            if (got.Length == ColliderBufferSize && _colliderFree.Count < MaxRetainedColliderBuffers)
                _colliderFree.Add(got);
        }

        /// <summary>
        /// This field initialiser reads a const, so the order of declaration does not matter here.
        /// </summary>
        static readonly List<TrackTable> _tableFree = new List<TrackTable>(MaxRetainedTables);
        const int MaxRetainedTables = 64;

        /// <summary>
        /// A table sized to the configured player count, never to whatever the last cap happened to be.
        /// </summary>
        public static TrackTable RentTrackTable()
        {
            int last = _tableFree.Count - 1;
            // Both fresh and recycled tables take the current configured capacity, so a change to
            // that setting reaches recycled tables on their next rent.
            if (last < 0) return new TrackTable(TrackTable.ConfiguredCapacity);
            TrackTable t = _tableFree[last];
            _tableFree.RemoveAt(last);
            // A recycled table keeps its array when it is large enough; only its visible capacity
            // is reset.
            t.ResetTo(TrackTable.ConfiguredCapacity);
            return t;
        }

        public static void ReturnTrackTable(ref TrackTable table)
        {
            if (table == null) return;
            TrackTable got = table;
            table = null;
            got.Clear();

            // A double return would hand the SAME table out twice, and two creatures would then
            // share one track list. The null assignment above stops a caller that retained its
            // slot adding a second return; it does not reach a reference copied out before the return.
            for (int i = 0; i < _tableFree.Count; i++)
            {
                if (ReferenceEquals(_tableFree[i], got))        // same reference, not same contents
                {
                    if (!_warnedTableDoubleReturn)
                    {
                        _warnedTableDoubleReturn = true;
                        ShadowsOfMidgard.Log?.LogError(
                            "[SoM] Pools.ReturnTrackTable: the same table was returned twice. "
                            + "Ignoring the second return; fix the call site - two creatures "
                            + "now share one table.");
                    }
                    return;
                }
            }
            // A full free list drops the table; up to 64 idle tables are kept.
            if (_tableFree.Count < MaxRetainedTables) _tableFree.Add(got);
        }
        /// <summary>
        /// Called on teardown; buffers are cleared before the list is emptied so no collider
        /// references outlive the mission, and both warning latches re-arm.
        /// </summary>
        public static void Reset()
        {
            for (int i = 0; i < _colliderFree.Count; i++) Array.Clear(_colliderFree[i], 0, _colliderFree[i].Length);
            _colliderFree.Clear(); _tableFree.Clear();
            _warnedColliderDoubleReturn = false;
            _warnedTableDoubleReturn    = false;
        }

        // A generic List<T> free-list for transient, single-evaluation buffers.
        // Rent a List<T>, use it, return it; Clear() clobbers the contents.
        public static class ListPool<T>
        {
            const int MaxRetained = 8;
            static readonly List<List<T>> _free = new List<List<T>>(MaxRetained);

            // Shared, one bool of latch per pool.
            static bool _warnedDoubleReturn;

            /// <summary>
            /// Rented lists start empty, whether new or recycled.
            /// </summary>
            public static List<T> Rent()
            {
                int last = _free.Count - 1;
                if (last < 0) return new List<T>();
                List<T> l = _free[last];
                _free.RemoveAt(last);
                l.Clear();     // contents were cleared on return; free insurance
                return l;
            }

            public static void Return(ref List<T> list)
            {
                if (list == null) return;
                List<T> got = list;
                list = null;
                got.Clear();

                // Same-reference scan: a double return would otherwise add a duplicate entry and
                // the next two Rents would hand out ONE list. A reference copied out before the
                // return is not caught.
                for (int i = 0; i < _free.Count; i++)
                {
                    if (ReferenceEquals(_free[i], got))
                    {
                        if (!_warnedDoubleReturn)
                        {
                            _warnedDoubleReturn = true;
                            ShadowsOfMidgard.Log?.LogError(
                                $"[SoM] Pools.ListPool<{typeof(T).Name}>: the same list was "
                                + $"returned twice. Ignoring the second return; fix the call site.");
                        }
                        return;
                    }
                }
                // Lists beyond eight idle ones are left to the garbage collector.
                if (_free.Count < MaxRetained) _free.Add(got);
            }
        }
    }

    // ============================================================
    //  Runtime state - explicit availability, fail open
    // ============================================================

    public static class Runtime
    {
        /// <summary>Set by the scheduler once its registries are primed.</summary>
        public static bool Active;

        /// <summary>Latched by any faulting seam. Perception off, base game on.</summary>
        public static bool Degraded;
        public static string DegradedReason = "";

        /// <summary>
        /// Latches once: only the first reason is kept and logged, and later calls are ignored.
        /// </summary>
        public static void Degrade(string reason)
        {
            if (Degraded) return;
            Degraded       = true;
            DegradedReason = reason ?? "unspecified";
            ShadowsOfMidgard.Log?.LogError($"[SoM] DEGRADED - perception override disabled, "
                + $"falling back to vanilla. Reason: {DegradedReason}");
        }

        /// <summary>Whether perception should be driving anything right now.</summary>
        public static bool Perceiving => Active && !Degraded;

        // One report per site, never one per tick.
        static readonly HashSet<string> _reported = new HashSet<string>();

        /// <summary>
        /// Exceptions are swallowed after reporting, so one failing site does not stop the rest of
        /// the frame.
        /// </summary>
        public static void Guard(string site, Action body)
        {
            try { body(); }
            catch (Exception ex) { Report(site, ex); }
        }

        /// <summary>Guard for a seam that must also fail open by returning true (= vanilla).</summary>
        public static bool GuardBool(string site, Func<bool> body)
        {
            // A fault returns true so the caller falls back to the base game's behaviour.
            try { return body(); }
            catch (Exception ex) { Report(site, ex); return true; }
        }

        /// <summary>Report an exception caught at a site that absorbs it and carries on.</summary>
        public static void ReportFault(string site, Exception ex) => Report(site, ex);

        /// <summary>
        /// Only the first exception per site string is logged; later ones stay silent until
        /// ResetErrorSuppression.
        /// </summary>
        static void Report(string site, Exception ex)
        {
            if (_reported.Add(site))
                ShadowsOfMidgard.Log?.LogError(
                    $"[SoM] Exception in {site} (further occurrences suppressed): {ex}");
        }

        public static void ResetErrorSuppression() => _reported.Clear();
    }
}
