/*
 * Snapshots the fields of a StealthDecision together with the time and tick of capture. A later
 * tick can copy them back into a decision while the snapshot is at most 1.5 seconds old.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
public struct StealthIntent
{
	public bool Valid;

	public long PlayerId;

	public AIBehaviorAction Action;
	public VanillaAlertness State;
	public float Detection;
	public MovementDirective Movement;
	public Vector3? SearchTarget;
	public GroupBehavior Group;

	public float CapturedAt;
	public long CapturedTick;
	public const float MaxAgeSeconds = 1.5f;

	/// <summary>
	/// Captured at 10, the snapshot is fresh at 11.5 but not at 11.6. Unlike Directives.IsStale, a
	/// negative age still counts as fresh.
	/// </summary>
	public bool IsFresh(float now) => Valid && (now - CapturedAt) <= MaxAgeSeconds;

	public void CaptureFrom(StealthDecision d, long playerId, float now, long tick)
	{
		Valid = true;
		PlayerId = playerId;
		Action = d.RecommendedAction;
		State = d.State;
		Detection = d.DetectionLevel;
		Movement = d.Movement;
		SearchTarget = d.SearchTarget;
		Group = d.GroupBehavior;
		CapturedAt = now;
		CapturedTick = tick;
	}
	public void RehydrateInto(StealthDecision into)
	{
		if (into == null) return;
		into.RecommendedAction = Action;
		into.State = State;
		into.DetectionLevel = Detection;
		into.Movement = Movement;
		into.SearchTarget = SearchTarget;
		into.GroupBehavior = Group;
		// ShouldSearch is not stored; it is recomputed, true only for Search or Investigate with a
		// target.
		into.ShouldSearch = SearchTarget.HasValue &&
			(Action == AIBehaviorAction.Search || Action == AIBehaviorAction.Investigate);
	}
	/// <summary>
	/// Other fields keep their last values; setting Valid to false is enough to make IsFresh fail.
	/// </summary>
	public void Invalidate()
	{
		Valid = false;
		PlayerId = 0L;
		SearchTarget = null;
	}
}
}
