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
        public static readonly Dictionary<string, Sprite> ModIcons = new Dictionary<string, Sprite>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddOption(BaseOption option) {
            var (guid, name) = Owner(Assembly.GetCallingAssembly());
            AddOption(option, guid, name);
        }

        public static void AddOption(BaseOption option, string modGuid, string modName) {
            if (option == null) return;
            option.ModGuid = modGuid;
            option.ModName = modName;
            Options.RemoveAll(o => o.Identifier == option.Identifier);
            Options.Add(option);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModDescription(string description) {
            ModDescriptions[Owner(Assembly.GetCallingAssembly()).guid] = description;
        }

        public static void SetModDescription(string description, string modGuid, string modName) {
            ModDescriptions[modGuid] = description;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetModIcon(Sprite icon) {
            ModIcons[Owner(Assembly.GetCallingAssembly()).guid] = icon;
        }

        public static void SetModIcon(Sprite icon, string modGuid, string modName) {
            ModIcons[modGuid] = icon;
        }

        public static IEnumerable<BaseOption> OptionsOf(string modGuid) => Options.FindAll(o => o.ModGuid == modGuid);

        private static (string guid, string name) Owner(Assembly assembly) {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values) {
                if (info.Instance != null && info.Instance.GetType().Assembly == assembly)
                    return (info.Metadata.GUID, info.Metadata.Name);
            }
            string n = assembly.GetName().Name;
            return (n, n);
        }
    }
}
