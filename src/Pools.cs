/*
 * Keeps bounded free lists of reusable scratch objects: fixed-size collider arrays, per-creature
 * TrackTable objects and per-type List<T> instances. Each Rent pops the most recently returned
 * object, or allocates a new one when the free list is empty. Each Return takes the caller's
 * reference by ref, nulls it, clears the object, rejects an object already in the free list with a
 * one-time error, and keeps it only while the list is under its cap. Reset empties the collider
 * and table lists during scene cleanup; the List<T> pools are left untouched.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Scratch-buffer rental for the stealth tick.
    /// </summary>
    public static class Pools
    {
        // Length of every pooled collider buffer.
        public const int ColliderBufferSize = 128;

        /// <summary>
        /// Maximum free collider buffers kept between borrows.
        /// </summary>
        private const int MaxRetainedColliderBuffers = 4;

        /// <summary>
        /// Makes sure the double-return error is logged only once. Reset re-arms it.
        /// </summary>
        private static bool _warnedColliderDoubleReturn;

        /// <summary>
        /// Rent a collider buffer of <see cref="ColliderBufferSize"/> entries. Return it with
        /// <see cref="ReturnColliders"/> when done.
        /// </summary>
        public static Collider[] RentColliders()
        {
            // The last entry is popped, so the most recently returned buffer is reused first.
            int last = _colliderFree.Count - 1;
            if (last < 0)
            {
                // A fresh buffer is not tracked anywhere. Returning it later simply offers it to
                // the free list.
                return new Collider[ColliderBufferSize];
            }

            Collider[] rented = _colliderFree[last];
            _colliderFree.RemoveAt(last);
            return rented;
        }

        /// <summary>
        /// Return a buffer to the collider pool. The caller must not use the buffer after
        /// this call.
        /// </summary>
        public static void ReturnColliders(ref Collider[] buffer)
        {
            // A null return is a no-op. Because a successful return nulls the caller's variable,
            // returning through the same variable twice is harmless.
            if (buffer == null)
            {
                return;
            }

            // Nulling through the ref cuts off the caller's copy, though not any other copies it
            // made.
            Collider[] returned = buffer;
            buffer = null;

            // Clear the entries the caller wrote, so a borrower cannot read
            // stale hits.
            Array.Clear(returned, 0, returned.Length);

            // Double-return guard. A single buffer issued to two sites would give one
            // caller the other's hits.
            for (int i = 0; i < _colliderFree.Count; i++)
            {
                // This is a linear scan, but the free list never holds more than four buffers.
                if (ReferenceEquals(_colliderFree[i], returned))
                {
                    if (!_warnedColliderDoubleReturn)
                    {
                        _warnedColliderDoubleReturn = true;
                        ShadowsOfMidgard.Log?.LogError(
                            "[SoM] Pools.ReturnColliders: the same buffer was returned twice. " +
                            "Ignoring the second return; fix the call site.");
                    }
                    return;
                }
            }

            // Buffers of any other length are cleared and then dropped rather than pooled, so
            // every rented buffer has ColliderBufferSize entries.
            if (returned.Length != ColliderBufferSize)
            {
                return;
            }

            // Once four buffers are retained, further returns are left for the garbage collector.
            if (_colliderFree.Count >= MaxRetainedColliderBuffers)
            {
                return;
            }

            _colliderFree.Add(returned);
        }

        /// <summary>
        /// Only buffers that have been returned live here. Buffers out on rent are not referenced.
        /// </summary>
        private static readonly List<Collider[]> _colliderFree = new List<Collider[]>(MaxRetainedColliderBuffers);

        // Free track tables. Bounded so a churn of creatures cannot grow the pool.
        private static readonly List<TrackTable> _tableFree = new List<TrackTable>(MaxRetainedTables);

        /// <summary>
        /// Caps the free tables at 64. Further returns are not retained.
        /// </summary>
        private const int MaxRetainedTables = 64;

        /// <summary>
        /// Makes sure the table double-return error is logged only once. Reset re-arms it.
        /// </summary>
        private static bool _warnedTableDoubleReturn;

        /// <summary>
        /// Issue a <see cref="TrackTable"/> for a creature. Sized to
        /// <see cref="TrackTable.ConfiguredCapacity"/> read at rent time.
        /// </summary>
        public static TrackTable RentTrackTable()
        {
            // Fresh tables and reused tables are both sized from ConfiguredCapacity at rent time,
            // so a changed setting applies to reused tables too.
            int last = _tableFree.Count - 1;
            if (last < 0)
            {
                return new TrackTable(TrackTable.ConfiguredCapacity);
            }

            TrackTable rented = _tableFree[last];
            _tableFree.RemoveAt(last);

            // A reused table was already cleared on return, and ResetTo resizes it to the current
            // capacity.
            rented.ResetTo(TrackTable.ConfiguredCapacity);
            return rented;
        }

        /// <summary>
        /// Return a creature's table once its owner is gone, and null the reference so a late caller cannot reach it.
        /// </summary>
        public static void ReturnTrackTable(ref TrackTable table)
        {
            // A null table is ignored, matching ReturnColliders.
            if (table == null)
            {
                return;
            }

            TrackTable returned = table;
            table = null;

            // Clear BEFORE the free-list insert. A handle still reachable past this
            // point (caller keeps a copy) would otherwise read the next borrower's tracks as its own.
            returned.Clear();

            // The table is cleared before this check, so even a rejected double return leaves it
            // empty.
            for (int i = 0; i < _tableFree.Count; i++)
            {
                if (ReferenceEquals(_tableFree[i], returned))
                {
                    if (!_warnedTableDoubleReturn)
                    {
                        _warnedTableDoubleReturn = true;
                        ShadowsOfMidgard.Log?.LogError(
                            "[SoM] Pools.ReturnTrackTable: the same table was returned twice. " +
                            "Ignoring the second return; fix the call site - two creatures now share one table.");
                    }
                    return;
                }
            }

            // Returns beyond the cap of 64 are dropped for the garbage collector.
            if (_tableFree.Count < MaxRetainedTables)
            {
                _tableFree.Add(returned);
            }
        }

        /// <summary>
        /// Total free-list reset for scene cleanup. Scrubs every retained collider buffer before discarding it.
        /// </summary>
        public static void Reset()
        {
            // Retained buffers were already cleared on return, so this second scrub only matters
            // if something wrote to them while they sat in the pool.
            for (int i = 0; i < _colliderFree.Count; i++)
            {
                Array.Clear(_colliderFree[i], 0, _colliderFree[i].Length);
            }

            _colliderFree.Clear();
            // Tables are dropped without another Clear, because each was cleared on its way into
            // the list.
            _tableFree.Clear();
            _warnedColliderDoubleReturn = false;
            _warnedTableDoubleReturn = false;
        }

        /// <summary>
        /// Per-type List&lt;T&gt; pool. Rent() returns a cleared list the caller owns and must Return() when done.
        /// </summary>
        public static class ListPool<T>
        {
            /// <summary>
            /// Each closed type T gets its own static free list, capped at MaxRetained (8).
            /// </summary>
            private static readonly List<List<T>> _free = new List<List<T>>(MaxRetained);
            private const int MaxRetained = 8;

            // Same double-return guard as Pools.ReturnColliders.
            private static bool _warnedDoubleReturn;

            /// <summary>
            /// Returns a list that is empty either way. A reused list is cleared again here, in
            /// addition to the clear on return.
            /// </summary>
            public static List<T> Rent()
            {
                // Pop the last free slot when one is available; allocate fresh otherwise.
                int last = _free.Count - 1;
                if (last < 0)
                {
                    return new List<T>();
                }

                List<T> rented = _free[last];
                _free.RemoveAt(last);

                rented.Clear();
                return rented;
            }

            /// <summary>
            /// Return a list to the pool. Caller must not use the list after this call.
            /// </summary>
            public static void Return(ref List<T> list)
            {
                // A null list is ignored, and a successful return nulls the caller's variable.
                if (list == null)
                {
                    return;
                }

                List<T> returned = list;
                list = null;

                returned.Clear();

                // Double-return guard. A list held by two callers gives one of them the
                // other's contents on every Add between the releases.
                for (int i = 0; i < _free.Count; i++)
                {
                    // The list was cleared before this check, so a rejected duplicate is still
                    // left empty.
                    if (ReferenceEquals(_free[i], returned))
                    {
                        if (!_warnedDoubleReturn)
                        {
                            _warnedDoubleReturn = true;
                            ShadowsOfMidgard.Log?.LogError(
                                "[SoM] Pools.ListPool<" + typeof(T).Name + ">: the same list was returned twice. " +
                                "Ignoring the second return; fix the call site.");
                        }
                        return;
                    }
                }

                // Beyond eight retained lists, returns are left for the garbage collector.
                if (_free.Count < MaxRetained)
                {
                    _free.Add(returned);
                }
            }
        }
    }
}
