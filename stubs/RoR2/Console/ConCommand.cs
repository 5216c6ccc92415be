// Stand-in for Risk of Rain 2 (RoR2): console command attribute, arguments, errors and convar flags.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoR2 {
    /// <summary>
    /// Only None and Archive are declared here; the game's enum has further flags, such as Cheat
    /// and ExecuteOnServer, that change how a command may run.
    /// </summary>
    [Flags]
    public enum ConVarFlags {
        None = 0,
        Archive = 4
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public partial class ConCommandAttribute : Attribute {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    public partial class ConCommandException : Exception {
        public ConCommandException() { }
        public ConCommandException(string message) : base(message) { }
    }

    public partial struct ConCommandArgs {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public int Count => userArgs != null ? userArgs.Count : 0;

        public string TryGetArgString(int index) => index >= 0 && index < Count ? userArgs[index] : null;

        public string GetArgString(int index) {
            string s = TryGetArgString(index);
            if (s == null) throw new ConCommandException($"Argument {index} is missing.");
            return s;
        }

        public int? TryGetArgInt(int index) {
            string s = TryGetArgString(index);
            return s != null && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;
        }

        public int GetArgInt(int index) =>
            TryGetArgInt(index) ?? throw new ConCommandException($"Argument {index} ({TryGetArgString(index) ?? "missing"}) is not a valid integer.");

        public float? TryGetArgFloat(int index) {
            string s = TryGetArgString(index);
            return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : (float?)null;
        }

        public float GetArgFloat(int index) =>
            TryGetArgFloat(index) ?? throw new ConCommandException($"Argument {index} ({TryGetArgString(index) ?? "missing"}) is not a valid number.");
    }
}
