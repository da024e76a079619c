// Jobs 11 to 15: what creatures do with their tracks after the game's own AI has run, how fast
// they search and flee, held attacks, hits and unseen kills, and animals that stop fleeing.
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Each test spawns its own player and creatures and reads results either from the creature's
    /// tracks in CreatureRegistry or from the game's own AI state.
    /// </summary>
    [Collection("plugin")]
    public class BehaviourTests : WorldTest
    {
        public BehaviourTests(LoadedPlugin plugin) : base(plugin) { }

        private ConfigEntry<T> Setting<T>(string section, string key)
            => (ConfigEntry<T>)Plugin.World.Plugin.Config[new ConfigDefinition(section, key)];

        /// <summary>
        /// Asserts that the creature is registered and holds a track for the player, then returns
        /// the track stored at that slot.
        /// </summary>
        private static Track TrackOf(BaseAI ai, Player player)
        {
            Assert.True(CreatureRegistry.TryGet(ai, out CreatureState cs));
            Assert.True(cs.Tracks.TryGet(player.GetPlayerID(), out int slot));
            return cs.Tracks.At(slot);
        }

        /// <summary>
        /// Horizontal distance, with the y of both points set to zero, so spawn height or terrain
        /// does not affect the comparisons.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

        /// <summary>Lets the creature see the player in the open until its track is Engaged.</summary>
        private void Notice(BaseAI ai, Player player)
        {
            // At most 60 steps of 0.1 s, so a creature gets 6 s of simulated time to reach
            // Engaged.
            for (int i = 0; i < 60 && TrackState(ai, player) != VanillaAlertness.Engaged; i++) W.Step(0.1f);
            Assert.Equal(VanillaAlertness.Engaged, TrackState(ai, player));
        }

        /// <summary>
        /// Returns Unaware when the creature is unregistered or has no track for the player, so
        /// callers can compare states without asserting first.
        /// </summary>
        private static VanillaAlertness TrackState(BaseAI ai, Player player)
            => CreatureRegistry.TryGet(ai, out CreatureState cs) && cs.Tracks.TryGet(player.GetPlayerID(), out int slot)
                ? cs.Tracks.At(slot).State : VanillaAlertness.Unaware;

        [Fact]
        public void ACreatureThatLosesThePlayerSearchesWhereItLastSawThemAtSearchSpeed()
        {
            // Search runs at 0.4 of the creature's run speed, which the last assertion checks.
            Set(Setting<float>("2 - StealthBrain", "SearchSpeedFactor"), 0.4f);
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI greydwarf = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 15f), Vector3.back);
            // On its own this creature forgets a target the moment it stops sensing it.
            greydwarf.m_giveUpTime = 0f;
            Notice(greydwarf, player);
            Vector3 lastSeen = new Vector3(10f, 0f, -5f);
            // Moving the engaged player updates the track, so this becomes the last known
            // position.
            player.transform.position = lastSeen;
            W.Step(0.5f);
            Assert.Equal(lastSeen, TrackOf(greydwarf, player).LastKnownPosition);

            // 300 m away is beyond any sensing, so from here the creature works only from its
            // track.
            player.transform.position = new Vector3(300f, 0f, 0f);
            W.Step(0.2f);
            float before = Flat(greydwarf.transform.position, lastSeen);
            float searchSpeed = 0f;
            // 56 steps of 0.05 s make 2.8 s of search; the highest speed seen is kept, since speed
            // rises and falls as the creature starts and stops.
            for (int i = 0; i < 56; i++)
            {
                W.Step(0.05f);
                searchSpeed = Mathf.Max(searchSpeed, greydwarf.m_character.GetVelocity().magnitude);
            }
            Assert.Null(greydwarf.GetTargetCreature());
            Assert.True(Flat(greydwarf.transform.position, lastSeen) < before - 1f);
            // Compared to 2 decimal places: a run speed of 5 would need a peak of 2.00.
            Assert.Equal(greydwarf.m_character.m_runSpeed * 0.4f, searchSpeed, 2);
        }

        [Fact]
        public void ACreatureGivesUpAPlayerItHasLostLongBeforeTheGameWould()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI greydwarf = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 15f), Vector3.back);
            Notice(greydwarf, player);
            Assert.Same(player, greydwarf.GetTargetCreature());

            player.transform.position = new Vector3(300f, 0f, 0f);
            // Four seconds after the player vanishes, the track has fallen to Unaware, the target
            // is cleared and the creature stands still.
            W.Step(4f);
            // The game alone would keep chasing for m_giveUpTime (30 s).
            Assert.Equal(VanillaAlertness.Unaware, TrackState(greydwarf, player));
            Assert.Null(greydwarf.GetTargetCreature());
            Assert.Equal(0f, greydwarf.m_character.GetVelocity().magnitude);
        }

        [Fact]
        public void ACreatureHitByAPlayerItCannotSenseTurnsToPursueThem()
        {
            // The creature at the origin faces +z, so a crouched player at z = -22 is behind it
            // and unsensed.
            Player player = W.SpawnPlayer(new Vector3(0f, 0f, -22f));
            player.SetCrouch(true);
            MonsterAI greydwarf = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", Vector3.zero, Vector3.forward);
            W.Step(2f);
            Assert.Null(greydwarf.GetTargetCreature());

            greydwarf.m_character.Damage(5f, player);
            W.Step(1f);
            Assert.Same(player, greydwarf.GetTargetCreature());
            // Closing from 22 m to under 18 m within 1 s shows the creature is pursuing the
            // attacker.
            Assert.True(Flat(greydwarf.transform.position, player.transform.position) < 18f);
        }

        [Fact]
        public void AWoundedCreatureFleesAtFleeSpeedButABossFightsOn()
        {
            Set(Setting<float>("2 - StealthBrain", "FleeSpeedFactor"), 0.5f);
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI greydwarf = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 8f), Vector3.back);
            MonsterAI troll = W.SpawnMonster("Troll", "$enemy_troll", new Vector3(8f, 0f, 0f), Vector3.left);
            // Marking the troll as a boss is the only difference between the two creatures'
            // handling below.
            troll.m_character.m_boss = true;
            // 80 damage with no attacker wounds both creatures without giving either a track for
            // the player.
            greydwarf.m_character.Damage(80f, null);
            troll.m_character.Damage(80f, null);
            Notice(greydwarf, player);
            Notice(troll, player);

            W.Step(1f);
            Assert.Null(greydwarf.GetTargetCreature());
            // The greydwarf has dropped its target and moved off at half its run speed, while the
            // boss troll keeps the player and closes to within 3 m.
            Assert.True(Flat(greydwarf.transform.position, player.transform.position) > 4f);
            Assert.Equal(greydwarf.m_character.m_runSpeed * 0.5f, greydwarf.m_character.GetVelocity().magnitude, 2);
            Assert.Same(player, troll.GetTargetCreature());
            Assert.True(Flat(troll.transform.position, player.transform.position) < 3f);
        }

        [Fact]
        public void ACreatureHoldsItsSwingUntilItsTrackIsAlerted()
        {
            // Slow to notice: the creature sees the player beside it well before it is alerted.
            Set(Setting<float>("2 - StealthBrain", "AlertGain"), 0.3f);
            // The player starts 30 m away, out of sensing, and is then placed right beside the
            // creature, so noticing starts from zero.
            Player player = W.SpawnPlayer(new Vector3(0f, 0f, -30f));
            MonsterAI greydwarf = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 2f), Vector3.back);
            W.Step(2f);
            player.transform.position = Vector3.zero;

            W.Step(1f);
            Assert.Same(player, greydwarf.GetTargetCreature());
            Assert.True(TrackState(greydwarf, player) < VanillaAlertness.Alerted);
            // Full health shows the creature held its attack even though it already targets the
            // player.
            Assert.Equal(player.GetMaxHealth(), player.GetHealth());

            W.Step(3f);
            Assert.True(TrackState(greydwarf, player) >= VanillaAlertness.Alerted);
            Assert.True(player.GetHealth() < player.GetMaxHealth());
        }

        [Fact]
        public void AHitEngagesAtTheAttackerAndOnlyAKillOfAnUnawareCreatureCounts()
        {
            Player player = W.SpawnPlayer(new Vector3(0f, 0f, -22f));
            player.SetCrouch(true);
            MonsterAI struck = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", Vector3.zero, Vector3.forward);
            MonsterAI unaware = W.SpawnMonster("Skeleton", "$enemy_skeleton", new Vector3(-10f, 0f, 0f), Vector3.forward);
            W.Step(1f);

            struck.m_character.Damage(5f, player);
            Track track = TrackOf(struck, player);
            Assert.Equal(VanillaAlertness.Engaged, track.State);
            // A hit sets detection to at least the engaged threshold at once and records where the
            // attacker stood.
            Assert.True(track.Detection >= SOMConfig.Active.EngagedThreshold);
            Assert.Equal(player.transform.position, track.LastKnownPosition);

            // The skeleton dies unaware while the struck greydwarf dies already Engaged, so only
            // the first is an undetected kill.
            unaware.m_character.Damage(1000f, player);
            struck.m_character.Damage(1000f, player);
            // The metrics are then read from the player's ZDO after this 10.5 s wait.
            W.Step(10.5f);
            var rows = new MetricsRowSnapshot[StealthMetrics.MaxRows];
            // Decode fills rows and returns how many it wrote; reporter is not checked here.
            int n = StealthMetrics.Decode(player.m_nview.GetZDO().GetByteArray(SoMKeys.MetricsHash), rows, out long reporter);
            Assert.Equal(1, n);
            Assert.Equal(player.GetPlayerID(), rows[0].SubjectId);
            Assert.Equal(1u, rows[0].UndetectedKills);
            // The blow it survived raised it to Engaged: one alert and one engagement; the kills add none.
            Assert.Equal(1u, rows[0].AlertsCaused);
            Assert.Equal(1u, rows[0].Engagements);
        }

        [Fact]
        public void AnAnimalStopsFleeingAPlayerItHasLost()
        {
            Player player = W.SpawnPlayer(new Vector3(-6f, 0f, 0f));
            AnimalAI deer = W.SpawnAnimal("Deer", "$enemy_deer", new Vector3(0f, 0f, 8f), Vector3.forward);
            // On its own the deer would flee for a minute after last sensing the player.
            deer.m_timeToSafe = 60f;
            // Running makes noise, so the deer hears the player and takes them as its target.
            player.SetRun(true);
            player.SetMoveDir(Vector3.right);
            W.Step(1.5f);
            Assert.Same(player, deer.m_target);
            Assert.True(TrackOf(deer, player).CanHear);

            player.SetMoveDir(Vector3.zero);
            player.transform.position = new Vector3(300f, 0f, 0f);
            // Four seconds after losing the player the deer drops its target, long before its 60 s
            // flee time would end.
            W.Step(4f);
            Assert.Null(deer.m_target);
        }

        [Fact]
        public void ADrivenAnimalsAlertFollowsItsTracksAndForceAlertUnlessAnimalsAreLeftToTheGame()
        {
            Player player = HiddenPlayer();
            AnimalAI deer = W.SpawnAnimal("Deer", "$enemy_deer", new Vector3(0f, 0f, 8f), Vector3.forward);
            // Zero walk and run speed keep the deer where it is, so only its alert state changes.
            deer.m_character.m_speed = deer.m_character.m_runSpeed = 0f;
            // ForceAlert alone alerts the deer with no player sensed, and clearing it returns the
            // deer to not alerted.
            SoMInterop.SetForceAlert(deer.m_character, true);
            W.Step(1f);
            Assert.True(deer.IsAlerted());
            SoMInterop.SetForceAlert(deer.m_character, false);
            W.Step(1f);
            Assert.False(deer.IsAlerted());

            // Standing up and running lets the deer hear the player, which raises its track to
            // Alerted.
            player.SetCrouch(false);
            player.SetRun(true);
            player.SetMoveDir(Vector3.right);
            W.Step(1.5f);
            Assert.True(TrackState(deer, player) >= VanillaAlertness.Alerted);
            Assert.True(deer.IsAlerted());

            player.SetMoveDir(Vector3.zero);
            player.transform.position = new Vector3(300f, 0f, 0f);
            // After 8 s without the player its track and the game's alert state both drop.
            W.Step(8f);
            Assert.Null(deer.m_target);
            Assert.False(deer.IsAlerted());

            // With DriveAnimals off, ForceAlert no longer alerts the deer.
            Set(SOMConfig.DriveAnimals, false);
            SoMInterop.SetForceAlert(deer.m_character, true);
            W.Step(1f);
            Assert.False(deer.IsAlerted());
        }
    }
}
