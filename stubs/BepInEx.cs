// Stand-in for the BepInEx mod loader: only the members the mod and its host use.
// Not the loader: a .cfg reader/writer in BepInEx's file format, a console logger, the plugin base
// class and a plugin table the host fills by loading plugin types onto a GameObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public static class Paths
    {
        private static string _configPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        /// <summary>The folder plugins keep their files in; the host may point it elsewhere. Created on read.</summary>
        public static string ConfigPath
        {
            get { Directory.CreateDirectory(_configPath); return _configPath; }
            set => _configPath = Path.GetFullPath(value ?? throw new ArgumentNullException(nameof(value)));
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata) { Metadata = metadata; }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>A plugin: created by GameObject.AddComponent, which then runs its Awake.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Chainloader.MetadataOf(GetType());
            // Chainloader.Load registers the info before creating the plugin; a plugin created any
            // other way gets an info of its own that is not in the table.
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) && info.Instance == null
                ? info : new PluginInfo(meta);
            Info.Instance = this;
            Logger = new ManualLogSource(meta.Name);
            // Not saved on init, as in BepInEx: a new install has no file until the first Bind, which
            // ConfigMigration relies on to tell a fresh install from an old file.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Installed plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>
        /// Loads a plugin the way the loader does: registers its info under its GUID, then adds it to
        /// <paramref name="host"/>, which constructs it and runs its Awake.
        /// </summary>
        public static T Load<T>(UnityEngine.GameObject host) where T : BaseUnityPlugin
        {
            BepInPlugin meta = MetadataOf(typeof(T));
            PluginInfo info = new PluginInfo(meta);
            PluginInfos[meta.GUID] = info;
            try { return host.AddComponent<T>(); }
            catch
            {
                PluginInfos.Remove(meta.GUID);
                throw;
            }
        }

        /// <summary>Lists a plugin as installed (with or without an instance), e.g. another mod a test pretends is present.</summary>
        public static PluginInfo Register(BepInPlugin metadata, BaseUnityPlugin instance = null)
        {
            PluginInfo info = new PluginInfo(metadata ?? throw new ArgumentNullException(nameof(metadata))) { Instance = instance };
            PluginInfos[metadata.GUID] = info;
            return info;
        }

        internal static BepInPlugin MetadataOf(Type type) =>
            type.GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(type.FullName + " has no [BepInPlugin] attribute");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Raised for every line logged by any source: (level, source, message).</summary>
        public static event Action<string, string, string> Logged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);

        private void Write(string level, object data)
        {
            string message = data?.ToString() ?? "";
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + message);
            Logged?.Invoke(level, SourceName, message);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] Forbidden = { '=', '\n', '\r', '\t', '\\', '"', '\'', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Section = Check(section, nameof(section));
            Key = Check(key, nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        private static string Check(string s, string what)
        {
            if (s == null) throw new ArgumentNullException(what);
            if (s.Trim() != s || s.IndexOfAny(Forbidden) >= 0)
                throw new ArgumentException("Invalid config " + what + " '" + s + "'", what);
            return s;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The "# ..." comment line written above the setting.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        // CompareTo orders NaN below every number, so a NaN float clamps to MinValue.
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ValueText.Write(MinValue, typeof(T)) + " to " + ValueText.Write(MaxValue, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && Description.AcceptableValues.ValueType != settingType)
                throw new ArgumentException("The acceptable values of " + definition + " are not of type " + settingType.Name);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ValueText.Write(BoxedValue, SettingType);

        /// <summary>Parses the text and sets it; unreadable text is reported and ignored.</summary>
        internal void SetText(string text, bool notify)
        {
            object v;
            try { v = ValueText.Read(text, SettingType); }
            catch (Exception ex)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + text);
                return;
            }
            if (notify) BoxedValue = v;
            else Assign(v);
        }

        /// <summary>Sets the value (clamped) without raising events or saving.</summary>
        internal abstract void Assign(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            Assign(defaultValue);
        }

        /// <summary>Raised after the value changed, before the file's SettingChanged and save.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                var args = new SettingChangedEventArgs(this);
                try { SettingChanged?.Invoke(this, args); }
                catch (Exception ex) { ConfigFile.Log.LogError(ex); }
                ConfigFile.OnSettingChanged(this, args);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        internal override void Assign(object value) => _value = Clamp((T)value);

        private T Clamp(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>
    /// One .cfg file: "[Section]" headers, "#" comment lines and "Key = Value" lines. Keys read from
    /// the file that nothing has bound yet are kept as text in <see cref="OrphanedEntries"/> and are
    /// written back by every <see cref="Save"/>.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true (the default), binding or changing a setting rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file for definitions not bound (yet), as raw text.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Raised (sender: the entry) after any bound setting's value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Bound definitions.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        /// <summary>Unbinds a setting; the next save leaves it out of the file.</summary>
        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        /// <summary>
        /// Binds a setting. Its value comes from the file when the file has it, otherwise from
        /// <paramref name="defaultValue"/>. Binding the same definition again returns the same entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (!ValueText.Supports(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("Setting " + definition + " is already bound as " + existing.SettingType.Name);
            }

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetText(text, false);
                OrphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every bound setting and every orphaned value, sections sorted.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            var bound = _entries.Values.Select(e => (def: e.Definition, entry: e, value: e.GetSerializedValue()));
            var orphans = OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value));
            foreach (var section in bound.Concat(orphans).ToList().GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (var (def, entry, value) in section)
                {
                    if (entry != null)
                    {
                        if (entry.Description.Description.Length > 0)
                            sb.Append("## ").AppendLine(entry.Description.Description.Replace("\r", "").Replace("\n", "\n## "));
                        sb.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                        sb.Append("# Default value: ").AppendLine(ValueText.Write(entry.DefaultValue, entry.SettingType));
                        if (entry.Description.AcceptableValues != null)
                            sb.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                        else if (entry.SettingType.IsEnum)
                            sb.Append("# Acceptable values: ").AppendLine(string.Join(", ", Enum.GetNames(entry.SettingType)));
                    }
                    sb.Append(def.Key).Append(" = ").AppendLine(value).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry, SettingChangedEventArgs args)
        {
            try { SettingChanged?.Invoke(entry, args); }
            catch (Exception ex) { Log.LogError(ex); }
            if (SaveOnConfigSet) Save();
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                ConfigDefinition def;
                try { def = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                catch (ArgumentException) { continue; }
                OrphanedEntries[def] = line.Substring(eq + 1).Trim();
            }
        }
    }

    /// <summary>Setting values as .cfg text: invariant culture, lower-case bools, escaped strings.</summary>
    internal static class ValueText
    {
        public static bool Supports(Type t) => t == typeof(string) || t.IsEnum || typeof(IConvertible).IsAssignableFrom(t);

        public static string Write(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
