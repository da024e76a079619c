using UnityEngine;

namespace ShadowsOfMidgard;

/// <summary>
/// A digest of one detection track (<see cref="VanillaAlertness"/> state plus detection,
/// see/hear flags and last-known-position memory).
/// </summary>
public struct DigestTrack
{
    /// <summary>
    /// 0 together with Valid false marks the empty track returned by None.
    /// </summary>
    public long PlayerId;
    public float Detection;
    public VanillaAlertness State;
    public bool CanSee;
    public bool CanHear;

    /// <summary>Last-known-position memory.</summary>
    public bool HadLos;
    public bool HasEverSeen;
    public float TimeSinceSeen;
    public bool Valid;

    public static DigestTrack None => new DigestTrack
    {
        PlayerId = 0, Detection = 0, State = VanillaAlertness.Unaware,
        CanSee = false, CanHear = false,
        HadLos = false, HasEverSeen = false, TimeSinceSeen = Track.NeverSeen, Valid = false,
    };
}
