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

        public void AttemptSetString(string newValue) {
            try {
                SetString(newValue);
            } catch (ConCommandException e) {
                UnityEngine.Debug.Log(e.Message);
            }
        }

        public abstract void SetString(string newValue);
        public abstract string GetString();
    }

    public partial class StringConVar : BaseConVar {
        public string value { get; protected set; }

        public StringConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
            : base(name, flags, defaultValue, helpText) {
            value = defaultValue;
        }

        public override void SetString(string newValue) => value = newValue;
        public override string GetString() => value;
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

    public partial class FloatConVar : BaseConVar {
        public float value { get; protected set; }

        public FloatConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
            : base(name, flags, defaultValue, helpText) {
            if (defaultValue != null) SetString(defaultValue);
        }

        public override void SetString(string newValue) {
            if (!float.TryParse(newValue, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                throw new ConCommandException($"\"{newValue}\" is not a valid number.");
            value = v;
        }

        public override string GetString() => value.ToString(CultureInfo.InvariantCulture);
    }

    public partial class BoolConVar : BaseConVar {
        public bool value { get; protected set; }

        public BoolConVar(string name, ConVarFlags flags, string defaultValue, string helpText)
            : base(name, flags, defaultValue, helpText) {
            if (defaultValue != null) SetString(defaultValue);
        }

        public void SetBool(bool newValue) => value = newValue;

        public override void SetString(string newValue) {
            if (int.TryParse(newValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i != 0;
            else if (bool.TryParse(newValue, out bool b)) value = b;
            else throw new ConCommandException($"\"{newValue}\" is not a valid boolean.");
        }

        public override string GetString() => value ? "1" : "0";
    }
}
