// Stand-in for Risk of Options (RiskOfOptions.Options): menu options, each bound to a config entry.
using System;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;

namespace RiskOfOptions.Options {
    // An option shows one config entry; setting its value sets the entry's value.
    public abstract partial class BaseOption {
        protected readonly ConfigEntryBase entry;
        protected readonly BaseOptionConfig config;

        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config) {
            this.entry = entry ?? throw new ArgumentNullException(nameof(entry));
            this.config = config ?? new BaseOptionConfig();
            if (string.IsNullOrEmpty(this.config.name)) this.config.name = entry.Definition.Key;
            if (string.IsNullOrEmpty(this.config.category)) this.config.category = entry.Definition.Section;
            if (string.IsNullOrEmpty(this.config.description)) this.config.description = entry.Description.Description;
        }

        public abstract string OptionTypeName { get; protected set; }

        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string Name => config.name;
        public string Category => config.category;
        public string Identifier => $"{ModGuid}.{Category}.{Name}.{OptionTypeName}".Replace(" ", "_").ToUpperInvariant();

        public ConfigEntryBase GetConfigEntry() => entry;

        public object Value {
            get => entry.BoxedValue;
            set => SetValue(value);
        }

        public virtual void SetValue(object value) {
            if (value is string s && entry.SettingType != typeof(string)) entry.SetSerializedValue(s);
            else entry.BoxedValue = value;
        }

        public override string ToString() => $"{OptionTypeName} {Category}/{Name} = {entry.GetSerializedValue()}";
    }

    public partial class CheckBoxOption : BaseOption {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config ?? new CheckBoxConfig()) { }

        public override string OptionTypeName { get; protected set; } = "checkbox";
    }

    public partial class SliderOption : BaseOption {
        public SliderOption(ConfigEntry<float> configEntry) : this(configEntry, null) { }
        public SliderOption(ConfigEntry<float> configEntry, SliderConfig config) : base(configEntry, config ?? RangeOf(configEntry)) { }

        public override string OptionTypeName { get; protected set; } = "slider";
        public SliderConfig Config => (SliderConfig)config;

        public override void SetValue(object value) {
            float v = value is string s ? float.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToSingle(value);
            entry.BoxedValue = Math.Clamp(v, Config.min, Config.max);
        }

        internal static SliderConfig RangeOf(ConfigEntry<float> e) =>
            e.Description.AcceptableValues is AcceptableValueRange<float> r
                ? new SliderConfig { min = r.MinValue, max = r.MaxValue }
                : new SliderConfig();
    }

    public partial class IntSliderOption : BaseOption {
        public IntSliderOption(ConfigEntry<int> configEntry) : this(configEntry, null) { }
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config)
            : base(configEntry, config ?? (configEntry.Description.AcceptableValues is AcceptableValueRange<int> r
                ? new IntSliderConfig { min = r.MinValue, max = r.MaxValue }
                : new IntSliderConfig())) { }

        public override string OptionTypeName { get; protected set; } = "int_slider";
        public IntSliderConfig Config => (IntSliderConfig)config;

        public override void SetValue(object value) {
            int v = value is string s ? int.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : Convert.ToInt32(value);
            entry.BoxedValue = Math.Clamp(v, Config.min, Config.max);
        }
    }

    public partial class ChoiceOption : BaseOption {
        public ChoiceOption(ConfigEntryBase configEntry) : this(configEntry, new ChoiceConfig()) { }
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config ?? new ChoiceConfig()) {
            if (!configEntry.SettingType.IsEnum)
                throw new ArgumentException("A choice option needs an enum setting; " + configEntry.Definition + " is " + configEntry.SettingType.Name + ".");
        }

        public override string OptionTypeName { get; protected set; } = "choice";

        public override void SetValue(object value) {
            if (value is int index) entry.BoxedValue = Enum.ToObject(entry.SettingType, Enum.GetValues(entry.SettingType).GetValue(index));
            else base.SetValue(value);
        }
    }

    public partial class StringInputFieldOption : BaseOption {
        public StringInputFieldOption(ConfigEntry<string> configEntry) : this(configEntry, new InputFieldConfig()) { }
        public StringInputFieldOption(ConfigEntry<string> configEntry, InputFieldConfig config) : base(configEntry, config ?? new InputFieldConfig()) { }

        public override string OptionTypeName { get; protected set; } = "string_input_field";
    }
}
