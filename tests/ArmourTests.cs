// Job 18: the armour catalogue. The fixture's first world already classified the three items and
// wrote SoM_ArmorData.json; these tests edit that file as a user would, have the store read it as a
// launch does, and let a spawn or a scene load trigger the next classification pass. Each puts the
// file back.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShadowsOfMidgard.Tests
{
    /// <summary>
    /// Each test edits the shared armour file and restores it in a finally block through PutBack,
    /// so later tests in the "plugin" collection start from the same catalogue.
    /// </summary>
    [Collection("plugin")]
    public class ArmourTests : WorldTest
    {
        private static string DataFile => Path.Combine(BepInEx.Paths.ConfigPath, "SoM_ArmorData.json");
        /// <summary>
        /// Read in the constructor, before any test edits the file, so PutBack can restore it
        /// exactly.
        /// </summary>
        private readonly string _original;

        public ArmourTests(LoadedPlugin plugin) : base(plugin)
        {
            _original = File.ReadAllText(DataFile);
        }

        /// <summary>
        /// Builds one catalogue entry as JSON by concatenation: Camo is true exactly when the
        /// keyword is non-empty, and extra is pasted raw before the closing brace, e.g. ",
        /// \"Note\": [...]" adds a field the store does not know.
        /// </summary>
        private static string Entry(string prefab, string item, float armour, string weight, string material, string keyword, bool isProtected, string extra = "")
            => "{ \"PrefabName\": \"" + prefab + "\", \"ItemName\": \"" + item + "\", \"BaseArmor\": " + armour + ", \"Weight\": \"" + weight +
               "\", \"Material\": \"" + material + "\", \"Camo\": " + (keyword.Length > 0 ? "true" : "false") + ", \"CamoKeyword\": \"" + keyword +
               "\", \"Protected\": " + (isProtected ? "true" : "false") + extra + " }";

        private static string Document(int version, params string[] entries)
            => "{ \"DataVersion\": " + version + ", \"Armors\": [ " + string.Join(", ", entries) + " ] }";

        /// <summary>
        /// Writing comes before Load so the store's in-memory catalogue matches the restored file.
        /// </summary>
        private void PutBack()
        {
            File.WriteAllText(DataFile, _original);
            ArmorDataStore.Load();
        }

        [Fact]
        public void RebuildArmorDataRederivesTheCatalogueOnceAndKeepsProtectedEntries()
        {
            // Guards that the file holds an iron chest entry from an earlier classification pass,
            // so the edit below replaces a real catalogue.
            Assert.Contains("\"PrefabName\": \"ArmorIronChest\"", _original);
            // Leather legs are mislabelled Cloth and the cape is protected with Heavy and Metal; a
            // rebuild should correct the legs and leave the cape as written.
            string edited = Document(4,
                Entry("ArmorIronChest", "$item_chest_iron", 23f, "Medium", "Metal", "", false),
                Entry("ArmorLeatherLegs", "$item_legs_leather", 2f, "Light", "Cloth", "", false),
                Entry("CapeTrollHide", "$item_cape_trollhide", 1f, "Heavy", "Metal", "", true));
            try
            {
                File.WriteAllText(DataFile, edited);
                ArmorDataStore.Load();
                // What a launch does with the switch on.
                Set(SOMConfig.RebuildArmorData, true);
                ArmorDataStore.RequestRebuild();

                // The spawn is what runs the requested classification pass.
                W.SpawnPlayer(Vector3.zero, "ArmorLeatherLegs");

                // The switch is turned off by the pass itself, so a rebuild happens once per
                // request.
                Assert.False(SOMConfig.RebuildArmorData.Value);
                Assert.Equal(edited, File.ReadAllText(ArmorDataStore.BackupPath));
                // Three equipable items, and the protected cape is kept, so two are derived.
                Assert.Contains(Log, l => l.StartsWith("[SoM] Armour classification complete: 3 equipable item(s), 2 derived this pass (saved), full re-derivation."));
                Assert.Equal(ArmorMaterial.Leather, ArmorDataStore.GetProfile("$item_legs_leather").Material);
                ArmorProfile cape = ArmorDataStore.GetProfile("$item_cape_trollhide");
                Assert.Equal((ArmorWeight.Heavy, ArmorMaterial.Metal, false), (cape.Weight, cape.Material, cape.HasCamoTag));

                // Reloading from disk proves the rebuilt catalogue was saved, not only held in
                // memory.
                ArmorDataStore.Load();
                Assert.True(ArmorDataStore.IsProtected("CapeTrollHide"));
                Assert.Equal("Leather", ArmorDataStore.GetRecord("ArmorLeatherLegs").Material);
                Assert.Equal("Heavy", ArmorDataStore.GetRecord("CapeTrollHide").Weight);

                W.SpawnPlayer(new Vector3(2f, 0f, 0f));
                // The second spawn must not run another pass, so exactly one completion line is
                // logged.
                Assert.Single(Log, l => l.StartsWith("[SoM] Armour classification complete"));
            }
            finally { PutBack(); }
        }

        [Fact]
        public void AHandEditedFileIsReadAsWrittenAndAnUnreadableOneIsBackedUpAndRebuilt()
        {
            try
            {
                // Version 5 is newer than the store expects, "Huge" is no known weight, and the
                // Note field hides a "]" inside a string so that reading has to skip unknown
                // nested values.
                File.WriteAllText(DataFile, Document(5,
                    Entry("ArmorIronChest", "$item_chest_iron", 23f, "Huge", "Metal", "", false, ", \"Note\": [1, {\"a\": \"]\"}]"),
                    Entry("ArmorLeatherLegs", "$item_legs_leather", 2f, "Medium", "Leather", "forest", false)));
                ArmorDataStore.Load();
                Assert.Contains(Log, l => l.Contains("was written by a newer build (data version 5"));
                Assert.Contains(Log, l => l.StartsWith("[SoM] 'ArmorIronChest' has Weight = \"Huge\""));
                // The entry with the unknown weight is still loaded, with Light as its weight.
                Assert.Equal(ArmorWeight.Light, ArmorDataStore.GetProfile("$item_chest_iron").Weight);
                ArmorProfile legs = ArmorDataStore.GetProfile("$item_legs_leather");
                Assert.Equal((ArmorWeight.Medium, "forest"), (legs.Weight, legs.CamoKeyword));
                // The cape is absent from this file, so it has no profile.
                Assert.Null(ArmorDataStore.GetProfile("$item_cape_trollhide"));

                // The trailing comma after the last entry makes the file unreadable.
                string broken = Document(4, Entry("ArmorIronChest", "$item_chest_iron", 23f, "Medium", "Metal", "", true) + ",");
                File.WriteAllText(DataFile, broken);
                ArmorDataStore.Load();
                Assert.Contains(Log, l => l.StartsWith("[SoM] Could not read '" + DataFile + "'"));
                Assert.Equal(broken, File.ReadAllText(ArmorDataStore.BackupPath));
                // After a failed read the store holds no entries.
                Assert.Equal(0, ArmorDataStore.Count);

                // Creating the scene object acts as a scene load, which runs the classification
                // pass that rewrites the file to match the original exactly.
                new GameObject("_ZNetScene").AddComponent<ZNetScene>();
                Assert.False(ArmorDataStore.NeedsReclassify);
                Assert.Equal(_original, File.ReadAllText(DataFile));
                Assert.Equal(ArmorMaterial.Metal, ArmorDataStore.GetProfile("$item_chest_iron").Material);
            }
            finally { PutBack(); }
        }
    }
}
