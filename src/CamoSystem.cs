/*
 * Scores the player's camouflage from where they stand and what they wear. Evaluate reads the
 * biome from VegetationSampler, adds a biome term to an armor term that counts equipped pieces
 * whose camo keyword maps to that biome, clamps the sum to 0..1 and publishes the total and both
 * terms through SetCamo. BiomesFor and MatchesBiome are the keyword-to-biome lookup that the armor
 * term relies on.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Evaluates the player's biome camouflage into PlayerProfile.CamoScalar:
    /// a biome term plus an armor term, clamped.
    /// </summary>
    public static class CamoSystem
    {
        /// <summary>Biomes whose own ground conceals: Meadows, Swamp, the Black Forest, the Plains and the Mistlands.</summary>
        private const Heightmap.Biome CamoFriendlyBiomes =
            Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest
            | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        /// <summary>The Mountain, where the biome camo counts half.</summary>
        private const Heightmap.Biome PartialCamoBiomes = Heightmap.Biome.Mountain;

        /// <summary>Matching equipped pieces that count as a full set.</summary>
        private const float FullCamoSetPieces = 4f;

        /// <summary>
        /// Pairs one armor camo keyword with the set of biome flags it blends into.
        /// </summary>
        private struct CamoBiomeRule
        {
            public readonly string Keyword;
            public readonly Heightmap.Biome Biomes;
            public CamoBiomeRule(string keyword, Heightmap.Biome biomes) { Keyword = keyword; Biomes = biomes; }
        }

        /// <summary>
        /// The armor camo keywords and the biomes each one blends into.
        /// </summary>
        private static readonly CamoBiomeRule[] ArmorBiomeMap =
        {
            new CamoBiomeRule("forest", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest),
            new CamoBiomeRule("troll",  Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest),
            new CamoBiomeRule("swamp",  Heightmap.Biome.Swamp),
            new CamoBiomeRule("root",   Heightmap.Biome.Swamp),
            new CamoBiomeRule("snow",   Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoBiomeRule("fenring",Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoBiomeRule("wolf",   Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth),
            new CamoBiomeRule("plains", Heightmap.Biome.Plains),
            new CamoBiomeRule("lox",    Heightmap.Biome.Plains),
            new CamoBiomeRule("mist",   Heightmap.Biome.Mistlands)
        };

        /// <summary>
        /// Evaluates and publishes the profile's camo. Whether the system is switched
        /// on is the guard: Off publishes a zero overlay rather than leaving the
        /// previous one standing, so disabling the system stops the concealment.
        /// </summary>
        public static float Evaluate(PlayerProfile profile, float now)
        {
            if (profile == null) return 0f;
            StealthConfigModel cfg = SOMConfig.Active;
            if (!cfg.EnableCamoSystem)
            {
                // All three values are zeroed, so readers of the terms see nothing left over
                // either.
                profile.SetCamo(0f, 0f, 0f);
                return 0f;
            }

            // The biome read is the player's own, from the vegetation sampler.
            Heightmap.Biome biome = VegetationSampler.CurrentBiome(profile, now);

            float biomeTerm = BiomeTerm(biome, cfg);
            // Example: BiomeCamo 0.4 in the Swamp and ArmorCamo 0.8 with four matching pieces give
            // 0.4 + 0.8 = 1.2, published as 1, while both terms keep their unclamped values.
            float armorTerm = ArmorTerm(profile.Player, biome, cfg);
            // The combined sum is clamped.
            float total = Mathf.Clamp01(biomeTerm + armorTerm);

            profile.SetCamo(total, biomeTerm, armorTerm);
            return total;
        }

        /// <summary>The biomes an armor set's keyword camouflages in, 0 if unmapped.</summary>
        public static Heightmap.Biome BiomesFor(string camoKeyword)
        {
            // A result of 0 is the empty flag set, which matches no biome.
            if (string.IsNullOrEmpty(camoKeyword)) return 0;
            // Linear scan, ignoring letter case; the first matching keyword wins.
            for (int i = 0; i < ArmorBiomeMap.Length; i++)
            {
                if (string.Equals(ArmorBiomeMap[i].Keyword, camoKeyword, StringComparison.OrdinalIgnoreCase))
                    return ArmorBiomeMap[i].Biomes;
            }
            return 0;
        }

        /// <summary>True when an equipped armor set camouflages in the given biome.</summary>
        public static bool MatchesBiome(ArmorProfile profile, Heightmap.Biome biome)
        {
            if (profile == null || !profile.HasCamoTag) return false;
            if (biome == 0) return false;
            // Any shared flag counts, so "snow" armor matches in the Mountain and in the DeepNorth
            // alike.
            return (BiomesFor(profile.CamoKeyword) & biome) != 0;
        }

        private static float BiomeTerm(Heightmap.Biome biome, StealthConfigModel cfg)
        {
            // The friendly set is tested first, so a value carrying both a friendly flag and the
            // Mountain flag gets the full term; with BiomeCamo 0.4, the Mountain alone gives 0.2,
            // and the DeepNorth gives 0 even though snow armor still counts there.
            if ((biome & CamoFriendlyBiomes) != 0) return cfg.BiomeCamo;
            if ((biome & PartialCamoBiomes) != 0) return cfg.BiomeCamo * 0.5f;
            return 0f;
        }

        /// <summary>Armor camo, counted over the equipped items, capped at one full set.</summary>
        private static float ArmorTerm(Player player, Heightmap.Biome biome, StealthConfigModel cfg)
        {
            if (player == null) return 0f;
            // An unknown biome gives no armor camo, whatever is worn.
            if (biome == 0) return 0f;

            Inventory inv = player.GetInventory();
            if (inv == null) return 0f;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            if (items == null) return 0f;

            int matching = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Only equipped items count; camo armor carried in the bag adds nothing.
                if (item == null || !item.m_equipped) continue;
                if (MatchesBiome(ArmorUtils.GetArmorProfile(item), biome)) matching++;
            }
            if (matching <= 0) return 0f;

            // Scales by pieces against a full set of four: with ArmorCamo 0.3, two pieces give
            // 0.15, and six pieces are capped at 0.3.
            return cfg.ArmorCamo * Mathf.Min(1f, matching / FullCamoSetPieces);
        }
    }
}
