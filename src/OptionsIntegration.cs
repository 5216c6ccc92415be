using System;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace TorvoNex {
    /// <summary>
    /// The mod's config entries in Risk of Options' menu, in the order they were bound. Its types are
    /// touched only here, and Register runs only when that mod is loaded (Plugin.Awake). A change in
    /// the menu is a change of the entry itself, so the mod reads it like any other.
    /// </summary>
    internal static class OptionsIntegration {
        internal static void Register() {
            ModSettingsManager.SetModDescription(Loc.Get("TORVONEX_GAMEMODE_DESC"), Plugin.Guid, Plugin.Name);
            ConfigFile config = Plugin.Instance.Config;
            foreach (ConfigDefinition key in config.Keys) {
                BaseOption option = For(config[key]);
                if (option != null) ModSettingsManager.AddOption(option, Plugin.Guid, Plugin.Name);
            }
        }

        /// <summary>The menu widget for one entry; null for the ones the menu leaves out.</summary>
        static BaseOption For(ConfigEntryBase entry) {
            if (entry == Settings.ConfigVersion) return null; // the mod's own bookkeeping
            switch (entry) {
                case ConfigEntry<bool> flag:
                    return new CheckBoxOption(flag);
                case ConfigEntry<float> number: {
                    var range = number.Description.AcceptableValues as AcceptableValueRange<float>;
                    return range == null ? new SliderOption(number)
                        : new SliderOption(number, new SliderConfig { min = range.MinValue, max = range.MaxValue, formatString = "{0:0.##}" });
                }
                case ConfigEntry<int> count: {
                    var range = count.Description.AcceptableValues as AcceptableValueRange<int>;
                    return range == null ? new IntSliderOption(count)
                        : new IntSliderOption(count, new IntSliderConfig { min = range.MinValue, max = range.MaxValue });
                }
                case ConfigEntry<string> text:
                    return new StringInputFieldOption(text);
                default:
                    // Enums (sharing mode, keys: a KeyCode is no KeyboardShortcut, so a list of keys).
                    return entry.SettingType.IsEnum ? new ChoiceOption(entry) : null;
            }
        }
    }
}
