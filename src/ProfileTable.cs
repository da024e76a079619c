/*
 * Keeps a table of named AI profiles. It also gives other plugins a static interop surface for
 * reading creature and per-player track state and for writing override keys onto a creature's ZDO,
 * and it defines those ZDO key names and their hashes. ProfileTable seeds six built-in profiles in
 * its static constructor. Later Register calls may add new names but never replace an existing
 * one, and Get resolves a name to a profile, falling back to the default. SoMInterop reads through
 * Runtime, CreatureRegistry, Directives and TrackDigest, and writes through the key hashes held in
 * SoMKeys; its creature, track, write and describe methods catch exceptions, answer with a fixed
 * fallback and log each failing site once. ProfileTable warnings raised before the plugin logger
 * exists are queued and replayed on the next Register, Get or FlushDeferredLog call.
 */
using System;
using System.Collections.Generic;

namespace ShadowsOfMidgard
{
    public static class ProfileTable
    {
        /// <summary>
        /// Name of the profile stored as _default; Get and TryGet hand that profile back for blank
        /// names.
        /// </summary>
        public const string DefaultName = "default";

        /// <summary>
        /// Keyed by profile name with case-insensitive ordinal comparison, so 'Hunter' and 'hunter'
        /// are one entry. Lookups trim the name before searching, but Register stores the name
        /// exactly as the profile carries it.
        /// </summary>
        private static readonly Dictionary<string, AIProfile> _profiles
            = new Dictionary<string, AIProfile>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names added by the static constructor; Register refuses any name in this set, ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> _builtIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set once by the static constructor and returned by Default and by every fallback in Get.
        /// </summary>
        private static AIProfile _default;

        /// <summary>
        /// A warning held back because ShadowsOfMidgard.Log was null when Warn ran; Error selects
        /// LogError instead of LogWarning on replay.
        /// </summary>
        private struct Deferred
        {
            public bool Error;
            public string Message;
        }

        /// <summary>
        /// Upper bound on queued messages; Warn drops any further message once 16 are waiting.
        /// </summary>
        private const int DeferredCap = 16;

        private static readonly List<Deferred> _deferred = new List<Deferred>(DeferredCap);

        private const int UnknownWarnCap = 32;

        /// <summary>
        /// Distinct unknown names that Get has already warned about, compared case-insensitively on
        /// the untrimmed name as passed in.
        /// </summary>
        private static readonly HashSet<string> _unknownWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Seeds the built-ins with arguments in the order name, visual range, hearing range,
        /// vision cone, detection gain, detection decay, give-up time, then the forceAlert,
        /// ignoreLoS and mistVision flags. For example, hunter multiplies hearing range by 2.4 and
        /// give-up time by 4 and sets forceAlert and ignoreLoS, while mistwalker keeps every
        /// multiplier at 1 and sets only mistVision.
        /// </summary>
        static ProfileTable()
        {
            _default = Add(new AIProfile(DefaultName, 1f, 1f, 1f, 1f, 1f, 1f, false, false, false));
            Add(new AIProfile("sentinel", 1f, 1f, 1f, 1f, 1f, 2.5f, true, false, false));
            Add(new AIProfile("hunter", 1.5f, 2.4f, 3.0f, 1.5f, 0.5f, 4f, true, true, false));
            Add(new AIProfile("ambusher", 0.375f, 1f, 0.5f, 2f, 1f, 0.25f, false, false, false));
            Add(new AIProfile("oblivious", 0.1f, 0.1f, 1f, 1f, 2f, 0.25f, false, false, false));
            Add(new AIProfile("mistwalker", 1f, 1f, 1f, 1f, 1f, 1f, false, false, true));
        }

        /// <summary>
        /// Built-in insertion: it overwrites any entry of the same name without checks and marks
        /// the name built-in. It is called only from the static constructor.
        /// </summary>
        private static AIProfile Add(AIProfile p)
        {
            _profiles[p.Name] = p;
            _builtIn.Add(p.Name);
            return p;
        }

        public static AIProfile Default => _default;

        /// <summary>
        /// Adds a caller-defined profile. Pending deferred messages are flushed first, so they
        /// appear before this call's own output. It returns false with a logged reason for null, a
        /// blank name, a built-in name or a name already taken, so the first registration of a name
        /// always stays.
        /// </summary>
        public static bool Register(AIProfile profile)
        {
            Flush();
            if (profile == null)
            {
                Warn("[SoM][ProfileTable] Register(null) ignored.", true);
                return false;
            }
            if (string.IsNullOrEmpty(profile.Name))
            {
                Warn(
                    "[SoM][ProfileTable] a profile with a blank name was rejected. " +
                    "Profile names are matched against the SoM_Profile ZDO string and cannot be empty.", true);
                return false;
            }
            // Tested before the general duplicate check so that a built-in clash gets its own
            // message; because the set ignores case, 'HUNTER' is refused as well.
            if (_builtIn.Contains(profile.Name))
            {
                Warn(
                    "[SoM][ProfileTable] '" + profile.Name + "' is a built-in profile and cannot be redefined. " +
                    "Register your own name instead - two mods disagreeing about a shared name would make " +
                    "creature behaviour depend on plugin load order.");
                return false;
            }
            if (_profiles.ContainsKey(profile.Name))
            {
                Warn(
                    "[SoM][ProfileTable] '" + profile.Name + "' is already registered; the first registration " +
                    "wins and this one was ignored. Two mods are competing for one profile name.");
                return false;
            }
            // The name is new at this point; it is stored as given, without trimming or
            // lowercasing.
            _profiles[profile.Name] = profile;
            ShadowsOfMidgard.Log?.LogInfo("[SoM][ProfileTable] registered profile '" + profile.Name + "'.");
            return true;
        }

        /// <summary>
        /// Convenience overload that builds the profile from multipliers defaulting to 1 and flags
        /// defaulting to false. On success it returns the new profile. When the profile is rejected
        /// it returns the profile already holding that name, so a caller asking for a built-in or a
        /// taken name gets the existing one; a blank name yields Default.
        /// </summary>
        public static AIProfile Register(
            string name,
            float visualRangeMul = 1f,
            float hearingRangeMul = 1f,
            float visionConeMul = 1f,
            float detectionGainMul = 1f,
            float detectionDecayMul = 1f,
            float giveUpTimeMul = 1f,
            bool forceAlert = false,
            bool ignoreLoS = false,
            bool mistVision = false)
        {
            var profile = new AIProfile(
                name, visualRangeMul, hearingRangeMul, visionConeMul,
                detectionGainMul, detectionDecayMul, giveUpTimeMul,
                forceAlert, ignoreLoS, mistVision);
            return Register(profile) ? profile : (TryGet(profile.Name, out var existing) ? existing : _default);
        }

        /// <summary>
        /// Resolves the name a creature carries to a profile. Null or empty names map to Default
        /// without logging. Other names are trimmed and matched without regard to case, and unknown
        /// names also return Default, with a warning.
        /// </summary>
        public static AIProfile Get(string name)
        {
            Flush();
            if (string.IsNullOrEmpty(name)) return _default;
            if (_profiles.TryGetValue(name.Trim(), out var p)) return p;

            // Add runs only while fewer than 32 names are stored, and it returns false for a name
            // already warned about, so each distinct name logs once. Example: the 32nd new name is
            // added, logs its warning, brings Count to 32 and triggers the summary below. The 33rd
            // fails the Count test and is neither stored nor logged.
            if (_unknownWarned.Count < UnknownWarnCap && _unknownWarned.Add(name))
            {
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM][ProfileTable] a creature names the AI profile '" + name + "', which is not registered. " +
                    "Falling back to 'default'. Known profiles: " + string.Join(", ", Names()) + ". " +
                    "This is reported once per distinct name.");
                if (_unknownWarned.Count == UnknownWarnCap)
                    ShadowsOfMidgard.Log?.LogWarning(
                        $"[SoM][ProfileTable] {UnknownWarnCap} distinct unknown profile names seen; " +
                        "further unknown names will be silently defaulted. Something is writing generated " +
                        "strings into the SoM_Profile key.");
            }
            return _default;
        }

        /// <summary>
        /// Unlike Get, this neither flushes deferred messages nor logs. A blank name sets profile
        /// to Default but still returns false. An unknown name returns false and leaves profile
        /// null, as Dictionary.TryGetValue does.
        /// </summary>
        public static bool TryGet(string name, out AIProfile profile)
        {
            if (string.IsNullOrEmpty(name))
            {
                profile = _default;
                return false;
            }
            return _profiles.TryGetValue(name.Trim(), out profile);
        }

        /// <summary>
        /// Trims and matches without regard to case, like Get, so ' Hunter ' counts as registered.
        /// </summary>
        public static bool IsRegistered(string name)
            => !string.IsNullOrEmpty(name) && _profiles.ContainsKey(name.Trim());

        /// <summary>
        /// Snapshot of every registered name in ordinal order, so uppercase letters sort before
        /// lowercase; names keep the case they were registered with.
        /// </summary>
        public static string[] Names()
        {
            var keys = new string[_profiles.Count];
            _profiles.Keys.CopyTo(keys, 0);
            Array.Sort(keys, StringComparer.Ordinal);
            return keys;
        }

        /// <summary>
        /// Normalised form written by SoMInterop.SetProfile: trimmed and lowercased with the
        /// invariant culture, with null or empty becoming the empty string. Example: '  Hunter '
        /// becomes 'hunter'.
        /// </summary>
        public static string Canonicalise(string name)
            => string.IsNullOrEmpty(name) ? "" : name.Trim().ToLowerInvariant();

        /// <summary>
        /// Logs at once when the logger exists. Otherwise it queues the message for Flush and
        /// silently drops it once DeferredCap entries are waiting.
        /// </summary>
        private static void Warn(string message, bool error = false)
        {
            var log = ShadowsOfMidgard.Log;
            if (log != null)
            {
                if (error) log.LogError(message);
                else log.LogWarning(message);
                return;
            }
            if (_deferred.Count < DeferredCap)
                _deferred.Add(new Deferred { Error = error, Message = message });
        }

        /// <summary>
        /// Public hook for replaying queued ProfileTable messages once the logger is available.
        /// </summary>
        public static void FlushDeferredLog() => Flush();

        /// <summary>
        /// Replays queued messages in arrival order and then empties the queue. While the logger is
        /// still null it does nothing, so the messages wait for a later call.
        /// </summary>
        private static void Flush()
        {
            if (_deferred.Count == 0) return;
            var log = ShadowsOfMidgard.Log;
            if (log == null) return;
            for (int i = 0; i < _deferred.Count; i++)
            {
                var d = _deferred[i];
                if (d.Error) log.LogError(d.Message);
                else log.LogWarning(d.Message);
            }
            _deferred.Clear();
        }
    }

    /// <summary>
    /// Static surface for other plugins: version and state queries, key names, creature and track
    /// reads, and writers for the override keys. Read methods report the fixed unknown constants
    /// below when nothing resolves or a call throws.
    /// </summary>
    public static class SoMInterop
    {
        /// <summary>
        /// Returned by GetContractVersion and mirrored by SoMKeys.ContractVersion.
        /// </summary>
        public const int ContractVersion = 2;
        /// <summary>
        /// Sentinels returned when no data can be resolved. The Tri values turn a bool into three
        /// states, so a caller can tell no from unknown.
        /// </summary>
        public const float DetectionUnknown = -1f;
        public const int AlertnessUnknown = -1;
        public const int TriUnknown = -1;
        public const int TriNo = 0;
        public const int TriYes = 1;
        /// <summary>
        /// Integer alertness levels returned by the creature and track alertness reads.
        /// </summary>
        public const int AlertnessUnaware = 0;
        public const int AlertnessSuspicious = 1;
        public const int AlertnessAlerted = 2;
        public const int AlertnessEngaged = 3;

        /// <summary>
        /// Sites that have already logged through ReportOnce or WarnOnce. Both share this set, so
        /// together they log at most ReportCap distinct sites.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _reported
            = new System.Collections.Generic.HashSet<string>();
        private const int ReportCap = 64;

        public static int GetContractVersion() => ContractVersion;
        public static string GetModVersion() => SoMBuild.Version;
        public static bool IsPresent() => true;
        public static bool IsActive() => Runtime.Active;
        public static bool IsDegraded() => Runtime.Degraded;
        /// <summary>
        /// Empty when not degraded, and also when degraded with a null reason.
        /// </summary>
        public static string GetDegradedReason() => Runtime.Degraded ? (Runtime.DegradedReason ?? "") : "";

        public static string ExemptKey() => SoMKeys.Exempt;
        public static string ForceAlertKey() => SoMKeys.ForceAlert;
        public static string IgnoreLoSKey() => SoMKeys.IgnoreLoS;
        public static string SenseRangeMulKey() => SoMKeys.SenseRangeMul;
        public static string ProfileKey() => SoMKeys.Profile;
        public static string AckKey() => SoMKeys.Ack;
        public static string DigestKey() => SoMKeys.Digest;

        /// <summary>
        /// The same seven key strings Supports accepts before it falls back to profile names;
        /// SoMKeys.Metrics is not among them.
        /// </summary>
        public static string[] SupportedKeys()
        {
            try
            {
                return new[]
                {
                    SoMKeys.Exempt, SoMKeys.ForceAlert, SoMKeys.IgnoreLoS, SoMKeys.SenseRangeMul,
                    SoMKeys.Profile, SoMKeys.Digest, SoMKeys.Ack,
                };
            }
            catch (Exception ex) { ReportOnce("SoMInterop.SupportedKeys", ex); return new string[0]; }
        }

        public static string[] RetiredKeys() => new string[0];

        public static string[] SupportedProfiles()
        {
            // The null check guards the caller-facing contract so this method never returns null.
            try { return ProfileTable.Names() ?? new string[0]; }
            catch (Exception ex) { ReportOnce("SoMInterop.SupportedProfiles", ex); return new string[0]; }
        }

        /// <summary>
        /// Exact, case-sensitive match against the seven key names. Anything else is treated as a
        /// profile name, which IsRegistered trims and matches without regard to case.
        /// </summary>
        public static bool Supports(string keyOrProfile)
        {
            if (string.IsNullOrEmpty(keyOrProfile)) return false;
            try
            {
                if (string.Equals(keyOrProfile, SoMKeys.Exempt, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.ForceAlert, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.IgnoreLoS, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.SenseRangeMul, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.Profile, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.Digest, StringComparison.Ordinal)) return true;
                if (string.Equals(keyOrProfile, SoMKeys.Ack, StringComparison.Ordinal)) return true;
                return ProfileTable.IsRegistered(keyOrProfile);
            }
            catch (Exception ex) { ReportOnce("SoMInterop.Supports", ex); return false; }
        }

        /// <summary>
        /// True only while the runtime is perceiving and the registry holds a non-null, drivable
        /// state for this creature; null, a miss or an exception all give false.
        /// </summary>
        public static bool IsDriving(Character c)
        {
            if (c == null) return false;
            try
            {
                if (!Runtime.Perceiving) return false;
                return CreatureRegistry.TryGet(c, out var state) && state != null && state.Drivable;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.IsDriving", ex); return false; }
        }

        /// <summary>
        /// Reads the Exempt result of the directives resolved at the current Time.time. A null
        /// creature or an exception reports true rather than false.
        /// </summary>
        public static bool IsBrainOff(Character c)
        {
            if (c == null) return true;
            try { return Directives.Resolve(c, UnityEngine.Time.time).Exempt; }
            catch (Exception ex) { ReportOnce("SoMInterop.IsBrainOff", ex); return true; }
        }

        public static int GetAck(Character c)
        {
            if (c == null) return 0;
            try { return TrackDigest.ReadAck(c); }
            catch (Exception ex) { ReportOnce("SoMInterop.GetAck", ex); return 0; }
        }

        /// <summary>
        /// Unlike the Character overload there is no null guard here; a null ZDO goes to ReadAck,
        /// and any exception yields 0.
        /// </summary>
        public static int GetAck(ZDO zdo)
        {
            try { return TrackDigest.ReadAck(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.GetAck(ZDO)", ex); return 0; }
        }

        /// <summary>
        /// True once the ack value is at least 2; a null creature or a failed read gives 0 and
        /// therefore false.
        /// </summary>
        public static bool HasAcknowledged(Character c) => GetAck(c) >= 2;

        /// <summary>
        /// Resolves the creature-wide alert level and returns it as an int, or AlertnessUnknown
        /// when nothing resolves.
        /// </summary>
        public static int GetCreatureAlertness(Character c)
        {
            if (c == null) return AlertnessUnknown;
            try
            {
                return TrackDigest.TryResolveCreature(c, out _, out var alert)
                    ? (int)alert : AlertnessUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetCreatureAlertness", ex); return AlertnessUnknown; }
        }

        /// <summary>
        /// Same resolve as GetCreatureAlertness, keeping the detection output instead.
        /// </summary>
        public static float GetCreatureDetection(Character c)
        {
            if (c == null) return DetectionUnknown;
            try
            {
                return TrackDigest.TryResolveCreature(c, out var det, out _)
                    ? det : DetectionUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetCreatureDetection", ex); return DetectionUnknown; }
        }

        /// <summary>
        /// Returns 0 for a null player or a throwing call; DescribeTrack treats player id 0 as
        /// invalid.
        /// </summary>
        public static long GetPlayerId(Player p)
        {
            if (p == null) return 0L;
            try { return p.GetPlayerID(); }
            catch (Exception ex) { ReportOnce("SoMInterop.GetPlayerId", ex); return 0L; }
        }

        /// <summary>
        /// Reads every field of one creature's track on one player in a single resolve. The outs
        /// are set before the try so a false return always carries the defaults. They are reset in
        /// the catch because an exception may come after some fields were already copied.
        /// </summary>
        public static bool TryGetTrack(
            Character c, long playerId,
            out float detection, out int alertness, out bool canSee, out bool canHear, out float timeSinceSeen)
        {
            detection = 0f; alertness = 0; canSee = false; canHear = false; timeSinceSeen = Track.NeverSeen;
            try
            {
                if (!TrackDigest.TryResolveTrack(c, playerId, out var t)) return false;
                detection = t.Detection;
                alertness = (int)t.State;
                canSee = t.CanSee;
                canHear = t.CanHear;
                timeSinceSeen = t.TimeSinceSeen;
                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("SoMInterop.TryGetTrack", ex);
                detection = 0f; alertness = 0; canSee = false; canHear = false; timeSinceSeen = Track.NeverSeen;
                return false;
            }
        }

        /// <summary>
        /// True when a track for this creature and player resolves; like the other track reads, it
        /// passes a null creature to TrackDigest unchecked.
        /// </summary>
        public static bool IsTracking(Character c, long playerId)
        {
            try { return TrackDigest.TryResolveTrack(c, playerId, out _); }
            catch (Exception ex) { ReportOnce("SoMInterop.IsTracking", ex); return false; }
        }

        public static float GetTrackDetection(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? t.Detection : DetectionUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackDetection", ex); return DetectionUnknown; }
        }

        public static int GetTrackAlertness(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? (int)t.State : AlertnessUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackAlertness", ex); return AlertnessUnknown; }
        }

        /// <summary>
        /// Maps the bool to TriYes or TriNo when the track resolves and to TriUnknown when it does
        /// not, so callers can tell 'cannot see' apart from 'no track'. The two methods below
        /// follow the same scheme.
        /// </summary>
        public static int GetTrackCanSee(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? (t.CanSee ? TriYes : TriNo) : TriUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackCanSee", ex); return TriUnknown; }
        }

        public static int GetTrackCanHear(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? (t.CanHear ? TriYes : TriNo) : TriUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackCanHear", ex); return TriUnknown; }
        }

        public static int GetTrackHadLineOfSight(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? (t.HadLos ? TriYes : TriNo) : TriUnknown;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackHadLineOfSight", ex); return TriUnknown; }
        }

        /// <summary>
        /// A miss returns -1 here, while TryGetTrack reports Track.NeverSeen in the same case.
        /// </summary>
        public static float GetTrackTimeSinceSeen(Character c, long playerId)
        {
            try
            {
                return TrackDigest.TryResolveTrack(c, playerId, out var t) ? t.TimeSinceSeen : -1f;
            }
            catch (Exception ex) { ReportOnce("SoMInterop.GetTrackTimeSinceSeen", ex); return -1f; }
        }

        /// <summary>
        /// Every writer below follows one rule: the value is written whenever the creature has a
        /// ZDO, and the result is true only when this instance owns that ZDO. A false result
        /// therefore means no ZDO, an exception, or a write made on a ZDO owned elsewhere.
        /// </summary>
        public static bool SetExempt(Character c, bool exempt) => SetExempt(ZdoOf(c), exempt);
        /// <summary>
        /// Writing false stores an explicit 0, whereas ClearExempt removes the key altogether.
        /// </summary>
        public static bool SetExempt(ZDO zdo, bool exempt)
            => WriteInt(zdo, SoMKeys.ExemptHash, exempt ? 1 : 0);
        public static bool ClearExempt(Character c) => ClearExempt(ZdoOf(c));
        public static bool ClearExempt(ZDO zdo) => RemoveInt(zdo, SoMKeys.ExemptHash);

        public static bool SetForceAlert(Character c, bool on) => SetForceAlert(ZdoOf(c), on);
        public static bool SetForceAlert(ZDO zdo, bool on)
            => WriteInt(zdo, SoMKeys.ForceAlertHash, on ? 1 : 0);
        public static bool ClearForceAlert(Character c) => ClearForceAlert(ZdoOf(c));
        public static bool ClearForceAlert(ZDO zdo) => RemoveInt(zdo, SoMKeys.ForceAlertHash);

        public static bool SetIgnoreLoS(Character c, bool on) => SetIgnoreLoS(ZdoOf(c), on);
        public static bool SetIgnoreLoS(ZDO zdo, bool on)
            => WriteInt(zdo, SoMKeys.IgnoreLoSHash, on ? 1 : 0);
        public static bool ClearIgnoreLoS(Character c) => ClearIgnoreLoS(ZdoOf(c));
        public static bool ClearIgnoreLoS(ZDO zdo) => RemoveInt(zdo, SoMKeys.IgnoreLoSHash);

        public static bool SetSenseRangeMul(Character c, float mul) => SetSenseRangeMul(ZdoOf(c), mul);
        /// <summary>
        /// The finite check runs before the null check, so a NaN or infinite value warns even when
        /// there is no ZDO. Finite values are stored as given.
        /// </summary>
        public static bool SetSenseRangeMul(ZDO zdo, float mul)
        {
            if (float.IsNaN(mul) || float.IsInfinity(mul))
            {
                WarnOnce("SoMInterop.SetSenseRangeMul.nonfinite",
                    "[SoM/Interop] a mod tried to write a non-finite value into SoM_SenseRangeMul. " +
                    "Refused - a NaN multiplier survives clamping and silently makes every distance " +
                    "comparison false. Write a finite value; the read side clamps it to [0.1, 10].");
                return false;
            }
            if (zdo == null) return false;
            try { zdo.Set(SoMKeys.SenseRangeMulHash, mul); return IsOwner(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.SetSenseRangeMul", ex); return false; }
        }
        public static bool ClearSenseRangeMul(Character c) => ClearSenseRangeMul(ZdoOf(c));
        public static bool ClearSenseRangeMul(ZDO zdo)
        {
            if (zdo == null) return false;
            try { zdo.RemoveFloat(SoMKeys.SenseRangeMulHash); return IsOwner(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.ClearSenseRangeMul", ex); return false; }
        }

        public static bool SetProfile(Character c, string profileName) => SetProfile(ZdoOf(c), profileName);
        /// <summary>
        /// Stores the canonical form, so '  Hunter ' is written as 'hunter'. A null or empty name
        /// writes the empty string, the same value ClearProfile writes. An unregistered name is
        /// still written; only the warning depends on registration, logged once per canonical name
        /// within the shared site cap.
        /// </summary>
        public static bool SetProfile(ZDO zdo, string profileName)
        {
            if (zdo == null) return false;
            try
            {
                var canon = ProfileTable.Canonicalise(profileName);
                if (canon.Length > 0 && !ProfileTable.IsRegistered(canon))
                    WarnOnce("SoMInterop.SetProfile." + canon,
                        "[SoM/Interop] a mod set SoM_Profile = '" + canon + "', which is not registered in " +
                        "this build. The write was kept - another plugin may register it later and load " +
                        "order is not knowable - but if nothing does, the creature falls back to the default " +
                        "archetype and keeps whatever the explicit keys said. Known profiles: " +
                        string.Join(", ", ProfileTable.Names()) + ".");
                zdo.Set(SoMKeys.ProfileHash, canon);
                return IsOwner(zdo);
            }
            catch (Exception ex) { ReportOnce("SoMInterop.SetProfile", ex); return false; }
        }
        public static bool ClearProfile(Character c) => ClearProfile(ZdoOf(c));
        /// <summary>
        /// Clears by writing the empty string rather than removing the key; ProfileTable.Get maps
        /// an empty name to Default.
        /// </summary>
        public static bool ClearProfile(ZDO zdo)
        {
            if (zdo == null) return false;
            try { zdo.Set(SoMKeys.ProfileHash, ""); return IsOwner(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.ClearProfile", ex); return false; }
        }

        /// <summary>
        /// Builds a semicolon-separated key=value summary for one creature, then appends the
        /// Directives and TrackDigest descriptions. The track count comes from the live state while
        /// driving, and otherwise from the digest slot count on the ZDO. Numbers use the invariant
        /// culture so decimal separators do not follow the user's locale.
        /// </summary>
        public static string Describe(Character c)
        {
            if (c == null) return "mod=" + GetModVersion() + ";creature=null";
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                bool driving = IsDriving(c);
                // alert and det print 'n/a' when this resolve fails.
                bool known = TrackDigest.TryResolveCreature(c, out var det, out var alert);
                int trackCount;
                if (driving && CreatureRegistry.TryGet(c, out var state) && state != null && state.Tracks != null)
                    trackCount = state.Tracks.Count;
                else
                    trackCount = TrackDigest.ReadSlotCount(ZdoOf(c));
                return
                    "mod=" + GetModVersion() +
                    ";active=" + (Runtime.Active ? "1" : "0") +
                    ";degraded=" + (Runtime.Degraded ? "1" : "0") +
                    ";driving=" + (driving ? "1" : "0") +
                    ";tracks=" + trackCount.ToString(inv) +
                    ";alert=" + (known ? ((int)alert).ToString(inv) : "n/a") +
                    ";det=" + (known ? det.ToString("0.00", inv) : "n/a") +
                    ";" + Directives.Describe(c) +
                    ";" + TrackDigest.Describe(ZdoOf(c));
            }
            catch (Exception ex) { ReportOnce("SoMInterop.Describe", ex); return "mod=" + GetModVersion() + ";error=1"; }
        }

        /// <summary>
        /// Same key=value format for one creature and player. The null-creature and zero-id cases
        /// are answered before any lookup. src reads 'live' when the driving creature's own track
        /// list contains the player and 'digest' otherwise. age prints 'never' when the track has
        /// never seen the player.
        /// </summary>
        public static string DescribeTrack(Character c, long playerId)
        {
            try
            {
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                if (c == null) return "player=" + playerId.ToString(inv) + ";src=none;creature=null";
                if (playerId == 0L) return "player=0;src=none;reason=invalid_player_id";
                if (!TrackDigest.TryResolveTrack(c, playerId, out var t))
                    return "player=" + playerId.ToString(inv) + ";src=none";
                bool live = IsDriving(c) && CreatureRegistry.TryGet(c, out var state) && state != null
                    && state.Tracks != null && state.Tracks.TryGet(playerId, out _);
                return
                    "player=" + playerId.ToString(inv) +
                    ";src=" + (live ? "live" : "digest") +
                    ";det=" + t.Detection.ToString("0.00", inv) +
                    ";alert=" + ((int)t.State).ToString(inv) +
                    ";see=" + (t.CanSee ? "1" : "0") +
                    ";hear=" + (t.CanHear ? "1" : "0") +
                    ";los=" + (t.HadLos ? "1" : "0") +
                    ";seen=" + (t.HasEverSeen ? "1" : "0") +
                    ";age=" + (t.HasEverSeen ? t.TimeSinceSeen.ToString("0.00", inv) : "never");
            }
            catch (Exception ex) { ReportOnce("SoMInterop.DescribeTrack", ex); return "player=" + playerId.ToString() + ";src=none;error=1"; }
        }

        public static string DescribeTrack(Character c, Player p) => DescribeTrack(c, GetPlayerId(p));

        /// <summary>
        /// One-line status for logs. capabilities shows working over total capabilities; for
        /// example, 10 probed with 2 failures prints 8/10. Before VanillaBind has probed it prints
        /// 'unprobed'.
        /// </summary>
        public static string Report()
        {
            try
            {
                return
                    "[SoM] Shadows of Midgard v" + GetModVersion() +
                    " contract=" + ContractVersion +
                    " active=" + (Runtime.Active ? "1" : "0") +
                    " degraded=" + (Runtime.Degraded ? "1" : "0") +
                    (Runtime.Degraded ? " (" + GetDegradedReason() + ")" : "") +
                    " creatures=" + CreatureRegistry.Count +
                    " players=" + PlayerRegistry.Count +
                    " capabilities=" +
                    (VanillaBind.Probed
                        ? (VanillaBind.Capabilities.Count - VanillaBind.FailureCount) + "/" + VanillaBind.Capabilities.Count
                        : "unprobed") +
                    " profiles=" + string.Join(",", SupportedProfiles());
            }
            catch (Exception ex) { ReportOnce("SoMInterop.Report", ex); return "[SoM] report unavailable"; }
        }

        /// <summary>
        /// Returns null when the creature has no network view or the view is not valid, which makes
        /// every setter return false without writing.
        /// </summary>
        private static ZDO ZdoOf(Character c)
        {
            if (c == null) return null;
            try
            {
                var view = c.m_nview;
                if (view == null || !view.IsValid()) return null;
                return view.GetZDO();
            }
            catch (Exception ex) { ReportOnce("SoMInterop.ZdoOf", ex); return null; }
        }

        private static bool IsOwner(ZDO zdo)
        {
            try { return zdo != null && zdo.IsOwner(); }
            catch (Exception ex) { ReportOnce("SoMInterop.IsOwner", ex); return false; }
        }

        /// <summary>
        /// Shared body of the int setters: write first, then report ownership.
        /// </summary>
        private static bool WriteInt(ZDO zdo, int hash, int value)
        {
            if (zdo == null) return false;
            try { zdo.Set(hash, value, false); return IsOwner(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.WriteInt", ex); return false; }
        }

        private static bool RemoveInt(ZDO zdo, int hash)
        {
            if (zdo == null) return false;
            try { zdo.RemoveInt(hash); return IsOwner(zdo); }
            catch (Exception ex) { ReportOnce("SoMInterop.RemoveInt", ex); return false; }
        }

        /// <summary>
        /// True the first time a site is seen, provided fewer than 64 sites are recorded. After
        /// that every site, new or old, gets false.
        /// </summary>
        private static bool FirstTime(string site)
        {
            if (_reported.Count >= ReportCap) return false;
            return _reported.Add(site);
        }

        /// <summary>
        /// Logs the exception under its site name once; the calling method returns its own fallback
        /// value either way.
        /// </summary>
        private static void ReportOnce(string site, Exception ex)
        {
            if (!FirstTime(site)) return;
            ShadowsOfMidgard.Log?.LogError(
                "[SoM/Interop] " + site + " threw and answered with its documented 'no opinion' value " +
                "(further occurrences suppressed). A sibling mod may be receiving defaults from SoM's " +
                $"public contract surface: {ex}");
        }

        /// <summary>
        /// Shares the site set and cap with ReportOnce, so warnings and exceptions compete for the
        /// same 64 slots.
        /// </summary>
        private static void WarnOnce(string site, string message)
        {
            if (!FirstTime(site)) return;
            ShadowsOfMidgard.Log?.LogWarning(message + " (reported once)");
        }
    }

    /// <summary>
    /// ZDO key names and their hashes; the ZDO reads and writes in SoMInterop address fields by
    /// these ints, not by the strings.
    /// </summary>
    public static class SoMKeys
    {
        public const string Exempt = "SoMStealthExempt";
        public const string ForceAlert = "SoM_ForceAlert";
        public const string IgnoreLoS = "SoM_IgnoreLoS";
        public const string SenseRangeMul = "SoM_SenseRangeMul";
        public const string Profile = "SoM_Profile";
        public const string Digest = "SoM_Digest";
        public const string Ack = "SoM_Ack";
        /// <summary>
        /// Hashed and collision-checked with the others, though SupportedKeys and Supports do not
        /// list it.
        /// </summary>
        public const string Metrics = "SoM_Metrics";

        public const int ContractVersion = SoMInterop.ContractVersion;

        /// <summary>
        /// Computed once at type initialisation with StringExtensionMethods.GetStableHashCode from
        /// the key strings above.
        /// </summary>
        public static readonly int ExemptHash = StringExtensionMethods.GetStableHashCode(Exempt);
        public static readonly int ForceAlertHash = StringExtensionMethods.GetStableHashCode(ForceAlert);
        public static readonly int IgnoreLoSHash = StringExtensionMethods.GetStableHashCode(IgnoreLoS);
        public static readonly int SenseRangeMulHash = StringExtensionMethods.GetStableHashCode(SenseRangeMul);
        public static readonly int ProfileHash = StringExtensionMethods.GetStableHashCode(Profile);
        public static readonly int DigestHash = StringExtensionMethods.GetStableHashCode(Digest);
        public static readonly int AckHash = StringExtensionMethods.GetStableHashCode(Ack);
        public static readonly int MetricsHash = StringExtensionMethods.GetStableHashCode(Metrics);

        /// <summary>
        /// Set before the check's try block, so the check runs at most once per process even if it
        /// throws.
        /// </summary>
        private static bool _collisionChecked;

        /// <summary>
        /// Compares the SoM key hashes with each other and with the game's ZDOVars hashes, logging
        /// each clash as an error.
        /// </summary>
        public static void AssertNoVanillaCollision()
        {
            if (_collisionChecked) return;
            _collisionChecked = true;
            try
            {
                // Maps each SoM hash to its key name; two keys with the same hash would make this
                // initializer throw, which ends in the catch's warning.
                var mine = new System.Collections.Generic.Dictionary<int, string>
                {
                    { ExemptHash, Exempt }, { ForceAlertHash, ForceAlert }, { IgnoreLoSHash, IgnoreLoS },
                    { SenseRangeMulHash, SenseRangeMul }, { ProfileHash, Profile }, { DigestHash, Digest },
                    { AckHash, Ack }, { MetricsHash, Metrics },
                };
                var seen = new System.Collections.Generic.Dictionary<int, string>();
                foreach (var kv in mine)
                {
                    if (seen.TryGetValue(kv.Key, out var prior))
                        ShadowsOfMidgard.Log?.LogError(
                            $"[SoMKeys] KEY COLLISION between SoM's own keys '{prior}' and '{kv.Value}' " +
                            $"(hash {kv.Key}). One will overwrite the other on every ZDO.");
                    else
                        seen[kv.Key] = kv.Value;
                }

                var vanilla = new System.Collections.Generic.Dictionary<int, string>();
                // Collects every public static int field of ZDOVars whose name starts with 's_',
                // mapping its value to the field name; static fields are read through reflection
                // with a null instance.
                foreach (var f in typeof(ZDOVars).GetFields(
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
                {
                    if (f.FieldType != typeof(int) || !f.Name.StartsWith("s_")) continue;
                    if (f.GetValue(null) is int h) vanilla[h] = f.Name;
                }

                int hits = 0;
                foreach (var kv in mine)
                {
                    if (vanilla.TryGetValue(kv.Key, out var theirs))
                    {
                        hits++;
                        ShadowsOfMidgard.Log?.LogError(
                            $"[SoMKeys] KEY COLLISION: SoM key '{kv.Value}' hashes to {kv.Key}, the same as " +
                            $"vanilla ZDOVars.{theirs}. SoM and the base game are now reading and writing the " +
                            "same ZDO field. Rename the SoM key.");
                    }
                }
                // The summary is logged only when no vanilla clash was found.
                if (hits == 0)
                    ShadowsOfMidgard.Log?.LogInfo(
                        $"[SoMKeys] {mine.Count} keys checked against {vanilla.Count} vanilla ZDOVars keys - " +
                        $"no collisions. Contract v{ContractVersion}.");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, not the full exception.
                ShadowsOfMidgard.Log?.LogWarning("[SoMKeys] Could not run the key collision check: " + ex.Message);
            }
        }
    }
}
