// Replacement for the BepInEx 5 mod loader: .cfg settings files, entries, value ranges and keyboard shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    // Writes <path> with sections, descriptions, defaults and ranges; reads edited values back.
    public class ConfigFile
    {
        private readonly BepInPlugin m_owner;
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();

        // Values in the file that no Bind has claimed yet; kept and written back.
        private readonly Dictionary<(string, string), string> m_orphans = new Dictionary<(string, string), string>();
        private int m_loading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key]
            => Find(section, key) ?? throw new KeyNotFoundException("No setting " + section + "." + key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // The same section and key bound again with the same type gives the same entry.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            }
            // This stub rejects only blank names and the characters '=', '[', ']' and newline.
            // BepInEx's ConfigDefinition also rejects tabs, backslashes, quotes and names with
            // leading or trailing whitespace.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key) || (section + key).IndexOfAny("=[]\n".ToCharArray()) >= 0)
            {
                throw new ArgumentException("Invalid section or key: '" + section + "', '" + key + "'");
            }
            configDescription = configDescription ?? new ConfigDescription("");
            if (configDescription.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
            {
                throw new ArgumentException("AcceptableValues of " + key + " are for " + configDescription.AcceptableValues.ValueType + ", not " + typeof(T));
            }
            ConfigEntryBase existing = Find(section, key);
            if (existing != null)
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException(section + "." + key + " is already bound as " + existing.SettingType);
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries.Add(entry);
            if (m_orphans.TryGetValue((section, key), out string raw))
            {
                m_orphans.Remove((section, key));
                m_loading++;
                entry.SetSerializedValue(raw);
                m_loading--;
            }
            // Every new bind rewrites the file here, as does every value change through
            // OnSettingChanged. BepInEx saves in these cases only while ConfigFile.SaveOnConfigSet
            // is true, and this stub has no such switch.
            Save();
            return entry;
        }

        // Reads the file: bound entries take its values (SettingChanged fires on change), others are kept.
        public void Reload()
        {
            var values = new List<(string Section, string Key, string Value)>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    values.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
                }
            }
            m_loading++;
            try
            {
                m_orphans.Clear();
                foreach (var (s, k, v) in values)
                {
                    ConfigEntryBase entry = Find(s, k);
                    if (entry != null)
                    {
                        entry.SetSerializedValue(v);
                    }
                    else
                    {
                        m_orphans[(s, k)] = v;
                    }
                }
            }
            finally
            {
                m_loading--;
            }
        }

        public void Save()
        {
            if (m_loading > 0)
            {
                return;
            }
            var sb = new StringBuilder();
            if (m_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                sb.AppendLine("## Plugin GUID: " + m_owner.GUID);
                sb.AppendLine();
            }
            IEnumerable<string> sections = m_entries.Select(e => e.Definition.Section)
                .Concat(m_orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                foreach (ConfigEntryBase entry in m_entries.Where(e => e.Definition.Section == section))
                {
                    sb.AppendLine();
                    entry.WriteDescription(sb);
                    sb.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue());
                }
                foreach (var orphan in m_orphans.Where(o => o.Key.Item1 == section))
                {
                    sb.AppendLine();
                    sb.AppendLine(orphan.Key.Item2 + " = " + orphan.Value);
                }
                sb.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged() => Save();

        private ConfigEntryBase Find(string section, string key)
            => m_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
    }

    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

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

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            File = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        internal ConfigFile File { get; }

        public string GetSerializedValue() => TomlTypeConverter.Serialize(BoxedValue, SettingType);

        // A value that does not parse is logged and leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.Deserialize(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                Logger.Loader.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored: " + value);
            }
        }

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
            {
                sb.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    sb.AppendLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Clamped to the acceptable values; a real change saves the file and raises SettingChanged.
        public T Value
        {
            get => m_value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, m_value))
                {
                    return;
                }
                m_value = v;
                File.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal minimum and maximum are accepted in this stub. BepInEx throws unless minValue
            // is strictly lower than maxValue.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString()
            => "# Acceptable value range: From " + TomlTypeConverter.Serialize(MinValue, typeof(T))
                + " to " + TomlTypeConverter.Serialize(MaxValue, typeof(T));
    }

    // "LeftControl + Insert": modifiers first, the main key last.
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Enumerable.Empty<KeyCode>();

        // The main key went down this frame while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld();

        public static KeyboardShortcut Deserialize(string str) => TryParse(str, out KeyboardShortcut k) ? k : Empty;

        public override string ToString()
            => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        public override bool Equals(object obj)
            => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);

        internal static bool TryParse(string str, out KeyboardShortcut result)
        {
            result = Empty;
            if (string.IsNullOrWhiteSpace(str) || str.Trim() == "Not set")
            {
                return true;
            }
            var keys = new List<KeyCode>();
            foreach (string part in str.Split('+'))
            {
                string name = part.Trim();
                if (name.IndexOf(',') >= 0 || !Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key))
                {
                    return false;
                }
                keys.Add(key);
            }
            result = new KeyboardShortcut(keys[keys.Count - 1], keys.Take(keys.Count - 1).ToArray());
            return true;
        }

        /// <summary>
        /// This checks only that every listed modifier is held, so Ctrl+Shift+X still fires a
        /// Ctrl+X shortcut. BepInEx's KeyboardShortcut also fails the test when an unlisted
        /// modifier key such as Shift, Control or Alt is held.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);
    }

    // Text forms in the file: invariant numbers, true/false, enum names, escaped strings, shortcuts.
    internal static class TomlTypeConverter
    {
        internal static bool CanConvert(Type t) => typeof(IConvertible).IsAssignableFrom(t) || t == typeof(KeyboardShortcut);

        internal static string Serialize(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Escape((string)value ?? "");
            }
            if (type == typeof(bool))
            {
                return (bool)value ? "true" : "false";
            }
            if (!type.IsEnum && value is IFormattable f)
            {
                return f.ToString(null, CultureInfo.InvariantCulture);
            }
            return value?.ToString() ?? "";
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string))
            {
                return Unescape(text);
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.TryParse(text, out KeyboardShortcut k) ? k : throw new FormatException("Not a key combination: " + text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int known = s[i] == '\\' && i + 1 < s.Length ? "\\nrt".IndexOf(s[i + 1]) : -1;
                sb.Append(known < 0 ? s[i] : "\\\n\r\t"[known]);
                i += known < 0 ? 0 : 1;
            }
            return sb.ToString();
        }
    }
}
