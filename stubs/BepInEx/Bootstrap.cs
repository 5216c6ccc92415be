// Stand-in for BepInEx (BepInEx.Bootstrap): the chain loader's list of loaded plug-ins.
using System.Collections.Generic;

namespace BepInEx.Bootstrap {
    public static partial class Chainloader {
        public const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Risk of Options is always listed as loaded, though no such plug-in runs.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo> {
            [RiskOfOptionsGuid] = new PluginInfo {
                Metadata = new BepInPlugin(RiskOfOptionsGuid, "RiskOfOptions", "2.8.2"),
                Location = typeof(Chainloader).Assembly.Location,
            },
        };

        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
    }
}
