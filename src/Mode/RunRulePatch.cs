using HarmonyLib;
using RoR2;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Forces drop-in off in a TorvoNex run: the choice is required and the rest of its
    /// rule row is excluded.
    /// </summary>
    [HarmonyPatch(typeof(Run), "OverrideRuleChoices")]
    internal static class RunRulePatch
    {
        static void Postfix(Run __instance, RuleChoiceMask mustInclude, RuleChoiceMask mustExclude)
        {
            // Runs of other modes keep their rules untouched.
            if (!TorvoNexRun.IsModeRun(__instance)) return;
            Force(mustInclude, mustExclude, "Misc.AllowDropIn.Off");
        }

        static void Force(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, string choiceName)
        {
            RuleChoiceDef def = RuleCatalog.FindChoiceDef(choiceName);
            // If the choice name is not in the catalog, the masks are left as they are.
            if (def == null) return;

            // The whole option row first, so the masks never carry two choices of one rule.
            foreach (RuleChoiceDef choice in def.ruleDef.choices)
            {
                mustInclude[choice.globalIndex] = false;
                mustExclude[choice.globalIndex] = true;
            }

            // This is set after the row loop so the forced choice ends up included and not
            // excluded.
            mustInclude[def.globalIndex] = true;
            mustExclude[def.globalIndex] = false;
        }
    }
}
