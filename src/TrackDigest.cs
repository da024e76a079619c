using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Per-creature replication of SoM's track state.
    ///
    /// The owner encodes every track it holds into the creature's own ZDO, and remote peers
    /// decode it for read-only views. Only the current owner writes; ownership never moves in
    /// order to replicate this, so a remote peer reads the last value the owner wrote until
    /// the next one.
    ///
    /// The acknowledgement marker is written once per creature (<see cref="Acknowledge"/>) and stops.
    /// </summary>
    public static class TrackDigest
    {
        /// <summary>Byte 0 of the payload. Bumped rather than reused when the layout changes.</summary>
        public const byte LayoutVersion = 1;

        /// <summary>Bytes before the first slot: version, packed byte, count.</summary>
        public const int HeaderBytes = 3;

        /// <summary>Bytes per player slot: playerId(8) detection(1) flags(1) age(1).</summary>
        public const int SlotBytes = 11;

        /// <summary>Most slots a payload carries.</summary>
        public const int MaxSlots = 32;

        /// <summary>Header plus every slot.</summary>
        public const int MaxBytes = HeaderBytes + MaxSlots * SlotBytes;

        // Byte 1 packing. Two bits is enough because the state has four values.
        const int StateMask = 0x03;
        /// <summary>
        /// Bits 0-1 hold the state, so every flag starts at bit 2; these four share the per-slot
        /// flags byte.
        /// </summary>
        const int FlagCanSee = 0x04;
        const int FlagCanHear = 0x08;
        const int FlagHadLos = 0x10;
        const int FlagHasEverSeen = 0x20;
        /// <summary>
        /// Same bit value as FlagCanSee, but this one lives only in header byte 1, so the two never
        /// collide.
        /// </summary>
        const int FlagBrainOff = 0x04;      // header byte 1: creature is exempt

        // ---- Dedup thresholds (owner's rate limit) ----------
        // Detection is quantised to 8 bits, so a change below one level is noise.
        /// <summary>0.05 is roughly 13 quantisation steps.</summary>
        public const float DetectionDelta = 0.05f;

        /// <summary>Rate limit: at most one detection-driven write every 0.25 seconds per creature.</summary>
        public const float MinIntervalSeconds = 0.25f;

        /// <summary>Heartbeat ceiling: changed content goes out at least every 5 seconds.</summary>
        public const float MaxStaleSeconds = 5.0f;

        /// <summary>255 is reserved to mean "never seen", so ages cap just below it.</summary>
        public const float MaxEncodableAge = 254f * TimeSinceSeenQuantum;

        /// <summary>
        /// The 0.25 second grain of <see cref="Track.TimeSinceSeen"/>, and of QuantiseAge.
        /// The layout fixes this field at one byte: 254 steps of 0.25 reach 63.5 seconds, after
        /// which every age is clamped to MaxEncodableAge.
        /// </summary>
        public const float TimeSinceSeenQuantum = 0.25f;

        // 255 is the sentinel for "never seen", so age bytes run 0..254.
        const byte NeverSeenCode = 255;

        /// <summary>
        /// Owner tick: writes the acknowledgement marker and the digest payload.
        ///
        /// Returns true when either of them wrote.
        /// </summary>
        public static bool Replicate(CreatureState st, float now)
        {
            // Both calls are made before combining; a short-circuit || would skip Publish on the
            // tick the marker is written.
            bool ackNow = Acknowledge(st);
            bool publishNow = Publish(st, now);
            // Non-short-circuit OR, so the result is true when either step wrote.
            return ackNow | publishNow;
        }

        /// <summary>
        /// Owner-only, once per creature: writes the reported-interop marker (2) next to the
        /// digest payload, for exempt creatures or ones that carry the interop keys.
        ///
        /// Returns true when the marker was written now.
        /// </summary>
        public static bool Acknowledge(CreatureState st)
        {
            try
            {
                if (st == null || st.Retired) return false;
                if (st.AckWritten) return false;
                if (!Runtime.Perceiving) return false;
                if (!st.IsOwner || !st.ViewValid) return false;
                ZDO z = st.Zdo;
                if (z == null) return false;

                // Only exempt creatures or ones carrying interop keys get the marker; others leave
                // AckWritten false and are rechecked each tick.
                if (!st.IsExempt && !CarriesInteropKeys(z)) return false;
                // A marker already in the ZDO, from this or an earlier owner, is taken as written
                // without setting it again.
                if (z.GetInt(SoMKeys.AckHash, 0) == 2)
                {
                    st.AckWritten = true; // already present in this ZDO
                    return false;
                }

                z.Set(SoMKeys.AckHash, 2, false);
                st.AckWritten = true;
                return true;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.Acknowledge", e);
                return false;
            }
        }

        /// <summary>
        /// Owner-only write. Serialises every track the owner holds into
        /// <see cref="SoMKeys.DigestHash"/> and writes it with an ordinary <see cref="ZDO.Set"/>.
        ///
        /// DEDUP: the write is skipped while <see cref="ShouldPublish"/> finds nothing a reader
        /// would need, so a creature whose tracks hold still does not write at all.
        ///
        /// Returns true when a new buffer went out.
        /// </summary>
        public static bool Publish(CreatureState st, float now)
        {
            try
            {
                if (st == null || st.Retired) return false;
                if (!Runtime.Perceiving) return false;
                if (!st.IsOwner || !st.ViewValid) return false;
                ZDO z = st.Zdo;
                if (z == null) return false;

                bool exempt = st.IsExempt;
                // An exempt creature publishes a header-only payload with zero slots and the
                // brain-off bit set.
                TrackTable tracks = exempt ? null : st.Tracks;
                int count = tracks != null ? tracks.Count : 0;
                // Tracks past the 32nd are dropped from the payload, so remote peers never see
                // more than MaxSlots players.
                if (count > MaxSlots) count = MaxSlots;

                // One pass over the table serves both values. They are captured by value before
                // the scratch encode below.
                float best = 0f;
                VanillaAlertness rung = VanillaAlertness.Unaware;
                if (count > 0)
                {
                    if (tracks.TryGetBest(out int bi))
                        best = tracks.At(bi).Detection;
                    // A NaN or negative best is stored as 0 so the delta test in ShouldPublish
                    // compares real numbers.
                    if (float.IsNaN(best) || best < 0f)
                        best = 0f;
                    rung = tracks.HighestState();
                }

                // For example, 4 tracks need 3 + 4 * 11 = 47 bytes.
                int needed = HeaderBytes + count * SlotBytes;
                byte[] stored = z.GetByteArray(SoMKeys.DigestHash, null);
                // Encoding happens before the dedup check because the heartbeat path compares the
                // encoded bytes with the stored ones.
                Encode(_scratch, tracks, count, rung, exempt);

                if (!ShouldPublish(st, now, count, best, rung, stored, _scratch, needed))
                    return false;

                // ZDO.Set receives a fresh array each time; the shared scratch buffer is never
                // handed out.
                byte[] payload = new byte[needed];
                Buffer.BlockCopy(_scratch, 0, payload, 0, needed);
                z.Set(SoMKeys.DigestHash, payload);
                st.PublishedDetection = best;
                st.PublishedState = rung;
                st.LastPublishTime = now;
                return true;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.Publish", e);
                return false;
            }
        }

        /// <summary>
        /// Decides whether the tick should set the encoded buffer. A missing or mismatched stored
        /// payload, a rung change, or a detection move beyond <see cref="DetectionDelta"/> (rate
        /// limited by <see cref="MinIntervalSeconds"/>) mark it dirty. Otherwise the buffer goes
        /// out only after <see cref="MaxStaleSeconds"/> and only when its bytes changed.
        /// </summary>
        static bool ShouldPublish(CreatureState st, float now, int count, float best,
                                  VanillaAlertness rung, byte[] stored, byte[] encoded, int needed)
        {
            // A creature that never had tracks writes nothing, so untouched creatures add no ZDO
            // key. An exempt one still writes its header, which carries the brain-off bit.
            if (count == 0 && stored == null && !st.IsExempt) return false; // nothing to say, nothing on the wire

            bool fresh = stored != null && stored.Length == needed
                         && stored.Length >= HeaderBytes && stored[0] == LayoutVersion;
            // A missing payload, a size change or a layout version mismatch is written at once,
            // with no rate limit.
            if (!fresh) return true;
            // A negative PublishedDetection means nothing has been published from this state yet.
            if (st.PublishedDetection < 0f) return count > 0;
            if (rung != st.PublishedState) return true;
            if (Mathf.Abs(best - st.PublishedDetection) >= DetectionDelta)
                return now - st.LastPublishTime >= MinIntervalSeconds;
            // Small drift goes out only after 5 s, and only when the quantised bytes actually
            // differ.
            return now - st.LastPublishTime >= MaxStaleSeconds && !SameBytes(stored, encoded, needed);
        }

        static void Encode(byte[] buf, TrackTable tracks, int count, VanillaAlertness rung, bool brainOff)
        {
            buf[0] = LayoutVersion;
            int packed = (int)rung & StateMask;
            if (brainOff) packed |= FlagBrainOff;
            buf[1] = (byte)packed;
            // count is at most MaxSlots (32), so the cast to byte does not wrap.
            buf[2] = (byte)count;

            int o = HeaderBytes;
            for (int i = 0; i < count; i++)
            {
                ref Track tr = ref tracks.At(i);
                // Little-endian, matching ReadInt64, so the layout does not depend on the host's
                // byte order.
                WriteInt64(buf, o, tr.PlayerId);
                o += 8;
                buf[o++] = QuantiseDetection(tr.Detection);
                int flags = (int)tr.State & StateMask;
                if (tr.CanSee) flags |= FlagCanSee;
                if (tr.CanHear) flags |= FlagCanHear;
                if (tr.HadLos) flags |= FlagHadLos;
                if (tr.HasEverSeen) flags |= FlagHasEverSeen;
                buf[o++] = (byte)flags;
                buf[o++] = QuantiseAge(tr.HasEverSeen, tr.TimeSinceSeen);
            }
        }

        static void WriteInt64(byte[] buf, int o, long v)
        {
            buf[o + 0] = (byte)v;
            buf[o + 1] = (byte)(v >> 8);
            buf[o + 2] = (byte)(v >> 16);
            buf[o + 3] = (byte)(v >> 24);
            buf[o + 4] = (byte)(v >> 32);
            buf[o + 5] = (byte)(v >> 40);
            buf[o + 6] = (byte)(v >> 48);
            buf[o + 7] = (byte)(v >> 56);
        }

        static long ReadInt64(byte[] buf, int o)
        {
            return (long)buf[o]
                 | ((long)buf[o + 1] << 8)
                 | ((long)buf[o + 2] << 16)
                 | ((long)buf[o + 3] << 24)
                 | ((long)buf[o + 4] << 32)
                 | ((long)buf[o + 5] << 40)
                 | ((long)buf[o + 6] << 48)
                 | ((long)buf[o + 7] << 56);
        }

        static byte QuantiseDetection(float d)
        {
            if (float.IsNaN(d) || d <= 0f) return 0;
            if (d >= 1f) return 255;
            // +0.5 rounds to nearest rather than truncating, so the round trip is exact at 0 and 255.
            return (byte)(d * 255f + 0.5f);
        }

        static float DequantiseDetection(byte b)
        {
            // Multiplying by the reciprocal avoids a divide; 0..255 maps back onto [0,1].
            return b * (1f / 255f);
        }

        static byte QuantiseAge(bool hasEverSeen, float seconds)
        {
            if (!hasEverSeen) return NeverSeenCode;
            if (float.IsNaN(seconds) || seconds <= 0f) return 0;
            // For example, 3.1 s gives code 12.4, which stores 12 and reads back as 3.0 s.
            float code = seconds / TimeSinceSeenQuantum;
            // Codes at or above 254 are clamped so they never reach the 255 never-seen sentinel.
            if (code >= 254f) return 254;
            return (byte)(code + 0.5f);
        }

        static float DequantiseAge(byte b)
        {
            // 255 means never seen.
            return b == NeverSeenCode ? Track.NeverSeen : b * TimeSinceSeenQuantum;
        }

        static bool SameBytes(byte[] a, byte[] b, int length)
        {
            if (a == null || b == null) return false;
            if (a.Length < length || b.Length < length) return false;
            for (int i = 0; i < length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Reads the reported-interop marker off a peer's ZDO. Returns 2 once the owner has
        /// written it, or 0 when the ZDO carries none.
        ///
        /// Read-only; never writes. Null-safe: returns 0 when the ZDO is missing.
        /// </summary>
        public static int ReadAck(ZDO zdo)
        {
            if (zdo == null) return 0;
            try
            {
                return zdo.GetInt(SoMKeys.AckHash, 0);
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.ReadAck", e);
                return 0;
            }
        }

        /// <summary>Convenience overload that resolves the ZDO from a <see cref="Character"/>.</summary>
        public static int ReadAck(Character c)
        {
            return ReadAck(ZdoOf(c));
        }

        /// <summary>
        /// Returns true when the ZDO carries any of the interop keys
        /// (<see cref="SoMKeys.ExemptHash"/>, <see cref="SoMKeys.ForceAlertHash"/>,
        /// <see cref="SoMKeys.IgnoreLoSHash"/>, <see cref="SoMKeys.SenseRangeMulHash"/>, or
        /// <see cref="SoMKeys.ProfileHash"/>).
        /// </summary>
        public static bool CarriesInteropKeys(ZDO zdo)
        {
            if (zdo == null) return false;
            try
            {
                if (zdo.GetInt(SoMKeys.ExemptHash, out int _)) return true;
                if (zdo.GetInt(SoMKeys.ForceAlertHash, out int _)) return true;
                if (zdo.GetInt(SoMKeys.IgnoreLoSHash, out int _)) return true;
                if (zdo.GetFloat(SoMKeys.SenseRangeMulHash, out float _)) return true;
                if (zdo.GetString(SoMKeys.ProfileHash, out string _)) return true;
                return false;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.CarriesInteropKeys", e);
                return false;
            }
        }

        // ---- Read-only views ---------

        /// <summary>How many slots the ZDO carries. 0 when absent or unreadable.</summary>
        public static int ReadSlotCount(ZDO zdo)
        {
            byte[] d = Payload(zdo, out int count);
            return d != null ? count : 0;
        }

        /// <summary>The creature's headline rung. -1 when absent.</summary>
        public static int ReadHighestState(ZDO zdo)
        {
            byte[] d = Payload(zdo, out _);
            if (d == null) return -1;
            return d[1] & StateMask;
        }

        /// <summary>-1 when absent, 0 when the brain is live, 1 when the creature is exempt.</summary>
        public static int ReadBrainOff(ZDO zdo)
        {
            byte[] d = Payload(zdo, out _);
            if (d == null) return -1;
            return (d[1] & FlagBrainOff) != 0 ? 1 : 0;
        }

        /// <summary>
        /// The owner's verdict on one player, or None when that player is not in the digest.
        /// <para>
        /// Keying is by player id, never by array position.
        /// </para>
        /// </summary>
        public static bool TryReadTrack(ZDO zdo, long playerId, out DigestTrack track)
        {
            track = DigestTrack.None;
            // Player id 0 is treated as no player, so it never matches a slot.
            if (playerId == 0L) return false;
            try
            {
                byte[] d = Payload(zdo, out int count);
                if (d == null) return false;
                for (int i = 0; i < count; i++)
                {
                    int o = HeaderBytes + i * SlotBytes;
                    // Slots are not sorted, so this is a linear scan over at most 32 entries.
                    if (ReadInt64(d, o) != playerId) continue;
                    track = DecodeSlot(d, o);
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.TryReadTrack", e);
                track = DigestTrack.None;
                return false;
            }
        }

        /// <summary>Character overload. Returns None for a null character or one with no valid view.</summary>
        public static bool TryReadTrack(Character c, long playerId, out DigestTrack track)
        {
            return TryReadTrack(ZdoOf(c), playerId, out track);
        }

        /// <summary>Reads the slot at <paramref name="index"/>, for callers that walk them all.</summary>
        public static bool TryReadSlot(ZDO zdo, int index, out DigestTrack track)
        {
            track = DigestTrack.None;
            try
            {
                byte[] d = Payload(zdo, out int count);
                if (d == null) return false;
                // The unsigned compare rejects a negative index and one past count in a single
                // test.
                if ((uint)index >= (uint)count) return false;
                track = DecodeSlot(d, HeaderBytes + index * SlotBytes);
                return true;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.TryReadSlot", e);
                track = DigestTrack.None;
                return false;
            }
        }

        /// <summary>
        /// Reads one player's track from the best available source: the owner's own
        /// in-memory <see cref="CreatureState"/> when locally driven and holding that player,
        /// otherwise the replicated ZDO digest.
        /// </summary>
        public static bool TryResolveTrack(Character c, long playerId, out DigestTrack track)
        {
            track = DigestTrack.None;
            if (playerId == 0L) return false;
            if (c == null) return false;
            try
            {
                // The owner's live float values come first; the digest is 8-bit quantised and may
                // be up to 5 s behind.
                if (Runtime.Perceiving
                    && CreatureRegistry.TryGet(c, out CreatureState st)
                    && st != null
                    && st.Drivable
                    && st.Tracks.TryGet(playerId, out int idx))
                {
                    ref Track tr = ref st.Tracks.At(idx);
                    track.PlayerId = tr.PlayerId;
                    track.Detection = tr.Detection;
                    track.State = tr.State;
                    track.CanSee = tr.CanSee;
                    track.CanHear = tr.CanHear;
                    track.HadLos = tr.HadLos;
                    track.HasEverSeen = tr.HasEverSeen;
                    track.TimeSinceSeen = tr.TimeSinceSeen;
                    track.Valid = true;
                    return true;
                }
                return TryReadTrack(ZdoOf(c), playerId, out track);
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.TryResolveTrack", e);
                track = DigestTrack.None;
                return false;
            }
        }

        /// <summary>
        /// Resolves the headline (detection,state): owner's in-memory state when locally driven,
        /// digest fallback otherwise. Returns false with detection -1 when neither side has anything.
        /// </summary>
        public static bool TryResolveCreature(Character c,
                                              out float detection,
                                              out VanillaAlertness state)
        {
            detection = -1f;
            state = VanillaAlertness.Unaware;
            if (c == null) return false;
            try
            {
                if (Runtime.Perceiving
                    && CreatureRegistry.TryGet(c, out CreatureState st)
                    && st != null
                    && st.Drivable)
                {
                    TrackTable tt = st.Tracks;
                    if (tt.Count == 0)
                    {
                        // Owner's in-memory track set is empty: the creature is unaware of every player.
                        detection = 0f;
                        state = VanillaAlertness.Unaware;
                        return true;
                    }
                    // Unlike Publish, a NaN best is passed through here.
                    detection = tt.TryGetBest(out int idx) ? tt.At(idx).Detection : 0f;
                    state = tt.HighestState();
                    return true;
                }

                byte[] d = Payload(ZdoOf(c), out int n);
                if (d == null) return false;
                state = (VanillaAlertness)(d[1] & StateMask);
                float best = 0f;
                for (int i = 0; i < n; i++)
                {
                    // Offset 8 inside a slot is the detection byte, which follows the 8-byte
                    // player id.
                    int off = HeaderBytes + i * SlotBytes + 8;
                    float v = DequantiseDetection(d[off]);
                    if (v > best) best = v;
                }
                detection = best;
                return true;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.TryResolveCreature", e);
                detection = -1f;
                state = VanillaAlertness.Unaware;
                return false;
            }
        }

        /// <summary>
        /// Validates the header and returns the payload when it is usable, otherwise null.
        /// </summary>
        static byte[] Payload(ZDO zdo, out int count)
        {
            count = 0;
            if (zdo == null) return null;
            try
            {
                byte[] d = zdo.GetByteArray(SoMKeys.DigestHash, null);
                if (d == null || d.Length < HeaderBytes) return null;
                if (d[0] != LayoutVersion) return null;

                // Trust the byte length, not the count byte alone, and clamp both ways: a short
                // buffer must not read past its end.
                int fromCount = d[2];
                // A count byte above 32 cannot come from Encode, so it is clamped.
                if (fromCount > MaxSlots) fromCount = MaxSlots;
                // For example, 40 bytes hold (40 - 3) / 11 = 3 whole slots, so a count byte of 5
                // reads as 3.
                int fromLength = (d.Length - HeaderBytes) / SlotBytes;
                count = fromCount < fromLength ? fromCount : fromLength;
                if (count < 0) count = 0;
                return d;
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.Payload", e);
                count = 0;
                return null;
            }
        }

        static DigestTrack DecodeSlot(byte[] d, int o)
        {
            int flags = d[o + 9];
            DigestTrack t = DigestTrack.None;
            t.PlayerId = ReadInt64(d, o);
            t.Detection = DequantiseDetection(d[o + 8]);
            t.State = (VanillaAlertness)(flags & StateMask);
            t.CanSee = (flags & FlagCanSee) != 0;
            t.CanHear = (flags & FlagCanHear) != 0;
            t.HadLos = (flags & FlagHadLos) != 0;
            t.HasEverSeen = (flags & FlagHasEverSeen) != 0;
            t.TimeSinceSeen = DequantiseAge(d[o + 10]);
            t.Valid = true;
            return t;
        }

        static ZDO ZdoOf(Character c)
        {
            if (c == null) return null;
            try
            {
                ZNetView nv = c.m_nview;
                if (nv == null || !nv.IsValid()) return null;
                return nv.GetZDO();
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.ZdoOf", e);
                return null;
            }
        }

        /// <summary>
        /// One-line description of a creature's replicated digest, for debug output: byte count,
        /// header flags, acknowledgement and the decoded slot list. Never writes, never throws.
        /// </summary>
        public static string Describe(ZDO zdo)
        {
            try
            {
                if (zdo == null) return "digest=nozdo";
                byte[] raw = zdo.GetByteArray(SoMKeys.DigestHash, null);
                if (raw == null) return "digest=absent;ack=" + ReadAck(zdo);

                byte[] d = Payload(zdo, out int count);
                if (d == null)
                    return "digest=malformed;bytes=" + raw.Length + ";ver="
                        + (raw.Length >= 1 ? raw[0].ToString() : "?") + ";ack=" + ReadAck(zdo);

                var sb = new StringBuilder(64 + count * 40);
                sb.Append("digest=ok;ver=").Append(LayoutVersion)
                  .Append(";bytes=").Append(d.Length)
                  .Append(";rows=").Append(count)
                  .Append(";brain=").Append((d[1] & FlagBrainOff) != 0 ? "off" : "on")
                  .Append(";rung=").Append((VanillaAlertness)(d[1] & StateMask))
                  .Append(";ack=").Append(ReadAck(zdo));

                CultureInfo inv = CultureInfo.InvariantCulture;
                for (int i = 0; i < count; i++)
                {
                    DigestTrack t = DecodeSlot(d, HeaderBytes + i * SlotBytes);
                    sb.Append(";[")
                      .Append(t.PlayerId).Append(' ')
                      .Append(t.Detection.ToString("0.00", inv)).Append(' ')
                      .Append(t.State)
                      .Append(t.CanSee ? " see" : "")
                      .Append(t.CanHear ? " hear" : "")
                      .Append(t.HadLos ? " los" : "")
                      .Append(' ')
                      .Append(t.HasEverSeen ? t.TimeSinceSeen.ToString("0.0", inv) + "s" : "never")
                      .Append(']');
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                ReportOnce("TrackDigest.Describe", e);
                return "digest=error";
            }
        }

        /// <summary>
        /// One shot per site, so the same exception thrown again every frame does not bury the
        /// line that says why.
        /// </summary>
        static void ReportOnce(string site, Exception ex)
        {
            // HashSet.Add returns false for a site already logged, so each site logs once per
            // session.
            if (!_reported.Add(site)) return;
            ShadowsOfMidgard.Log?.LogError(
                $"[SoM/Net] {site} threw (further occurrences suppressed). Replicated track state may be "
                + $"stale or absent for remote peers; SoM's own simulation is unaffected: {ex}");
        }

        // One creature encodes into this buffer per publish. Sized for the worst case, so the
        // encode path never allocates; Publish copies out the exact prefix it needs.
        // Scratch only: never read between calls.
        static readonly byte[] _scratch = new byte[MaxBytes];

        static readonly HashSet<string> _reported = new HashSet<string>();
    }
}
