// Stand-in for BepInEx.Configuration: a ConfigFile that reads and writes a plain .cfg text file
// ([Section], "# description" lines, "Key = Value"), ConfigEntry<T>, descriptions and acceptable values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>Invariant text form of the setting types (bool, numbers, string, enum).</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub accepts only strings, bools, enums, primitive numbers and decimal. BepInEx
        /// also ships converters for Unity types such as Color and Vector3, so binding those throws
        /// here but not there.
        /// </summary>
        public static bool CanConvert(Type type) => type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);
        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text.Trim());
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }
        public static T ConvertToValue<T>(string text) => (T)ConvertToValue(text, typeof(T));
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var b = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
                char c = s[++i];
                b.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return b.ToString();
        }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.CreateLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }
        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n')) writer.WriteLine("## " + line.TrimEnd('\r'));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) => { if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args); };
            typedValue = ClampValue(defaultValue);
        }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file whose keys are not bound yet.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public int Count => entries.Count;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];
        public ConfigEntryBase this[string section, string key] => entries[new ConfigDefinition(section, key)];
        public bool ContainsKey(ConfigDefinition key) => entries.ContainsKey(key);
        public bool Remove(ConfigDefinition key) => entries.Remove(key);
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (entries)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string text))
                {
                    entry.SetSerializedValue(text);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file; bound entries take the file's values, the rest stay orphaned.</summary>
        public void Reload()
        {
            // Reload raises no ConfigReloaded event in this stub, unlike BepInEx's ConfigFile,
            // which raises one after re-reading the file.
            lock (entries)
            {
                OrphanedEntries.Clear();
                var read = new Dictionary<ConfigDefinition, string>();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    read[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
                foreach (var pair in read) if (!entries.ContainsKey(pair.Key)) OrphanedEntries[pair.Key] = pair.Value;
                foreach (var pair in read) if (entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
            }
        }

        public void Save()
        {
            lock (entries)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                if (owner != null) writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}\n");
                var all = entries.Select(p => (p.Key, entry: p.Value, value: p.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(p => (p.Key, entry: (ConfigEntryBase)null, value: p.Value)));
                foreach (var group in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine("[" + group.Key + "]");
                    foreach (var (definition, entry, value) in group)
                    {
                        writer.WriteLine();
                        entry?.WriteDescription(writer);
                        writer.WriteLine(definition.Key + " = " + value);
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
