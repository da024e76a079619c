using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection.Emit;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Installs SoM's Harmony patch layer once the capability probe has
    /// cleared it: the three sense patches as one atomic group, then the AI
    /// update, attack, movement and lifecycle captures. Also wires the
    /// scheduler's act and publish callbacks.
    /// </summary>
    public static class PatchInstaller
    {
        public const string HarmonyId = "weldevex.shadowsofmidgard";

        private static Harmony _harmony;

        public static bool Installed { get; private set; }
        public static int AppliedCount { get; private set; }
        public static int SkippedCount { get; private set; }

        /// <summary>Apply the SoM decision layer. Idempotent; safe to call once from Plugin.Awake.</summary>
        public static bool Install()
        {
            // A repeat call does not install again. It reports whether the first attempt applied
            // anything, until Uninstall resets the state.
            if (Installed) return AppliedCount > 0;
            Installed = true;   // the attempt is made; never retry on a failing runtime

            try
            {
                if (!VanillaBind.Probed)
                {
                    Runtime.Degrade("PatchInstaller.Install() was called before " +
                                    "VanillaBind.Probe(); no capability table exists, so no patch can be shown to be safe");
                    return false;
                }
                if (!VanillaBind.PatchLayerInstallable)
                {
                    ShadowsOfMidgard.Log?.LogWarning(
                        "[SoM/Patches] capability gates refused the patch layer. SoM is loaded but will not " +
                        "override perception; the game runs vanilla. See the capability table above for which member changed.");
                    return false;
                }

                _harmony = new Harmony(HarmonyId);

                // The non-short-circuit & makes all three patches get attempted and logged even
                // when the first one fails.
                if (!(Apply(typeof(P_BaseAI_CanSeeTarget)) & Apply(typeof(P_BaseAI_CanHearTarget)) & Apply(typeof(P_BaseAI_CanSenseTarget))))
                {
                    // The three sense patches are one atomic group. Installing
                    // only some of them would give SoM two perception models on
                    // the same creature. Roll back and leave the game entirely vanilla.
                    ShadowsOfMidgard.Log?.LogError(
                        "[SoM/Patches] the sense patch group is atomic and one of its three members failed " +
                        "to install. Rolling the whole layer back rather than running two perception models " +
                        "on one creature.");
                    // Uninstall removes every patch this Harmony id applied, including the sense
                    // patches that did succeed.
                    Uninstall();
                    Runtime.Degrade("a member of the atomic sense patch group failed to install");
                    return false;
                }

                // The patches from here on install independently. A failure is counted in
                // SkippedCount but does not roll anything back.
                Apply(typeof(P_MonsterAI_UpdateAI));
                // Its prefix reads AnimalAI.m_target, so it is applied only while that member is bound.
                if (VanillaBind.Ok(VanillaBind.AnimalAI_Target)) Apply(typeof(P_AnimalAI_UpdateAI));
                Apply(typeof(P_Humanoid_StartAttack));
                Apply(typeof(P_Character_SetMoveDir));
                Apply(typeof(P_Character_UpdateWalking));

                Apply(typeof(P_BaseAI_Awake));
                Apply(typeof(P_BaseAI_OnDestroy));
                Apply(typeof(P_Player_OnSpawned));

                Apply(typeof(P_ZNetScene_Awake));

                // Act records each creature-step's decision; Publish replicates
                // the creature's track digest.
                Scheduler.Act     = OnDecision;
                Scheduler.Publish = OnPublish;

                bool showSaga = SOMConfig.ShowPatchSaga != null && SOMConfig.ShowPatchSaga.Value;
                if (SkippedCount > 0 || showSaga)
                    ShadowsOfMidgard.Log?.LogInfo(Report());
                else ShadowsOfMidgard.Log?.LogInfo(
                    $"[SoM/Patches] {AppliedCount} applied, none failed. " +
                    $"id={HarmonyId} " +
                    $"(Set ShowPatchSaga to list them.)");
                return AppliedCount > 0;
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError($"[SoM/Patches] install failed: {ex}");
                // _harmony may still be null here, and Uninstall handles that.
                Uninstall();
                Runtime.Degrade("the patch installer threw: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private static readonly List<string> _applied = new List<string>(12);
        private static readonly List<string> _skipped = new List<string>(12);

        /// <summary>
        /// Returns false instead of throwing, so one bad patch class cannot abort the rest of the
        /// install.
        /// </summary>
        private static bool Apply(Type patchClass)
        {
            string name = patchClass.Name;
            try
            {
                _harmony.CreateClassProcessor(patchClass).Patch();
                _applied.Add(name);
                AppliedCount++;
                return true;
            }
            catch (Exception ex)
            {
                _skipped.Add(name + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                SkippedCount++;
                ShadowsOfMidgard.Log?.LogError($"[SoM/Patches] {name} failed to install: {ex}");
                return false;
            }
        }

        public static void Uninstall()
        {
            // Unroute first, so the scheduler stops calling into the decision
            // layer before the patches are removed.
            Scheduler.Act     = null;
            Scheduler.Publish = null;
            // An unpatch failure is only logged. State is reset regardless, so a later Install can
            // run again.
            try { _harmony?.UnpatchSelf(); } catch (Exception ex) { ShadowsOfMidgard.Log?.LogWarning($"[SoM/Patches] unpatch failed: {ex}"); }
            _harmony = null;
            Installed = false;
            AppliedCount = 0;
            SkippedCount = 0;
            _applied.Clear();
            _skipped.Clear();
        }

        /// <summary>
        /// Scheduler.Act implementation. Called once per creature-step; records
        /// the step's decision as the creature's intent for the current
        /// scheduler tick. It writes no game state.
        /// </summary>
        private static void OnDecision(CreatureState cs, ref Track trk, PlayerProfile player,
                                       in Directives dir, StealthDecision decision, bool decided, float now)
        {
            try
            {
                if (cs == null) return;
                if (!decided || decision == null) return;
                // A player id of 0 is treated as no player, and nothing is captured for it.
                if (player == null || player.PlayerId == 0L) return;

                // One capture per tick; a later step in the same tick replaces
                // it only with a higher detection level.
                long tick = Scheduler.TicksRun;
                ref StealthIntent intent = ref cs.Intent;
                // Within one tick, an equal or lower detection level leaves the first capture in
                // place. A higher one replaces it. A capture from an earlier tick is always
                // replaced.
                if (intent.Valid && intent.CapturedTick == tick && decision.DetectionLevel <= intent.Detection)
                    return;
                intent.CaptureFrom(decision, player.PlayerId, now, tick);
            }
            catch (Exception ex) { Runtime.ReportFault("PatchInstaller.OnDecision", ex); }
        }

        /// <summary>
        /// Scheduler.Publish implementation: replicate one creature's track digest.
        /// </summary>
        private static void OnPublish(CreatureState cs, in Directives dir, float now)
        {
            try
            {
                if (cs == null) return;
                TrackDigest.Replicate(cs, now);
            }
            catch (Exception ex) { Runtime.ReportFault("PatchInstaller.OnPublish", ex); }
        }

        public static string Report()
        {
            var sb = new System.Text.StringBuilder(512);
            sb.Append("[SoM/Patches] ").Append(AppliedCount).Append(" applied");
            if (SkippedCount > 0) sb.Append(", ").Append(SkippedCount).Append(" FAILED");
            sb.Append(". id=").Append(HarmonyId);
            // Both lists are copied to arrays before the text is built.
            string[] ok = _applied.ToArray();
            for (int i = 0; i < ok.Length; i++) sb.AppendLine().Append("  ok     ").Append(ok[i]);
            string[] bad = _skipped.ToArray();
            for (int i = 0; i < bad.Length; i++) sb.AppendLine().Append("  FAILED ").Append(bad[i]);
            return sb.ToString();
        }

        public static string DebugSummary()
        {
            return $"[SoM/Patches] installed={Installed} applied={AppliedCount} skipped={SkippedCount} " +
                   $"act={(Scheduler.Act != null)} publish={(Scheduler.Publish != null)}";
        }
    }
}
