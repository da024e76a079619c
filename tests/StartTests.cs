// Jobs 1 to 3: loading the mod, its settings and their sync, and the upgrade of an old file.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    [Collection("plugin")]
    public class StartTests : WorldTest
    {
        public StartTests(LoadedPlugin plugin) : base(plugin) { }

        [Fact]
        public void LoadingProbesTheGameAppliesThePatchesAndStartsTheScheduler()
        {
            Assert.Contains(Plugin.StartLog, l => l.StartsWith("[SoM/VanillaBind] 27/27 vanilla capabilities bound"));
            Assert.Contains(Plugin.StartLog, l => l.StartsWith("[SoM/Patches] " + PatchInstaller.AppliedCount + " applied, none failed"));
            Assert.True(PatchInstaller.AppliedCount >= 11);
            // One step is needed before the scheduler reports Perceiving.
            W.Step(0.1f);
            Assert.True(Runtime.Perceiving);
        }

        [Fact]
        public void EverySectionIsWrittenAndChangesReachTheModelAndTheSync()
        {
            string cfg = File.ReadAllText(Plugin.ConfigFile);
            foreach (string section in new[] { "0 - General", "0 - Meta", "1 - Systems", "2 - StealthBrain", "3 - Visibility",
                "4 - Noise", "5 - Hiding", "6 - Camo", "7 - Awareness", "8 - Detection Ranges", "9 - Debug", "10 - Sneak Speed", "UI" })
                Assert.Contains("[" + section + "]", cfg);
            // The "##" description line and the "#" range line follow BepInEx's config file
            // layout, so they show that the description and the range were attached to the entry.
            Assert.Contains("## How much fog subtracts from your visibility.", cfg);
            Assert.Contains("# Acceptable value range: From 0 to 1", cfg);

            var entry = (BepInEx.Configuration.ConfigEntry<float>)Plugin.World.Plugin.Config[new BepInEx.Configuration.ConfigDefinition("3 - Visibility", "FogVisReduction")];
            Set(entry, 0.9f);
            Assert.Equal(0.9f, SOMConfig.Active.FogVisReduction);
            // 5 lies outside the 0 to 1 range, so the model receives the clamped value 1.
            Set(entry, 5f);
            Assert.Equal(1f, SOMConfig.Active.FogVisReduction);

            // ServerConfigLocked acts as the sync lock; the UI toggle stays out of the synced
            // entries, so each client keeps its own value.
            Assert.Same(SOMConfig.ServerConfigLocked, SOMConfig.Sync.LockingEntry);
            Assert.Contains(entry, SOMConfig.Sync.SyncedEntries);
            Assert.DoesNotContain(SOMConfig.EnableStealthUI, SOMConfig.Sync.SyncedEntries);
        }

        [Fact]
        public void AnOldFileIsBackedUpResetWhereMeaningChangedAndTidied()
        {
            // The .bak file keeps the old file's values as they were before migration.
            string backup = File.ReadAllText(Plugin.ConfigFile + ".bak");
            Assert.Contains("ShowPatchSaga = true", backup);
            Assert.Contains("AllowDrag = false", backup);
            // The old file was read as version 1 and is rewritten as version 4; ShowPatchSaga and
            // AllowDrag come out opposite to their backed-up values.
            Assert.Equal(1, ConfigMigration.LoadedVersion);
            Assert.Equal(0.3f, SOMConfig.Active.VisionThreshold);
            Assert.False(SOMConfig.ShowPatchSaga.Value);
            Assert.True(SOMConfig.UI_AllowDrag.Value);
            Assert.Equal(80f, SOMConfig.UI_EyePosX.Value);
            string cfg = File.ReadAllText(Plugin.ConfigFile);
            Assert.Contains("ConfigVersion = 4", cfg);
            // Keys that are no longer known are dropped from the rewritten file.
            Assert.DoesNotContain("OldKnob", cfg);
        }
    }
}
