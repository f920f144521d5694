// Stand-in for BepInEx 5's configuration API (BepInEx.Configuration), written for HeimToolz's start and tests.
// Not BepInEx's code: it reads and writes the plain .cfg text ([Section], ## description, Key = value), keeps values
// of keys that are not bound yet for later Binds, and saves on every Bind and change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored as given; BepInEx's ConfigDefinition rejects names with
        /// leading or trailing spaces or characters such as '=', '[', ']' or newlines, but this
        /// stub accepts any text, so a key that BepInEx would refuse can still be bound here.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check is made here, so a minimum above the maximum, or a null bound, is accepted;
        /// BepInEx throws in this constructor when the minimum is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() { return "# Acceptable value range: From " + MinValue + " to " + MaxValue; }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get { return _modifiers ?? new KeyCode[0]; } }

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey); }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        /// <summary>
        /// Splits on '+' only, and an unknown key name throws out of Enum.Parse; BepInEx also
        /// accepts other separators, and on a bad name it logs an error and returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries).Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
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
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return Serialize(BoxedValue, SettingType); }
        public void SetSerializedValue(string value) { BoxedValue = Deserialize(value, SettingType); }

        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value == null ? "" : value.ToString();
        }

        internal static object Deserialize(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            // Only strings, enums, KeyboardShortcut and IConvertible types parse here, so a
            // Vector3 or Color value throws and Bind or Reload keeps the old value without a word;
            // BepInEx reads those Unity types and its Bind throws for a type it cannot convert.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ICollection<ConfigDefinition> Keys { get { return _entries.Keys; } }
        public int Count { get { return _entries.Count; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase existing;
            if (_entries.TryGetValue(definition, out existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException("The setting " + definition + " is already bound with the type " + existing.SettingType.Name);
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            string saved;
            if (_orphans.TryGetValue(definition, out saved))
            {
                try { entry.SetSerializedValue(saved); } catch { }
                _orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            return _entries.Remove(key);
        }

        public void Reload()
        {
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                ConfigEntryBase entry;
                if (_entries.TryGetValue(definition, out entry)) { try { entry.SetSerializedValue(value); } catch { } }
                else _orphans[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null) text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version).AppendLine("## Plugin GUID: " + _owner.GUID).AppendLine();
            var all = _entries.Values.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                .Concat(_orphans.Where(o => !_entries.ContainsKey(o.Key)).Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
            foreach (var group in all.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (var item in group)
                {
                    if (item.Entry != null)
                    {
                        if (item.Entry.Description.Description.Length > 0) text.AppendLine("## " + item.Entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + item.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + ConfigEntryBase.Serialize(item.Entry.DefaultValue, item.Entry.SettingType));
                        if (item.Entry.Description.AcceptableValues != null) text.AppendLine(item.Entry.Description.AcceptableValues.ToDescriptionString());
                    }
                    text.AppendLine(item.Definition.Key + " = " + item.Value).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
