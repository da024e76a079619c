/*
 * Defines immutable perception profiles and the static registry that creatures look them up in by
 * name. An AIProfile canonicalises its name and clamps every multiplier into [0.1, 10] when it is
 * built. ProfileTable's static constructor installs six locked built-ins, with "default" as the
 * identity fallback, and other mods add names through Register, which never replaces an existing
 * entry. Get and TryGet map ZDO strings to profiles, case-insensitively and trimmed, defaulting on
 * anything unknown. Log lines raised before the BepInEx logger exists are buffered and written out
 * by a later Register, Get or FlushDeferredLog.
 */
using System;
using System.Collections.Generic;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// A named, reusable bundle of multipliers and capability flags that every consumer reads
    /// through <see cref="Directives"/>.
    /// </summary>
    public sealed class AIProfile
    {
        /// <summary>
        /// Always canonical (trimmed, lowercase); a null or blank input gives "", which Register
        /// rejects.
        /// </summary>
        public readonly string Name;

        public readonly float VisualRangeMul;
        public readonly float HearingRangeMul;
        public readonly float VisionConeMul;
        public readonly float DetectionGainMul;
        public readonly float DetectionDecayMul;

        /// <summary>Scales the give-up time.</summary>
        public readonly float GiveUpTimeMul;

        public readonly bool ForceAlert;
        public readonly bool IgnoreLoS;
        public readonly bool MistVision;

        public AIProfile(string name,
            float visualRangeMul = 1.0f,
            float hearingRangeMul = 1.0f,
            float visionConeMul = 1.0f,
            float detectionGainMul = 1.0f,
            float detectionDecayMul = 1.0f,
            float giveUpTimeMul = 1.0f,
            bool forceAlert = false,
            bool ignoreLoS = false,
            bool mistVision = false)
        {
            // Canonicalise is a static pure function, so it can be called here even while
            // ProfileTable's static constructor is building the built-ins.
            Name = ProfileTable.Canonicalise(name);
            VisualRangeMul = Sanitize(visualRangeMul);
            HearingRangeMul = Sanitize(hearingRangeMul);
            VisionConeMul = Sanitize(visionConeMul);
            DetectionGainMul = Sanitize(detectionGainMul);
            DetectionDecayMul = Sanitize(detectionDecayMul);
            GiveUpTimeMul = Sanitize(giveUpTimeMul);
            ForceAlert = forceAlert;
            IgnoreLoS = ignoreLoS;
            MistVision = mistVision;
        }

        /// <summary>
        /// NaN, infinity, zero or negative become 1; other values are clamped to [0.1, 10], so 0.05
        /// becomes 0.1 and 12 becomes 10. The hunter's 0.5 decay and the oblivious profile's 0.1
        /// ranges pass unchanged.
        /// </summary>
        private static float Sanitize(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
            {
                return 1.0f;
            }
            if (v <= 0.0f)
            {
                return 1.0f;
            }
            if (v < 0.1f)
            {
                return 0.1f;
            }
            if (v > 10.0f)
            {
                return 10.0f;
            }
            return v;
        }
    }

    /// <summary>
    /// The profile registry. Built-ins cover a first concrete set; other mods extend it with
    /// <see cref="Register(AIProfile)"/>. The SoM_Profile ZDO string resolves through this table.
    /// </summary>
    public static class ProfileTable
    {
        /// <summary>The name every unresolved lookup falls back to (null, empty, unknown or torn).</summary>
        public const string DefaultName = "default";

        // Keyed on the canonical lowercase name.
        private static readonly Dictionary<string, AIProfile> _profiles;

        // Which names are locked.
        private static readonly HashSet<string> _builtIn;

        // Assigned in the static ctor.
        private static AIProfile _default;

        /// <summary>Deferred log lines before the logger exists are capped.</summary>
        private const int DeferredCap = 16;

        /// <summary>
        /// Buffered messages in arrival order; anything beyond DeferredCap is dropped.
        /// </summary>
        private static readonly List<Deferred> _deferred;

        private struct Deferred
        {
            public bool Error;
            public string Message;
        }

        /// <summary>
        /// Set once in the static constructor and never replaced, because Register refuses the
        /// built-in "default" name.
        /// </summary>
        public static AIProfile Default
        {
            get { return _default; }
        }

        static ProfileTable()
        {
            // All collections are built before the first Add, since Add writes to _profiles and
            // _builtIn. The case-insensitive comparers make lookups of "Hunter" and "hunter" hit
            // the same entry.
            _profiles = new Dictionary<string, AIProfile>(StringComparer.OrdinalIgnoreCase);
            _builtIn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _deferred = new List<Deferred>(DeferredCap);
            _unknownWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // "default" is the IDENTITY profile: every multiplier 1.0 and every capability flag off,
            // so a creature explicitly carrying it behaves exactly as one with no profile at all.
            _default = Add(new AIProfile(DefaultName,
                visualRangeMul: 1.0f,
                hearingRangeMul: 1.0f,
                visionConeMul: 1.0f,
                detectionGainMul: 1.0f,
                detectionDecayMul: 1.0f,
                giveUpTimeMul: 1.0f));

            // Always alert and slower to give up.
            Add(new AIProfile("sentinel",
                giveUpTimeMul: 2.5f, forceAlert: true));

            // Long sight and hearing, a wide cone, fast detection that decays slowly, a long give-up; always alert and ignores line of sight.
            Add(new AIProfile("hunter",
                visualRangeMul: 1.5f, hearingRangeMul: 2.4f, visionConeMul: 3.0f,
                detectionGainMul: 1.5f, detectionDecayMul: 0.5f, giveUpTimeMul: 4.0f,
                forceAlert: true, ignoreLoS: true));

            // Short sight and a half-width cone, but a fast detection build-up and a short give-up.
            Add(new AIProfile("ambusher",
                visualRangeMul: 0.375f, visionConeMul: 0.5f,
                detectionGainMul: 2.0f, giveUpTimeMul: 0.25f));

            // Barely sees or hears, forgets quickly and gives up early.
            Add(new AIProfile("oblivious",
                visualRangeMul: 0.1f, hearingRangeMul: 0.1f,
                detectionDecayMul: 2.0f, giveUpTimeMul: 0.25f));

            // Ordinary perception plus mist vision.
            Add(new AIProfile("mistwalker", mistVision: true));
        }

        /// <summary>
        /// Called only from the static constructor. It overwrites without checks and marks the name
        /// as built-in, which is what makes Register refuse these names later.
        /// </summary>
        private static AIProfile Add(AIProfile p)
        {
            _profiles[p.Name] = p;
            _builtIn.Add(p.Name);
            return p;
        }

        /// <summary>
        /// Register a mod-defined profile. Built-ins are locked and an existing name is never
        /// replaced either - two mods disagreeing about a shared name would otherwise decide the
        /// winner by plugin load order.
        /// </summary>
        public static bool Register(AIProfile profile)
        {
            // Drain any deferred lines first.
            Flush();
            // Checks run in the order null, blank name, built-in, already registered. The first
            // one that fails logs and returns false, leaving the table unchanged.
            if (profile == null)
            {
                Warn("[SoM][ProfileTable] Register(null) ignored.", error: true);
                return false;
            }
            if (string.IsNullOrEmpty(profile.Name))
            {
                Warn("[SoM][ProfileTable] a profile with a blank name was rejected. " +
                     "Profile names are matched against the SoM_Profile ZDO string and cannot be empty.", error: true);
                return false;
            }
            if (_builtIn.Contains(profile.Name))
            {
                Warn("[SoM][ProfileTable] '" + profile.Name + "' is a built-in profile and cannot be redefined. " +
                     "Register your own name instead - two mods disagreeing about a shared name would make " +
                     "creature behaviour depend on plugin load order.");
                return false;
            }
            if (_profiles.ContainsKey(profile.Name))
            {
                Warn("[SoM][ProfileTable] '" + profile.Name + "' is already registered; the first registration wins and this " +
                     "one was ignored. Two mods are competing for one profile name.");
                return false;
            }

            // The success line goes straight to the logger and is skipped, not buffered, when the
            // logger does not exist yet.
            _profiles[profile.Name] = profile;
            ShadowsOfMidgard.Log?.LogInfo(
                "[SoM][ProfileTable] registered profile '" + profile.Name + "'.");
            return true;
        }

        /// <summary>Convenience over <see cref="Register(AIProfile)"/>: build and register in one call,
        /// returning the winning instance (the new one, or the already-registered one on a refusal - a
        /// built-in name never resolves to the modder's values).</summary>
        public static AIProfile Register(string name,
            float visualRangeMul = 1.0f,
            float hearingRangeMul = 1.0f,
            float visionConeMul = 1.0f,
            float detectionGainMul = 1.0f,
            float detectionDecayMul = 1.0f,
            float giveUpTimeMul = 1.0f,
            bool forceAlert = false,
            bool ignoreLoS = false,
            bool mistVision = false)
        {
            // The constructor canonicalises and clamps, so the name checked is p.Name. Registering
            // "Sentinel" becomes "sentinel", is refused as built-in, and returns the built-in
            // sentinel; a blank name is refused and falls through TryGet to Default.
            AIProfile p = new AIProfile(name, visualRangeMul, hearingRangeMul, visionConeMul,
                detectionGainMul, detectionDecayMul, giveUpTimeMul, forceAlert, ignoreLoS, mistVision);
            if (Register(p))
            {
                return p;
            }
            AIProfile existing;
            return TryGet(p.Name, out existing) ? existing : Default;
        }

        /// <summary>
        /// Resolve a profile name to its instance. Null, empty, unknown and torn names all resolve to
        /// <see cref="Default"/>, never throwing.
        /// Unknown NON-empty names are reported once each (capped count): a typo must be visible,
        /// but the steady state must not flood the log. Empty / null names stay silent.
        /// </summary>
        public static AIProfile Get(string name)
        {
            // Drain deferred lines as soon as the logger is reachable.
            Flush();
            // Null and empty names return the default silently. A whitespace-only name is trimmed
            // to empty, misses the table and is reported as unknown.
            if (string.IsNullOrEmpty(name))
            {
                return _default;
            }
            AIProfile found;
            // Trimmed and case-insensitive, so " Hunter " finds the hunter profile.
            if (_profiles.TryGetValue(name.Trim(), out found))
            {
                return found;
            }
            // The count check comes first, so a full set stops growing. Add returns false for a
            // name already warned, matched case-insensitively but untrimmed. The 32nd distinct
            // name also triggers the one-time cap notice, after which unknown names default
            // silently.
            if (_unknownWarned.Count < UnknownWarnCap && _unknownWarned.Add(name))
            {
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM][ProfileTable] a creature names the AI profile '" + name + "', which is not registered. " +
                    "Falling back to '" + DefaultName + "'. Known profiles: " + string.Join(", ", Names()) + ". " +
                    "This is reported once per distinct name.");
                if (_unknownWarned.Count == UnknownWarnCap)
                {
                    ShadowsOfMidgard.Log?.LogWarning(
                        $"[SoM][ProfileTable] {UnknownWarnCap} distinct unknown profile names seen; " +
                        "further unknown names will be silently defaulted. Something is writing generated strings into the SoM_Profile key.");
                }
            }
            return _default;
        }

        /// <summary>True when <paramref name="name"/> resolved to a registered profile (as opposed to
        /// quietly falling back).</summary>
        public static bool TryGet(string name, out AIProfile profile)
        {
            // Unlike Get, an unknown name leaves profile null, since TryGetValue writes default on
            // a miss; only the empty case fills in the default profile.
            if (string.IsNullOrEmpty(name))
            {
                profile = _default;
                return false;
            }
            return _profiles.TryGetValue(name.Trim(), out profile);
        }

        public static bool IsRegistered(string name)
        {
            // Matches the way Get looks names up: trimmed and case-insensitive.
            return !string.IsNullOrEmpty(name) && _profiles.ContainsKey(name.Trim());
        }

        /// <summary>
        /// Every registered profile name, sorted ordinally.
        /// </summary>
        public static string[] Names()
        {
            // Keys are the canonical lowercase names, so the ordinal sort gives plain alphabetical
            // order for ASCII names.
            string[] names = new string[_profiles.Count];
            _profiles.Keys.CopyTo(names, 0);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>Normalise a profile name to its map key (trim + lowercase), so `.Name` and
        /// the Describe label are independent of input case. Idempotent.</summary>
        public static string Canonicalise(string name)
        {
            // Null maps to the empty string rather than throwing.
            return string.IsNullOrEmpty(name) ? "" : name.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Route a registration-path message to the BepInEx logger, or buffer it (capped)
        /// until one exists.
        /// </summary>
        private static void Warn(string message, bool error = false)
        {

            // Without a logger, the message is kept with its severity so Flush can replay it at
            // the same level.
            var log = ShadowsOfMidgard.Log;
            if (log != null)
            {
                if (error)
                {
                    log.LogError(message);
                }
                else
                {
                    log.LogWarning(message);
                }
                return;
            }
            // Once 16 lines are buffered, further messages are discarded without notice.
            if (_deferred.Count < DeferredCap)
            {
                _deferred.Add(new Deferred { Error = error, Message = message });
            }
        }

        /// <summary>Writes out any buffered log lines once the logger exists; the buffer is
        /// cleared afterwards.</summary>
        public static void FlushDeferredLog()
        {
            // Lets a caller drain the buffer as soon as the logger is set up, without waiting for
            // a Register or Get.
            Flush();
        }

        private static void Flush()
        {
            // Returns early and keeps the buffer while the logger is still missing, so the lines
            // wait for a later call.
            if (_deferred.Count == 0)
            {
                return;
            }
            var log = ShadowsOfMidgard.Log;
            if (log == null)
            {
                return;
            }
            for (int i = 0; i < _deferred.Count; i++)
            {
                Deferred d = _deferred[i];
                if (d.Error)
                {
                    log.LogError(d.Message);
                }
                else
                {
                    log.LogWarning(d.Message);
                }
            }
            // Cleared only after every line has been written, so each buffered line is emitted
            // once.
            _deferred.Clear();
        }

        /// <summary>
        /// Caps how many distinct unknown names Get will warn about.
        /// </summary>
        private const int UnknownWarnCap = 32;

        // Distinct unknown names already reported; capped so junk strings can only ever cost UnknownWarnCap log lines.
        private static readonly HashSet<string> _unknownWarned;
    }
}
