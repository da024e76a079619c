/*
 * Adds a skill-scaled bonus to the local player's sneak speed and stops hostile creatures from
 * attacking until they are alerted. Attach rewrites a Character method's instructions so that its
 * sneak speed passes through Apply, which adds Bonus. Bonus consults SneakerPresent and
 * SneakerActive, which look up SNEAKer once and subscribe to its Enable Mod setting; Clear undoes
 * that state so the next lookup starts over. The StartAttack prefix vetoes a hostile's swing only
 * while its track of the target player is measured, trustworthy and below Alerted. The UpdateAI
 * postfix acts on the stealth intent held for that creature, or invalidates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Sneaking speed for the local player: the sneak skill adds a bonus to the
    /// stored sneak speed. When SNEAKer is installed and enabled, the bonus can
    /// step aside for it.
    /// </summary>
    public static class SneakSpeed
    {
        /// <summary>The plugin GUID of SNEAKer, the sneak counterpart of RUNner.</summary>
        public const string SneakerGuid = "examplemodder.SNEAKer";

        /// <summary>0 until resolved, 1 present, 2 absent.</summary>
        private static int _sneaker;

        /// <summary>
        /// Resolves lazily on first read and caches the answer in _sneaker, so the plugin table is
        /// searched and the setting hooked once per Clear cycle.
        /// </summary>
        public static bool SneakerPresent
        {
            get
            {
                if (_sneaker == 0)
                {
                    // A null plugin table counts as absent, and the cached 2 holds until Clear.
                    bool present = Chainloader.PluginInfos != null
                        && Chainloader.PluginInfos.ContainsKey(SneakerGuid);
                    _sneaker = present ? 1 : 2;
                    if (present)
                    {
                        // The hook runs only on the resolving read that finds SNEAKer, never on
                        // later reads.
                        HookSneakerSwitch();
                        ShadowsOfMidgard.Log?.LogInfo(SOMConfig.Active.StepAsideForSneaker
                            ? "[SoM/Sneak] SNEAKer is installed: while its Enable Mod is on, SoM adds no sneak bonus of its own (StepAsideForSNEAKer = on)."
                            : "[SoM/Sneak] SNEAKer is installed and StepAsideForSNEAKer is off: both sneak bonuses add up.");
                    }
                }
                return _sneaker == 1;
            }
        }

        /// <summary>SNEAKer is installed and its Enable Mod is on.</summary>
        public static bool SneakerActive => SneakerPresent && _sneakerOn;

        /// <summary>
        /// Starts on, so SNEAKer counts as enabled until its setting is read; if hooking fails, it
        /// stays on.
        /// </summary>
        private static bool _sneakerOn = true;

        /// <summary>
        /// Kept so that Clear can unsubscribe from the same ConfigFile it subscribed to.
        /// </summary>
        private static ConfigFile _sneakerConfig;
        private static ConfigEntryBase _sneakerEnable;

        /// <summary>
        /// Finds SNEAKer's Enable Mod setting, reads it, and reads it again on
        /// every change to it.
        /// </summary>
        private static void HookSneakerSwitch()
        {
            try
            {
                BaseUnityPlugin instance = Chainloader.PluginInfos.TryGetValue(SneakerGuid, out PluginInfo info)
                    ? info?.Instance
                    : null;
                ConfigFile config = instance != null ? instance.Config : null;
                if (config == null) return;

                // Takes the first entry whose key is "Enable Mod", whatever its section; with none
                // found, nothing is subscribed and the switch stays on.
                foreach (ConfigDefinition key in config.Keys)
                {
                    if (key.Key != "Enable Mod") continue;
                    _sneakerEnable = config[key];
                    break;
                }
                if (_sneakerEnable == null) return;

                _sneakerConfig = config;
                // Subscribes before the first read, so later changes to the entry re-run
                // ReadSneakerSwitch.
                _sneakerConfig.SettingChanged += OnSneakerSettingChanged;
                ReadSneakerSwitch();
            }
            catch (System.Exception ex)
            {
                ShadowsOfMidgard.Log?.LogWarning("[SoM/Sneak] could not read SNEAKer's Enable Mod; treating it as on. " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void OnSneakerSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Changes to any other entry in SNEAKer's config are ignored.
            if (e != null && ReferenceEquals(e.ChangedSetting, _sneakerEnable)) ReadSneakerSwitch();
        }

        private static void ReadSneakerSwitch()
        {
            object boxed = _sneakerEnable?.BoxedValue;
            // Only a value whose text is "Off", in any letter case, turns the switch off; a null
            // value leaves it on.
            _sneakerOn = boxed == null || !string.Equals(boxed.ToString(), "Off", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Bonus m/s at the current skill level; 0 whenever the rule does not apply.</summary>
        public static float Bonus(Character character)
        {
            // Only the local player gets a bonus; every other character, and null, gets 0.
            if (!ReferenceEquals(character, Player.m_localPlayer) || character == null) return 0f;

            StealthConfigModel cfg = SOMConfig.Active;
            if (!cfg.SkillSneakSpeed || cfg.SneakSpeedBonusAtMax <= 0f) return 0f;
            if (cfg.StepAsideForSneaker && SneakerActive) return 0f;
            // An encumbered player sneaks at the stored speed with no bonus.
            if (character.IsEncumbered()) return 0f;

            float factor = character.GetSkillFactor(Skills.SkillType.Sneak);
            // NaN is tested separately because it fails every comparison and would otherwise reach
            // the multiplication.
            if (float.IsNaN(factor) || factor <= 0f) return 0f;
            if (factor > 1f) factor = 1f;

            // Linear in skill: with SneakSpeedBonusAtMax 0.5 and a factor of 0.4, the bonus is 0.2
            // m/s; a factor above 1 has been capped, so 0.5 is the most.
            return cfg.SneakSpeedBonusAtMax * factor;
        }

        /// <summary>
        /// The stored local `speed` plus the bonus; on a fault the speed is
        /// returned unchanged.
        /// </summary>
        public static float Apply(float speed, Character character)
        {
            try
            {
                return speed + Bonus(character);
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("SneakSpeed.Apply", ex);
                // On a fault the game keeps its own speed rather than a partial result.
                return speed;
            }
        }

        public static void Clear()
        {
            // Unsubscribes before dropping the reference, so a later re-resolve that hooks again
            // does not leave two handlers on the same config.
            if (_sneakerConfig != null) _sneakerConfig.SettingChanged -= OnSneakerSettingChanged;
            _sneakerConfig = null;
            _sneakerEnable = null;
            _sneakerOn = true;
            // The next read of SneakerPresent searches the plugin table again.
            _sneaker = 0;
        }

        // --- Transpiler --------------------------------------------------------

        /// <summary>
        /// Inserts `Ldarg_0; Call Apply` ahead of the speed store that follows the
        /// IsEncumbered test. Any other shape refuses the attachment with a reason.
        /// </summary>
        public static bool Attach(List<CodeInstruction> code, out string why)
        {
            MethodInfo encumbered = AccessTools.Method(typeof(Character), "IsEncumbered");
            FieldInfo jogField = AccessTools.Field(typeof(Character), "m_speed");
            MethodInfo apply = AccessTools.Method(typeof(SneakSpeed), nameof(Apply));
            if (encumbered == null || jogField == null || apply == null)
            {
                why = "IsEncumbered, m_speed or the hook could not be resolved";
                return false;
            }

            // Exactly one read of m_speed is required because it marks the jog-speed store that
            // the sneak store is compared against.
            int reads = code.Count(c => c.LoadsField(jogField));
            if (reads != 1)
            {
                why = "m_speed is read " + reads + " times, expected 1";
                return false;
            }

            int jogLoad = code.FindIndex(c => c.LoadsField(jogField));
            // The first local store at or after the m_speed read is taken as the jog store.
            int jogStore = code.FindIndex(jogLoad, IsLocalStore);
            int testAt = code.FindIndex(c => c.Calls(encumbered));
            // The sneak store is the first local store at or after the IsEncumbered call.
            int storeAt = testAt < 0 ? -1 : code.FindIndex(testAt, IsLocalStore);
            // It must lie within 12 instructions of the test; farther away, it is refused rather
            // than guessed at.
            if (testAt < 0 || storeAt < 0 || storeAt - testAt > 12)
            {
                why = "no sneak speed store after the IsEncumbered test";
                return false;
            }
            // Opcode and operand must both match, so the sneak store writes the same local that
            // holds the jog speed.
            if (jogStore < 0 || code[jogStore].opcode != code[storeAt].opcode
                || !Equals(code[jogStore].operand, code[storeAt].operand))
            {
                why = "the sneak and jog speeds are not stored in the same local";
                return false;
            }

            // Inserted before the store: the speed is on the stack, Ldarg_0 pushes the method's
            // instance, and Apply(speed, character) consumes both and leaves the adjusted speed
            // for the store.
            code.InsertRange(storeAt, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, apply)
            });
            why = null;
            return true;
        }

        // Any form of stloc. Harmony's IsStloc takes a LocalBuilder, a type the netstandard
        // build of mscorlib does not carry.
        private static bool IsLocalStore(CodeInstruction c)
        {
            OpCode op = c.opcode;
            return op == OpCodes.Stloc || op == OpCodes.Stloc_S || op == OpCodes.Stloc_0
                || op == OpCodes.Stloc_1 || op == OpCodes.Stloc_2 || op == OpCodes.Stloc_3;
        }
    }

    // -------------------------------------------------------------------------
    // Hostiles hold fire on a player the track has not reached Alerted on.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Vetoes a hostile's attack while its target player's track is measured,
    /// trustworthy and still below Alerted.
    ///
    /// Runs after the mod's prefixes, so a throttle or Enabled veto stands.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack),
        new System.Type[] { typeof(Character), typeof(bool) })]
    internal static class P_Humanoid_StartAttack
    {
        /// <summary>
        /// Low priority; an earlier prefix that skipped the original is respected.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static bool Prefix(Humanoid __instance, bool __runOriginal)
        {
            // An earlier prefix that skipped the original keeps it skipped; returning false here
            // adds no veto of its own.
            if (!__runOriginal) return false;
            try
            {
                // Only while our own perception runs may this veto.
                if (!Runtime.Perceiving) return true;
                // Every case that cannot be resolved returns true, so the attack goes ahead unless
                // the track positively says the target is not yet noticed.
                if (__instance == null || __instance.IsPlayer()) return true;
                if (!CreatureRegistry.TryGet(__instance, out CreatureState cs) || cs == null) return true;
                if (!cs.Drivable) return true;
                if (cs.IsExempt || StealthExemption.IsExempt(cs.Ai)) return true;
                if (__instance.IsDead() || __instance.IsTamed()) return true;

                MonsterAI monster = cs.Monster;
                if (monster == null) return true;

                Character t = monster.GetTargetCreature();
                if (t == null || !t.IsPlayer()) return true;

                // An id of 0 means the player is not registered, so there is no track to consult.
                long playerId = PlayerRegistry.IdOf(t as Player);
                if (playerId == 0L) return true;

                TrackTable tracks = cs.Tracks;
                if (tracks == null || !tracks.TryGet(playerId, out int slot)) return true;

                ref Track trk = ref tracks.At(slot);
                // A target never measured keeps its swing.
                if (!SenseGate.Measured(in trk)) return true;
                // A stale positive reading may not hold a swing back.
                if (!Budget.PositiveIsTrustworthy(in trk, UnityEngine.Time.time)) return true;
                // At Alerted or any later state the swing is allowed.
                if (trk.State >= VanillaAlertness.Alerted) return true;

                StealthDebugger.LogCombatBlock(cs.Creature, "track below Alerted");
                // The only veto: measured, trustworthy, and below Alerted.
                return false;
            }
            catch (Exception ex)
            {
                Runtime.ReportFault("P_Humanoid_StartAttack", ex);
                // A fault lets the attack proceed.
                return true;
            }
        }
    }

    /// <summary>
    /// After each MonsterAI.UpdateAI call, acts on the stealth intent captured
    /// during that call, or drops it when the creature is not ours to drive.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI),
        new System.Type[] { typeof(float) })]
    internal static class P_MonsterAI_UpdateAI
    {
        // One instance is reused on every call; Reset clears it first so nothing from the previous
        // creature carries over.
        private static readonly StealthDecision _scratch = new StealthDecision();

        [HarmonyPostfix, HarmonyPriority(Priority.Low)]
        private static void Postfix(MonsterAI __instance, float dt)
        {
            try
            {
                // Only while our own perception runs.
                if (!Runtime.Perceiving) return;
                if (__instance == null) return;
                if (!CreatureRegistry.TryGet(__instance, out CreatureState cs) || cs == null) return;

                if (!cs.Drivable)
                {
                    // The frame's plan dies with the frame.
                    cs.Intent.Invalidate();
                    return;
                }
                if (StealthExemption.IsExempt(__instance))
                {
                    // An exempt creature must not act on a plan made before the exemption.
                    cs.Intent.Invalidate();
                    return;
                }

                Character ai = cs.Creature;
                // Dead, tamed or sleeping creatures return without invalidating, so their intent
                // is left as it stands.
                if (ai == null || ai.IsDead() || ai.IsTamed()) return;
                if (__instance.IsSleeping()) return;

                ref StealthIntent intent = ref cs.Intent;
                float now = UnityEngine.Time.time;
                if (!intent.IsFresh(now))
                {
                    // A stale plan must not survive into the next frame.
                    intent.Invalidate();
                    return;
                }

                PlayerProfile profile = null;
                // If the player is not found, profile stays null and is passed on as null.
                PlayerRegistry.TryGet(intent.PlayerId, out profile);

                // The plan is rehydrated into scratch and acted on; the intent's
                // call for help is then cleared so it is not raised again.
                _scratch.Reset();
                intent.RehydrateInto(_scratch);
                // Cleared after rehydration, so the scratch copy still carries this call for help
                // into Apply, while the intent does not raise it again on a later frame.
                intent.Group.CallForHelp = false;

                BehaviorSystem.Apply(cs, in profile, _scratch, dt, now);
            }
            catch (Exception ex)
            {
                // Faults are reported and swallowed, so the original UpdateAI result stands.
                Runtime.ReportFault("P_MonsterAI_UpdateAI", ex);
            }
        }
    }
}
