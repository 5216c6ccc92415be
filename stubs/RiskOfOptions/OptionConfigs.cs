// Stand-in for Risk of Options (RiskOfOptions.OptionConfigs): the settings that shape each option in the menu.
namespace RiskOfOptions.OptionConfigs {
    public partial class BaseOptionConfig {
        public string name = "";
        public string description = "";
        public string category = "";
    }

    public partial class CheckBoxConfig : BaseOptionConfig { }

    public partial class SliderConfig : BaseOptionConfig {
        public float min;
        public float max = 100f;
        public string formatString = "{0:0.##}";
    }

    public partial class IntSliderConfig : BaseOptionConfig {
        public int min;
        public int max = 100;
    }

    public partial class ChoiceConfig : BaseOptionConfig { }

    public partial class InputFieldConfig : BaseOptionConfig { }
}
