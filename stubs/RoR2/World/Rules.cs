// Stand-in for Risk of Rain 2 (RoR2): lobby rules, their catalogue, masks and rule books.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2 {
    public partial class RuleCategoryDef {
        public int position;
        public string displayToken = "";
        public string subtitleToken = "";
        public string emptyTipToken = "";
        public string editToken = "";
        public Color color = Color.white;
        public Func<bool> hiddenTest;
        public RuleCatalog.RuleCategoryType ruleCategoryType;
        public readonly List<RuleDef> children = new List<RuleDef>();
    }

    public partial class RuleDef {
        public readonly string globalName;
        public int globalIndex;
        public string displayToken;
        public RuleCategoryDef category;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleDef(string globalName, string displayToken) {
            this.globalName = globalName;
            this.displayToken = displayToken;
        }

        public RuleChoiceDef AddChoice(string choiceName, object extraData = null, bool excludeByDefault = false) {
            RuleChoiceDef choice = new RuleChoiceDef {
                ruleDef = this,
                localName = choiceName,
                globalName = globalName + "." + choiceName,
                localIndex = choices.Count,
                extraData = extraData,
                excludeByDefault = excludeByDefault,
            };
            choices.Add(choice);
            return choice;
        }

        public RuleChoiceDef FindChoice(string choiceLocalName) {
            foreach (RuleChoiceDef c in choices) if (c.localName == choiceLocalName) return c;
            return null;
        }

        public RuleChoiceDef defaultChoice { get { return defaultChoiceIndex >= 0 && defaultChoiceIndex < choices.Count ? choices[defaultChoiceIndex] : null; } }
    }

    public partial class RuleChoiceDef {
        public RuleDef ruleDef;
        public string localName = "";
        public string globalName = "";
        public int localIndex;
        public int globalIndex;
        public object extraData;
        public bool excludeByDefault;
        public Sprite sprite;
        public string tooltipNameToken = "";
        public string tooltipBodyToken = "";
        public Color tooltipNameColor = Color.white;
        public bool onlyShowInGameBrowserIfNonDefault;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
    }

    public partial class RuleChoiceMask {
        bool[] bits = new bool[0];

        public bool this[int index] {
            get { return index >= 0 && index < bits.Length && bits[index]; }
            set {
                if (index < 0) return;
                if (index >= bits.Length) Array.Resize(ref bits, Math.Max(index + 1, RuleCatalog.choiceCount));
                bits[index] = value;
            }
        }
    }

    public partial class RuleBook {
        readonly Dictionary<int, int> chosen = new Dictionary<int, int>();

        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) {
            if (ruleDef == null) return null;
            return chosen.TryGetValue(ruleDef.globalIndex, out int local) && local < ruleDef.choices.Count
                ? ruleDef.choices[local] : ruleDef.defaultChoice;
        }

        public void ApplyChoice(RuleChoiceDef choiceDef) {
            if (choiceDef == null || choiceDef.ruleDef == null) return;
            chosen[choiceDef.ruleDef.globalIndex] = choiceDef.localIndex;
        }

        public void SetToDefaults() { chosen.Clear(); }

        public void Copy(RuleBook src) {
            chosen.Clear();
            if (src == null) return;
            foreach (KeyValuePair<int, int> kv in src.chosen) chosen[kv.Key] = kv.Value;
        }

        public void ApplyMasks(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude) {
            for (int r = 0; r < RuleCatalog.ruleCount; r++) {
                RuleDef rule = RuleCatalog.GetRuleDef(r);
                RuleChoiceDef current = GetRuleChoice(rule);
                foreach (RuleChoiceDef c in rule.choices) if (mustInclude != null && mustInclude[c.globalIndex]) current = c;
                if (current != null && mustExclude != null && mustExclude[current.globalIndex]) {
                    foreach (RuleChoiceDef c in rule.choices) if (!mustExclude[c.globalIndex]) { current = c; break; }
                }
                if (current != null) ApplyChoice(current);
            }
        }

        public DifficultyIndex FindDifficulty() {
            RuleChoiceDef c = GetRuleChoice(RuleCatalog.FindRuleDef("Difficulty"));
            return c != null ? c.difficultyIndex : DifficultyIndex.Normal;
        }
    }

    public static partial class RuleCatalog {
        public enum RuleCategoryType { VoteResultGrid, StripVote }

        static readonly List<RuleDef> allRuleDefs = new List<RuleDef>();
        static readonly List<RuleChoiceDef> allChoicesDefs = new List<RuleChoiceDef>();
        static readonly List<RuleCategoryDef> allCategoryDefs = new List<RuleCategoryDef>();
        static readonly Dictionary<string, RuleDef> ruleDefsByGlobalName = new Dictionary<string, RuleDef>();
        static readonly Dictionary<string, RuleChoiceDef> choiceDefsByGlobalName = new Dictionary<string, RuleChoiceDef>();

        public static bool availability { get; private set; }
        public static int ruleCount { get { return allRuleDefs.Count; } }
        public static int choiceCount { get { return allChoicesDefs.Count; } }

        public static RuleDef GetRuleDef(int ruleDefIndex) { return ruleDefIndex >= 0 && ruleDefIndex < allRuleDefs.Count ? allRuleDefs[ruleDefIndex] : null; }

        public static RuleDef FindRuleDef(string ruleName) {
            return ruleName != null && ruleDefsByGlobalName.TryGetValue(ruleName, out RuleDef def) ? def : null;
        }

        public static RuleChoiceDef FindChoiceDef(string ruleChoiceName) {
            return ruleChoiceName != null && choiceDefsByGlobalName.TryGetValue(ruleChoiceName, out RuleChoiceDef def) ? def : null;
        }

        static RuleCategoryDef AddCategory(string displayToken, string subtitleToken, Color color, string emptyTipToken, string editToken,
            Func<bool> hiddenTest, RuleCategoryType ruleCategoryType, string tooltipToken) {
            RuleCategoryDef def = new RuleCategoryDef {
                position = allCategoryDefs.Count, displayToken = displayToken, subtitleToken = subtitleToken, color = color,
                emptyTipToken = emptyTipToken, editToken = editToken, hiddenTest = hiddenTest, ruleCategoryType = ruleCategoryType,
            };
            allCategoryDefs.Add(def);
            return def;
        }

        static RuleCategoryDef AddCategory(string displayToken, Color color) {
            return AddCategory(displayToken, "", color, "", "", null, RuleCategoryType.VoteResultGrid, null);
        }

        static void AddRule(RuleDef ruleDef) {
            if (ruleDef == null || ruleDefsByGlobalName.ContainsKey(ruleDef.globalName)) return;
            if (allCategoryDefs.Count > 0) {
                ruleDef.category = allCategoryDefs[allCategoryDefs.Count - 1];
                ruleDef.category.children.Add(ruleDef);
            }
            ruleDef.globalIndex = allRuleDefs.Count;
            allRuleDefs.Add(ruleDef);
            ruleDefsByGlobalName[ruleDef.globalName] = ruleDef;
            foreach (RuleChoiceDef choice in ruleDef.choices) {
                choice.globalIndex = allChoicesDefs.Count;
                allChoicesDefs.Add(choice);
                choiceDefsByGlobalName[choice.globalName] = choice;
            }
        }

        static RuleDef Difficulty() {
            RuleDef rule = new RuleDef("Difficulty", "RULE_NAME_DIFFICULTY");
            foreach (DifficultyIndex d in new[] { DifficultyIndex.Easy, DifficultyIndex.Normal, DifficultyIndex.Hard }) {
                RuleChoiceDef c = rule.AddChoice(d.ToString(), d, false);
                c.difficultyIndex = d;
                c.tooltipNameToken = DifficultyCatalog.GetDifficultyDef(d).nameToken;
            }
            rule.defaultChoiceIndex = 1;
            return rule;
        }

        static RuleDef OnOff(string name, string token, bool on) {
            RuleDef rule = new RuleDef(name, token);
            rule.AddChoice("On", true, false);
            rule.AddChoice("Off", false, false);
            rule.defaultChoiceIndex = on ? 0 : 1;
            return rule;
        }

        /// <summary>
        /// Init registers only the Difficulty rule and two Misc on/off rules, in two categories,
        /// unlike RoR2, whose catalogue also holds artifact, item and equipment rules among others.
        /// </summary>
        public static void Init() {
            if (availability) return;
            AddCategory("RULE_HEADER_DIFFICULTY", new Color(0.9f, 0.6f, 0.2f));
            AddRule(Difficulty());
            AddCategory("RULE_HEADER_MISC", new Color(0.6f, 0.6f, 0.6f));
            AddRule(OnOff("Misc.AllowDropIn", "RULE_MISC_ALLOW_DROP_IN", true));
            AddRule(OnOff("Misc.KeepMoneyBetweenStages", "RULE_MISC_KEEP_MONEY", false));
            availability = true;
        }
    }
}
