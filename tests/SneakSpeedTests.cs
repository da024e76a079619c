// Job 10: the Sneak skill's bonus on the local player's sneak speed, through the transpiler on
// Character.UpdateWalking, and its stepping aside for SNEAKer.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    [Collection("plugin")]
    public class SneakSpeedTests : WorldTest
    {
        public SneakSpeedTests(LoadedPlugin plugin) : base(plugin) { }

        private ConfigEntry<T> Entry<T>(string key) =>
            (ConfigEntry<T>)Plugin.World.Plugin.Config[new ConfigDefinition("10 - Sneak Speed", key)];

        /// <summary>
        /// Sets the Sneak skill to 50, crouches and pushes forward; the fixed 0.5 factor in Boosted
        /// is paired with this level 50, so changing one means changing the other.
        /// </summary>
        private static Player Sneaking(Player p)
        {
            p.m_skills.SetSkillLevel(Skills.SkillType.Sneak, 50f);
            p.SetCrouch(true);
            p.SetMoveDir(Vector3.forward);
            return p;
        }

        /// <summary>
        /// Advances the world by 0.1 s so that the current crouch, carry weight and config values
        /// reach the movement code before the velocity is read.
        /// </summary>
        private float Speed(Player p)
        {
            W.Step(0.1f);
            return p.GetVelocity().magnitude;
        }

        /// <summary>
        /// Expected sneak speed with the bonus, as crouch speed plus half of MaxSneakSpeedBonus;
        /// with a crouch speed of 2 and a bonus setting of 1 it expects 2.5.
        /// </summary>
        private float Boosted(Player p) => p.m_crouchSpeed + 0.5f * Entry<float>("MaxSneakSpeedBonus").Value;

        [Fact]
        public void TheLocalPlayerSneaksFasterWithTheSkillAndNoOneElseDoes()
        {
            Player other = Sneaking(W.SpawnPlayer(new Vector3(3f, 0f, 0f)));
            // Giving the other player an ID and name of its own means the second assertion below
            // expects plain crouch speed from it, while only me is expected to get the bonus.
            other.SetPlayerID(7002L, "Bjorn");
            Player me = Sneaking(W.SpawnPlayer(Vector3.zero));
            // One step moves both players, so each is measured under the same world tick.
            W.Step(0.1f);
            Assert.Equal(Boosted(me), me.GetVelocity().magnitude, 3);
            Assert.Equal(other.m_crouchSpeed, other.GetVelocity().magnitude, 3);
        }

        [Fact]
        public void NoBonusWhenEncumberedNotSneakingOrSwitchedOff()
        {
            Player me = Sneaking(W.SpawnPlayer(Vector3.zero, "ArmorIronChest"));
            me.m_maxCarryWeight = 5f;   // the chest weighs 10
            Assert.Equal(me.m_crouchSpeed, Speed(me), 3);

            // Carry weight is restored before uncrouching so that only one condition is off at a
            // time.
            me.m_maxCarryWeight = 300f;
            me.SetCrouch(false);
            // Standing up, the expected speed is the plain m_speed, with no sneak bonus added.
            Assert.Equal(me.m_speed, Speed(me), 3);

            me.SetCrouch(true);
            Set(Entry<bool>("SkillScaledSneakSpeed"), false);
            Assert.Equal(me.m_crouchSpeed, Speed(me), 3);
        }

        /// <summary>
        /// A minimal plugin registered under SneakSpeed.SneakerGuid, with the same section and key
        /// as the Enable Mod toggle the bonus checks.
        /// </summary>
        [BepInPlugin(SneakSpeed.SneakerGuid, "SNEAKer", "1.0.0")]
        public class Sneaker : BaseUnityPlugin
        {
            public enum Toggle { Off, On }
            public ConfigEntry<Toggle> Enable;
            private void Awake() { Enable = Config.Bind("1 - General", "Enable Mod", Toggle.On); }
        }

        [Fact]
        public void WhileSneakerIsOnTheBonusStepsAsideUnlessToldNotTo()
        {
            Sneaker sneaker = Chainloader.Load<Sneaker>(new GameObject("SNEAKer"));
            try
            {
                Player me = Sneaking(W.SpawnPlayer(Vector3.zero));
                Assert.Equal(me.m_crouchSpeed, Speed(me), 3);
                // With the toggle on, the bonus is dropped and the reason appears in the log.
                Assert.Contains(Log, l => l.StartsWith("[SoM/Sneak] SNEAKer is installed: while its Enable Mod is on"));

                sneaker.Enable.Value = Sneaker.Toggle.Off;
                Assert.Equal(Boosted(me), Speed(me), 3);

                sneaker.Enable.Value = Sneaker.Toggle.On;
                // Turning StepAsideForSNEAKer off brings the bonus back, even while the other
                // plugin's toggle stays on.
                Set(Entry<bool>("StepAsideForSNEAKer"), false);
                Assert.Equal(Boosted(me), Speed(me), 3);
            }
            finally { Chainloader.PluginInfos.Remove(SneakSpeed.SneakerGuid); }
        }

        /// <summary>
        /// Reads m_speed twice, where the transpiler expects a single read, which makes it a method
        /// of another shape.
        /// </summary>
        private static float TwiceTheJog(Character c) => c.m_speed + c.m_speed;

        [Fact]
        public void AMethodOfAnotherShapeIsLeftAsItIsAndTheReasonLoggedOnce()
        {
            var harmony = new Harmony("som.tests.sneak");
            var target = AccessTools.Method(typeof(SneakSpeedTests), nameof(TwiceTheJog));
            var transpiler = new HarmonyMethod(AccessTools.Method(AccessTools.TypeByName("ShadowsOfMidgard.P_Character_UpdateWalking"), "Transpiler"));
            try
            {
                harmony.Patch(target, transpiler: transpiler);
                // Patching again makes Harmony rebuild the method and run the transpiler a second
                // time, so Assert.Single checks that the reason is logged once, not once per run.
                harmony.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(SneakSpeedTests), nameof(Nothing))));
                Player me = W.SpawnPlayer(Vector3.zero);
                Assert.Equal(2f * me.m_speed, TwiceTheJog(me));
                Assert.Single(Log, l => l.StartsWith("[SoM/Sneak] the sneak speed bonus could not be attached (m_speed is read 2 times, expected 1)"));
            }
            finally { harmony.UnpatchAll("som.tests.sneak"); }
        }

        private static void Nothing() { }
    }
}
