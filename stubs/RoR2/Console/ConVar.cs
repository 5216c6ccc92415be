// Stand-in for Risk of Rain 2 (RoR2.ConVar): console variables.
using System.Globalization;

namespace RoR2.ConVar {
    public abstract partial class BaseConVar {
        public string name;
        public ConVarFlags flags;
        public string defaultValue;
        public string helpText;

        protected BaseConVar(string name, ConVarFlags flags, string defaultValue, string helpText) {
            this.name = name;
            this.flags = flags;
            this.defaultValue = defaultValue;
            this.helpText = helpText;
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public partial class IntConVar : BaseConVar {
        public int value { get; protected set; }

        public IntConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
            : base(name, flags, defaultValue, helpText) {
            if (defaultValue != null) SetString(defaultValue);
        }

        public override void SetString(string newValue) {
            if (!int.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                throw new ConCommandException($"\"{newValue}\" is not a valid integer.");
            value = v;
        }

        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }
}
