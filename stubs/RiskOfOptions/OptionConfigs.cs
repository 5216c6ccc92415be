// Stand-in for Risk of Options (RiskOfOptions.OptionConfigs): the settings that shape each option in the menu.
namespace RiskOfOptions.OptionConfigs {
    public partial class BaseOptionConfig {
        public delegate bool IsDisabledDelegate();

        public string name = "";
        public string description = "";
        public string category = "";
        public bool restartRequired;
        public bool hidden;
        public IsDisabledDelegate checkIfDisabled;
    }

    public partial class CheckBoxConfig : BaseOptionConfig { }

    public partial class SliderConfig : BaseOptionConfig {
        public float min;
        public float max = 100f;
        public string formatString = "{0:0.##}";
    }

    public partial class StepSliderConfig : SliderConfig {
        public float increment = 1f;
    }

    public partial class IntSliderConfig : BaseOptionConfig {
        public int min;
        public int max = 100;
        public string formatString = "{0}";
    }

    public partial class ChoiceConfig : BaseOptionConfig { }

    public partial class InputFieldConfig : BaseOptionConfig {
        public enum SubmitEnum {
            OnChar = 1,
            OnExit = 2,
            OnSubmit = 4,
            OnExitOrSubmit = OnExit | OnSubmit,
            All = OnChar | OnExit | OnSubmit
        }

        public SubmitEnum submitOn = SubmitEnum.OnExitOrSubmit;
        public bool richText = true;
        public int characterLimit;
    }

    public partial class KeyBindConfig : BaseOptionConfig { }
}
