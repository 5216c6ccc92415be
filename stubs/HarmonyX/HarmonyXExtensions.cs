// Stand-in for HarmonyX (HarmonyLib): the one HarmonyX member the mod calls that Lib.Harmony lacks.
namespace HarmonyLib {
    public static partial class HarmonyXExtensions {
        public static void UnpatchSelf(this Harmony harmony) {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
