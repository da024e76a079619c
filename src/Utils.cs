/*
 * Supplies shared helpers for weather, lighting, line-of-sight raycasts and throttled debug
 * logging. EnvironmentUtils reads render settings directly and derives rain, snow and mist flags
 * from the current environment's name, recomputing them only when that environment changes.
 * RaycastUtils picks a point on a target character and casts a ray against the view-blocking layer
 * mask to decide whether the view is clear. StealthDebugger gates every log line on config
 * switches and on a per-object, per-slot throttle table. That table logs at once when a reported
 * state changes, otherwise at most once per configured interval, and prunes stale entries
 * periodically.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard;

public static class EnvironmentUtils
{
    private const int FLAG_RAIN = 1 << 0;
    private const int FLAG_SNOW = 1 << 1;
    private const int FLAG_MIST = 1 << 2;

    /// <summary>
    /// Last environment object and name seen by Refresh; together they let the flags be recomputed
    /// only when the environment really changes.
    /// </summary>
    private static EnvSetup _cachedEnv;
    private static string _cachedName;
    /// <summary>
    /// Bit set built by Classify from FLAG_RAIN, FLAG_SNOW and FLAG_MIST. It starts at 0, so every
    /// query reads false until an environment name matches.
    /// </summary>
    private static int _flags = 0;

    /// <summary>
    /// Fog density clamped into 0..1, so callers can treat it as a fraction.
    /// </summary>
    public static float GetFogDensity() => Mathf.Clamp01(RenderSettings.fogDensity);

    public static bool IsRaining()
    {
        Refresh();
        return (_flags & FLAG_RAIN) != 0;
    }

    public static bool IsSnowing()
    {
        Refresh();
        return (_flags & FLAG_SNOW) != 0;
    }

    public static bool IsMisty()
    {
        Refresh();
        return (_flags & FLAG_MIST) != 0;
    }

    /// <summary>
    /// Ambient intensity clamped into 0..2; values above 1 pass through up to 2.
    /// </summary>
    public static float GetAmbientLight() => Mathf.Clamp(RenderSettings.ambientIntensity, 0f, 2f);

    /// <summary>
    /// Compares by reference first and then by name. A new environment object with the same name
    /// keeps the old flags. A missing EnvMan gives a null environment and a null name, which yields
    /// flags of 0 once that change is seen.
    /// </summary>
    private static void Refresh()
    {
        EnvSetup env = EnvMan.instance?.GetCurrentEnvironment();
        if (env == _cachedEnv)
            return;
        _cachedEnv = env;

        var name = env?.m_name;
        if (name == _cachedName)
            return;
        _cachedName = name;

        _flags = Classify(name);
    }

    /// <summary>
    /// Matches substrings case-insensitively, so one name can set several bits. A name containing
    /// both "Snow" and "mist" yields 2 | 4 = 6, and null or empty names yield 0.
    /// </summary>
    private static int Classify(string name)
    {
        if (string.IsNullOrEmpty(name))
            return 0;

        int flags = 0;
        if (name.IndexOf("rain", StringComparison.OrdinalIgnoreCase) >= 0) flags |= FLAG_RAIN;
        if (name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) flags |= FLAG_SNOW;
        if (name.IndexOf("mist", StringComparison.OrdinalIgnoreCase) >= 0) flags |= FLAG_MIST;

        return flags;
    }
}

public static class RaycastUtils
{
    /// <summary>
    /// Below this length the two points count as the same spot and no ray is cast.
    /// </summary>
    private const float MIN_CAST_LENGTH = 0.0001f;

    /// <summary>
    /// Returns true when no collider on the view-block mask lies between the points. Dividing by
    /// length normalizes the direction, which is why near-zero lengths return clear before the
    /// division.
    /// </summary>
    public static bool HasLineOfSight(Vector3 from, Vector3 to)
    {
        Vector3 delta = to - from;
        float length = delta.magnitude;
        if (length <= MIN_CAST_LENGTH)
            return true;

        return !Physics.Raycast(from, delta / length, length, LayerMasks.ViewBlock);
    }

    /// <summary>
    /// Aims at the point chosen by GetAimPoint and reports the endpoints and aim kind through the
    /// out parameters for logging. A null target yields aim None and returns false without casting.
    /// </summary>
    public static bool HasLineOfSight(Vector3 eyePoint, Character target, out Vector3 from, out Vector3 to, out LosAimPoint aim)
    {
        from = eyePoint;
        to = GetAimPoint(target, out aim);
        if (aim == LosAimPoint.None)
            return false;

        return HasLineOfSight(from, to);
    }

    /// <summary>
    /// Crouching targets are aimed at their capsule collider's bounds center and standing ones at
    /// their eye transform. If that part is missing the root position is used, so a crouching
    /// target without a collider falls to Root rather than Eye.
    /// </summary>
    public static Vector3 GetAimPoint(Character target, out LosAimPoint which)
    {
        if (target == null)
        {
            which = LosAimPoint.None;
            return Vector3.zero;
        }

        if (target.IsCrouching())
        {
            CapsuleCollider capsule = target.GetCollider();
            if (capsule != null)
            {
                which = LosAimPoint.Center;
                return capsule.bounds.center;
            }
        }
        else
        {
            Transform eye = target.m_eye;
            if (eye != null)
            {
                which = LosAimPoint.Eye;
                return eye.position;
            }
        }

        which = LosAimPoint.Root;
        return target.transform.position;
    }

    /// <summary>
    /// The sky counts as visible when no view-blocking collider lies within 50 units straight up.
    /// </summary>
    public static bool SkyVisible(Vector3 pos) => !Physics.Raycast(pos, Vector3.up, 50f, LayerMasks.ViewBlock);
}

/// <summary>
/// Every log method shares one throttle table keyed by object instance id and slot; each SLOT_
/// constant is one independent stream per object.
/// </summary>
public static class StealthDebugger
{
    public const int SLOT_DETECTION = 0;
    public const int SLOT_COMBAT = 1;
    public const int SLOT_UPDATE_AI = 2;
    public const int SLOT_COMBAT_BLOCK = 3;
    public const int SLOT_TARGET = 4;
    public const int SLOT_MOVEMENT = 5;
    public const int SLOT_ALLY_CALL = 6;
    public const int SLOT_VISIBILITY = 7;
    public const int SLOT_NOISE = 8;
    public const int SLOT_HIDING = 9;
    public const int SLOT_CAMO = 10;
    public const int SLOT_LOS = 11;

    // Sentinel for LogVisibility/LogNoise/LogHiding - stateless periodic lines.
    public const int NoState = int.MinValue;

    /// <summary>
    /// For each key, holds the last log time plus the last state code or state string.
    /// </summary>
    private static readonly Dictionary<ThrottleKey, Entry> _throttle = new Dictionary<ThrottleKey, Entry>(64);
    private static readonly List<ThrottleKey> _pruneBuffer = new List<ThrottleKey>();
    private static float _lastPruneTime;
    /// <summary>
    /// Prune runs at most every PRUNE_INTERVAL seconds and drops keys not logged for over
    /// PRUNE_STALE_AFTER seconds.
    /// </summary>
    private const float PRUNE_INTERVAL = 30f;
    private const float PRUNE_STALE_AFTER = 60f;

    private const string ALLOWED_DEFENSIVE = "ALLOWED:DEFENSIVE";
    private const string ALLOWED_OFFENSIVE = "ALLOWED:OFFENSIVE";

    /// <summary>
    /// AI lines need both the vision and AI switches on; a null config entry counts as off.
    /// </summary>
    public static bool AIDebugEnabled => SOMConfig.DebugVision != null && SOMConfig.DebugVision.Value
        && SOMConfig.DebugAI != null && SOMConfig.DebugAI.Value;

    public static bool VisionDebugEnabled => SOMConfig.DebugVision != null && SOMConfig.DebugVision.Value;

    /// <summary>
    /// Heartbeat spacing in seconds. It is 1 when the setting is absent, and negatives clamp to 0,
    /// which lets every call through.
    /// </summary>
    private static float Interval => SOMConfig.DebugLogInterval == null ? 1f : Mathf.Max(0f, SOMConfig.DebugLogInterval.Value);

    /// <summary>
    /// Lets callers check the throttle before building a costly line and then send it through Emit.
    /// With the default NoState, only the heartbeat interval applies.
    /// </summary>
    public static bool WantAI(UnityEngine.Object o, int slot, int stateCode = NoState)
    {
        if (!AIDebugEnabled) return false;
        return ShouldLog(IdOf(o), slot, stateCode);
    }

    public static bool WantVision(UnityEngine.Object o, int slot, int stateCode = NoState)
    {
        if (!VisionDebugEnabled) return false;
        return ShouldLog(IdOf(o), slot, stateCode);
    }

    public static void Emit(string line) => ShadowsOfMidgard.Log?.LogInfo(line);

    public static void LogDetection(Character ai, Player player, VanillaAlertness state, float detectionLevel)
    {
        if (!AIDebugEnabled) return;
        // An unaware AI with zero detection is not logged at all, so idle creatures stay quiet.
        if (state == VanillaAlertness.Unaware && detectionLevel <= 0f) return;
        if (!ShouldLog(IdOf(ai), SLOT_DETECTION, (int)state)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Detection] ai={IdOf(ai)} {NameOf(ai)}: State={state} Det={detectionLevel:F2} Target={NameOf(player)}");
    }

    public static void LogCombat(Character ai, bool shouldAttack, float aggression, bool favorDefense)
    {
        if (!AIDebugEnabled) return;
        // Only attack decisions are logged. The state code is the stance, so switching between
        // defensive and offensive logs at once.
        if (!shouldAttack) return;
        if (!ShouldLog(IdOf(ai), SLOT_COMBAT, favorDefense ? 1 : 0)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Combat] ai={IdOf(ai)} {NameOf(ai)}: ShouldAttack=True Aggression={aggression:F2} Stance={Stance(favorDefense)}");
    }

    public static void LogUpdateAI(Character ai, VanillaAlertness state, float detectionLevel, AIBehaviorAction action)
    {
        if (!AIDebugEnabled) return;
        // Packs the state into bits 8 and up and the action into the low byte, so a change in
        // either logs at once. For example, Alerted (2) with Attack (5) gives 0x205 = 517.
        if (!ShouldLog(IdOf(ai), SLOT_UPDATE_AI, ((int)state << 8) | (int)action)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[UpdateAI] ai={IdOf(ai)} {NameOf(ai)}: State={state} Det={detectionLevel:F2} Action={action}");
    }

    public static void LogCombatBlock(Character ai, string reason)
    {
        if (!AIDebugEnabled) return;
        // Uses the string overload, so a different reason text counts as a state change.
        if (!ShouldLog(IdOf(ai), SLOT_COMBAT_BLOCK, reason)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Combat Block] ai={IdOf(ai)} {NameOf(ai)}: {reason}");
    }

    public static void LogCombatAllowed(Character ai, float aggression, bool favorDefense)
    {
        if (!AIDebugEnabled) return;
        // Shares SLOT_COMBAT_BLOCK with LogCombatBlock, so switching between a block reason and an
        // allowed stance changes the stored string and logs immediately.
        string state = favorDefense ? ALLOWED_DEFENSIVE : ALLOWED_OFFENSIVE;
        if (!ShouldLog(IdOf(ai), SLOT_COMBAT_BLOCK, state)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Combat ALLOWED] ai={IdOf(ai)} {NameOf(ai)}: Aggression={aggression:F2} Stance={Stance(favorDefense)}");
    }

    public static void LogTargetChange(UnityEngine.Object ai, ZDOID targetId)
    {
        if (!AIDebugEnabled) return;
        if (!ShouldLog(IdOf(ai), SLOT_TARGET, (int)targetId.ID)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[BehaviorSystem] ai={IdOf(ai)} SetAITarget: {NameOf(ai)} -> {targetId}");
    }

    public static void LogMovement(UnityEngine.Object ai, MovementStrategy strategy, Vector3 dir, float speed, bool run)
    {
        if (!AIDebugEnabled) return;
        if (!ShouldLog(IdOf(ai), SLOT_MOVEMENT, (int)strategy)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[BehaviorSystem] ai={IdOf(ai)} ApplyMovement: Strategy={strategy} Dir={dir} Speed={speed:F2} Run={run}");
    }

    public static void LogAllyCall(Character caller, Player target, float radius, int checkedCount, int affected)
    {
        if (!AIDebugEnabled) return;
        // Heartbeat only: ally calls from the same caller log at most once per interval.
        if (!ShouldLog(IdOf(caller), SLOT_ALLY_CALL, NoState)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[CallNearbyAllies] caller={NameOf(caller)} callerId={IdOf(caller)} target={NameOf(target)} " +
            $"radius={radius:F1} nearbyChecked={checkedCount} affected={affected}");
    }

    // ---------- Line of sight ----------

    public static void LogLineOfSight(Character ai, Player target, bool clear,
                                      Vector3 from, Vector3 to, LosAimPoint aim)
    {
        if (!AIDebugEnabled) return;

        // Encodes both fields -> one slot.
        int code = (clear ? 1 : 0) | ((int)aim << 1);
        // Clear sits in bit 0 and the aim kind above it. A clear view at Eye (1) gives 1 | 2 = 3;
        // a blocked view at Root (3) gives 6.
        if (!ShouldLog(IdOf(ai), SLOT_LOS, code)) return;

        ShadowsOfMidgard.Log?.LogInfo($"[LOS] ai={IdOf(ai)} {NameOf(ai)} -> {NameOf(target)}: " +
            $"clear={clear} aim={aim} from={from} to={to} dist={Vector3.Distance(from, to):F1}");
    }

    // ---------- Visibility factors (player-owned diagnostics) ----------

    public static void LogVisibility(Player p, float vis, float light, float shadow, float grass,
                                     float weather, float movement, float armor)
    {
        // Player-side factor lines need only the vision switch and use NoState, so each appears
        // once per interval per player and slot.
        if (!VisionDebugEnabled) return;
        if (!ShouldLog(IdOf(p), SLOT_VISIBILITY, NoState)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Visibility] {NameOf(p)}: vis={vis:F2} (light={light:F2} shadow={shadow:F2} grass={grass:F2} weather={weather:F2} move={movement:F2} armor={armor:F2})");
    }

    public static void LogNoise(Player p, float noise, float movement, float armor, float crouch, float weather)
    {
        if (!VisionDebugEnabled) return;
        if (!ShouldLog(IdOf(p), SLOT_NOISE, NoState)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Noise] {NameOf(p)}: noise={noise:F2} (move={movement:F2} armor={armor:F2} crouch={crouch:F2} weather={weather:F2})");
    }

    public static void LogHiding(Player p, float hiding, float bush, float grass, float crouch)
    {
        if (!VisionDebugEnabled) return;
        if (!ShouldLog(IdOf(p), SLOT_HIDING, NoState)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Hiding] {NameOf(p)}: hiding={hiding:F2} (bush={bush:F2} grass={grass:F2} crouch={crouch:F2})");
    }

    public static void LogCamo(Player p, float camo, float biome, float armor)
    {
        if (!VisionDebugEnabled) return;
        if (!ShouldLog(IdOf(p), SLOT_CAMO, NoState)) return;
        ShadowsOfMidgard.Log?.LogInfo($"[Camo] {NameOf(p)}: camo={camo:F2} (biome={biome:F2} armor={armor:F2})");
    }

    // ---------- Throttle ----------

    private static bool ShouldLog(int instanceId, int slot, int stateCode)
    {
        // Cleanup rides on logging calls; within this class only the two ShouldLog overloads call
        // Prune.
        Prune();

        var key = new ThrottleKey(instanceId, slot);
        float now = Time.time;
        bool known = _throttle.TryGetValue(key, out Entry e);

        // A first sighting of the key, or a code that differs from the stored one, logs at once
        // and restarts the timer. NoState never counts as a change and goes to the heartbeat. With
        // a 1 s interval, a repeated code logged at t=10 is suppressed at 10.4 and logged again at
        // 11.0.
        if (stateCode != NoState && (!known || e.Code != stateCode))
        {
            e.Code = stateCode;
            e.Time = now;
            _throttle[key] = e;
            return true;
        }

        // Passing e by ref keeps the stored Code and State as they are while only the time is
        // refreshed.
        return Heartbeat(key, ref e, known, now);
    }

    private static bool ShouldLog(int instanceId, int slot, string state)
    {
        Prune();

        var key = new ThrottleKey(instanceId, slot);
        float now = Time.time;
        bool known = _throttle.TryGetValue(key, out Entry e);

        // Same rule for string states: null skips the change check, and strings are compared by
        // value.
        if (state != null && (!known || e.State != state))
        {
            e.State = state;
            e.Time = now;
            _throttle[key] = e;
            return true;
        }

        return Heartbeat(key, ref e, known, now);
    }

    /// <summary>
    /// Suppresses only when an interval is set, the key is known and less than that interval has
    /// passed since its last log; otherwise it records the current time and allows the line.
    /// </summary>
    private static bool Heartbeat(ThrottleKey key, ref Entry e, bool known, float now)
    {
        var interval = Interval;
        if (interval > 0 && known && now - e.Time < interval)
            return false;

        e.Time = now;
        _throttle[key] = e;
        return true;
    }

    /// <summary>
    /// Collects stale keys into a reused buffer first, because removing from the dictionary while
    /// enumerating it would throw.
    /// </summary>
    private static void Prune()
    {
        var now = Time.time;
        if (now - _lastPruneTime < PRUNE_INTERVAL) return;
        _lastPruneTime = now;

        _pruneBuffer.Clear();
        foreach (var kvp in _throttle)
        {
            if (now - kvp.Value.Time > PRUNE_STALE_AFTER)
                _pruneBuffer.Add(kvp.Key);
        }
        for (int i = 0; i < _pruneBuffer.Count; i++)
            _throttle.Remove(_pruneBuffer[i]);
        _pruneBuffer.Clear();
    }

    /// <summary>
    /// Empties the table and resets the prune clock, so every key is unknown again and its next
    /// call logs.
    /// </summary>
    public static void Clear()
    {
        _throttle.Clear();
        _pruneBuffer.Clear();
        _lastPruneTime = 0f;
    }

    /// <summary>
    /// A null object maps to id 0, so all null subjects share one throttle stream per slot.
    /// </summary>
    private static int IdOf(UnityEngine.Object o) => o != null ? o.GetInstanceID() : 0;
    private static string NameOf(UnityEngine.Object o) => o != null ? o.name : "<null>";
    private static string Stance(bool favorDefense) => favorDefense ? "DEFENSIVE" : "OFFENSIVE";

    private struct ThrottleKey
    {
        public readonly int InstanceId;
        public readonly int Slot;
        public ThrottleKey(int instanceId, int slot) { InstanceId = instanceId; Slot = slot; }

        public override bool Equals(object obj)
            => obj is ThrottleKey k && InstanceId == k.InstanceId && Slot == k.Slot;
        /// <summary>
        /// Mixes the two ints with the multiplier 397; equality still compares both fields.
        /// </summary>
        public override int GetHashCode() => (InstanceId * 397) ^ Slot;
    }

    private struct Entry
    {
        public float Time;
        public int Code;
        public string State;
    }
}
