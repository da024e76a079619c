/*
 * Declares shared enums and plain data structs that carry alertness, armor, flee, combat and
 * movement decisions, brain inputs, metrics rows and perception results between components. None
 * of them has behavior of its own. The debug logger folds VanillaAlertness, AIBehaviorAction,
 * MovementStrategy and LosAimPoint values into integer state codes, so renumbering any of them
 * changes which log lines count as state changes.
 */
using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// Each numeric value is used directly as the detection log's state code, and it is shifted above
/// bit 8 in the update log's state code.
/// </summary>
public enum VanillaAlertness
{
    Unaware = 0,
    Suspicious = 1,
    Alerted = 2,
    Engaged = 3
}

public enum ArmorWeight
{
    Light = 0,
    Medium = 1,
    Heavy = 2
}

public enum ArmorMaterial
{
    Cloth = 0,
    Leather = 1,
    Metal = 2,
    Bone = 3,
    Bark = 4,
    Magic = 5,
    Unknown = 6
}

public enum FleeReason
{
    None = 0,
    HealthCritical = 1,
    StrategicRetreat = 2,
    Overwhelming = 3,
    Grouping = 4
}

public enum TargetPriority
{
    None = 0,
    Secondary = 1,
    Confirmed = 2,
    Immediate = 3
}

/// <summary>
/// The logger packs these values into the low byte of a state code next to VanillaAlertness, so
/// they must stay below 256.
/// </summary>
public enum AIBehaviorAction
{
    Idle = 0,
    Patrol = 1,
    Search = 2,
    Pursue = 3,
    Flee = 4,
    Attack = 5,
    CallForHelp = 6,
    Investigate = 7,
    StrategicRetreat = 8
}

public enum MovementStrategy
{
    None = 0,
    TowardPlayer = 1,
    TowardLastSeen = 2,
    AwayFromPlayer = 3,
    Evasive = 4,
    StrategicDist = 5
}

public struct GroupBehavior
{
    public bool CallForHelp;
    public bool CoordinatedAttack;
    public float AlertRadius;
    public int MinAlliesForGroupAction;
}

public struct FleeDirective
{
    public bool ShouldFlee;
    public FleeReason Reason;
    public Vector3 FleeTarget;
    public float ReturnWaitTime;
    public float HealthThreshold;
    public bool IsStrategicRetreat;
}

public struct CombatDirective
{
    public bool ShouldAttack;
    public bool ShouldKeepDistance;
    public float OptimalAttackRange;
    public float AggressionLevel;
    public bool FavorDefense;
    public float DamageThreshold;
}

public struct MovementDirective
{
    public Vector3 Direction;
    public float Speed;
    public bool ShouldRun;
    public MovementStrategy Strategy;
}

public struct BrainInput
{
    public StealthConfigModel Cfg;
    public float Dt;
    public float Now;
    public float SelfHealth;
    public float TargetHealth;
    public float Distance;
    public int NearbyAllies;
    public bool InGroup;
}

public struct MetricsRowSnapshot
{
    public long SubjectId;
    public uint SneakTimeDs;
    public uint SneakDistanceDm;
    public uint TimesSeen;
    public uint TimesHeard;
    public uint AlertsCaused;
    public uint Engagements;
    public uint UndetectedKills;
}

/// <summary>
/// Byte-backed. None marks a missing target and makes the line-of-sight check return false without
/// casting; the other values say which part of the target was aimed at.
/// </summary>
public enum LosAimPoint : byte { None, Eye, Center, Root }

public struct LosSample
{
    public bool Clear;
    public bool RayClear;
    public bool MistBlocked;
    public bool MistSampled;
    public bool PositiveAssertable;
    public bool Cast;
    public Vector3 From;
    public Vector3 To;
    public LosAimPoint Aim;
}

public struct PerceptionResult
{
    public bool Evaluated;
    public bool CanSee;
    public bool CanHear;
    public bool Sensed;
    public bool SightAssertable;
    public float Distance;
    public float AdjustedVisibility;
    public float AdjustedNoise;
    public float Confidence;
    public float Detection;
    public LosSample Los;
    public bool CloseQuarters;
}
