// Stand-in for Risk of Options (RiskOfOptions): the registry of mod options; a test reads Options.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions {
    public static partial class ModSettingsManager {
        public static readonly List<BaseOption> Options = new List<BaseOption>();
        public static readonly Dictionary<string, string> ModDescriptions = new Dictionary<string, string>();

        public static void AddOption(BaseOption option, string modGuid, string modName) {
            if (option == null) return;
            option.ModGuid = modGuid;
            option.ModName = modName;
            Options.RemoveAll(o => o.Identifier == option.Identifier);
            Options.Add(option);
        }

        public static void SetModDescription(string description, string modGuid, string modName) {
            ModDescriptions[modGuid] = description;
        }

        public static IEnumerable<BaseOption> OptionsOf(string modGuid) => Options.FindAll(o => o.ModGuid == modGuid);
    }
}
