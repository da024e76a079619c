// Job 4: surviving a changed game. The probe runs once per process against the stand-in game, which
// has every member; a changed game is stood in for by marking the probe's own row for that member
// as failed, which is the verdict the probe gives a missing member. Rows are restored after.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Capability rows are failed only inside using blocks, and the patch layer is reinstalled in
    /// finally blocks so later tests see the full game again.
    /// </summary>
    [Collection("plugin")]
    public class DegradeTests : WorldTest
    {
        public DegradeTests(LoadedPlugin plugin) : base(plugin) { }

        /// <summary>
        /// Single throws unless exactly one row has this name; Ok is set false through reflection,
        /// and the returned Undo sets it back to true on Dispose.
        /// </summary>
        private static IDisposable Fail(string capability)
        {
            VanillaCapability row = VanillaBind.Capabilities.Single(c => c.Name == capability);
            PropertyInfo ok = typeof(VanillaCapability).GetProperty(nameof(VanillaCapability.Ok));
            ok.SetValue(row, false);
            return new Undo(() => ok.SetValue(row, true));
        }

        /// <summary>
        /// Runs the given action on each Dispose call.
        /// </summary>
        private sealed class Undo : IDisposable
        {
            private readonly Action _a;
            public Undo(Action a) { _a = a; }
            public void Dispose() => _a();
        }

        [Fact]
        public void TheProbeReportsEveryMemberAndItsImpactForTheLoadedGame()
        {
            string report = VanillaBind.Report();
            // All 27 rows are bound and none failed.
            Assert.StartsWith("[SoM/VanillaBind] capability probe: 27/27 bound - NOTHING FAILED", report);
            foreach (VanillaCapability c in VanillaBind.Capabilities)
                Assert.Matches("\n  ok     " + Regex.Escape(c.Name) + " +" + c.Impact + "\r?\n", report);
            Assert.Contains("gates: sense=True alert=True losGeometry=True creatureRoster=True playerRoster=True playerIdentity=True mistGate=True targetWrite=True damageHook=True", report);
            Assert.Contains("capabilities=27/27", SoMInterop.Report());
        }

        [Fact]
        public void AFailedFeatureRowSwitchesOnlyThatFeatureOffAndAFailedFatalRowKeepsTheGameVanilla()
        {
            // Saved so the count after reinstalling can be compared with the count the test
            // started from.
            int applied = PatchInstaller.AppliedCount;
            Player player = W.SpawnPlayer(Vector3.zero);
            // With the damage hook failed, the creature is still driven, but a hit no longer
            // raises its track.
            using (Fail(VanillaBind.Character_OnDamagedDelegate))
            {
                MonsterAI unhooked = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 30f), Vector3.forward);
                W.Step(1f);
                unhooked.m_character.Damage(5f, player);
                W.Step(0.2f);
                Assert.True(SoMInterop.IsDriving(unhooked.m_character));
                Assert.Equal(SoMInterop.AlertnessUnaware, SoMInterop.GetTrackAlertness(unhooked.m_character, player.GetPlayerID()));
            }
            MonsterAI hooked = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(5f, 0f, 30f), Vector3.forward);
            W.Step(1f);
            hooked.m_character.Damage(5f, player);
            W.Step(0.2f);
            Assert.Equal(SoMInterop.AlertnessEngaged, SoMInterop.GetTrackAlertness(hooked.m_character, player.GetPlayerID()));

            // A creature 30 m ahead in the open: vanilla sees the player, the stealth model does not.
            MonsterAI watcher = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(-5f, 0f, 30f), Vector3.back);
            W.Step(1f);
            Assert.False(watcher.CanSeeTarget(player));
            try
            {
                // Without AnimalAI.m_target the animal patch, which reads it, is left out.
                using (Fail(VanillaBind.AnimalAI_Target))
                {
                    // Reinstalling with the animal target row failed leaves out exactly one patch,
                    // the animal one.
                    PatchInstaller.Uninstall();
                    Assert.True(PatchInstaller.Install());
                    Assert.Equal(applied - 1, PatchInstaller.AppliedCount);
                    Assert.DoesNotContain("P_AnimalAI_UpdateAI", PatchInstaller.Report());
                }
                // With the alert row failed, sense patches alone could install, yet Install
                // refuses the whole layer and applies nothing, so the game's own sight sees the
                // player again.
                using (Fail(VanillaBind.BaseAI_SetAlerted))
                {
                    Assert.False(VanillaBind.AlertDriveAvailable);
                    Assert.True(VanillaBind.SensePatchesInstallable);
                    PatchInstaller.Uninstall();
                    Assert.False(PatchInstaller.Install());
                    Assert.Contains(Log, l => l.StartsWith("[SoM/Patches] capability gates refused the patch layer."));
                    Assert.Equal(0, PatchInstaller.AppliedCount);
                    Assert.True(watcher.CanSeeTarget(player));
                }
            }
            finally
            {
                // The using blocks have already restored the rows, so this reinstall brings back
                // every patch.
                PatchInstaller.Uninstall();
                PatchInstaller.Install();
            }
            Assert.Equal(applied, PatchInstaller.AppliedCount);
            Assert.False(watcher.CanSeeTarget(player));
        }

        [Fact]
        public void DegradingKeepsTheFirstReasonAndHandsEveryCreatureBackToVanilla()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI watcher = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 30f), Vector3.back);
            W.Step(1f);
            Assert.False(watcher.CanSeeTarget(player));
            try
            {
                // Only the first reason is kept and logged; the second call adds no DEGRADED line.
                Runtime.Degrade("a member changed");
                Runtime.Degrade("a second reason");
                Assert.Equal(new[] { "[SoM] DEGRADED - perception override disabled, falling back to vanilla. Reason: a member changed" },
                    Log.Where(l => l.Contains("DEGRADED")));
                // One step after degrading, the creature is handed back: the game's sight applies
                // again and the brain is off.
                W.Step(0.5f);
                Assert.False(Runtime.Perceiving);
                Assert.True(watcher.CanSeeTarget(player));
                Assert.True(SoMInterop.IsBrainOff(watcher.m_character));
                Assert.False(SoMInterop.IsDriving(watcher.m_character));
                Assert.Equal("a member changed", SoMInterop.GetDegradedReason());
                Assert.Contains("degraded=1 (a member changed)", SoMInterop.Report());
            }
            finally
            {
                // The flags are reset by hand so later tests run with perception on.
                Runtime.Degraded = false;
                Runtime.DegradedReason = "";
            }
        }
    }
}
