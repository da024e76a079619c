using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// The producer half of the v2.0.9 telemetry export: per-player stealth counters (time
/// and distance spent sneaking, times seen / heard / alerted, engagements, and kills that
/// stayed undetected) published at most once per <see cref="PublishIntervalSeconds"/> as a
/// single byte array on the local player's replicated ZDO – no RPC is involved.
/// </summary>
/// <remarks>
/// <para>
/// The record holds at most <see cref="MaxRows"/> players, a fixed <see cref="RowBytes"/>-byte
/// row per player and <see cref="HeaderBytes"/> + <see cref="MaxRows"/>×<see cref="RowBytes"/>
/// bytes in total.
/// </para>
/// <para>
/// On the wire: little-endian, with a 10-byte header of
/// <c>[0]</c> = layout version (<see cref="LayoutVersion"/>), <c>[1]</c> = number of rows,
/// <c>[2-9]</c> = the reporter's player id. Each row is the subject's player id (64-bit)
/// followed by seven uint32 counters: sneak time (tenths of a second), sneak distance
/// (tenths of a meter), times seen, times heard, alerts caused, engagements and
/// undetected kills.
/// </para>
/// </remarks>
public static class StealthMetrics
{
    /// <summary> The record's layout version: a reader rejects any other value ([0]). </summary>
    public const byte LayoutVersion = 1;

    /// <summary> The header size: version, the row count and the reporter's id. </summary>
    public const int HeaderBytes = 10; // version(1) + rows(1) + reporter(8)

    /// <summary> Each player row: the subject player id and the seven counters. </summary>
    public const int RowBytes = 36; // id(8) + seven uint32 counters (28)

    /// <summary> The cap on distinct players tracked per session (N ≤ 16). </summary>
    public const int MaxRows = 16;

    /// <summary> The whole composed array's upper bound: header + <see cref="MaxRows"/>
    /// rows × size. </summary>
    public const int MaxBytes = HeaderBytes + MaxRows * RowBytes; // 586 B

    /// <summary>
    /// Recomposed at most this often: when the encoded record has changed, it is
    /// rewritten onto the reporter's ZDO.
    /// </summary>
    public const float PublishIntervalSeconds = 10f;

    /// <summary>
    /// Client-side counters in float seconds and meters. They are converted to tenths only when
    /// encoded.
    /// </summary>
    private sealed class Row
    {
        public float SneakTimeSeconds;
        public float SneakDistanceMeters;
        public uint TimesSeen;
        public uint TimesHeard;
        public uint AlertsCaused;
        public uint Engagements;
        public uint UndetectedKills;
    }

    /// <summary>
    /// Rows stay in insertion order in _order, which is also the wire order. Their count never
    /// exceeds MaxRows, so the row count fits in one byte.
    /// </summary>
    private static readonly Dictionary<long, Row> _rows = new();
    private static readonly List<long> _order = new();

    private static float _lastPublishTime = float.NegativeInfinity;
    /// <summary>
    /// Reused for every encode. Published bytes are copied out of it so that later encodes do not
    /// mutate the ZDO value.
    /// </summary>
    private static readonly byte[] _scratch = new byte[MaxBytes];
    private static byte[] _published;
    private static ZDO _publishedZdo;
    private static bool _reportedRowOverflow;

    private static bool Enabled
        => SOMConfig.TelemetryExport == null || SOMConfig.TelemetryExport.Value;

    /// <summary>
    /// Per-frame dispatcher: add the local player's sneaking time and distance to the
    /// counters and rewrite the ZDO array when the publish interval elapses.
    /// </summary>
    public static void Tick(float now, float dt)
    {
        if (!Enabled)
        {
            return;
        }

        long me = PlayerRegistry.LocalPlayerId;
        if (me == 0)
        {
            return;
        }

        // Only crouching time with a valid pose counts. A zero or negative dt adds nothing.
        if (PlayerRegistry.TryGet(me, out PlayerProfile self) && self != null && self.PoseValid
            && self.IsCrouching && dt > 0f)
        {
            Row row = GetOrAdd(me);
            if (row != null)
            {
                row.SneakTimeSeconds += dt;
                row.SneakDistanceMeters += self.Speed * dt;
            }
        }

        if (now - _lastPublishTime >= PublishIntervalSeconds)
        {
            _lastPublishTime = now;
            // This can run with a null self; Publish then finds no ZDO and skips.
            Publish(self);
        }
    }

    /// <summary>Called with a track's previous see/hear/state and its updated values: every
    /// rise bumps the matching counter.</summary>
    public static void NoteEdges(long subjectId, bool wasSee, bool wasHear,
        VanillaAlertness wasState, ref Track trk)
    {
        if (!Enabled || subjectId == 0)
        {
            return;
        }

        bool risingSee = !wasSee && trk.CanSee;
        bool risingHear = !wasHear && trk.CanHear;
        // A rise means crossing a threshold from below. Staying at Alerted or above, or moving
        // within that range, adds nothing.
        bool risingAlert = wasState < VanillaAlertness.Alerted
                           && trk.State >= VanillaAlertness.Alerted;
        // A jump straight from below Alerted to Engaged counts as both an alert and an
        // engagement.
        bool risingEngage = wasState < VanillaAlertness.Engaged
                            && trk.State >= VanillaAlertness.Engaged;
        if (!(risingSee || risingHear || risingAlert || risingEngage))
        {
            return;
        }

        Row row = GetOrAdd(subjectId);
        if (row == null)
        {
            return;
        }

        if (risingSee) row.TimesSeen++;
        if (risingHear) row.TimesHeard++;
        if (risingAlert) row.AlertsCaused++;
        if (risingEngage) row.Engagements++;
    }

    /// <summary>Counts a kill by the subject that stayed undetected.</summary>
    public static void NoteUndetectedKill(long subjectId)
    {
        if (!Enabled || subjectId == 0)
        {
            return;
        }

        Row row = GetOrAdd(subjectId);
        if (row != null)
        {
            row.UndetectedKills++;
        }
    }

    /// <summary>Returns the subject's counter row, creating it while under
    /// <see cref="MaxRows"/>; null once the cap is reached.</summary>
    private static Row GetOrAdd(long subjectId)
    {
        if (_rows.TryGetValue(subjectId, out Row row))
        {
            return row;
        }

        if (_rows.Count >= MaxRows)
        {
            if (!_reportedRowOverflow)
            {
                _reportedRowOverflow = true;
                ShadowsOfMidgard.Log?.LogWarning(
                    $"[SoM/Metrics] more than {MaxRows} distinct players counted this session; " +
                    "further players are not recorded (existing counters are unaffected).");
            }
            // Once the cap is reached, events for new players are dropped. Players that already
            // have rows keep counting.
            return null;
        }

        row = new Row();
        _rows.Add(subjectId, row);
        _order.Add(subjectId);
        return row;
    }

    /// <summary>
    /// Composes the record and writes it to the local player's ZDO.
    /// </summary>
    private static void Publish(PlayerProfile local)
    {
        // Nothing is published until at least one row exists, so the ZDO carries no empty record.
        if (_order.Count == 0)
        {
            return;
        }

        Player player = local?.Player;
        ZNetView view = player != null ? player.m_nview : null;
        ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
        if (zdo == null)
        {
            return;
        }

        int used = Encode(local.PlayerId);

        // Skip the write when the same ZDO already holds an identical record.
        if (ReferenceEquals(_publishedZdo, zdo) && _published != null && SameBytes(_published, _scratch, used))
        {
            return;
        }

        var copy = new byte[used];
        Array.Copy(_scratch, copy, used);
        zdo.Set(SoMKeys.MetricsHash, copy);
        _published = copy;
        _publishedZdo = zdo;
    }

    /// <summary>Composes the v1 byte layout into the scratch buffer; returns the byte count.</summary>
    private static int Encode(long reporterId)
    {
        _scratch[0] = LayoutVersion;
        // The byte cast is exact because the row count is capped at 16.
        _scratch[1] = (byte)_order.Count;
        WriteLong(_scratch, 2, reporterId);

        int off = HeaderBytes;
        for (int i = 0; i < _order.Count; i++)
        {
            long id = _order[i];
            Row row = _rows[id];
            WriteLong(_scratch, off, id);
            WriteUInt(_scratch, off + 8,  ToDeci(row.SneakTimeSeconds));
            WriteUInt(_scratch, off + 12, ToDeci(row.SneakDistanceMeters));
            WriteUInt(_scratch, off + 16, row.TimesSeen);
            WriteUInt(_scratch, off + 20, row.TimesHeard);
            WriteUInt(_scratch, off + 24, row.AlertsCaused);
            WriteUInt(_scratch, off + 28, row.Engagements);
            WriteUInt(_scratch, off + 32, row.UndetectedKills);
            off += RowBytes;
        }

        return off;
    }

    private static uint ToDeci(float value)
    {
        // Example: 12.34 s times 10 becomes 123 tenths. The fraction is truncated, and values are
        // clamped to the range 0 through uint.MaxValue.
        float scaled = value * 10f;
        if (scaled <= 0f)
        {
            return 0u;
        }

        return scaled >= 4294967295.0f ? uint.MaxValue : (uint)scaled;
    }

    private static bool SameBytes(byte[] a, byte[] b, int length)
    {
        // A length difference means the row count changed, so the records differ.
        if (a.Length != length) return false;
        for (int i = 0; i < length; i++)
        {
            if (a[i] != b[i]) return false;
        }

        return true;
    }

    private static void WriteLong(byte[] buf, int offset, long value)
    {
        for (int i = 0; i < 8; i++) buf[offset + i] = (byte)(value >> (8 * i));
    }

    private static void WriteUInt(byte[] buf, int offset, uint value)
    {
        for (int i = 0; i < 4; i++) buf[offset + i] = (byte)(value >> (8 * i));
    }

    /// <summary>
    /// Parses a v1 record into <paramref name="rows"/> and returns the row count
    /// (&gt;= 0), or -1 when the record is not a valid v1 one.
    /// </summary>
    public static int Decode(byte[] raw, MetricsRowSnapshot[] rows, out long reporterId)
    {
        reporterId = 0;
        if (raw == null || rows == null || raw.Length < HeaderBytes)
        {
            return -1;
        }

        if (raw[0] != LayoutVersion)
        {
            return -1;
        }

        int n = raw[1];
        if (n > MaxRows)
        {
            return -1;
        }

        // The exact length must match the declared row count. Truncated or padded records are
        // rejected whole.
        if (raw.Length != HeaderBytes + n * RowBytes)
        {
            return -1;
        }

        reporterId = ReadLong(raw, 2);
        // A zero reporter id is treated as invalid.
        if (reporterId == 0)
        {
            return -1;
        }

        int off = HeaderBytes;
        for (int i = 0; i < n; i++)
        {
            rows[i].SubjectId = ReadLong(raw, off);
            rows[i].SneakTimeDs = ReadUInt(raw, off + 8);
            rows[i].SneakDistanceDm = ReadUInt(raw, off + 12);
            rows[i].TimesSeen = ReadUInt(raw, off + 16);
            rows[i].TimesHeard = ReadUInt(raw, off + 20);
            rows[i].AlertsCaused = ReadUInt(raw, off + 24);
            rows[i].Engagements = ReadUInt(raw, off + 28);
            rows[i].UndetectedKills = ReadUInt(raw, off + 32);
            off += RowBytes;
        }

        return n;
    }

    private static long ReadLong(byte[] buf, int offset)
    {
        long value = 0;
        for (int i = 0; i < 8; i++) value |= (long)buf[offset + i] << (8 * i);
        return value;
    }

    private static uint ReadUInt(byte[] buf, int offset)
    {
        uint value = 0;
        for (int i = 0; i < 4; i++) value |= (uint)buf[offset + i] << (8 * i);
        return value;
    }

    /// <summary> Session cleanup (game exit / world close): drop the counters and the cache. </summary>
    public static void Clear()
    {
        _rows.Clear();
        _order.Clear();
        _lastPublishTime = float.NegativeInfinity;
        _published = null;
        _publishedZdo = null;
        _reportedRowOverflow = false;
    }
}
