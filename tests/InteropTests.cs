// Jobs 19 to 23: what other mods write onto a creature (directives, profiles) and what they read
// back (SoMInterop, the replicated track digest, the older AwarenessSystem API).
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    [Collection("plugin")]
    public class InteropTests : WorldTest
    {
        public InteropTests(LoadedPlugin plugin) : base(plugin) { }

        private MonsterAI Monster(Vector3 at, Vector3 facing) => W.SpawnMonster("Greydwarf", "$enemy_greydwarf", at, facing);

        private static ZDO Zdo(BaseAI ai) => ai.m_nview.GetZDO();

        private static void Wall(Vector3 at, Vector3 size)
        {
            var go = new GameObject("Wall") { layer = LayerMask.NameToLayer("static_solid") };
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        [Fact]
        public void DirectivesFromAnotherModSteerTheCreatureAndAreAcknowledged()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            long id = player.GetPlayerID();
            // 30 m ahead in the open: vanilla would see the player, the stealth model does not.
            MonsterAI exempt = Monster(new Vector3(0f, 0f, 30f), Vector3.back);
            MonsterAI farSighted = Monster(new Vector3(4f, 0f, 30f), Vector3.back);
            // Far behind the player, facing away.
            MonsterAI forced = Monster(new Vector3(0f, 0f, -35f), Vector3.back);
            // 22 m to the side, behind a wall.
            Wall(new Vector3(11f, 1.5f, 0f), new Vector3(0.5f, 4f, 12f));
            MonsterAI walled = Monster(new Vector3(22f, 0f, 2f), Vector3.left);
            MonsterAI seer = Monster(new Vector3(22f, 0f, -2f), Vector3.left);
            MonsterAI plain = Monster(new Vector3(-4f, 0f, 30f), Vector3.back);
            W.Step(1f);
            Assert.False(exempt.CanSeeTarget(player));

            Assert.True(SoMInterop.SetExempt(exempt.m_character, true));
            Assert.True(SoMInterop.SetSenseRangeMul(farSighted.m_character, 3f));
            Assert.True(SoMInterop.SetForceAlert(forced.m_character, true));
            Assert.True(SoMInterop.SetIgnoreLoS(seer.m_character, true));
            W.Step(2f);

            Assert.True(exempt.CanSeeTarget(player));
            Assert.True(SoMInterop.IsBrainOff(exempt.m_character));
            Assert.Equal(1, TrackDigest.ReadBrainOff(Zdo(exempt)));
            Assert.Equal(0, TrackDigest.ReadSlotCount(Zdo(exempt)));
            Assert.True(farSighted.CanSeeTarget(player));
            Assert.Equal(SoMInterop.TriYes, SoMInterop.GetTrackCanSee(farSighted.m_character, id));
            Assert.True(SoMInterop.GetTrackAlertness(forced.m_character, id) >= SoMInterop.AlertnessAlerted);
            Assert.True(forced.IsAlerted());
            Assert.Equal(SoMInterop.TriNo, SoMInterop.GetTrackCanSee(walled.m_character, id));
            Assert.Equal(SoMInterop.TriYes, SoMInterop.GetTrackCanSee(seer.m_character, id));
            Assert.Equal(SoMInterop.AlertnessUnaware, SoMInterop.GetTrackAlertness(plain.m_character, id));

            foreach (MonsterAI told in new[] { exempt, farSighted, forced, seer })
                Assert.True(SoMInterop.HasAcknowledged(told.m_character), told.name);
            Assert.Equal(0, SoMInterop.GetAck(plain.m_character));
        }
    }
}
