/*
 * Adds a category of lobby rules to the game's rule catalog, draws an icon for each rule at
 * runtime, and reads the chosen values back during a run. A Harmony transpiler on RuleCatalog.Init
 * inserts a call to Inject right after the last AddRule call there, and Inject uses reflection to
 * reach the non-public AddCategory and AddRule. Every rule's first choice is "Config" with null
 * extra data, so the value readers fall back to the Settings values whenever that choice is picked
 * or no run exists. A second Harmony prefix clones the Eclipse button on the Extra Game Mode
 * screen and rewires it to start a TorvoNex run through a console command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TorvoNex.Army;
using RoR2;
using UnityEngine;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Lobby rules for a TorvoNex run, shown as their own category on the pregame rules panel.
    /// Values are read back from the rule choices first, with the config values as fallback.
    /// </summary>
    internal static class LobbyRules
    {
        /// <summary>
        /// These names are both registered with RuleDef and looked up again through
        /// RuleCatalog.FindRuleDef in Extra, so they must stay identical. Add also builds each
        /// choice token from them, with dots replaced and the text uppercased.
        /// </summary>
        internal const string GoldRule = "TorvoNex.StartingGold";
        internal const string PriceRule = "TorvoNex.HeroPrice";
        internal const string ArmyRule = "TorvoNex.ArmyLimit";
        internal const string ThreatRule = "TorvoNex.Threat";
        internal const string SharingRule = "TorvoNex.ItemSharing";
        internal const string LootRule = "TorvoNex.Loot";

        /// <summary>
        /// Width and height of every icon texture in pixels; Sprite.Create below uses the full
        /// square.
        /// </summary>
        const int SpriteSize = 64;

        /// <summary>
        /// Set only at the end of a successful pass, so a repeated call does not register the
        /// category and rules a second time.
        /// </summary>
        static bool injected;

        // --- Injection ---

        internal static void Inject()
        {
            if (injected)
            {
                return;
            }
            try
            {
                // AddCategory is picked as the first non-public static method of that name with
                // eight parameters, which matches the eight-entry argument array passed below.
                MethodInfo addCategory = null, addRule = null;
                foreach (MethodInfo m in typeof(RuleCatalog).GetMethods(BindingFlags.NonPublic | BindingFlags.Static))
                {
                    if (m.Name == "AddCategory" && m.GetParameters().Length == 8)
                    {
                        addCategory = m;
                        break;
                    }
                }
                addRule = AccessTools.Method(typeof(RuleCatalog), "AddRule");
                if (addCategory == null || addRule == null)
                {
                    // Caught below and logged, so a missing method leaves the run on config values
                    // instead of failing catalog setup.
                    throw new MissingMethodException("RuleCatalog.AddCategory / AddRule");
                }

                // Passed as the category's hide check: it returns true when the category should
                // not be shown.
                Func<bool> hider = HiddenOutsideMode;
                addCategory.Invoke(null, new object[]
                {
                    "TORVONEX_RULES_HEADER", "TORVONEX_RULES_SUBTITLE",
                    new Color(1f, 0.64f, 0.18f, 1f), "", "TORVONEX_RULES_EDIT",
                    hider, RuleCatalog.RuleCategoryType.StripVote, null
                });

                // Numeric rules: the set values a lobby can pick between.
                Add(addRule, Icon(0), GoldRule, "TORVONEX_RULE_GOLD", "{0}", "TORVONEX_RULE_GOLD_DESC", new object[] { 0, 150, 300, 600, 1000 });
                // Float values are boxed as float and the integer lists as int; Number accepts
                // both types of extra data.
                Add(addRule, Icon(1), PriceRule, "TORVONEX_RULE_PRICE", "x{0}", "TORVONEX_RULE_PRICE_DESC", new object[] { 0.5f, 0.75f, 1.5f, 2f });
                Add(addRule, Icon(2), ArmyRule, "TORVONEX_RULE_ARMY", "{0}", "TORVONEX_RULE_ARMY_DESC", new object[] { 3, 4, 6, 8, 10, 12, 16 });
                Add(addRule, Icon(3), ThreatRule, "TORVONEX_RULE_THREAT", "{0}", "TORVONEX_RULE_THREAT_DESC", new object[] { 0.35f, 0.65f, 1f, 1.25f });
                Add(addRule, Icon(4), LootRule, "TORVONEX_RULE_LOOT", "x{0}", "TORVONEX_RULE_LOOT_DESC", new object[] { 0.5f, 1.5f, 2f });

                // Built by hand because its choices carry bool data (Split false, Mirror true),
                // which ItemMirror reads, rather than numbers.
                Sprite sharingIcon = Icon(5);
                RuleDef sharing = new RuleDef(SharingRule, "TORVONEX_RULE_SHARING");
                AddChoice(sharing, sharingIcon, "Config", null, "TORVONEX_RULE_CONFIG_NAME", "TORVONEX_RULE_SHARING_DESC");
                AddChoice(sharing, sharingIcon, "Split", false, "TORVONEX_RULE_SHARING_SPLIT", "TORVONEX_RULE_SHARING_SPLIT_DESC");
                AddChoice(sharing, sharingIcon, "Mirror", true, "TORVONEX_RULE_SHARING_MIRROR", "TORVONEX_RULE_SHARING_MIRROR_DESC");
                // Index 0 is the Config choice, so a fresh lobby follows the config file until
                // someone picks otherwise.
                sharing.defaultChoiceIndex = 0;
                addRule.Invoke(null, new object[] { sharing });

                injected = true;
                Plugin.Log.LogInfo("Lobby rules added to the rule catalog.");
            }
            catch (Exception e)
            {
                // With nothing registered, Extra yields null (either FindRuleDef finds no rule or
                // the exception is caught), so every reader returns its config value.
                Plugin.Log.LogWarning("Lobby rules could not be added (the config values apply): " + e.Message);
            }
        }

        // One icon per rule, drawn at runtime.
        static Sprite Icon(int kind)
        {
            // HideAndDontSave keeps the runtime texture out of the hierarchy and out of scene
            // saving and unused-asset unloading, so the icons outlive scene changes.
            Texture2D tex = new Texture2D(SpriteSize, SpriteSize, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[SpriteSize * SpriteSize];
            for (int y = 0; y < SpriteSize; y++)
            {
                for (int x = 0; x < SpriteSize; x++)
                {
                    // Maps each pixel centre into the range -1 to 1. For example, x = 0 gives
                    // 0.5/64*2-1 ≈ -0.984 and x = 63 gives ≈ 0.984, so the shapes are drawn around
                    // the texture centre.
                    float px = (x + 0.5f) / SpriteSize * 2f - 1f;
                    float py = (y + 0.5f) / SpriteSize * 2f - 1f;
                    pixels[y * SpriteSize + x] = IconPixel(kind, px, py);
                }
            }
            // Apply(false, true) uploads the pixels without mipmaps and marks the texture
            // non-readable, so the CPU copy is released.
            tex.SetPixels32(System.Array.ConvertAll(pixels, c => (Color32)c));
            tex.Apply(false, true);

            // Centre pivot at 100 pixels per unit over the whole texture.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, SpriteSize, SpriteSize), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // Alpha from distance: a soft edge so the icon antialiases without a resample pass.
        static float Soft(float d, float edge) { return Mathf.Clamp01((edge - d) * 24f); }

        /// <summary>
        /// Returns the colour for one point of the -1..1 square, with d as its distance from the
        /// centre. Any kind outside 0–4 falls to the default shape, which the sharing rule gets
        /// with kind 5.
        /// </summary>
        static Color IconPixel(int kind, float x, float y)
        {
            Color clear = new Color(0f, 0f, 0f, 0f);
            float d = Mathf.Sqrt(x * x + y * y);
            switch (kind)
            {
                case 0: // Starting Gold — a coin with a darker vertical mark
                    // Soft makes the coin fully opaque up to d ≈ 0.82-1/24 ≈ 0.778 and clear at
                    // 0.82 or beyond. At d = 0.80 the alpha is (0.82-0.80)*24 = 0.48.
                    float coin = Soft(d, 0.82f);
                    if (coin <= 0f) return clear;
                    // Darker rim around a brighter face.
                    Color cc = d > 0.62f ? new Color(0.80f, 0.55f, 0.10f) : new Color(1f, 0.84f, 0.25f);
                    // the mark: a darker vertical bar through the centre
                    if (Mathf.Abs(x) < 0.10f && Mathf.Abs(y) < 0.42f) cc = new Color(0.55f, 0.35f, 0.05f);
                    // Alpha comes only from the outer edge, so the rim and the bar keep hard inner
                    // boundaries while the outline stays smooth.
                    cc.a = coin;
                    return cc;
                case 1: // Hero Price — a sale tag: a rectangle with a hole near one corner
                    bool tag = Mathf.Abs(x) < 0.75f && Mathf.Abs(y) < 0.45f;
                    // The hole is a circle of radius 0.14 centred at (-0.5, 0), inside the tag's
                    // left end.
                    float hole = Mathf.Sqrt((x + 0.5f) * (x + 0.5f) + y * y);
                    if (!tag || hole < 0.14f) return clear;
                    return new Color(0.45f, 0.85f, 0.55f, 1f);
                case 2: // Army Limit — three figures
                    // Each figure is a softened circle of radius 0.32. The first circle containing
                    // the point decides the colour.
                    Vector2[] figures = { new Vector2(0f, 0.45f), new Vector2(-0.50f, -0.35f), new Vector2(0.50f, -0.35f) };
                    foreach (Vector2 f in figures)
                    {
                        float fd = Mathf.Sqrt((x - f.x) * (x - f.x) + (y - f.y) * (y - f.y));
                        if (fd < 0.32f)
                        {
                            return new Color(0.40f, 0.75f, 1f, Soft(fd, 0.32f));
                        }
                    }
                    return clear;
                case 3: // Threat — a flame
                    float cap = 0.8f;
                    // The half-width shrinks linearly toward the tip. At y = -0.7 it is 1.5*0.55 =
                    // 0.825 and at y = 0.8 it is 0, giving a shape that narrows upward.
                    float width = (cap - y) * 0.55f;
                    bool body = y > -0.7f && y < cap && Mathf.Abs(x) < width;
                    if (!body) return clear;
                    // Two white pieces, a tall bar and a short block below it, drawn over the red
                    // body.
                    bool inner = (Mathf.Abs(x) < 0.07f && y > -0.25f && y < 0.35f) ||
                                 (Mathf.Abs(x) < 0.09f && y > -0.50f && y < -0.36f);
                    return inner ? new Color(1f, 1f, 1f, 1f) : new Color(0.95f, 0.30f, 0.25f, 1f);
                case 4: // Item Loot — a chest
                    // Anything outside the chest's box is transparent.
                    if (Mathf.Abs(x) >= 0.7f || y <= -0.6f || y >= 0.5f) return clear;
                    bool top = y > 0.2f;
                    // Checked before the dome/body split, so the clasp runs the full height of the
                    // chest.
                    if (Mathf.Abs(x) < 0.12f) return new Color(1f, 0.85f, 0.3f, 1f); // clasp
                    return top ? new Color(0.75f, 0.5f, 0.95f, 1f)   // dome
                               : new Color(0.55f, 0.35f, 0.8f, 1f);  // body
                default: // Item Sharing — one item over another
                    float top2 = Mathf.Sqrt((x + 0.32f) * (x + 0.32f) + y * y);
                    float bot = Mathf.Sqrt((x - 0.32f) * (x - 0.32f) + y * y);
                    // The overlap of the two circles is tested first, so it gets its own opaque
                    // colour instead of either circle's colour.
                    if (top2 < 0.5f && bot < 0.5f) return new Color(1f, 1f, 0.6f, 1f);
                    if (top2 < 0.5f) return new Color(1f, 0.64f, 0.18f, Soft(top2, 0.5f));
                    if (bot < 0.5f) return new Color(0.30f, 0.85f, 0.8f, Soft(bot, 0.5f));
                    return clear;
            }
        }

        // The category is hidden unless the lobby is set up for a TorvoNex run.
        static bool HiddenOutsideMode()
        {
            try
            {
                // Outside the pregame lobby there is no controller, and the category stays hidden.
                PreGameController pc = PreGameController.instance;
                if (!pc)
                {
                    return true; // not in a lobby — stay hidden
                }
                // Resolves the Run prefab of the lobby's selected game mode and shows the category
                // only if TorvoNexRun recognises it as this mode.
                Run prefab = GameModeCatalog.GetGameModePrefabComponent(pc.gameModeIndex);
                return !TorvoNexRun.IsModeRun(prefab);
            }
            catch (Exception)
            {
                // On any exception the category is not hidden.
                return false;
            }
        }

        /// <summary>
        /// Registers one numeric rule. The Config choice comes first with null data, then one
        /// choice per value in the given order, each carrying the boxed value as its extra data.
        /// </summary>
        static void Add(MethodInfo addRule, Sprite icon, string name, string displayToken, string nameFormat, string bodyToken, object[] values)
        {
            RuleDef rule = new RuleDef(name, displayToken);
            AddChoice(rule, icon, "Config", null, "TORVONEX_RULE_CONFIG_NAME", bodyToken);
            foreach (object v in values)
            {
                // Invariant culture keeps the decimal point as a dot on every locale, so choice
                // names and tokens do not change between machines.
                string text = Convert.ToString(v, CultureInfo.InvariantCulture);
                // For example, PriceRule with value 0.5f gives the token
                // TORVONEX_RULECHOICE_TORVONEX_HEROPRICE_0_5 and the label "x0.5".
                string token = "TORVONEX_RULECHOICE_" + name.Replace('.', '_').ToUpperInvariant()
                               + "_" + text.Replace('.', '_').ToUpperInvariant();
                string shown = string.Format(nameFormat, text);
                Loc.Add(token, shown, shown);
                AddChoice(rule, icon, text, v, token, bodyToken);
            }
            rule.defaultChoiceIndex = 0;
            addRule.Invoke(null, new object[] { rule });
        }

        // The tooltip names and explains the rule; the sprite is the entry's mark.
        static void AddChoice(RuleDef rule, Sprite icon, string localName, object data, string nameToken, string bodyToken)
        {
            RuleChoiceDef choice = rule.AddChoice(localName, data, false);
            choice.sprite = icon;
            choice.tooltipNameToken = nameToken;
            choice.tooltipBodyToken = bodyToken;
            // Same orange as the category header colour passed to AddCategory.
            choice.tooltipNameColor = new Color(1f, 0.64f, 0.18f, 1f);
            // Shown in the game browser only when it differs from the default.
            choice.onlyShowInGameBrowserIfNonDefault = true;
        }

        // --- Effective values ---

        static object Extra(string ruleName)
        {
            try
            {
                Run run = Run.instance;
                if (!run || run.ruleBook == null)
                {
                    return null; // not in a run
                }
                RuleDef def = RuleCatalog.FindRuleDef(ruleName);
                // Returns the extra data of the run's current choice for the rule, or null when
                // the rule is unknown or no choice is set.
                return def == null ? null : run.ruleBook.GetRuleChoice(def) != null ? run.ruleBook.GetRuleChoice(def).extraData : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Float data is returned as is and int data is widened. Anything else, including the
        /// Config choice's null or being outside a run, gives configValue. For example, choosing
        /// "6" for ArmyRule yields int 6 and returns 6f.
        /// </summary>
        internal static float Number(string ruleName, float configValue)
        {
            object data = Extra(ruleName);
            if (data is float) return (float)data;
            if (data is int) return (int)data;
            return configValue;
        }

        /// <summary>
        /// Float config or rule values are rounded to the nearest whole amount of gold.
        /// </summary>
        internal static int StartingGold { get { return Mathf.RoundToInt(Number(GoldRule, Settings.StartingGold.Value)); } }
        internal static float PriceMultiplier { get { return Number(PriceRule, Settings.PriceMultiplier.Value); } }
        /// <summary>
        /// Clamped to at least 1, so a config value of 0 or below still allows one hero.
        /// </summary>
        internal static int ArmyLimit { get { return Mathf.Max(1, Mathf.RoundToInt(Number(ArmyRule, Settings.ArmyLimit.Value))); } }
        internal static float ThreatPerExtraHero { get { return Number(ThreatRule, Settings.ThreatPerExtraHero.Value); } }
        internal static float LootMultiplier { get { return Number(LootRule, Settings.ItemDropMultiplier.Value); } }
        /// <summary>
        /// Split gives false and Mirror gives true. With Config or outside a run, the result
        /// depends on whether the configured sharing mode is Mirror.
        /// </summary>
        internal static bool ItemMirror
        {
            get
            {
                object data = Extra(SharingRule);
                if (data is bool) return (bool)data;
                return Settings.ItemSharing.Value == ItemDistributor.SharingMode.Mirror;
            }
        }

        // Calls Inject right after the last AddRule call in RuleCatalog.Init.
        [HarmonyPatch(typeof(RuleCatalog), "Init")]
        internal static class InitPatch
        {
            /// <summary>
            /// Inserts a call to Inject after the final AddRule call in Init. If either method
            /// cannot be resolved or Init has no AddRule call, the code is returned unchanged and
            /// the lobby rules are never added.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                List<CodeInstruction> code = new List<CodeInstruction>(instructions);
                MethodInfo addRule = AccessTools.Method(typeof(RuleCatalog), "AddRule");
                MethodInfo inject = AccessTools.Method(typeof(LobbyRules), "Inject");
                if (addRule == null || inject == null)
                {
                    return code;
                }
                int last = -1;
                for (int i = 0; i < code.Count; i++)
                {
                    // Overwritten on every match, so it ends at the last call.
                    if (code[i].Calls(addRule)) last = i;
                }
                if (last < 0)
                {
                    return code;
                }
                // Inject is static, takes no arguments and returns void, so a bare call leaves the
                // evaluation stack as it was.
                code.Insert(last + 1, new CodeInstruction(OpCodes.Call, inject));
                return code;
            }
        }
    }

    /// <summary>
    /// Adds the TorvoNex button beside the game-mode buttons on the Extra Game Mode screen.
    /// The button is a copy of the Eclipse button, so it keeps the game's styling.
    /// </summary>
    [HarmonyPatch(typeof(RoR2.UI.MainMenu.MainMenuController), "SetDesiredMenuScreen")]
    internal static class MenuButton
    {
        /// <summary>
        /// Used both as the clone's name and as the check for an existing clone, so returning to
        /// the screen does not add a second button.
        /// </summary>
        const string ButtonName = "GenericMenuButton (TorvoNex)";

        static void Prefix(RoR2.UI.MainMenu.MainMenuController __instance, RoR2.UI.MainMenu.BaseMainMenuScreen newDesiredMenuScreen)
        {
            try
            {
                // Acts only when the menu is switching to the Extra Game Mode screen.
                if (!__instance || !newDesiredMenuScreen || newDesiredMenuScreen != __instance.extraGameModeMenuScreen)
                {
                    return;
                }
                Inject(newDesiredMenuScreen.transform);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("MenuButton: could not add the TorvoNex button: " + e.Message);
            }
        }

        static void Inject(Transform screen)
        {
            // Fixed path in the menu hierarchy. If it is missing, the button is skipped with a
            // warning.
            Transform panel = screen.Find("Main Panel/GenericMenuButtonPanel/JuicePanel");
            if (!panel)
            {
                Plugin.Log.LogWarning("MenuButton: button panel not found.");
                return;
            }
            if (panel.Find(ButtonName))
            {
                return;
            }

            Transform source = null;
            for (int i = 0; i < panel.childCount; i++)
            {
                Transform child = panel.GetChild(i);
                // The template is the first child whose name contains "Eclipse", ignoring case,
                // that also has an HGButton.
                if (child.name.IndexOf("Eclipse", StringComparison.OrdinalIgnoreCase) >= 0
                    && child.GetComponent<RoR2.UI.HGButton>())
                {
                    source = child;
                    break;
                }
            }
            if (!source)
            {
                Plugin.Log.LogWarning("MenuButton: Eclipse button template not found.");
                return;
            }

            GameObject button = UnityEngine.Object.Instantiate(source.gameObject, panel);
            button.name = ButtonName;
            // Places the copy directly after the Eclipse button in the layout.
            button.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);

            // Replace the copied click event with our own handler.
            RoR2.UI.HGButton hg = button.GetComponent<RoR2.UI.HGButton>();
            // Assigning a new event to the private backing field drops the persistent listeners
            // copied from the Eclipse button, which RemoveAllListeners would leave in place.
            System.Reflection.FieldInfo onClick = typeof(UnityEngine.UI.Button).GetField("m_OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (onClick != null)
            {
                UnityEngine.UI.Button.ButtonClickedEvent ev = new UnityEngine.UI.Button.ButtonClickedEvent();
                ev.AddListener(StartRun);
                onClick.SetValue(hg, ev);
            }
            else
            {
                Plugin.Log.LogWarning("MenuButton: Button.m_OnClick not found; the button will do nothing.");
            }

            foreach (RoR2.ConsoleFunctions cf in button.GetComponents<RoR2.ConsoleFunctions>())
            {
                UnityEngine.Object.Destroy(cf);
            }

            RoR2.UI.LanguageTextMeshController label = button.GetComponent<RoR2.UI.LanguageTextMeshController>();
            if (label)
            {
                // Shows the mode's name instead of the copied Eclipse label.
                label.token = TorvoNexRun.NameToken;
            }

            Plugin.Log.LogInfo("MenuButton: TorvoNex button added to the Extra Game Mode menu.");
        }

        static void StartRun()
        {
            // Sends one console string that selects the TorvoNexRun game mode and then hosts,
            // wrapped in a transition command.
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode TorvoNexRun; host 0;\"", false);
        }
    }
}
