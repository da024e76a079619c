// Job 16: an engaged creature calls its own kind for help, other species by chance.
// AllyCall keeps its other-species rolls per creature for a minute across worlds, so every case
// below spawns fresh creatures.
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    [Collection("plugin")]
    public class AllyCallTests : WorldTest
    {
        public AllyCallTests(LoadedPlugin plugin) : base(plugin) { }

        private ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)Plugin.World.Plugin.Config[new ConfigDefinition(section, key)];

        /// <summary>
        /// An ally that answered has joined the fight: the call alerted it and handed it the player,
        /// which turned it round, and it then noticed the player itself and kept them as target.
        /// </summary>
        private static bool Answered(MonsterAI ally, Player player) => ally.IsAlerted() && ally.GetTargetCreature() == player;

        /// <summary>
        /// A caller that sees the player in the open 10 m away; the others stand 22 m from the player
        /// looking away, where they can neither see nor hear them until they turn round.
        /// </summary>
        private (MonsterAI caller, MonsterAI[] others, bool[] everAlerted) Gather(Vector3 at, params (string prefab, string name, Vector3 offset)[] others)
        {
            W.Player.transform.position = at;
            MonsterAI caller = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", at + new Vector3(0f, 0f, 10f), Vector3.back);
            var spawned = new MonsterAI[others.Length];
            var everAlerted = new bool[others.Length];
            for (int i = 0; i < others.Length; i++)
                spawned[i] = W.SpawnMonster(others[i].prefab, others[i].name, at + others[i].offset, Vector3.forward);
            for (int frame = 0; frame < 80; frame++)
            {
                W.Step(0.05f);
                for (int i = 0; i < spawned.Length; i++) everAlerted[i] |= spawned[i].IsAlerted();
            }
            Assert.Same(W.Player, caller.GetTargetCreature());
            return (caller, spawned, everAlerted);
        }

        private void Disperse(MonsterAI caller, MonsterAI[] others)
        {
            Object.Destroy(caller.gameObject);
            foreach (MonsterAI ai in others) Object.Destroy(ai.gameObject);
            W.Step(0.05f);
        }

        private bool[] CallWith(Vector3 at)
        {
            var (caller, others, _) = Gather(at,
                ("Greydwarf_Elite", "$enemy_greydwarfbrute", new Vector3(-3f, 0f, 22f)),
                ("Troll", "$enemy_troll", new Vector3(3f, 0f, 22f)));
            var answered = new[] { Answered(others[0], W.Player), Answered(others[1], W.Player) };
            Disperse(caller, others);
            return answered;
        }

        [Fact]
        public void KinAlwaysAnswersAnotherSpeciesByChanceAndNoneWhenCallingIsOff()
        {
            W.SpawnPlayer(Vector3.zero);
            Set(Setting<float>("2 - StealthBrain", "VisionThreshold"), 0.2f);
            ConfigEntry<float> chance = Setting<float>("2 - StealthBrain", "OtherSpeciesCallChance");

            Set(chance, 0f);
            Assert.Equal(new[] { true, false }, CallWith(new Vector3(0f, 0f, 0f)));
            Set(chance, 100f);
            Assert.Equal(new[] { true, true }, CallWith(new Vector3(200f, 0f, 0f)));
            Set(Setting<bool>("1 - Systems", "EnableCallForHelp"), false);
            Assert.Equal(new[] { false, false }, CallWith(new Vector3(400f, 0f, 0f)));
        }

        [Fact]
        public void OnlyKinWithin30MetresMakeACallAndItReachesNoFurther()
        {
            W.SpawnPlayer(Vector3.zero);
            Set(Setting<float>("2 - StealthBrain", "OtherSpeciesCallChance"), 100f);

            // No kin near: the other species is never called, whatever its chance.
            var (caller, others, alerted) = Gather(Vector3.zero, ("Troll", "$enemy_troll", new Vector3(3f, 0f, 22f)));
            Assert.False(alerted[0]);
            Disperse(caller, others);

            // Kin near makes the call; kin beyond the 30 m call radius does not hear it. The near
            // kin stands 26 m from the caller and 28 m from the player, too far to notice them by
            // itself: the call sends it after the player, and it comes until it has them.
            (caller, others, alerted) = Gather(new Vector3(200f, 0f, 0f),
                ("Greydwarf", "$enemy_greydwarf", new Vector3(26f, 0f, 10f)),
                ("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 60f)));
            Assert.True(alerted[0]);
            Assert.False(alerted[1]);
            W.Step(3f);
            Assert.True(Answered(others[0], W.Player));
            Assert.True(Vector3.Distance(others[0].transform.position, W.Player.transform.position) < 20f);
        }
    }
}
