// Job 7: a player's stealth: visibility, hiding and camouflage, as creatures read them.
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Shares the single loaded plugin fixture with the other test classes in the "plugin"
    /// collection.
    /// </summary>
    [Collection("plugin")]
    public class PlayerStealthTests : WorldTest
    {
        public PlayerStealthTests(LoadedPlugin plugin) : base(plugin) { }

        [Fact]
        public void SeenStandingInTheOpenAtNoonUnseenCrouchingInShadeAtNight()
        {
            // The loaded config carries VisionThreshold 0.3 from the old settings file. The test
            // puts back the declared default, and WorldTest restores 0.3 afterwards.
            var threshold = Settings.Entry<float>(Plugin, "2 - StealthBrain", "VisionThreshold");
            Set(threshold, (float)threshold.DefaultValue);
            Player player = W.SpawnPlayer(Vector3.zero);
            MonsterAI day = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(0.5f);
            Assert.True(day.CanSeeTarget(player));
            // The daytime creature is removed so that it cannot sense the player during the night
            // half of the test.
            Object.Destroy(day.gameObject);

            // These are the same weather and roof conditions HiddenPlayer uses for a player
            // crouching in shade at night.
            W.Weather("Clear", 0.2f, 0.001f);
            W.Roof(Vector3.zero);
            player.SetCrouch(true);
            MonsterAI night = W.SpawnMonster("Greydwarf", "$enemy_greydwarf", new Vector3(0f, 0f, 10f), Vector3.back);
            W.Step(0.5f);
            Assert.False(night.CanSeeTarget(player));
            // The game alone would see a crouching player ten metres in front.
            Assert.True(BaseAI.CanSeeTarget(night.transform, night.m_character.m_eye.position, 50f, 90f, false, false, player));
        }

        [Fact]
        public void ArmourAndMovementRaiseVisibilityFogAndRainLowerItAndOffIsNeutral()
        {
            W.Weather("Clear", 1f, 0f);
            Player player = W.SpawnPlayer(Vector3.zero);
            W.Step(0.2f);
            PlayerProfile p = PlayerRegistry.Get(player.GetPlayerID());
            // The standing, unarmoured visibility is kept as the baseline for every comparison
            // below.
            float still = p.Visibility;

            ItemDrop.ItemData chest = ObjectDB.instance.m_items.Find(i => i.name == "ArmorIronChest").GetComponent<ItemDrop>().m_itemData;
            // The chest is marked equipped before it is added to the inventory, and that is enough
            // for the armour term to rise after a step.
            chest.m_equipped = true;
            player.GetInventory().AddItem(chest);
            W.Step(0.1f);
            Assert.True(p.VisArmor > 0f && p.Visibility > still);
            chest.m_equipped = false;

            player.SetMoveDir(Vector3.forward);
            W.Step(0.2f);
            Assert.True(p.VisMovement > 0f && p.Visibility > still);
            player.SetMoveDir(Vector3.zero);
            W.Step(0.1f);
            // Once movement stops, visibility returns to the baseline within 1e-4, so the movement
            // term is not sticky.
            Assert.Equal(still, p.Visibility, 1e-4f);

            W.Weather("Clear", 1f, 0.5f);
            W.Step(0.1f);
            float fog = p.Visibility;
            Assert.True(fog < still);
            W.Weather("Rain", 1f, 0.5f);
            W.Step(0.1f);
            // Rain with the same third weather value lowers visibility below the fog-only reading.
            Assert.True(p.Visibility < fog);

            Set(Settings.Entry<bool>(Plugin, "1 - Systems", "EnableVisibilitySystem"), false);
            W.Step(0.1f);
            // With the visibility system off, visibility is exactly 1 and every component is 0, so
            // it has no effect on detection.
            Assert.Equal(1f, p.Visibility);
            Assert.Equal(0f, p.VisLight + p.VisShadow + p.VisGrass + p.VisWeather + p.VisMovement + p.VisArmor);
        }

        [Fact]
        public void HidingComesFromBushGrassAndCrouchCamoFromBiomeAndArmour()
        {
            Player player = W.SpawnPlayer(Vector3.zero, "CapeTrollHide");
            W.Step(0.5f);
            PlayerProfile p = PlayerRegistry.Get(player.GetPlayerID());
            Assert.Equal(0f, p.Hiding);
            Assert.Equal(SOMConfig.Active.BiomeCamo, p.CamoBiome);
            // With the troll-hide cape, armour camouflage is a quarter of ArmorCamo. Total
            // camouflage is biome plus armour.
            Assert.Equal(SOMConfig.Active.ArmorCamo / 4f, p.CamoArmor, 1e-4f);
            Assert.Equal(p.CamoBiome + p.CamoArmor, p.Camo, 1e-4f);

            GameObject bush = W.Bush(Vector3.zero);
            player.SetCrouch(true);
            W.Step(0.5f);
            Assert.Equal(SOMConfig.Active.BushBonus, p.HideBush);
            // A bush gives hiding but no grass bonus, on either the hiding side or the visibility
            // side.
            Assert.Equal(0f, p.HideGrass + p.VisGrass);
            Assert.Equal(SOMConfig.Active.CrouchBonus, p.HideCrouch);
            Assert.Equal(p.HideBush + p.HideCrouch, p.Hiding, 1e-4f);

            Object.Destroy(bush);
            // A collider named "Grass_tall" on the bush's layer is enough to count as grass,
            // giving both the hiding bonus and the visibility bonus.
            var grass = new GameObject("Grass_tall") { layer = bush.layer };
            grass.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 2f);
            W.Step(0.5f);
            Assert.Equal(0f, p.HideBush);
            Assert.Equal(SOMConfig.Active.GrassBonus_Hiding, p.HideGrass);
            Assert.Equal(SOMConfig.Active.GrassBonus, p.VisGrass);

            // Off the Meadows tile there is no biome to blend into.
            player.transform.position = new Vector3(600f, 0f, 0f);
            W.Step(0.5f);
            // Camouflage drops to 0 here even though the cape is still worn, so the armour share
            // also depends on a biome being present.
            Assert.Equal(0f, p.Camo);
        }
    }
}
