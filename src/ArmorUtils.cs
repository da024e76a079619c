/*
 * Turns each equipped item's armour profile into two totals clamped to 0..1: a stealth penalty
 * from weight class and a noise level from material, each summed over the player's inventory
 * through ArmorDataStore.GetProfile. ArmorRecord is the per-item row that ArmorJson reads and
 * writes.
 */
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Per-item armour profile used by the stealth calculations.
    /// </summary>
    public class ArmorProfile
    {
        public ArmorWeight Weight;
        public ArmorMaterial Material;
        public bool HasCamoTag;
        public string CamoKeyword = "";
    }

    [System.Serializable]
    public class ArmorRecord
    {
        public string PrefabName;
        public string ItemName;
        public float BaseArmor;
        public string Weight;
        public string Material;
        public bool Camo;
        public string CamoKeyword;
        public bool Protected;
    }

    /// <summary>
    /// Armour-derived totals for the HUD and audit metrics. Each equipped
    /// item resolves through one ArmorDataStore.GetProfile lookup.
    /// </summary>
    public static class ArmorUtils
    {
        public static ArmorProfile GetArmorProfile(ItemDrop.ItemData item)
        {
            return ArmorDataStore.GetProfile(item);
        }

        /// <summary>HUD / audit display: worn-load total, clamped to [0,1].</summary>
        public static float GetTotalStealthPenalty(Player player)
        {
            // Only equipped items with a profile count: Light adds 0.1, Medium 0.25, Heavy 0.45,
            // and any other weight adds nothing. Light, Medium and Heavy together give 0.8; three
            // Heavy pieces give 1.35, clamped to 1.
            float penalty = 0f;
            var items = GetInventoryItems(player);
            if (items == null) return penalty;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || !item.m_equipped) continue;
                ArmorProfile p = GetArmorProfile(item);
                if (p == null) continue;
                switch (p.Weight)
                {
                    case ArmorWeight.Light: penalty += 0.1f; break;
                    case ArmorWeight.Medium: penalty += 0.25f; break;
                    case ArmorWeight.Heavy: penalty += 0.45f; break;
                }
            }
            return Mathf.Clamp01(penalty);
        }

        public static float GetTotalArmorNoise(Player player)
        {
            float noise = 0f;
            var items = GetInventoryItems(player);
            if (items == null) return noise;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || !item.m_equipped) continue;
                ArmorProfile p = GetArmorProfile(item);
                if (p == null) continue;
                // Unlike the penalty, every profiled item adds something: materials other than the
                // three named add 0.2. Two Metal pieces already reach 1.0, so a third changes
                // nothing after clamping.
                switch (p.Material)
                {
                    case ArmorMaterial.Metal:   noise += 0.5f; break;
                    case ArmorMaterial.Leather: noise += 0.25f; break;
                    case ArmorMaterial.Cloth:   noise += 0.1f; break;
                    default:                    noise += 0.2f; break;
                }
            }
            return Mathf.Clamp01(noise);
        }

        private static System.Collections.Generic.List<ItemDrop.ItemData> GetInventoryItems(Player player)
        {
            // Null for a null player or a missing inventory, which both totals treat as 0.
            if (player == null) return null;
            return player.GetInventory()?.GetAllItems();
        }
    }
}
