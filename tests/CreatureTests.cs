// Jobs 5 and 6: the creatures and players the mod tracks.
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Each test checks registry state directly after a few simulated steps.
    /// </summary>
    [Collection("plugin")]
    public class CreatureTests : WorldTest
    {
        public CreatureTests(LoadedPlugin plugin) : base(plugin) { }

        [Fact]
        public void ASpawnedCreatureIsRegisteredDrivableAndLeavesWithItsTableWhenDestroyed()
        {
            // The capacity of each creature's track table comes from this setting.
            Set(Settings.Entry<int>(Plugin, "8 - Detection Ranges", "MaxTrackedPlayersPerCreature"), 3);
            MonsterAI ai = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(0.1f);
            Assert.True(CreatureRegistry.TryGet(ai, out CreatureState cs));
            // Looking up by the AI and by its Character yields the same state object.
            Assert.True(CreatureRegistry.TryGet(ai.GetComponent<Character>(), out CreatureState byBody));
            Assert.Same(cs, byBody);
            Assert.True(cs.Drivable);
            TrackTable table = cs.Tracks;
            Assert.Equal(3, table.Capacity);

            // After destruction and one step the creature is unregistered, retired and no longer
            // drivable, and its track table is gone.
            Object.Destroy(ai.gameObject);
            W.Step(0.1f);
            Assert.False(CreatureRegistry.TryGet(ai, out _));
            Assert.True(cs.Retired);
            Assert.False(cs.Drivable);
            Assert.Null(cs.Tracks);
            // The next rented table is the same instance, so the retired creature's table went
            // back to the pool; returning it again leaves the pool as it was.
            TrackTable rented = Pools.RentTrackTable();
            Assert.Same(table, rented);
            Pools.ReturnTrackTable(ref rented);
        }

        [Fact]
        public void AnimalsWithDriveAnimalsOffAndOtherPeersCreaturesAreLeftToTheGame()
        {
            Player player = HiddenPlayer();
            AnimalAI deer = W.SpawnAnimal("Deer", "$enemy_deer", new Vector3(0f, 0f, 10f), Vector3.back);
            MonsterAI theirs = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(5f, 0f, 10f), Vector3.back);
            // A ZDO owner other than this session makes the creature another peer's, so it is
            // registered but not driven.
            theirs.GetComponent<ZNetView>().GetZDO().SetOwner(W.Net.m_sessionId + 1);
            W.Step(2f);
            CreatureRegistry.TryGet(deer, out CreatureState cs);
            Assert.True(cs.Drivable);
            // While the deer is driven it does not hear the hidden player; once animals are left
            // to the game, the game's own check hears them.
            Assert.False(deer.CanHearTarget(player));
            Assert.True(CreatureRegistry.TryGet(theirs, out CreatureState other));
            Assert.False(other.Drivable);

            Set(SOMConfig.DriveAnimals, false);
            W.Step(0.5f);
            Assert.False(cs.Drivable);
            Assert.True(deer.CanHearTarget(player));
        }

        [Fact]
        public void APlayerProfileFollowsPoseAimCrouchAndSpeed()
        {
            Player player = W.SpawnPlayer(Vector3.zero);
            W.Step(0.2f);
            PlayerProfile p = PlayerRegistry.Get(player.GetPlayerID());
            Assert.NotNull(p);
            // Standing, the aim point is the eye; crouching switches it to the body centre.
            Assert.Equal(LosAimPoint.Eye, p.AimRule);
            Assert.Equal(player.m_eye.position, p.AimPoint);
            Assert.False(p.IsCrouching);
            Assert.Equal(0f, p.Speed);

            player.SetCrouch(true);
            player.SetMoveDir(Vector3.right);
            W.Step(0.5f);
            Assert.True(p.IsCrouching);
            // Crouch speed is matched to within 0.001.
            Assert.Equal(player.m_crouchSpeed, p.Speed, 1e-3f);
            // The pose is read once a frame, so it may trail the player by one frame's step.
            Assert.InRange(Vector3.Distance(player.transform.position, p.Position), 0f, 0.11f);
            Assert.Equal(LosAimPoint.Center, p.AimRule);
            Assert.InRange(Vector3.Distance(player.GetCenterPoint(), p.AimPoint), 0f, 0.11f);
        }
    }
}

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Reads bound settings by section and key from the plugin's config and casts them to the
    /// requested type.
    /// </summary>
    internal static class Settings
    {
        /// <summary>A bound setting by section and key, for those the model holds without a static entry.</summary>
        public static BepInEx.Configuration.ConfigEntry<T> Entry<T>(LoadedPlugin plugin, string section, string key)
            => (BepInEx.Configuration.ConfigEntry<T>)plugin.World.Plugin.Config[new BepInEx.Configuration.ConfigDefinition(section, key)];
    }
}
