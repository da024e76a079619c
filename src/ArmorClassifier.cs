using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// Attributes SoM's three armour inputs - weight, material and camouflage - from what each item already is.
    /// Classification is a pure function of the item's stats and names.
    ///
    /// One pass over ObjectDB.m_items, once the database is populated. Every equipable item gets an entry in the
    /// armour catalogue.
    /// </summary>
    public static class ArmorClassifier
    {
        /// <summary>
        /// Base armour up to and including 12 is Light, up to and including 28 is Medium, and
        /// anything above is Heavy: 12 is Light, 12.5 is Medium, 29 is Heavy.
        /// </summary>
        private const float LightArmorMax = 12f;
        private const float MediumArmorMax = 28f;

        private static bool _hasScanned;
        private static int _passes;
        private static bool _deferralLogged;

        /// <summary>Bounds repeated classification passes within one session.</summary>
        private const int MaxPassesPerSession = 3;

        /// <summary>A keyword matched inside a compound word must leave at least this much of the word besides it.</summary>
        private const int MinCompoundRemainder = 3;

        /// <summary>True once a pass has run this session.</summary>
        public static bool HasScanned => _hasScanned;

        /// <summary>
        /// Classifies every equipable item and writes the catalogue, if that has not happened this session or a
        /// re-derivation is pending. Returns true when a pass ran.
        /// </summary>
        public static bool ScanIfNeeded()
        {
            try
            {
                // A pending re-derivation overrides the once-per-session rule; the pass cap below
                // still bounds it.
                if (_hasScanned && !ArmorDataStore.NeedsReclassify) return false;
                if (_passes >= MaxPassesPerSession) return false;

                // The store must be loaded before any record lookup, because ProcessItem decides
                // between refresh and derive from it.
                ArmorDataStore.Init();

                ObjectDB db = ObjectDB.instance;
                // An empty database does not use up a pass, so a later trigger can still classify
                // once items exist.
                if (db == null || db.m_items == null || db.m_items.Count == 0)
                {
                    if (!_deferralLogged)
                    {
                        _deferralLogged = true;
                        ShadowsOfMidgard.Log?.LogInfo(
                            "[SoM] Item database not populated yet; armour classification deferred to the next trigger.");
                    }
                    return false;
                }

                // These are set before the loop, so a pass that throws part way still counts
                // against the cap and is not retried at once.
                _passes++;
                _hasScanned = true;

                // Captured before the loop because saving clears the flag, and the log line below
                // still needs the value.
                bool forced = ArmorDataStore.NeedsReclassify;
                List<GameObject> items = db.m_items;
                int catalogued = 0, derived = 0, faulted = 0;
                bool changed = false;
                Exception firstFault = null;

                for (int i = 0; i < items.Count; i++)
                {
                    // One faulty item is counted and skipped so the rest of the catalogue still
                    // gets built.
                    try { if (ProcessItem(items[i], forced, ref catalogued, ref derived)) changed = true; }
                    catch (Exception ex)
                    {
                        faulted++;
                        if (firstFault == null) firstFault = ex;
                    }
                }

                if (faulted > 0)
                {
                    ShadowsOfMidgard.Log?.LogError(
                        $"[SoM] {faulted} item(s) could not be classified and will contribute nothing to " +
                        $"visibility or noise. First failure: {firstFault}");
                }

                bool saved = false;
                // A forced pass always writes, even with no change, so the version bump and
                // dropped records reach disk.
                if (changed || forced)
                    saved = ArmorDataStore.Save();

                // The rebuild request is cleared only after a verified save; a failed write leaves
                // it set so the next launch tries again.
                if (forced && saved)
                {
                    ArmorDataStore.NeedsReclassify = false;
                    if (SOMConfig.RebuildArmorData != null && SOMConfig.RebuildArmorData.Value)
                        SOMConfig.RebuildArmorData.Value = false;
                }

                string outcome = (changed || forced) ? (saved ? "saved" : "NOT SAVED") : "no change";
                ShadowsOfMidgard.Log?.LogInfo(
                    $"[SoM] Armour classification complete: {catalogued} equipable item(s), {derived} derived " +
                    $"this pass ({outcome})" + (forced ? ", full re-derivation" : string.Empty) + ".");

                return true;
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError(
                    "[SoM] Feature lost - armour classification. Armour will not affect visibility or noise " +
                    $"this session. Reason: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Classify an equipped item directly, without touching the catalogue. The profile is derived from its stats
        /// and its prefab name, falling back to the prefab the catalogue holds for its display name.
        /// </summary>
        public static ArmorProfile Classify(ItemDrop.ItemData item)
        {
            // A missing item yields a default profile rather than null, so callers never need a
            // null check.
            if (item == null || item.m_shared == null) return new ArmorProfile();

            string prefabName = null;
            if (item.m_dropPrefab != null) prefabName = item.m_dropPrefab.name;
            // Equipped items can lack a drop prefab, so the display name is mapped back to a
            // catalogued prefab name.
            if (string.IsNullOrEmpty(prefabName))
                prefabName = ArmorDataStore.GetPrefabNameForItemName(item.m_shared.m_name);

            return Derive(prefabName, item.m_shared);
        }

        // ---------------------------------------------------------------------
        // Classification

        private static bool ProcessItem(GameObject go, bool forced, ref int catalogued, ref int derived)
        {
            if (go == null) return false;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return false;
            if (!drop.m_itemData.IsEquipable()) return false;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            // A prefab with no icon is an internal stub, not a piece of gear anyone can hold.
            if (shared.m_icons == null || shared.m_icons.Length == 0) return false;

            string prefabName = go.name;
            if (string.IsNullOrEmpty(prefabName)) return false;

            // Counted before the refresh or derive branch, so this totals every equipable item,
            // not only the newly derived ones.
            catalogued++;

            // An existing record is only refreshed, unless a full rebuild re-derives it; protected records survive a rebuild.
            if (ArmorDataStore.GetRecord(prefabName) != null && !(forced && !ArmorDataStore.IsProtected(prefabName)))
                return ArmorDataStore.Refresh(prefabName, shared.m_name, shared.m_armor);

            ArmorProfile profile = Derive(prefabName, shared);
            derived++;

            if (SOMConfig.DebugVision != null && SOMConfig.DebugVision.Value)
                ShadowsOfMidgard.Log?.LogInfo(
                    $"[SoM] Classified '{prefabName}': {profile.Weight}/{profile.Material}" +
                    (profile.HasCamoTag ? $" camo:{profile.CamoKeyword}" : string.Empty) +
                    $" (armor={shared.m_armor:F0})");

            return ArmorDataStore.Upsert(prefabName, shared.m_name, shared.m_armor, profile);
        }

        /// <summary>
        /// Weight from base armour, material and camouflage from whole words in the prefab name and display name. An item
        /// matching no metal or leather word is Cloth.
        /// </summary>
        private static ArmorProfile Derive(string prefabName, ItemDrop.ItemData.SharedData shared)
        {
            var profile = new ArmorProfile();
            if (shared == null) return profile;

            // The shared word set is reset per item; Derive is not reentrant and must stay on one
            // thread.
            _words.Clear();
            AddWords(prefabName, _words);
            AddWords(shared.m_name, _words);

            // Metal is checked before leather, so a name holding both words is Metal.
            if (MatchFirst(MetalWords) != null) profile.Material = ArmorMaterial.Metal;
            else if (MatchFirst(LeatherWords) != null) profile.Material = ArmorMaterial.Leather;
            else profile.Material = ArmorMaterial.Cloth;

            float armor = shared.m_armor;
            profile.Weight = armor <= LightArmorMax ? ArmorWeight.Light
                           : armor <= MediumArmorMax ? ArmorWeight.Medium
                           : ArmorWeight.Heavy;

            string camo = MatchFirst(CamoWords);
            profile.CamoKeyword = camo ?? string.Empty;
            profile.HasCamoTag = camo != null;

            return profile;
        }

        /// <summary>
        /// First keyword, in the array's order, that matches a whole word; failing that, the first that matches as part
        /// of a compound word.
        /// </summary>
        private static string MatchFirst(string[] keywords)
        {
            // All whole-word matches are tried before any compound match, so an exact word beats
            // an earlier keyword found inside a longer word.
            for (int k = 0; k < keywords.Length; k++)
                if (_words.Contains(keywords[k])) return keywords[k];

            for (int k = 0; k < keywords.Length; k++)
                if (MatchesCompound(keywords[k])) return keywords[k];

            return null;
        }

        /// <summary>
        /// Whether any word begins or ends with <paramref name="keyword"/> and leaves at least MinCompoundRemainder
        /// characters besides it.
        /// </summary>
        private static bool MatchesCompound(string keyword)
        {
            foreach (string w in _words)
            {
                // Example: "wolf" matches "wolfskin" (3 letters to spare) but not the 6-letter
                // word "wolfen", which leaves only 2.
                if (w.Length < keyword.Length + MinCompoundRemainder) continue;
                // Only prefixes and suffixes count; a keyword buried mid-word never matches.
                if (w.EndsWith(keyword, StringComparison.Ordinal)) return true;
                if (w.StartsWith(keyword, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private static void AddWords(string source, HashSet<string> into)
        {
            if (string.IsNullOrEmpty(source)) return;
            foreach (Match m in WordSplitter.Matches(source))
                into.Add(m.Value.ToLowerInvariant());
        }

        private static readonly string[] MetalWords = { "iron", "bronze", "metal", "silver", "steel" };
        private static readonly string[] LeatherWords = { "leather", "hide", "fur", "pelt" };
        private static readonly string[] CamoWords =
        {
            "forest", "troll", "swamp", "root", "snow", "fenring", "wolf", "plains", "lox", "mist", "camo", "ghillie"
        };

        /// <summary>
        /// Splits camelCase and acronyms, and is lowercased in AddWords: "ArmorIronChest" gives
        /// armor, iron and chest; "HTMLParser" gives html and parser.
        /// </summary>
        private static readonly Regex WordSplitter = new Regex(@"[A-Z]?[a-z0-9]+|[A-Z0-9]+(?![a-z])",
                                                               RegexOptions.Compiled);

        // Reused between items so a full pass allocates nothing per prefab.
        private static readonly HashSet<string> _words = new HashSet<string>(StringComparer.Ordinal);
    }
}
