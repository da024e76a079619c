// Jobs 8 to 10: the master switch and the performance line, the game's sense questions answered
// by the stealth model, and the alert flag driven from the tracks.
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    [Collection("plugin")]
    public class SenseTests : WorldTest
    {
        public SenseTests(LoadedPlugin plugin) : base(plugin) { }

        [Fact]
        public void WithTheOverrideOffTheGameAnswersAndNothingIsEvaluated()
        {
            var over = Settings.Entry<bool>(Plugin, "1 - Systems", "EnableStealthOverride");
            Set(over, false);
            Player player = HiddenPlayer();
            MonsterAI ai = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(1f);
            Assert.False(Runtime.Perceiving);
            Assert.Equal(0, Budget.EvaluationsTotal);
            Assert.True(ai.CanSeeTarget(player));

            over.Value = true;
            W.Step(1f);
            Assert.True(Budget.EvaluationsTotal > 0);
            Assert.False(ai.CanSeeTarget(player));
        }

        [Fact]
        public void LogPerformanceWritesALineEveryTenSeconds()
        {
            W.Step(5f);
            Assert.DoesNotContain(Log, l => l.StartsWith("[SoM][Budget]"));
            Set(SOMConfig.LogPerformance, true);
            W.Step(21f);
            Assert.Equal(3, Log.Count(l => l.StartsWith("[SoM][Budget]")));
        }

        [Fact]
        public void AMeasuredNoAndATrustworthyYesReplaceTheGamesAnswerAnUnmeasuredPairDoesNot()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI ai = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            // Short-sighted and rooted: the game sees five metres and the creature never closes in.
            ai.m_viewRange = 5f;
            ai.m_character.m_speed = ai.m_character.m_runSpeed = 0f;
            Assert.False(ai.CanSeeTarget(player));
            Assert.True(ai.CanHearTarget(player));

            W.Step(0.5f);
            Assert.True(ai.CanSeeTarget(player));
            Assert.False(ai.CanHearTarget(player));
            Assert.True(ai.CanSenseTarget(player));
        }

        [Fact]
        public void TheAlertFlagFollowsTheTracksAndForceAlert()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI ai = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            ai.m_character.m_speed = ai.m_character.m_runSpeed = 0f;
            W.Step(4f);
            CreatureRegistry.TryGet(ai, out CreatureState cs);
            Assert.Equal(VanillaAlertness.Engaged, cs.Tracks.HighestState());

            // The player runs out of sight; once the creature has measured that, the game lets go
            // of its own target and alert, while the track is still up.
            player.transform.position = new Vector3(0f, 0f, -25f);
            W.Step(0.5f);
            ai.SetTarget(null);
            ai.SetAlerted(false);
            W.Step(0.25f);
            Assert.True(cs.Tracks.HighestState() >= VanillaAlertness.Alerted);
            Assert.True(ai.IsAlerted());
            W.Step(15f);
            Assert.Equal(VanillaAlertness.Unaware, cs.Tracks.HighestState());
            Assert.False(ai.IsAlerted());

            SoMInterop.SetForceAlert(ai.m_character, true);
            W.Step(2f);
            Assert.True(ai.IsAlerted());
            SoMInterop.SetForceAlert(ai.m_character, false);
            W.Step(2f);
            Assert.False(ai.IsAlerted());

            // An alert the game raised on its own is not the driver's to lower.
            ai.Alert();
            W.Step(2f);
            Assert.True(ai.IsAlerted());
        }
    }
}
