// Stand-in for ServerSync (server-to-client config synchronisation): only the members the mod and
// its host use. There is no network: a ConfigSync records which entries were registered, so a
// host or test can see what would be synchronised and which entry locks the configuration.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class SyncedConfigEntry<T>
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }

        public ConfigEntry<T> SourceConfig { get; }
    }

    public class ConfigSync
    {
        private readonly List<ConfigEntryBase> _synced = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigEntryBase, object> _wrappers = new Dictionary<ConfigEntryBase, object>();

        public ConfigSync(string name) { Name = name; }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public string MinimumRequiredVersion { get; set; }
        public bool ModRequired { get; set; }

        /// <summary>Entries registered for synchronisation, in registration order (the locking entry included).</summary>
        public IReadOnlyCollection<ConfigEntryBase> SyncedEntries => _synced.AsReadOnly();

        /// <summary>The entry registered by <see cref="AddLockingConfigEntry{T}"/>, or null.</summary>
        public ConfigEntryBase LockingEntry { get; private set; }

        /// <summary>Registers an entry; registering it again returns the first registration.</summary>
        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (configEntry == null) throw new ArgumentNullException(nameof(configEntry));
            if (_wrappers.TryGetValue(configEntry, out object existing)) return (SyncedConfigEntry<T>)existing;
            var synced = new SyncedConfigEntry<T>(configEntry);
            _wrappers.Add(configEntry, synced);
            _synced.Add(configEntry);
            return synced;
        }

        /// <summary>Records the entry that locks the configuration; it is synchronised like any other.</summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (lockingConfig == null) throw new ArgumentNullException(nameof(lockingConfig));
            if (LockingEntry != null) throw new InvalidOperationException("Cannot initialize locking ConfigEntry twice");
            LockingEntry = lockingConfig;
            return AddConfigEntry(lockingConfig);
        }
    }
}
