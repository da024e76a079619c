using System;
using BepInEx.Configuration;
using ServerSync;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Binds range-checked config entries, registers them with ServerSync when
    /// available, and optionally runs an apply callback once at bind time and
    /// again on every change.
    /// </summary>
    internal static class Binder
    {
        /// <summary>Latched so a broken ServerSync API is reported once, not per setting.</summary>
        private static bool _syncFailureReported;

        // =====================================================================
        //  F  ConfigEntry<float> with an optional apply callback
        // =====================================================================
        internal static ConfigEntry<float> F(ConfigFile file, ConfigSync sync,
            string section, string key, float def, float min, float max,
            string desc, Action<float> apply = null)
        {
            // The range is enforced by BepInEx on values it accepts, but apply still sanitizes,
            // because a hand-edited file or a synced value can reach it unchecked.
            ConfigEntry<float> e = BindCore(file, sync, section, key, def,
                new AcceptableValueRange<float>(min, max), desc);
            // Without a callback the entry is returned bound and registered, and nothing runs at
            // bind time.
            if (apply == null) return e;
            e.SettingChanged += (_, __) =>
            {
                // Reads e.Value at event time rather than capturing it, so the callback always
                // sees the value that is current, including a server push.
                try { apply(Sanitize(e.Value, min, max)); }
                catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            };
            // Initial apply.
            try { apply(Sanitize(e.Value, min, max)); }
            catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            // The callback has already run once with the initial value, so callers need no
            // separate first apply.
            return e;
        }

        // =====================================================================
        //  I  ConfigEntry<int>
        // =====================================================================
        internal static ConfigEntry<int> I(ConfigFile file, ConfigSync sync,
            string section, string key, int def, int min, int max,
            string desc, Action<int> apply = null)
        {
            ConfigEntry<int> e = BindCore(file, sync, section, key, def,
                new AcceptableValueRange<int>(min, max), desc);
            if (apply == null) return e;
            e.SettingChanged += (_, __) =>
            {
                // Ints have no NaN, so a plain clamp is enough. Example: a file value of 500 with
                // a max of 100 applies 100.
                try { apply(Mathf.Clamp(e.Value, min, max)); }
                catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            };
            try { apply(Mathf.Clamp(e.Value, min, max)); }
            catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            return e;
        }

        // =====================================================================
        //  B  ConfigEntry<bool>
        // =====================================================================
        internal static ConfigEntry<bool> B(ConfigFile file, ConfigSync sync,
            string section, string key, bool def, string desc,
            Action<bool> apply = null)
        {
            ConfigEntry<bool> e = BindCore(file, sync, section, key, def, null, desc);
            if (apply == null) return e;
            e.SettingChanged += (_, __) =>
            {
                try { apply(e.Value); }
                catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            };
            try { apply(e.Value); }
            catch (Exception ex) { ReportApplyFailure(section, key, ex); }
            return e;
        }

        // =====================================================================
        //  Shared glue: ServerSync registration is best-effort.
        //
        //  A failure must not leave the entry unbound. Fall back to the LOCAL
        //  value and report it once: this runs per setting.
        // =====================================================================
        private static ConfigEntry<T> BindCore<T>(ConfigFile file, ConfigSync sync,
            string section, string key, T def,
            AcceptableValueBase range, string desc)
        {
            // Binding happens before any sync attempt, so a ServerSync failure still leaves a
            // usable local entry.
            ConfigEntry<T> e = file.Bind(section, key, def,
                new ConfigDescription(desc, range));
            if (sync != null)
            {
                try { sync.AddConfigEntry(e); }
                catch (Exception ex)
                {
                    // A single latch is shared by every setting, so only the first failed
                    // registration in the session is logged.
                    if (!_syncFailureReported)
                    {
                        _syncFailureReported = true;
                        ShadowsOfMidgard.Log?.LogError(
                            "[SoM] ServerSync registration failed on [" + section + "] " + key +
                            ", so that setting now uses the LOCAL value instead of the server's. " +
                            "If this is a BepInEx API change it will affect every synced setting. " +
                            "Further occurrences suppressed. Reason: " + ex);
                    }
                }
            }
            return e;
        }

        /// <summary>
        /// Guards against non-finite and out-of-range values before they reach
        /// an apply callback.
        /// </summary>
        /// <remarks>
        /// NaN in particular defeats clamping: Unity's Mathf.Clamp returns NaN
        /// for NaN input, so a hand-edited config line containing NaN/Infinity
        /// would otherwise flow straight into apply.
        /// </remarks>
        private static float Sanitize(float v, float min, float max)
        {
            // A non-finite value maps to min rather than to the default, because only the range is
            // known here.
            if (float.IsNaN(v) || float.IsInfinity(v)) return min;
            return Mathf.Clamp(v, min, max);
        }

        private static void ReportApplyFailure(string section, string key, Exception ex)
        {
            ShadowsOfMidgard.Log?.LogError(
                "[SoM] Failed to apply config value [" + section + "] " + key + ": " + ex);
        }
    }
}
