//
// BehaviorSystem.cs - drives a creature off an already-computed StealthDecision.
//
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Each vanilla call has its own failure latch. The first exception sets the latch and logs
    /// once, and every later call takes the fallback path until Clear resets it.
    /// </summary>
    public static class BehaviorSystem
    {
        /// <summary>
        /// Stop distance, in world units, given to the pathed move for Search and Investigate
        /// targets.
        /// </summary>
        public const float SEARCH_ARRIVAL_DISTANCE = 1.5f;
		/// <summary>
		/// A direction shorter than this counts as zero, so it is not normalised. Squared, it is
		/// also the threshold for a usable horizontal direction in ApplyMovement.
		/// </summary>
		private const float DirectionEpsilon = 0.0001f;
		
		/// <summary>
		/// Logs only the first exception for each site string; later failures at that site stay
		/// silent until ResetErrorSuppression empties _reported.
		/// </summary>
		private static void ReportOnce(string site, System.Exception ex)
		{
			if (_reported.Add(site))
				ShadowsOfMidgard.Log?.LogError($"[SoM] Exception in {site} (further occurrences suppressed) - the affected creature is left " +
					$"entirely to vanilla for this tick: {ex}");
		}
		
		public static void ResetErrorSuppression() { _reported.Clear(); }

		/// <summary>
		/// Once one of these latches is set, its vanilla call is not tried again until Clear. After
		/// that, MoveTo and Flee use a straight-line directive, SetTarget uses a direct field
		/// write, and a failed read or write turns off target handling.
		/// </summary>
		private static bool _setTargetFailed;
        private static bool _moveToFailed;
        private static bool _fleeFailed;
        private static bool _targetReadFailed;
        private static bool _targetWriteFailed;

        /// <summary>
        /// Success counters, reported only by DebugSummary and zeroed by Clear.
        /// </summary>
        private static int _targetsGiven;
        private static int _targetsReleased;
        private static int _pathedMoves;
        private static readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

		/// <summary>
		/// Returns true only when every guard passes and no exception escapes. The steps run in
		/// order: alert is driven from tracks, then the action runs, then an ally call is raised if
		/// the decision asks for one. An exception partway through returns false after the earlier
		/// steps have already taken effect. With no player profile, the ally call uses player id 0.
		/// </summary>
		public static bool Apply(CreatureState cs, in PlayerProfile p, StealthDecision decision, float dt, float now)
        {
            if (!Runtime.Perceiving) return false;

            if (cs == null || !cs.Drivable) return false;
            if (decision == null) return false;

			try
            {
                Character c = cs.Creature;
                BaseAI ai = cs.Ai;
                if (c == null || ai == null) return false;
                // Dead or sleeping creatures are left wholly to vanilla.
                if (c.IsDead()) return false;
                if (ai.IsSleeping()) return false;

                AlertDriver.DriveFromTracks(cs, now);
                ExecuteAction(cs, in p, decision, dt, now);
                if (decision.GroupBehavior.CallForHelp)
                    AllyCall.Request(cs, p != null ? p.PlayerId : 0L,
                        decision.GroupBehavior.AlertRadius, now);

                StealthDebugger.LogUpdateAI(c, decision.State, decision.DetectionLevel, decision.RecommendedAction);
                return true;
            }
            catch (System.Exception ex)
            {
                ReportOnce("BehaviorSystem.Apply", ex);
                return false;
            }
        }

        /// <summary>
        /// Maps the recommended action to at most one movement or target change. Idle and both flee
        /// actions drop the target only if the creature is holding this player. Pursue and Attack
        /// hand over only a living player, and TryGiveTarget never replaces an existing target.
        /// </summary>
        public static void ExecuteAction(CreatureState cs, in PlayerProfile p, StealthDecision decision, float dt, float now)
        {
            if (!Runtime.Perceiving) return;

            if (cs == null || !cs.Drivable) return;
            if (decision == null) return;

            Character target = p != null ? p.Player : null;

            switch (decision.RecommendedAction)
            {
                case AIBehaviorAction.Idle:
                    ReleaseTarget(cs, target);
                    break;

                case AIBehaviorAction.Flee:
                case AIBehaviorAction.StrategicRetreat:
                    ReleaseTarget(cs, target);
                    if (target != null) FleeFrom(cs, target.transform.position, dt);
                    break;

                case AIBehaviorAction.Pursue:
                case AIBehaviorAction.Attack:
                    if (target != null && !target.IsDead()) TryGiveTarget(cs, target);
                    break;

                case AIBehaviorAction.Search:
                case AIBehaviorAction.Investigate:
                    if (decision.SearchTarget.HasValue)
                        MoveToPathed(cs, decision.SearchTarget.Value, SEARCH_ARRIVAL_DISTANCE, dt);
                    break;

                // These actions issue no movement; Apply raises the ally call itself from
                // GroupBehavior, not from this action.
                case AIBehaviorAction.Patrol:
                case AIBehaviorAction.CallForHelp:
                    break;
            }
        }
		
		/// <summary>
		/// Returns whether the creature has arrived. Vanilla's pathed MoveTo is tried first. After
		/// it has failed once, the creature is steered straight at the point, and arrival is
		/// reported only within DirectionEpsilon of it.
		/// </summary>
		public static bool MoveToPathed(CreatureState cs, Vector3 point, float stopDistance, float dt)
		{
			if (cs == null || !cs.Drivable) return false;
			BaseAI ai = cs.Ai;
			if (ai == null) return false;
			if (float.IsNaN(point.x) || float.IsNaN(point.y) || float.IsNaN(point.z)) return false;
			// A negative or NaN time step or stop distance is clamped to zero instead of rejecting
			// the move.
			if (float.IsNaN(dt) || dt < 0f) dt = 0f;
			if (float.IsNaN(stopDistance) || stopDistance < 0f) stopDistance = 0f;

			if (!_moveToFailed)
			{
				try
				{
					bool arrived = VanillaMoveTo(ai, dt, point, stopDistance, run: true);
					_pathedMoves++;
					return arrived;
				}
				catch (System.Exception ex)
				{
					_moveToFailed = true;
			  ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] BaseAI.MoveTo(float,Vector3,float,bool) could not be called; searching creatures fall back " +
						$"to straight-line movement for the rest of this session, so they will walk into walls they would otherwise have routed around. " +
						$"Everything else is unaffected. {ex.GetType().Name}: {ex.Message}");
				}
				}

			// Unlike FleeFrom, this keeps the vertical component, so ApplyMovement gets a non-zero
			// dir.y when the point is above or below the creature.
			Vector3 to = point - cs.Tf.position;
			float dist = to.magnitude;
			if (dist <= DirectionEpsilon) return true;

			MovementDirective fallback;
			fallback.Direction = to / dist;
			fallback.Speed = 1f;
			fallback.ShouldRun = true;
			fallback.Strategy = MovementStrategy.TowardLastSeen;
			ApplyMovement(cs, in fallback);
			return false;
		}
		
		/// <summary>
		/// Tries vanilla Flee first. Once it has failed, each call instead pushes a flat unit
		/// directive from the threat toward the creature. If the creature stands on the threat's
		/// position there is no direction to flee in, and nothing happens.
		/// </summary>
		public static void FleeFrom(CreatureState cs, Vector3 threatPos, float dt)
		{
			if (cs == null || !cs.Drivable) return;
			BaseAI ai = cs.Ai;
			if (ai == null) return;
			if (float.IsNaN(threatPos.x) || float.IsNaN(threatPos.y) || float.IsNaN(threatPos.z)) return;
			if (float.IsNaN(dt) || dt < 0f) dt = 0f;

			if (!_fleeFailed)
			{
				try
				{
					VanillaFlee(ai, dt, threatPos);
					return;
				}
				catch (System.Exception ex)
				{
					_fleeFailed = true;
			   ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] BaseAI.Flee(float,Vector3) could not be called; fleeing creatures fall back to " +
						$"straight-line retreat for the rest of this session, so they may back into obstacles they would otherwise have routed around. " +
						$"Everything else is unaffected. {ex.GetType().Name}: {ex.Message}");
				}
			}

			Vector3 away = cs.Tf.position - threatPos;
			// The vector is flattened so the retreat stays horizontal; a threat directly overhead
			// therefore gives a near-zero vector and no movement.
			away.y = 0f;
			float dist = away.magnitude;
			if (dist <= DirectionEpsilon) return;

			MovementDirective fallback;
			fallback.Direction = away / dist;
			fallback.Speed = 1f;
			fallback.ShouldRun = true;
			fallback.Strategy = MovementStrategy.AwayFromPlayer;
			ApplyMovement(cs, in fallback);
		}
		
		/// <summary>
		/// Turns the creature to face the directive, then moves it along its current facing, not
		/// along the directive, slowed by how far the facing is off. With m_moveMinAngle 10 and a 5
		/// degree gap, angleFactor is 1 - 0.5 = 0.5. At 10 degrees or more it is 0, so the creature
		/// only turns this tick. Vertical speed is dir.y times Speed whatever the angle.
		/// </summary>
		public static void ApplyMovement(CreatureState cs, in MovementDirective movement)
		{
			if (cs == null || !cs.Drivable) return;
			if (movement.Direction == Vector3.zero) return;
			if (movement.Strategy == MovementStrategy.None) return;
	
			if (movement.Speed <= 0f) return;
	
			Vector3 dir = movement.Direction;
			if (float.IsNaN(dir.x) || float.IsNaN(dir.y) || float.IsNaN(dir.z)) return;
	
			Character c = cs.Creature;
			if (c == null || c.IsDead()) return;
	
			c.SetLookDir(dir);
			
			Vector3 horizontal = dir;
			horizontal.y = 0f;
			// 10 degrees is used when the creature has no BaseAI.
			float minAngle = cs.Ai != null ? cs.Ai.m_moveMinAngle : 10f;
			float angleFactor = 1f;
			if (minAngle > 0f && horizontal.sqrMagnitude > DirectionEpsilon * DirectionEpsilon)
			{
				float angle = Vector3.Angle(horizontal, c.transform.forward);
				angleFactor = 1f - Mathf.Clamp01(angle / minAngle);
			}

			Vector3 moveDir = c.transform.forward * (angleFactor * movement.Speed);
			moveDir.y = dir.y * movement.Speed;

			c.SetMoveDir(moveDir);
			c.SetRun(movement.ShouldRun);

			StealthDebugger.LogMovement(cs.Ai, movement.Strategy, moveDir, movement.Speed, movement.ShouldRun);
		}

		/// <summary>
		/// True means the read succeeded, though target may still be null when nothing is targeted.
		/// False means the target is unknown, and the callers here then do nothing.
		/// </summary>
		public static bool TryGetTarget(CreatureState cs, out Character target)
		{
			target = null;
			if (cs == null) return false;
			return TryGetTarget(cs.Monster, out target);
		}

		public static bool TryGetTarget(MonsterAI monster, out Character target)
		{
			target = null;
			if (monster == null) return false;
			// If the probe has run and found no readable target, reads are disabled without trying
			// the call.
			if (VanillaBind.Probed && !VanillaBind.TargetReadAvailable) return false;
			if (_targetReadFailed) return false;

			try
			{
				target = ReadTarget(monster);
				return true;
			}
			catch (System.Exception ex)
			{
				_targetReadFailed = true;
				ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] MonsterAI.GetTargetCreature() could not be called; SoM can no longer tell what a creature is fighting. " +
					$"Consequence: SoM will not de-alert any creature for the rest of this session (it cannot prove vanilla does not want it alerted), " +
					$"and will neither hand out nor release a target. Every one of those is the conservative direction. " +
					$"{ex.GetType().Name}: {ex.Message}");
				return false;
			}
		}
		
		public static bool TryGiveTarget(CreatureState cs, Character target)
		{
			if (cs == null || !cs.Drivable) return false;
			return TryGiveTarget(cs.Monster, target);
		}

		/// <summary>
		/// Hands a target only to an authoritative, living, untamed creature that has no current
		/// target and is not the target itself. An unreadable or existing current target makes it
		/// refuse. SetTarget is preferred; once SetTarget has failed, GiveTargetFallback writes the
		/// field directly.
		/// </summary>
		public static bool TryGiveTarget(MonsterAI monster, Character target)
		{
			if (monster == null) return false;
			if (target == null || target.IsDead()) return false;
			if (VanillaBind.Probed && !VanillaBind.TargetWriteAvailable) return false;
			if (!CreatureRegistry.IsAuthoritative(monster)) return false;

			Character creature = monster.m_character;
			if (creature == null || creature.IsDead()) return false;
			// The tame check runs only when the creature has a network view.
			if (creature.m_nview != null && creature.IsTamed()) return false;
			if (creature == target) return false;
			if (!TryGetTarget(monster, out Character current)) return false;
			if (current != null) return false;

			if (!_setTargetFailed)
			{
				try
				{
					VanillaSetTarget(monster, target);
					_targetsGiven++;
					StealthDebugger.LogTargetChange(monster, target.GetZDOID());
					return true;
				}
				catch (System.Exception ex)
				{
					_setTargetFailed = true;
		          ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] MonsterAI.SetTarget(Character) could not be called; falling back to assigning m_targetCreature " +
						$"directly for the rest of this session. The fallback does NOT set m_lastKnownTargetPos, so a creature that acquires a target " +
						$"this way may briefly path toward its previous target's last position before its own UpdateTarget corrects it. " +
						$"{ex.GetType().Name}: {ex.Message}");
				}
			}

			return GiveTargetFallback(monster, target);
		}
		
		/// <summary>
		/// Shares _targetWriteFailed with ReleaseTarget, so a failed write here also stops
		/// releases, and the reverse.
		/// </summary>
		private static bool GiveTargetFallback(MonsterAI monster, Character target)
		{
			if (_targetWriteFailed) return false;

			try
			{
				WriteTarget(monster, target);
				_targetsGiven++;
				StealthDebugger.LogTargetChange(monster, target.GetZDOID());
				return true;
			}
			catch (System.Exception ex)
			{
				_targetWriteFailed = true;
				ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] MonsterAI.m_targetCreature is not writable on this build; SoM can no longer hand a target to a " +
					$"creature. Ally calling degrades to raising alert only, which is still a real effect - vanilla's own FindEnemy then acquires " +
					$"normally. Nothing else changes. {ex.GetType().Name}: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Clears the target only when the creature holds exactly onlyIfHolding, so a target that
		/// differs from it is never dropped. A null onlyIfHolding makes this a no-op rather than a
		/// wildcard.
		/// </summary>
		public static bool ReleaseTarget(CreatureState cs, Character onlyIfHolding)
		{
			if (cs == null || !cs.Drivable) return false;
			if (onlyIfHolding == null) return false;

			MonsterAI monster = cs.Monster;
			if (monster == null) return false;
			if (!TryGetTarget(cs, out Character current)) return false;
			if (current == null) return false;
			if (current != onlyIfHolding) return false;
			if (VanillaBind.Probed && !VanillaBind.TargetWriteAvailable) return false;
			if (_targetWriteFailed) return false;

			try
			{
				WriteTarget(monster, null);
				_targetsReleased++;
				StealthDebugger.LogTargetChange(monster, ZDOID.None);
				return true;
			}
			catch (System.Exception ex)
			{
				_targetWriteFailed = true;
				ShadowsOfMidgard.Log?.LogError($"[SoM/BehaviorSystem] MonsterAI.m_targetCreature is not writable on this build; SoM can no longer release a target when " +
					$"its own give-up horizon expires. Creatures fall back to vanilla's 30 s give-up, which is longer - less responsive, never more " +
					$"perceptive. {ex.GetType().Name}: {ex.Message}");
				return false;
			}
		}

		/// <summary>
		/// Each vanilla member sits in its own non-inlined wrapper. A member that cannot be bound
		/// then fails at the wrapper call, inside the caller's try, instead of when the caller is
		/// compiled.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool VanillaMoveTo(BaseAI ai, float dt, Vector3 point, float dist, bool run)
			=> ai.MoveTo(dt, point, dist, run);

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static bool VanillaFlee(BaseAI ai, float dt, Vector3 from)
			=> ai.Flee(dt, from);
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void VanillaSetTarget(MonsterAI monster, Character target)
			=> monster.SetTarget(target);

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static Character ReadTarget(MonsterAI monster)
			=> monster.GetTargetCreature();
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void WriteTarget(MonsterAI monster, Character target)
			=> monster.m_targetCreature = target;

		/// <summary>
		/// Resets every latch, so each vanilla call is tried again, and zeroes the counters. The
		/// once-per-site log set is emptied separately, by ResetErrorSuppression.
		/// </summary>
		public static void Clear()
		{
			_setTargetFailed = false;
			_moveToFailed = false;
			_fleeFailed = false;
			_targetReadFailed = false;
			_targetWriteFailed = false;
			_targetsGiven = 0;
			_targetsReleased = 0;
			_pathedMoves = 0;
		}

		/// <summary>
		/// One-line diagnostic of the counters and latch states.
		/// </summary>
		public static string DebugSummary() =>
			$"[SoM/BehaviorSystem] targetsGiven={_targetsGiven} targetsReleased={_targetsReleased} " +
			$"pathedMoves={_pathedMoves} latches[setTarget={_setTargetFailed} moveTo={_moveToFailed} " +
			$"flee={_fleeFailed} targetRead={_targetReadFailed} targetWrite={_targetWriteFailed}]";
    }
}
