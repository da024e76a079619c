using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Forward migrations of <b>user-owned</b> configuration, done exactly once
    /// when a shipped build's schema moves ahead of the file on disk.
    /// </summary>
    /// <remarks>
    /// <para>The hazard this exists to prevent is LOSING A SLIDER THE USER SET.
    /// A config file is not ours: it is the user's record. So nothing here
    /// touches a file whose schema is already current, and when a migration does
    /// run it copies the file to ".bak" first and resets only the settings whose
    /// MEANING changed (so the value the user left there would now misbehave),
    /// leaving every unchanged setting exactly as it was.</para>
    ///
    /// <para>New users never reach any of this: a missing file is marked
    /// current and nothing else happens.</para>
    /// </remarks>
    public static class ConfigMigration
    {
        /// <summary>
        /// Bumped by every commit that moves a shipped section/key or changes a
        /// setting's meaning. Distinct from the leading digits on the section
        /// names.
        /// </summary>
        /// <remarks>
        ///   1 -> 2  The stealth gem and noise meter positions are reset
        ///           (EyePosX/Y, NoisePosX/Y), because the HUD now lives inside
        ///           Valheim's own interface.
        ///   2 -> 3  "ShowPatchSaga" changed MEANING and is reset to its default.
        ///   3 -> 4  "AllowDrag" changed MEANING and is reset to its new default
        ///           (on) so the feature is discoverable; everything else keeps
        ///           its value.
        /// </remarks>
        public const int CurrentConfigVersion = 4;

        private const string MetaSection = "0 - Meta";
        private const string VersionKey  = "ConfigVersion";

        /// <summary>The version the file had BEFORE this launch's migration step.</summary>
        public static int LoadedVersion { get; private set; } = CurrentConfigVersion;

        /// <summary>The bound marker. Null until <see cref="Begin"/> has run.</summary>
        public static ConfigEntry<int> Version { get; private set; }

        private static bool _begun, _stampPending;

        /// <summary>
        /// Binds the version marker and, on a pre-v<see cref="CurrentConfigVersion"/> file, backs it up
        /// and applies the migration steps. Call before any feature reads its settings.
        /// </summary>
        public static void Begin(ConfigFile file)
        {
            if (file == null || _begun) return;
            _begun = true;

            try
            {
                // A file that already exists but has no marker pre-dates the
                // marker, so it starts at schema 1; a new install starts at the
                // current schema with nothing to migrate.
                var path   = file.ConfigFilePath;
                bool preExisted = File.Exists(path);

                Version = file.Bind(MetaSection, VersionKey,
                    preExisted ? 1 : CurrentConfigVersion,
                    new ConfigDescription(
                        "Schema version of this config file. Maintained by " +
                        "Shadows of Midgard - do not edit. When the mod's schema " +
                        "moves ahead of this number, the file is backed up to " +
                        "ShadowsOfMidgard.cfg.bak and only the settings whose " +
                        "MEANING changed are reset to their new defaults. " +
                        "Everything you have tuned is left alone.",
                        new AcceptableValueRange<int>(1, CurrentConfigVersion)));

                LoadedVersion = Version.Value;
                if (LoadedVersion >= CurrentConfigVersion) return;     // already current

                // ---- About to change a file that is the user's own -------
                // Back it up FIRST, before touching anything, so the original
                // is always recoverable.
                var backup = path + ".bak";
                try { File.Copy(path, backup, overwrite: true); }
                catch (Exception ex)
                {
                    // The migration still runs: the reset below only ever
                    // touches the settings whose meaning changed.
                    ShadowsOfMidgard.Log?.LogError(
                        "[SoM] Could not back up '" + path + "' before migrating (" + ex.Message +
                        "). Migrating anyway - only settings whose meaning changed are " +
                        "touched, so the risk is bounded.");
                }

                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM] Migrating config from schema v" + LoadedVersion + " to v" + CurrentConfigVersion + ". " +
                    "A copy of your existing file is at '" + backup + "'. " +
                    DescribeMigration(LoadedVersion) +
                    " Every other setting keeps the value you gave it.");

                for (int v = LoadedVersion; v < CurrentConfigVersion; v++)
                    ApplyStep(file, v);

                _stampPending = true;
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Config migration failed and will be retried on the next launch: " + ex);
            }
        }

        /// <summary>Writes the new version once the file has been rebound.</summary>
        public static void Complete(ConfigFile file)
        {
            if (file == null || !_stampPending || Version == null) return;
            try
            {
                Version.Value = CurrentConfigVersion;
                file.Save();
                _stampPending = false;
                ShadowsOfMidgard.Log?.LogInfo(
                    "[SoM] Config migration to schema v" + CurrentConfigVersion + " complete.");
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Config migration applied but the new schema version could not be saved (" +
                    ex.Message + "). It will run again on the next launch, which is harmless.");
            }
        }

        /// <summary>
        /// The individual steps. Each is a no-op unless its `case` is reached.
        /// FUTURE MIGRATIONS APPEND A `case` HERE AND BUMP THE CONSTANT.
        /// </summary>
        private static void ApplyStep(ConfigFile file, int fromVersion)
        {
            switch (fromVersion)
            {
                case 1:
                    // The overlay now lives inside Valheim's own HUD, so the
                    // same saved position names a DIFFERENT spot. Only these
                    // keys change meaning; every other key is left untouched.
                    Forget(file, "UI", "EyePosX");
                    Forget(file, "UI", "EyePosY");
                    Forget(file, "UI", "NoisePosX");
                    Forget(file, "UI", "NoisePosY");
                    break;
                case 2:
                    // Reset only the key whose MEANING changed.
                    Forget(file, "9 - Debug", "ShowPatchSaga");
                    break;
                case 3:
                    // The HUD may now be moved whenever a menu has freed the
                    // cursor. Reset the key to the new default, which is ON, so
                    // the feature is discoverable rather than hidden behind a flag.
                    Forget(file, "UI", "AllowDrag");
                    break;
            }
        }

        /// <summary>Human-readable summary of what each migration did, for the log.</summary>
        private static string DescribeMigration(int fromVersion)
        {
            switch (fromVersion)
            {
                case 1: return "The stealth gem and noise meter positions are reset, because the HUD now " +
                               "lives inside Valheim's own interface and your saved coordinates were " +
                               "measured from the middle of the screen instead. Drag them where you " +
                               "want them once more.";
                case 2: return "'ShowPatchSaga' is reset to off. It used to print the list of applied patches; " +
                               "it now prints the full startup tables, which a healthy launch reports in one " +
                               "line each instead. Anything that FAILS is still reported in full either way.";
                case 3: return "'AllowDrag' is reset to on. The stealth gem and noise meter are now draggable " +
                               "whenever a menu has freed the mouse cursor, and they never block or swallow " +
                               "mouse clicks. Turn it back off if you want the HUD locked in place.";
                default: return "Settings whose meaning changed are reset to their new defaults.";
            }
        }

        // =====================================================================
        //  Garbage collection for keys left behind by an OLDER layout
        //
        //  BepInEx keeps lines it could not bind under its orphaned entries
        //  and writes them back on every save. This pass removes them.
        // =====================================================================

        /// <summary>
        /// One bounded, non-blocking pass that strikes orphaned definitions off
        /// the config and rewrites the file once.
        /// </summary>
        public static void PurgeOrphans(ConfigFile file)
        {
            if (file == null) return;
            try
            {
                System.Collections.IDictionary orphans = FindOrphanTable(file);

                if (orphans == null || orphans.Count == 0) return;

                // The key collection is a view of the live dictionary: copy it
                // out before deleting.
                var doomed = new List<ConfigDefinition>(orphans.Count);
                foreach (var key in orphans.Keys)
                    if (key is ConfigDefinition d) doomed.Add(d);

                if (doomed.Count == 0) return;

                // Which sections went, for the log.
                var sections = new SortedSet<string>(StringComparer.Ordinal);

                // Turn SaveOnConfigSet off for the batch and save once at the
                // end, rather than rewriting the file per removed key.
                bool previousSave = file.SaveOnConfigSet;
                try
                {
                    file.SaveOnConfigSet = false;
                    for (int i = 0; i < doomed.Count; i++)
                    {
                        Forget(file, doomed[i].Section, doomed[i].Key);
                        sections.Add(doomed[i].Section);
                    }
                }
                finally { file.SaveOnConfigSet = previousSave; }

                file.Save();

                ShadowsOfMidgard.Log?.LogInfo(
                    "[SoM] Tidied " + doomed.Count + " setting(s) out of the config file that no longer exist in " +
                    "this version, from: " + string.Join(", ", new List<string>(sections).ToArray()) + ". They were left behind by an older layout and had no effect on anything - the live settings are the numbered sections. Nothing you can currently change was touched.");
            }
            catch (Exception ex)
            {
                // Purely cosmetic.
                ShadowsOfMidgard.Log?.LogWarning(
                    "[SoM] Could not tidy stale keys out of the config file (" + ex.Message + "). Harmless - they are inert either way.");
            }
        }

        /// <summary>
        /// The orphan table, read through the property if there is one and
        /// through the field otherwise.
        /// </summary>
        private static System.Collections.IDictionary FindOrphanTable(ConfigFile file)
        {
            var t = typeof(ConfigFile);

            var prop = t.GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop != null && prop.CanRead)
                return prop.GetValue(file, null) as System.Collections.IDictionary;

            var f = t.GetField("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null)
                return f.GetValue(file) as System.Collections.IDictionary;

            return null;
        }

        /// <summary>
        /// Removes a (section,key) from the config so the plugin's own Bind
        /// writes it back at the CURRENT default rather than resurfacing the
        /// stale user value.
        /// </summary>
        /// <remarks>
        /// A key that is not bound yet is bound first, so that Remove has an
        /// entry to remove.
        /// </remarks>
        private static void Forget(ConfigFile file, string section, string key)
        {
            try
            {
                var def = new ConfigDefinition(section, key);
                if (!file.ContainsKey(def))
                    file.Bind(section, key, string.Empty,
                        ConfigDescription.Empty);
                file.Remove(def);
            }
            catch (Exception ex)
            {
                // Report it rather than let one bad key abort the remaining
                // removals.
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Could not reset stale config key [" + section + "] " + key +
                    " during migration; delete that line from the .cfg by hand if it " +
                    "misbehaves. Reason: " + ex.Message);
            }
        }
    }
}
