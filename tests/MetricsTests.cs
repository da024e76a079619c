// Jobs 24 to 26: stealth statistics on the local player's ZDO, their export on the server, and the
// debug log lines.
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Shares the single loaded plugin fixture with the other test classes in the "plugin"
    /// collection.
    /// </summary>
    [Collection("plugin")]
    public class MetricsTests : WorldTest
    {
        public MetricsTests(LoadedPlugin plugin) : base(plugin) { }

        /// <summary>
        /// The export file lives under BepInEx's config path in a ShadowsOfMidgard folder.
        /// </summary>
        private static string ExportFile => Path.Combine(BepInEx.Paths.ConfigPath, "ShadowsOfMidgard", "altetec_stealth.json");

        /// <summary>
        /// Decodes the metrics bytes on the player's ZDO into a buffer of MaxRows. It asserts
        /// exactly one row, written by this player and about this player, then returns that row.
        /// </summary>
        private static MetricsRowSnapshot Row(Player player)
        {
            var rows = new MetricsRowSnapshot[StealthMetrics.MaxRows];
            byte[] raw = player.m_nview.GetZDO().GetByteArray(SoMKeys.MetricsHash);
            Assert.Equal(1, StealthMetrics.Decode(raw, rows, out long reporter));
            Assert.Equal(player.GetPlayerID(), reporter);
            Assert.Equal(reporter, rows[0].SubjectId);
            return rows[0];
        }

        [Fact]
        public void SneakingAndBeingNoticedAreCountedOnTheLocalPlayersZdoEveryTenSeconds()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            player.SetCrouch(true);
            player.SetMoveDir(Vector3.left);
            W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 8f), Vector3.back);
            W.Step(5f);
            // At 5 s nothing has been published yet, because counters reach the ZDO every ten
            // seconds.
            Assert.Equal(0u, Row(player).SneakTimeDs);

            W.Step(5.5f);
            MetricsRowSnapshot row = Row(player);
            // At about 10.5 s the first publish holds about 10 s of sneaking, stored as 100
            // deciseconds, and about 20 m of crouched walking, stored as 200 decimetres.
            Assert.InRange(row.SneakTimeDs, 99u, 101u);
            Assert.InRange(row.SneakDistanceDm, 195u, 205u);
            Assert.True(row.TimesSeen >= 1);
            // The greydwarf 8 m ahead notices the player exactly once and engages exactly once.
            Assert.Equal(1u, row.AlertsCaused);
            Assert.Equal(1u, row.Engagements);
        }

        /// <summary>
        /// Crouches for the given number of seconds and then stands, so only that stretch counts as
        /// sneak time.
        /// </summary>
        private void Sneak(Player player, float seconds)
        {
            player.SetCrouch(true);
            W.Step(seconds);
            player.SetCrouch(false);
        }

        /// <summary>
        /// Checks that the export holds the expected player entry. It parses the first
        /// sneak_time_seconds with the invariant culture so the decimal point reads the same in any
        /// locale.
        /// </summary>
        private static double ExportedSneakTime()
        {
            string json = File.ReadAllText(ExportFile);
            Assert.Contains("\"7001\": {\n            \"name\": \"Aslaug\",", json);
            return double.Parse(Regex.Match(json, "\"sneak_time_seconds\": ([0-9.]+),").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void TheServerExportsChangedTotalsAtMostEveryMinuteAndAtShutdown()
        {
            File.Delete(ExportFile);
            Player player = W.SpawnPlayer(Vector3.zero);
            W.Step(0.1f);
            // The first server sweep writes the file at once, with an empty players object.
            Assert.Contains("\"players\": {}", File.ReadAllText(ExportFile));

            // Counters reach the player's ZDO every 10 s, the server sweeps them every 15 s and
            // writes at most once a minute: t = 60.
            Sneak(player, 5f);
            W.Step(56f);
            Assert.InRange(ExportedSneakTime(), 4.9, 5.1);

            File.Delete(ExportFile);
            // No totals changed during this minute, so no file is written even though a minute has
            // passed.
            W.Step(60f);
            Assert.False(File.Exists(ExportFile));

            Sneak(player, 2f);
            W.Step(13f);
            // By the same schedule, the 2 s sneak reaches the ZDO at t = 130. The sweep at t = 135
            // is more than a minute after the write at t = 60, so it writes a total of 7 s.
            Assert.InRange(ExportedSneakTime(), 6.9, 7.1);

            File.Delete(ExportFile);
            Sneak(player, 1f);
            W.Step(20f);
            // The 1 s sneak ends at about t = 137, but the file stays absent because less than a
            // minute has passed since t = 135. Closing the world still writes the 8 s total.
            Assert.False(File.Exists(ExportFile));
            W.CloseWorld();
            Assert.InRange(ExportedSneakTime(), 7.9, 8.1);
        }

        [Fact]
        public void WithTheExportSwitchedOffTheServerWritesNoFileAtShutdown()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            W.Step(0.1f);
            File.Delete(ExportFile);
            Sneak(player, 2f);
            W.Step(14f);
            // The export is switched off just before shutdown, after the sneak has already reached
            // the ZDO, so only the shutdown write is tested.
            Set(SOMConfig.TelemetryExport, false);
            W.CloseWorld();
            Assert.False(File.Exists(ExportFile));
        }

        [Fact]
        public void DebugSwitchesLogThrottledLinesAndTheFullTables()
        {
            Set(SOMConfig.DebugVision, true);
            Set(SOMConfig.DebugAI, true);
            Set(SOMConfig.DebugLogInterval, 1f);
            Set(SOMConfig.LogPerformance, true);
            W.SpawnPlayer(Vector3.zero);
            W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(3f);
            foreach (string tag in new[] { "[Visibility] Player: vis=", "[Noise] Player: noise=", "[Hiding] Player: hiding=", "[Camo] Player: camo=" })
                Assert.InRange(Log.Count(l => l.StartsWith(tag)), 3, 4);
            Assert.InRange(Log.Count(l => l.StartsWith("[LOS] ai=")), 1, 4);
            Assert.InRange(Log.Count(l => l.StartsWith("[Detection] ai=")), 2, 4);
            Assert.Contains(Log, l => l.StartsWith("[Detection] ai=") && l.Contains(": State=Engaged Det=1.00 Target=Player"));
            // The budget line appears once in the first 3 s. After another 8 s the count is two,
            // one line per ten seconds.
            Assert.Single(Log, l => l.StartsWith("[SoM][Budget] frames="));
            W.Step(8f);
            Assert.Equal(2, Log.Count(l => l.StartsWith("[SoM][Budget] frames=")));

            Log.Clear();
            Set(SOMConfig.DebugLogInterval, 0f);
            W.Step(1f);
            // With the interval at 0 the lines are no longer throttled, and one simulated second
            // yields 20 visibility lines.
            Assert.Equal(20, Log.Count(l => l.StartsWith("[Visibility]")));

            Log.Clear();
            Set(SOMConfig.DebugVision, false);
            Set(SOMConfig.ShowPatchSaga, true);
            W.Step(1f);
            // Switching vision debugging off also silences the LOS and Detection lines, even
            // though DebugAI is still on.
            Assert.DoesNotContain(Log, l => l.StartsWith("[Visibility]") || l.StartsWith("[LOS]") || l.StartsWith("[Detection]"));
            PatchInstaller.Uninstall();
            PatchInstaller.Install();
            // With ShowPatchSaga on, reinstalling the patches logs a summary with the applied
            // count and the Harmony id, followed by a line for each patch.
            Assert.Contains(Log, l => l.StartsWith("[SoM/Patches] " + PatchInstaller.AppliedCount + " applied. id=" + PatchInstaller.HarmonyId) && l.Contains("\n  ok     P_ZNetScene_Awake"));
        }
    }
}
