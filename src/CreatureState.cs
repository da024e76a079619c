/*
 * The pooled state of one creature: its game handles, the gates that decide whether this mod
 * drives it, its track table, the intent and group memory the patches act on, the bookkeeping of
 * the scheduler, alert driver, damage hook and digest, and the cached directives. The registry
 * creates each state, refreshes its owner and liveness flags every tick and retires it on destroy.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Everything the mod keeps about one creature, in one place.
    /// </summary>
    public sealed class CreatureState
    {
        // ---------------- Handles ----------------

        public BaseAI Ai;
        public Character Creature;
        /// <summary>Null for animals.</summary>
        public MonsterAI Monster;
        /// <summary>Null for monsters.</summary>
        public AnimalAI Animal;
        public Transform Tf;
        public ZNetView View;

        public bool ViewValid => View != null && View.IsValid();
        public ZDO Zdo => ViewValid ? View.GetZDO() : null;

        /// <summary>True when the MonsterAI target API applies.</summary>
        public bool SupportsTargeting => Monster != null;

        // ---------------- Gates (refreshed by the registry) ----------------

        /// <summary>This peer owns the creature's ZDO.</summary>
        public bool IsOwner;

        /// <summary>Present, enabled and not dead.</summary>
        public bool Alive;

        /// <summary>Being destroyed; its table is already back in the pool.</summary>
        public bool Retired;

        /// <summary>Cached "brain off" flag, refreshed on every scheduler visit.</summary>
        public bool IsExempt;

        /// <summary>
        /// Under this mod's perception driver: a monster, or an animal while DriveAnimals is on,
        /// owned by this peer and not retired.
        /// </summary>
        public bool Drivable =>
            !Retired && IsOwner && Ai != null && Creature != null
            && (Monster != null || (Animal != null && SOMConfig.DriveAnimals != null && SOMConfig.DriveAnimals.Value));

        public void RefreshExemption(float now)
        {
            IsExempt = StealthExemption.IsExempt(Ai);
        }

        // ---------------- Tracks and per-frame decisions ----------------

        public TrackTable Tracks;

        /// <summary>A field, not a property: callers take ref to it.</summary>
        public StealthIntent Intent;

        /// <summary>A field, not a property: callers take ref to it.</summary>
        public GroupMemory Group;

        // ---------------- Bookkeeping ----------------

        public bool DamageHooked;
        public bool DrivenAlert;
        public float LastAlertDriveTime = float.NegativeInfinity;
        public float LastEvalTime;
        public float NextEvalTime;
        public float NearestPlayerDistSq = float.PositiveInfinity;
        public long NearestPlayerId;
        public int Tier = Budget.TierDormant;

        /// <summary>Negative until the digest publishes from this state.</summary>
        public float PublishedDetection = -1f;
        public VanillaAlertness PublishedState;
        public float LastPublishTime;
        public bool AckWritten;

        // ---------------- Cached directives ----------------

        public bool DirForceAlert;
        public bool DirIgnoreLoS;
        public float DirSenseRangeMul = 1f;
        public string DirProfile = "";
        public float DirectivesCheckedTime;
        private bool _directivesChecked;

        /// <summary>Same rule as <see cref="Directives.IsStale"/>.</summary>
        public bool DirectivesStale(float now)
        {
            if (!_directivesChecked) return true;
            float age = now - DirectivesCheckedTime;
            return age < 0f || age >= Directives.RefreshIntervalSeconds;
        }

        public void ApplyDirectives(bool forceAlert, bool ignoreLoS, float senseRangeMul, string profileName, float now)
        {
            DirForceAlert = forceAlert;
            DirIgnoreLoS = ignoreLoS;
            DirSenseRangeMul = senseRangeMul;
            DirProfile = profileName ?? "";
            DirectivesCheckedTime = now;
            _directivesChecked = true;
        }

        public void ClearDirectives(float now) => ApplyDirectives(false, false, 1f, "", now);
    }
}
