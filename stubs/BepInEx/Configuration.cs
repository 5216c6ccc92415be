// Stand-in for BepInEx (BepInEx.Configuration): config entries bound to a real .cfg file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration {
    public partial class ConfigDefinition : IEquatable<ConfigDefinition> {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key) {
            // This stub only rejects empty names and trims surrounding spaces. BepInEx instead
            // throws for names with leading or trailing whitespace, or with characters such as
            // '=', brackets or quotes.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Section and key must not be empty.");
            Section = section.Trim();
            Key = key.Trim();
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;

        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) =>
            ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    }

    public partial class ConfigDescription {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
    }

    public abstract partial class AcceptableValueBase {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public partial struct KeyboardShortcut {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) {
            keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey => keys != null && keys.Length > 0 ? keys[0] : KeyCode.None;

        public string Serialize() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", keys.Select(k => k.ToString()));

        public static KeyboardShortcut Deserialize(string str) {
            try {
                KeyCode[] parsed = (str ?? "").Split(new[] { '+', ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                if (parsed.Length == 0 || parsed[0] == KeyCode.None) return Empty;
                return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
            } catch (Exception) {
                return Empty;
            }
        }

        public override string ToString() => Serialize();
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Serialize() == k.Serialize();
        public override int GetHashCode() => Serialize().GetHashCode();
    }

    public static partial class TomlTypeConverter {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive
            || type == typeof(decimal) || type == typeof(KeyboardShortcut) || type == typeof(Color)
            || type == typeof(Vector2) || type == typeof(Vector3);

        public static string ConvertToString(object value, Type type) {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum) return value.ToString();
            if (type == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            // Colors are written here as four comma-separated floats and read back the same way.
            // BepInEx writes them as an RRGGBBAA hex string, so a color value from a real .cfg
            // file fails to parse in this stub and is ignored.
            if (type == typeof(Color)) {
                var c = (Color)value;
                return string.Join(", ", new[] { c.r, c.g, c.b, c.a }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            }
            // Vectors likewise become comma-separated floats, while BepInEx stores them as JSON
            // objects made by Unity's JsonUtility.
            if (type == typeof(Vector2)) {
                var v = (Vector2)value;
                return string.Join(", ", new[] { v.x, v.y }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            }
            if (type == typeof(Vector3)) {
                var v = (Vector3)value;
                return string.Join(", ", new[] { v.x, v.y, v.z }.Select(f => f.ToString(CultureInfo.InvariantCulture)));
            }
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        public static object ConvertToValue(string value, Type type) {
            value = (value ?? "").Trim();
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (type == typeof(Color) || type == typeof(Vector2) || type == typeof(Vector3)) {
                float[] p = value.Split(',').Select(s => float.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                if (type == typeof(Color)) return new Color(p[0], p[1], p[2], p.Length > 3 ? p[3] : 1f);
                if (type == typeof(Vector2)) return new Vector2(p[0], p[1]);
                return new Vector3(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) {
            var sb = new StringBuilder(s.Length);
            foreach (char c in s) {
                switch (c) {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s) {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n) {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }

    public partial class SettingChangedEventArgs : EventArgs {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) {
            ChangedSetting = changedSetting;
        }
    }

    public abstract partial class ConfigEntryBase {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
                                           object defaultValue, ConfigDescription configDescription) {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are not of the setting's type.");
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value) {
            try {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            } catch (Exception e) {
                // The stub prints this warning straight to standard output, while BepInEx sends it
                // through its logging system. In both, the entry keeps its previous value.
                Console.Out.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}; value: {value}");
            }
        }

        protected T ClampValue<T>(T value) {
            if (Description.AcceptableValues != null) return (T)Description.AcceptableValues.Clamp(value);
            return value;
        }

        private object ClampValue(object value) {
            if (Description.AcceptableValues != null) return Description.AcceptableValues.Clamp(value);
            return value;
        }

        protected void OnSettingChanged(object sender) {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public void WriteDescription(TextWriter writer) {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                    writer.WriteLine("## " + line);
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            } else if (SettingType.IsEnum) {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase {
        private T typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription) {
            typedValue = (T)DefaultValue;
            configFile.SettingChanged += (sender, args) => {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
        }

        public T Value {
            get => typedValue;
            set {
                value = ClampValue(value);
                if (Equals(typedValue, value)) return;
                typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue {
            get => Value;
            set => Value = (T)value;
        }

        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    public partial class ConfigFile {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin ownerMetadata;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata) {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys => entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null) {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"Setting {configDefinition} is already bound with type {existing.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphaned.TryGetValue(configDefinition, out string saved)) {
                entry.SetSerializedValue(saved);
                orphaned.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public void Reload() {
            orphaned.Clear();
            string section = "";
            bool saveWas = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try {
                foreach (string raw in File.ReadAllLines(ConfigFilePath)) {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq <= 0 || section.Length == 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    if (key.Length == 0) continue;
                    var definition = new ConfigDefinition(section, key);
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else orphaned[definition] = value;
                }
            } finally {
                SaveOnConfigSet = saveWas;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save() {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var all = entries.Select(e => new KeyValuePair<ConfigDefinition, object>(e.Key, e.Value))
                .Concat(orphaned.Select(o => new KeyValuePair<ConfigDefinition, object>(o.Key, o.Value)));
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false))) {
                if (ownerMetadata != null) {
                    writer.WriteLine($"## Settings file was created by plugin {ownerMetadata.Name} v{ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                foreach (var group in all.GroupBy(p => p.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal)) {
                    writer.WriteLine($"[{group.Key}]");
                    foreach (var pair in group.OrderBy(p => p.Key.Key, StringComparer.Ordinal)) {
                        writer.WriteLine();
                        if (pair.Value is ConfigEntryBase entry) {
                            entry.WriteDescription(writer);
                            writer.WriteLine($"{pair.Key.Key} = {entry.GetSerializedValue()}");
                        } else {
                            writer.WriteLine($"{pair.Key.Key} = {pair.Value}");
                        }
                    }
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry) {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet) Save();
        }
    }
}
