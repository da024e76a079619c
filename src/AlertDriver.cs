/*
 * Sets and clears the engine's alert flag on creature AI so it matches what this mod wants. Drive
 * is the main path. It gates on binding availability, perception and a drivable creature, syncs
 * the creature's DrivenAlert record with the engine's IsAlerted, then hands off to DriveUp or
 * DriveDown. RaiseAlert serves callers holding only a BaseAI, which may have no registered state.
 * Per creature, the shared bookkeeping is DrivenAlert, which marks an alert this class raised, and
 * LastAlertDriveTime, which debounces drives. Static counters feed DebugSummary.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ShadowsOfMidgard
{
    public static class AlertDriver
    {
        /// <summary>
        /// Debounce in seconds per creature. If a creature was driven at 10.0, a drive at 10.3 is
        /// refused and one at 10.5 proceeds.
        /// </summary>
        public const float MinDriveInterval = 0.5f;

        /// <summary>
        /// Counts successful Alert calls from both Drive and RaiseAlert.
        /// </summary>
        static int _raises;
        static int _lowers;
        /// <summary>
        /// Lowers refused because the engine still has a target.
        /// </summary>
        static int _blockedByVanillaTarget;
        /// <summary>
        /// Lowers refused because the current alert was not raised here.
        /// </summary>
        static int _blockedNotOurs;

        public static int Raises => _raises;
        public static int Lowers => _lowers;
        public static bool Available => VanillaBind.AlertDriveAvailable;

        /// <summary>
        /// The forced flag overrides tracks. With no tracks the creature wants calm.
        /// </summary>
        public static bool DesiredAlert(CreatureState cs)
        {
            if (cs == null)
            {
                return false;
            }

            // A forced creature is seen, and nothing else about it is touched.
            if (cs.DirForceAlert)
            {
                return true;
            }

            var tracks = cs.Tracks;
            if (tracks == null)
            {
                return false;
            }

            // A tracks state of Alerted or above wants an alert. Lower states and a missing tracks
            // object want calm.
            return tracks.HighestState() >= VanillaAlertness.Alerted;
        }

        public static bool DriveFromTracks(CreatureState cs, float now)
        {
            return Drive(cs, DesiredAlert(cs), now);
        }

        /// <summary>
        /// Returns true only when the engine flag was actually changed. A false result covers both
        /// a refused drive and nothing to do.
        /// </summary>
        public static bool Drive(CreatureState cs, bool wantAlerted, float now)
        {
            if (!Available)
            {
                return false;
            }

            // No alert is driven until perception is up.
            if (!Runtime.Perceiving)
            {
                return false;
            }

            if (cs == null || !cs.Drivable)
            {
                return false;
            }

            try
            {
                var ai = cs.Ai;
                if (ai == null)
                {
                    return false;
                }

                var nview = ai.m_nview;
                if (nview == null || !nview.IsValid())
                {
                    return false;
                }

                // Ground the model in the engine's value first, so a query about
                // this frame sees what is true this frame.
                bool actual = ai.IsAlerted();
                // If the engine dropped the alert itself, the record is cleared. Otherwise a later
                // alert raised by the engine would look like ours, and DriveDown could lower it.
                if (cs.DrivenAlert && !actual)
                {
                    cs.DrivenAlert = false;
                }

                return wantAlerted ? DriveUp(cs, ai, actual, now) : DriveDown(cs, ai, actual, now);
            }
            catch (Exception ex)
            {
                ReportOnce("AlertDriver.Drive", ex);
                return false;
            }
        }

        /// <summary>
        /// Unregistered or retired creatures are still raised, but without debounce or bookkeeping.
        /// Exempt creatures are never raised.
        /// </summary>
        public static bool RaiseAlert(BaseAI ai, float now)
        {
            if (!Available)
            {
                return false;
            }

            if (!Runtime.Perceiving)
            {
                return false;
            }

            if (ai == null)
            {
                return false;
            }

            try
            {
                if (StealthExemption.IsExempt(ai))
                {
                    return false;
                }

                CreatureState cs = null;
                bool known = CreatureRegistry.TryGet(ai, out cs) && cs != null && !cs.Retired;

                if (known && (now - cs.LastAlertDriveTime) < MinDriveInterval)
                {
                    return false;
                }

                var nview = ai.m_nview;
                if (nview == null || !nview.IsValid())
                {
                    return false;
                }

                // An existing alert is left alone and not marked as driven, so DriveDown will not
                // later lower an alert this class did not raise.
                if (ai.IsAlerted())
                {
                    return false;
                }

                ai.Alert();

                if (known)
                {
                    cs.DrivenAlert = true;
                    cs.LastAlertDriveTime = now;
                }

                _raises += 1;
                return true;
            }
            catch (Exception ex)
            {
                ReportOnce("AlertDriver.RaiseAlert", ex);
                return false;
            }
        }

        /// <summary>
        /// Raising needs only a valid net view, which Drive has already checked.
        /// </summary>
        static bool DriveUp(CreatureState cs, BaseAI ai, bool actual, float now)
        {
            if (actual)
            {
                return false;
            }

            if ((now - cs.LastAlertDriveTime) < MinDriveInterval)
            {
                return false;
            }

            ai.Alert();
            cs.DrivenAlert = true;
            cs.LastAlertDriveTime = now;
            _raises += 1;
            return true;
        }

        /// <summary>
        /// Checks run in order: already calm, alert not ours, engine has a target, debounce, not
        /// owner. Only the second and third are counted.
        /// </summary>
        static bool DriveDown(CreatureState cs, BaseAI ai, bool actual, float now)
        {
            if (!actual)
            {
                cs.DrivenAlert = false;
                return false;
            }

            if (!cs.DrivenAlert)
            {
                _blockedNotOurs += 1;
                return false;
            }

            if (VanillaHasTarget(cs))
            {
                _blockedByVanillaTarget += 1;
                return false;
            }

            if ((now - cs.LastAlertDriveTime) < MinDriveInterval)
            {
                return false;
            }

            var nview = ai.m_nview;
            // Clearing the flag is left to the view's owner. Raising does not require ownership.
            if (nview == null || !nview.IsOwner())
            {
                return false;
            }

            ai.SetAlerted(false);
            cs.DrivenAlert = false;
            cs.LastAlertDriveTime = now;
            _lowers += 1;
            return true;
        }

        /// <summary>
        /// An AI without targeting support answers from the animal's target. For others, a target
        /// that cannot be read counts as present, which blocks the lower.
        /// </summary>
        static bool VanillaHasTarget(CreatureState cs)
        {
            if (!cs.SupportsTargeting)
            {
                var animal = cs.Animal;
                return animal != null && AnimalHasTarget(animal);
            }

            Character target;
            return !BehaviorSystem.TryGetTarget(cs, out target) || target != null;
        }

        /// <summary>
        /// Kept out of line so that a missing AnimalAI.m_target member fails only for an animal,
        /// whose patch is then not applied, and not when VanillaHasTarget is compiled for a monster.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool AnimalHasTarget(AnimalAI animal)
        {
            return animal.m_target != null;
        }

        /// <summary>
        /// Resets only the counters. Per-creature records and the report set are kept.
        /// </summary>
        public static void Clear()
        {
            _raises = 0;
            _lowers = 0;
            _blockedByVanillaTarget = 0;
            _blockedNotOurs = 0;
        }

        public static string DebugSummary()
        {
            return "[SoM/AlertDriver] available=" + Available
                + " raises=" + _raises + " lowers=" + _lowers + " "
                + "blocked(vanillaTarget)=" + _blockedByVanillaTarget
                + " blocked(notOurs)=" + _blockedNotOurs + " "
                + "debounce=" + MinDriveInterval.ToString("F2") + "s";
        }

        /// <summary>
        /// Sites whose exception has already been logged.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> _reported = new System.Collections.Generic.HashSet<string>();

        static void ReportOnce(string site, Exception ex)
        {
            // Add returns false for a site already present, so each site logs once until
            // ResetErrorSuppression.
            if (!_reported.Add(site))
            {
                return;
            }

            ShadowsOfMidgard.Log?.LogError(
                "[SoM] Exception in " + site + " (further occurrences suppressed) - alert state for the "
                + "affected creature is left exactly as vanilla last set it: " + ex);
        }

        public static void ResetErrorSuppression()
        {
            _reported.Clear();
        }
    }
}
