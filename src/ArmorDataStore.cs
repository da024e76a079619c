using System;
using System.Collections.Generic;
using System.IO;

namespace ShadowsOfMidgard
{
    /// <summary>
    /// The armour catalogue. It is written by SoM from what each item's live SharedData says (ArmorClassifier), not
    /// authored. Protected records are the exception - carried over rather than reclassified.
    /// </summary>
    public static class ArmorDataStore
    {
        /// <summary>
        /// Files older than this are migrated and re-derived; newer files are used as they are,
        /// with a warning.
        /// </summary>
        public const int CurrentDataVersion = 4;
        private const string FileName = "SoM_ArmorData.json";

        private static string _filePath;
        /// <summary>
        /// Resolved once and cached, so the path is fixed for the rest of the session.
        /// </summary>
        public static string FilePath => _filePath ?? (_filePath = Path.Combine(BepInEx.Paths.ConfigPath, FileName));
        public static string BackupPath => FilePath + ".bak";

        /// <summary>Every parsed record, in file order.</summary>
        public static List<ArmorRecord> AllArmorData { get; private set; } = new List<ArmorRecord>();

        private static readonly Dictionary<string, ArmorRecord> _recordByPrefab =
            new Dictionary<string, ArmorRecord>(StringComparer.Ordinal);

        private static readonly Dictionary<string, ArmorProfile> _profileByItemName =
            new Dictionary<string, ArmorProfile>(StringComparer.Ordinal);

        /// <summary>Prefab for each display name, for the one place armour arrives without a prefab: equipment.</summary>
        private static readonly Dictionary<string, string> _prefabByItemName =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // Prefabs the file marks `Protected: true`, carried over rather than reclassified.
        private static readonly HashSet<string> _protected = new HashSet<string>(StringComparer.Ordinal);

        // Item names already reported missing this session.
        private static readonly HashSet<string> _missReported = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// At most 8 distinct missing names are logged per session; the eighth carries a note that
        /// the rest are suppressed.
        /// </summary>
        private const int MaxMissesReported = 8;

        private static readonly HashSet<string> _collisionReported = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> _badFieldReported = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set when the catalogue must be re-derived this session - unreadable file, an older data version migrated, or
        /// a rebuild requested by config.
        /// </summary>
        public static bool NeedsReclassify { get; internal set; }

        /// <summary>True once Init has run this session.</summary>
        public static bool Initialised { get; private set; }

        /// <summary>Number of records loaded, including protected ones.</summary>
        public static int Count => AllArmorData.Count;

        /// <summary>
        /// Load the file once per session, and start a rebuild if the config asks for one.
        /// </summary>
        public static void Init()
        {
            // Runs once per session; a later config change to RebuildArmorData needs
            // RequestRebuild called directly.
            if (Initialised) return;

            Initialised = true;

            if (File.Exists(FilePath))
                Load();
            else
            {
                ClearAll();
                ShadowsOfMidgard.Log?.LogInfo(
                    $"[SoM] No armour data file yet. Every equipable item will be classified on this launch and written to '{FilePath}'.");
            }

            if (SOMConfig.RebuildArmorData != null && SOMConfig.RebuildArmorData.Value)
                RequestRebuild();
        }

        /// <summary>
        /// Read the file fresh. Everything it fills is cleared first.
        /// </summary>
        public static void Load()
        {
            try
            {
                // Clearing also resets NeedsReclassify, so only this load's outcome decides
                // whether a rebuild is due.
                ClearAll();

                if (!File.Exists(FilePath))
                    return;

                string text = File.ReadAllText(FilePath);

                int fileVersion = ReadFile(text);

                for (int i = 0; i < AllArmorData.Count; i++)
                {
                    ArmorRecord record = AllArmorData[i];
                    if (record == null || string.IsNullOrEmpty(record.PrefabName)) continue;
                    // A duplicate prefab name keeps the last record in the lookup, while the
                    // display-name map keeps the first.
                    _recordByPrefab[record.PrefabName] = record;
                    if (record.Protected) _protected.Add(record.PrefabName);
                    if (!string.IsNullOrEmpty(record.ItemName) && !_prefabByItemName.ContainsKey(record.ItemName))
                        _prefabByItemName[record.ItemName] = record.PrefabName;
                }

                // On migration the profile index is not rebuilt here; the forced classifier pass
                // that follows fills it.
                if (fileVersion < CurrentDataVersion)
                    Migrate(fileVersion);
                else
                {
                    if (fileVersion > CurrentDataVersion)
                        ShadowsOfMidgard.Log?.LogWarning(
                            $"[SoM] '{FilePath}' was written by a newer build (data version {fileVersion}; this " +
                            $"build understands {CurrentDataVersion}). Its classifications are being used as-is. " +
                            "If you meant to downgrade, delete that file to have it rebuilt.");

                    for (int i = 0; i < AllArmorData.Count; i++)
                        Index(AllArmorData[i]);

                    ShadowsOfMidgard.Log?.LogInfo(
                        $"[SoM] Loaded armour data v{fileVersion}: {AllArmorData.Count} item(s), " +
                        $"{_protected.Count} hand-authored.");
                }
            }
            catch (Exception ex)
            {
                // Backup runs before ClearAll, so the unreadable file is copied before anything
                // can overwrite it.
                ShadowsOfMidgard.Log?.LogError(
                    $"[SoM] Could not read '{FilePath}' ({ex.Message}). It is being backed up and rebuilt from " +
                    "scratch this launch; any hand edits in it are lost. If you edited it, check the backup for a " +
                    "stray comma or quote.");
                TryBackup("before rebuilding an unreadable file");
                ClearAll();
                NeedsReclassify = true;
            }
        }

        private static int ReadFile(string json)
        {
            List<ArmorRecord> records;
            int version = ArmorJson.Read(json, CurrentDataVersion, out records);
            AllArmorData = records ?? new List<ArmorRecord>();
            return version;
        }

        /// <summary>
        /// Migrating from older data. Backs up the file, drops every derived profile and has the classifier re-derive
        /// the catalogue; from versions before 3, unprotected records are dropped as well.
        /// </summary>
        private static void Migrate(int fromVersion)
        {
            // The backup comes first, because the forced pass that follows will overwrite the
            // file.
            TryBackup($"before migrating from data version {fromVersion}");

            ShadowsOfMidgard.Log?.LogWarning(
                $"[SoM] Migrating armour data from version {fromVersion} to {CurrentDataVersion}. Every entry " +
                "will be re-derived from the item, so ANY HAND EDITS IN " +
                $"'{FilePath}' WILL BE OVERWRITTEN unless the entry has \"Protected\": true. Your previous file " +
                $"has been copied to '{BackupPath}'. Why: the classification rules changed and a stored verdict " +
                "does not record which rule produced it, so a stale one cannot be told apart from a correct one.");

            ClearDerived();
            // Before version 3 the catalogue could hold entries for items no one can hold, so only
            // protected records are kept.
            if (fromVersion < 3)
            {
                DropUnprotectedRecords();
            }
            NeedsReclassify = true;
        }

        /// <summary>
        /// Keep only protected records and rebuild the lookup tables from them.
        /// </summary>
        private static void DropUnprotectedRecords()
        {
            int before = AllArmorData.Count;
            // Sized to the protected count, since only protected records survive.
            var kept = new List<ArmorRecord>(_protected.Count);

            for (int i = 0; i < AllArmorData.Count; i++)
            {
                ArmorRecord record = AllArmorData[i];
                if (record == null || string.IsNullOrEmpty(record.PrefabName)) continue;
                if (record.Protected) kept.Add(record);
            }

            AllArmorData = kept;
            _recordByPrefab.Clear();
            _prefabByItemName.Clear();
            ClearDerived();
            for (int k = 0; k < kept.Count; k++)
            {
                ArmorRecord record = kept[k];
                _recordByPrefab[record.PrefabName] = record;
                if (!string.IsNullOrEmpty(record.ItemName) && !_prefabByItemName.ContainsKey(record.ItemName))
                    _prefabByItemName[record.ItemName] = record.PrefabName;
            }

            ShadowsOfMidgard.Log?.LogInfo(
                $"[SoM] Dropped {before - kept.Count} catalogue entry(ies) for items a player cannot hold; " +
                $"kept {kept.Count} hand-authored. The catalogue is being rebuilt from the narrower set.");
        }

        /// <summary>
        /// Discard the derived catalogue and have ArmorClassifier re-derive it this launch. Records marked
        /// `Protected: true` are kept.
        /// </summary>
        public static void RequestRebuild()
        {
            // Only the profile index is cleared; records stay so protected ones survive and
            // unprotected ones are re-derived in place.
            TryBackup("before rebuilding on request");

            ShadowsOfMidgard.Log?.LogWarning(
                "[SoM] 'RebuildArmorData' is on: every armour entry is being re-derived from scratch this " +
                $"launch and any hand edits in '{FilePath}' will be overwritten, EXCEPT entries you " +
                "marked \"Protected\": true - those are kept. Your previous file has been copied to " +
                $"'{BackupPath}'. The setting turns itself back off once the rebuild completes.");

            ClearDerived();
            NeedsReclassify = true;
        }

        /// <summary>
        /// Write the current records back to the file. Returns whether the write succeeded and was read back intact.
        /// </summary>
        public static bool Save()
        {
            try
            {
                int written;
                string json = ArmorJson.Write(CurrentDataVersion, AllArmorData, out written);
                // The count difference is the records the writer skipped, which Save's success
                // message reports as having no prefab name.
                int dropped = AllArmorData.Count - written;

                // Stops a serialiser fault from replacing a populated file with an empty one.
                if (written == 0 && AllArmorData.Count > 0)
                {
                    ShadowsOfMidgard.Log?.LogError(
                        $"[SoM] Refusing to write '{FilePath}': the store holds {AllArmorData.Count} " +
                        "record(s) but serialising them produced none, so writing would replace a good file " +
                        "with an empty one. Classification is correct for this session and nothing was " +
                        "persisted. Please report this - it should be impossible.");
                    return false;
                }

                File.WriteAllText(FilePath, json);

                string verifyProblem;
                // Reads the file back to catch writes that a sync client or antivirus altered or
                // truncated.
                if (!VerifyOnDisk(written, out verifyProblem))
                {
                    ShadowsOfMidgard.Log?.LogError(
                        $"[SoM] Wrote '{FilePath}' but reading it straight back {verifyProblem}. Classification " +
                        "is correct for this session; the file is not trustworthy and will be rebuilt next " +
                        "launch. If a sync client or antivirus watches your config folder, that is the first " +
                        "thing to check.");
                    return false;
                }

                ShadowsOfMidgard.Log?.LogInfo(
                    $"[SoM] Wrote armour data v{CurrentDataVersion}: {written} item(s), verified on disk -> " +
                    $"'{FilePath}'." +
                    (dropped > 0 ? $" {dropped} record(s) with no prefab name were dropped." : string.Empty));
                return true;
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError(
                    $"[SoM] Could not write '{FilePath}' ({ex.Message}). Classification is correct for this " +
                    "session but nothing was persisted, so the same work happens again next launch.");
                return false;
            }
        }

        /// <summary>
        /// Read the file just written and check its record count and data version.
        /// </summary>
        private static bool VerifyOnDisk(int expectedRecords, out string why)
        {
            try
            {
                string json = File.ReadAllText(FilePath);

                List<ArmorRecord> read;
                int version = ArmorJson.Read(json, CurrentDataVersion, out read);

                int count = read != null ? read.Count : 0;
                // Compares against the count the writer emitted, not the store's count, because
                // records without a prefab name are skipped on write.
                if (count != expectedRecords)
                {
                    why = $"found {count} record(s) where {expectedRecords} were written";
                    return false;
                }
                if (version != CurrentDataVersion)
                {
                    why = $"reported data version {version} where {CurrentDataVersion} was written";
                    return false;
                }

                why = null;
                return true;
            }
            catch (Exception ex)
            {
                why = $"failed: {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// The armour profile for an equipped item's display name, or null when it is not catalogued. A miss is
        /// reported once per name.
        /// </summary>
        public static ArmorProfile GetProfile(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;

            ArmorProfile profile;
            // A miss returns null and is logged, so callers must treat null as contributing
            // nothing.
            if (_profileByItemName.TryGetValue(itemName, out profile)) return profile;

            NoteMiss(itemName);
            return null;
        }

        /// <summary>Profile for an item, or null when it has nothing to query armour on.</summary>
        public static ArmorProfile GetProfile(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return null;
            return GetProfile(item.m_shared.m_name);
        }

        /// <summary>The catalogued record for a prefab, or null.</summary>
        public static ArmorRecord GetRecord(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;

            ArmorRecord record;
            return _recordByPrefab.TryGetValue(prefabName, out record) ? record : null;
        }

        /// <summary>The prefab catalogued under a display name, or null.</summary>
        public static string GetPrefabNameForItemName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName)) return null;

            string prefab;
            return _prefabByItemName.TryGetValue(itemName, out prefab) ? prefab : null;
        }

        /// <summary>Whether a prefab carries a hand-authored profile that classification must leave alone.</summary>
        public static bool IsProtected(string prefabName)
        {
            return !string.IsNullOrEmpty(prefabName) && _protected.Contains(prefabName);
        }

        /// <summary>
        /// Create or refresh the record for a classified item and keep the lookup tables coherent. Returns true when the
        /// file needs writing.
        /// </summary>
        public static bool Upsert(string prefabName, string itemName, float baseArmor, ArmorProfile profile)
        {
            if (string.IsNullOrEmpty(prefabName) || profile == null) return false;

            bool dirty = false;
            ArmorRecord record = GetRecord(prefabName);

            if (record == null)
            {
                record = new ArmorRecord { PrefabName = prefabName };
                AllArmorData.Add(record);
                _recordByPrefab[prefabName] = record;
                dirty = true;
            }

            string weight = profile.Weight.ToString();
            string material = profile.Material.ToString();
            string keyword = profile.CamoKeyword ?? string.Empty;

            // Rename handling must come before Index, or the stale display name would still point
            // at this prefab.
            if (!string.Equals(record.ItemName, itemName, StringComparison.Ordinal))
            {
                // An item's name can change across a mod upgrade. Drop the stale reverse entry so equipment cannot keep
                // resolving the old name to a prefab this record no longer represents.
                string owner;
                // The reverse entry is removed only when this prefab owns it, so a name held by a
                // colliding prefab is left intact.
                if (!string.IsNullOrEmpty(record.ItemName)
                    && _prefabByItemName.TryGetValue(record.ItemName, out owner)
                    && string.Equals(owner, prefabName, StringComparison.Ordinal))
                {
                    _prefabByItemName.Remove(record.ItemName);
                    _profileByItemName.Remove(record.ItemName);
                }

                record.ItemName = itemName;
                dirty = true;
            }

            // Exact float comparison is fine here: the value is copied as is from the item, and
            // any difference marks the record dirty.
            if (record.BaseArmor != baseArmor)
            {
                record.BaseArmor = baseArmor;
                dirty = true;
            }

            if (!string.Equals(record.Weight, weight, StringComparison.Ordinal))
            {
                record.Weight = weight;
                dirty = true;
            }

            if (!string.Equals(record.Material, material, StringComparison.Ordinal))
            {
                record.Material = material;
                dirty = true;
            }

            if (record.Camo != profile.HasCamoTag)
            {
                record.Camo = profile.HasCamoTag;
                dirty = true;
            }

            if (!string.Equals(record.CamoKeyword, keyword, StringComparison.Ordinal))
            {
                record.CamoKeyword = keyword;
                dirty = true;
            }

            // Runs even when nothing changed, so the profile index is repopulated after
            // ClearDerived.
            Index(record);
            return dirty;
        }

        /// <summary>
        /// Refresh a record's display name and base armour from the live item, leaving its classification alone.
        /// Returns true when the record changed and needs persisting.
        /// </summary>
        public static bool Refresh(string prefabName, string itemName, float baseArmor)
        {
            ArmorRecord record = GetRecord(prefabName);
            if (record == null) return false;

            bool changed = false;

            if (!string.Equals(record.ItemName, itemName, StringComparison.Ordinal))
            {
                string owner;
                if (!string.IsNullOrEmpty(record.ItemName)
                    && _prefabByItemName.TryGetValue(record.ItemName, out owner)
                    && string.Equals(owner, prefabName, StringComparison.Ordinal))
                {
                    _prefabByItemName.Remove(record.ItemName);
                    _profileByItemName.Remove(record.ItemName);
                }

                record.ItemName = itemName;
                changed = true;
            }

            if (record.BaseArmor != baseArmor)
            {
                record.BaseArmor = baseArmor;
                changed = true;
            }

            Index(record);
            return changed;
        }

        /// <summary>
        /// Mark or clear a record's hand-authored protection, so a rebuild keeps or re-derives its verdict.
        /// </summary>
        /// <returns>True when a record for this prefab existed.</returns>
        public static bool SetProtected(string prefabName, bool isProtected)
        {
            ArmorRecord record = GetRecord(prefabName);
            if (record == null) return false;

            // Changes only memory; the flag reaches the file on the next Save.
            record.Protected = isProtected;
            if (isProtected) _protected.Add(prefabName);
            else _protected.Remove(prefabName);
            return true;
        }

        private static void Index(ArmorRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.PrefabName)) return;
            if (string.IsNullOrEmpty(record.ItemName)) return;

            // Two prefabs sharing a display name leaves this reverse index with one winner.
            string existing;
            // The first prefab indexed under a name keeps it; later ones are warned about once and
            // stay out of both lookups.
            if (_prefabByItemName.TryGetValue(record.ItemName, out existing)
                && !string.Equals(existing, record.PrefabName, StringComparison.Ordinal))
            {
                WarnCollisionOnce(record.ItemName, existing, record.PrefabName);
                return;
            }

            _prefabByItemName[record.ItemName] = record.PrefabName;
            _profileByItemName[record.ItemName] = ToProfile(record);
        }

        private static ArmorProfile ToProfile(ArmorRecord record)
        {
            var profile = new ArmorProfile();

            if (!string.IsNullOrEmpty(record.Weight))
            {
                ArmorWeight weight;
                // Parsing ignores case; an unknown value keeps the enum default and logs the
                // fallback once per prefab and field.
                if (Enum.TryParse(record.Weight, true, out weight)) profile.Weight = weight;
                else WarnBadFieldOnce(record.PrefabName, "Weight", record.Weight, "Light");
            }

            if (!string.IsNullOrEmpty(record.Material))
            {
                ArmorMaterial material;
                if (Enum.TryParse(record.Material, true, out material)) profile.Material = material;
                else WarnBadFieldOnce(record.PrefabName, "Material", record.Material, "Cloth");
            }

            profile.HasCamoTag = record.Camo;
            profile.CamoKeyword = record.CamoKeyword ?? string.Empty;

            return profile;
        }

        /// <summary>
        /// Leaves records, the prefab map and the protected set untouched, so protected verdicts
        /// outlive a rebuild.
        /// </summary>
        private static void ClearDerived()
        {
            _profileByItemName.Clear();
        }

        private static void ClearAll()
        {
            AllArmorData.Clear();
            _recordByPrefab.Clear();
            _prefabByItemName.Clear();
            _protected.Clear();
            ClearDerived();
            NeedsReclassify = false;
        }

        /// <summary>
        /// Copy the current data file to its backup before it is replaced. Failure is reported and does not abort.
        /// </summary>
        private static void TryBackup(string why)
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Copy(FilePath, BackupPath, true);
            }
            catch (Exception ex)
            {
                ShadowsOfMidgard.Log?.LogError(
                    $"[SoM] Could not copy '{FilePath}' to '{BackupPath}' {why} ({ex.Message}). Continuing " +
                    "anyway; if you had hand-edited that file, its contents are about to be replaced.");
            }
        }

        private static void NoteMiss(string itemName)
        {
            // The name is recorded even past the cap, so each name counts once toward the limit.
            if (!_missReported.Add(itemName)) return;
            if (_missReported.Count > MaxMissesReported) return;

            ShadowsOfMidgard.Log?.LogInfo(
                $"[SoM] No armour data for equipped item '{itemName}'; it contributes nothing to visibility or " +
                "noise this session. Expected only if a mod added the item after the catalogue was built - turn " +
                $"on RebuildArmorData to pick it up.{(_missReported.Count == MaxMissesReported ? " (further items of this kind will not be reported)" : string.Empty)}");
        }

        private static void WarnCollisionOnce(string itemName, string owner, string loser)
        {
            if (!_collisionReported.Add(itemName)) return;

            ShadowsOfMidgard.Log?.LogWarning(
                $"[SoM] Two items share the name '{itemName}': '{owner}' and '{loser}'. SoM looks armour up " +
                $"by that name, so '{owner}' wins and '{loser}' is treated as uncatalogued. Give one of them a " +
                "distinct name if the two should score differently.");
        }

        private static void WarnBadFieldOnce(string prefabName, string field, string value, string fallback)
        {
            // Keyed by prefab and field, so a record with both fields bad gets two warnings.
            if (!_badFieldReported.Add(prefabName + "/" + field)) return;

            ShadowsOfMidgard.Log?.LogWarning(
                $"[SoM] '{prefabName}' has {field} = \"{value}\" in {FileName}, which is not a valid value. " +
                $"Using {fallback} instead. Valid {field} values: " +
                $"{string.Join(", ", Enum.GetNames(field == "Weight" ? typeof(ArmorWeight) : typeof(ArmorMaterial)))}.");
        }
    }
}
