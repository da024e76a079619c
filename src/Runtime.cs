/*
 * Holds the global switches that decide whether the perception override runs, and contains faults.
 * Perceiving is true only while Active is set and Degraded is not. Degrade latches the first
 * reason it is given and logs it, and no method here clears it. Guard and GuardBool run a body and
 * swallow any exception, logging only the first fault for each site name until
 * ResetErrorSuppression.
 */
using System;
using System.Collections.Generic;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Scheduler liveness and component fault containment.
    /// </summary>
    public static class Runtime
    {
        /// <summary>
        /// Active and Degraded are both needed for Perceiving. DegradedReason starts empty.
        /// </summary>
        public static bool Active;
        public static bool Degraded;
        public static string DegradedReason = "";

        /// <summary>
        /// The site names whose first fault has already been logged.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>();

        public static void Degrade(string reason)
        {
            // This latch means later calls keep the first reason and log nothing.
            if (Degraded)
            {
                return;
            }

            Degraded = true;
            // A null reason is recorded as "unspecified".
            DegradedReason = reason ?? "unspecified";
            ShadowsOfMidgard.Log?.LogError(
                "[SoM] DEGRADED - perception override disabled, falling back to vanilla. Reason: " + DegradedReason);
        }

        public static bool Perceiving
        {
            get { return Active && !Degraded; }
        }

        public static void Guard(string site, Action body)
        {
            try
            {
                // Any exception is swallowed here, so the caller continues as if the body had
                // returned.
                body();
            }
            catch (Exception ex)
            {
                Report(site, ex);
            }
        }

        /// <summary>
        /// Run <paramref name="body"/> and return its bool, or return true when it throws (true = vanilla value), with the first fault at <paramref name="site"/> reported. One shared containment wrapper.
        /// </summary>
        public static bool GuardBool(string site, Func<bool> body)
        {
            try
            {
                return body();
            }
            catch (Exception ex)
            {
                Report(site, ex);
                // On a fault the result is true, as the summary states.
                return true;
            }
        }

        /// <summary>Report an exception caught by a contained call site. The first occurrence per call site is logged, further occurrences are suppressed.</summary>
        public static void ReportFault(string site, Exception ex)
        {
            Report(site, ex);
        }

        private static void Report(string site, Exception ex)
        {
            // HashSet.Add returns false when the key is already present, so
            // a single Add both checks and records first-time reports.
            if (_reported.Add(site))
            {
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Exception in " + site + " (further occurrences suppressed): " + ex);
            }
        }

        /// <summary>Re-arm one-time error reporting after Shutdown.</summary>
        public static void ResetErrorSuppression()
        {
            // Clearing the set lets the next fault at every site be logged again.
            _reported.Clear();
        }
    }
}
