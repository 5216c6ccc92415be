/*
 * Stores per-survivor combat tuning and loads it from a JSON file next to the plugin assembly.
 * ProfileStore.For calls Load on first use. Load parses the file with MiniJson and builds each
 * entry with FromJson, laying the file's keys over a copy of that survivor's built-in profile.
 * Sanitize then clamps the values, and the results are indexed by name, with the "*" entry as the
 * fallback. When the file is missing, older than FormatVersion or unreadable, the Defaults list is
 * written to disk, and an old or broken file is first copied to ".old". HeroProfile answers
 * per-slot rule and mobility queries and parses the mobility string lazily.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RoR2;
using UnityEngine;

namespace TorvoNex.Orders
{
    // =====================================================================
    //  Playstyles per survivor. A profile describes how a hero prefers to
    //  fight: how far they reach and stray, when they retreat and recover,
    //  what each skill slot is for and which skills move them. Built-in
    //  defaults per survivor; editable in profiles/hero_profiles.json
    //  beside the plugin (delete the file and restart → the defaults
    //  come back).
    // =====================================================================
    public sealed class HeroProfile
    {
        /// <summary>Rule by slot (0 primary, 1 secondary, 2 utility, 3
        /// special, other = equipment).</summary>
        internal string RuleFor(int slot)
        {
            // Any slot outside 0–3, negative ones included, falls through to the equipment rule.
            switch (slot)
            {
                case 0: return primary;
                case 1: return secondary;
                case 2: return utility;
                case 3: return special;
                default: return equipment;
            }
        }

        /// <summary>Whether the skill is marked "mobility" in the profile.
        /// Accepts both forms (see mobility on the class): slot names or
        /// skill names, separated by commas, spaces or semicolons.</summary>
        internal bool IsMobility(int slot, string skillName)
        {
            // The cache is built once per instance from mobility as it stands on the first call.
            // Later edits to mobility are not seen by this instance; only a Copy starts with an
            // empty cache.
            if (mobileSlots == null)
            {
                mobileSlots = new bool[4];
                mobileSkills = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Commas, spaces and semicolons all separate entries, and empty pieces are
                // dropped. "secondary, utility" gives two names, and a null or empty mobility
                // gives none, so nothing counts as mobile.
                var names = (mobility ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++)
                {
                    // Words that are slot names set a flag in mobileSlots. Anything else is kept
                    // as a skill name and compared ignoring case, so "FlyUp" also matches "flyup".
                    int s = SlotOf(names[i]);
                    if (s >= 0) mobileSlots[s] = true;
                    else mobileSkills.Add(names[i].Trim());
                }
            }
            // Either match is enough. An out-of-range slot can only match by skill name, and a
            // null skillName can only match by slot.
            return (slot >= 0 && slot < 4 && mobileSlots[slot]) || (skillName != null && mobileSkills.Contains(skillName));
        }

        private static int SlotOf(string name)
        {
            // The word is trimmed and lower-cased first, so " Utility" maps to 2.
            switch (name.Trim().ToLowerInvariant())
            {
                case "primary": return 0;
                case "secondary": return 1;
                case "utility": return 2;
                case "special": return 3;
                default: return -1;
            }
        }

        // --- construction --------------------------------------------------

        internal static HeroProfile FromJson(Dictionary<string, object> o)
        {
            // "*" is passed as the default, so an entry with no "survivor" key is stored as the
            // fallback.
            string name = MiniJson.String(o, "survivor", "*");
            // A copy of the built-in defaults with whatever the file overrides
            // (a partial entry inherits the rest).
            HeroProfile p = ProfileStore.BuiltIn(name) ?? new HeroProfile();
            // The result is a new instance. Each key takes the file's value or p's, where p is the
            // survivor's built-in copy, or plain field defaults for an unknown name. Example:
            // {"survivor":"Huntress","retreatHealth":0.4} keeps Huntress's standoff 24, acquire 62
            // and recoverHealth 0.65, but retreats at 0.4.
            return new HeroProfile
            {
                survivor = name,
                role = MiniJson.String(o, "role", p.role),
                acquireAggressive = MiniJson.Float(o, "acquireAggressive", p.acquireAggressive),
                acquireDefensive = MiniJson.Float(o, "acquireDefensive", p.acquireDefensive),
                leashAggressive = MiniJson.Float(o, "leashAggressive", p.leashAggressive),
                leashDefensive = MiniJson.Float(o, "leashDefensive", p.leashDefensive),
                retreatHealth = MiniJson.Float(o, "retreatHealth", p.retreatHealth),
                recoverHealth = MiniJson.Float(o, "recoverHealth", p.recoverHealth),
                primary = MiniJson.String(o, "primary", p.primary),
                secondary = MiniJson.String(o, "secondary", p.secondary),
                utility = MiniJson.String(o, "utility", p.utility),
                special = MiniJson.String(o, "special", p.special),
                equipment = MiniJson.String(o, "equipment", p.equipment),
                burstEnemies = MiniJson.Int(o, "burstEnemies", p.burstEnemies),
                engageDistance = MiniJson.Float(o, "engageDistance", p.engageDistance),
                fleeSlot = MiniJson.Int(o, "fleeSlot", p.fleeSlot),
                standoff = MiniJson.Float(o, "standoff", p.standoff),
                mobility = MiniJson.String(o, "mobility", p.mobility),
            };
        }

        /// <summary>
        /// Keys are written in a fixed order that differs from the field order, which is harmless
        /// because FromJson reads by key. Num always ends its line with a comma, so the closing key
        /// must be a string: equipment, written with last = true.
        /// </summary>
        internal string ToJson(string indent)
        {
            var sb = new StringBuilder();
            sb.Append(indent).Append("{\n");
            Str(sb, indent, "survivor", survivor, false);
            Str(sb, indent, "role", role, false);
            Num(sb, indent, "acquireAggressive", acquireAggressive);
            Num(sb, indent, "acquireDefensive", acquireDefensive);
            Num(sb, indent, "leashAggressive", leashAggressive);
            Num(sb, indent, "leashDefensive", leashDefensive);
            Num(sb, indent, "retreatHealth", retreatHealth);
            Num(sb, indent, "recoverHealth", recoverHealth);
            // burstEnemies and fleeSlot are ints passed through Num's float parameter; FromJson
            // reads them back with MiniJson.Int.
            Num(sb, indent, "burstEnemies", burstEnemies);
            Num(sb, indent, "engageDistance", engageDistance);
            Num(sb, indent, "fleeSlot", fleeSlot);
            Num(sb, indent, "standoff", standoff);
            Str(sb, indent, "mobility", mobility, false);
            Str(sb, indent, "primary", primary, false);
            Str(sb, indent, "secondary", secondary, false);
            Str(sb, indent, "utility", utility, false);
            Str(sb, indent, "special", special, false);
            Str(sb, indent, "equipment", equipment, true);
            sb.Append(indent).Append("}");
            return sb.ToString();
        }

        private static void Str(StringBuilder sb, string indent, string k, string v, bool last)
        {
            // Both the key and the value go through MiniJson.Quote.
            sb.Append(indent).Append("  ").Append(MiniJson.Quote(k)).Append(": ").Append(MiniJson.Quote(v))
              .Append(last ? "\n" : ",\n");
        }

        private static void Num(StringBuilder sb, string indent, string k, float v)
        {
            // There is no "last" flag here, so a numeric key can never close an object.
            sb.Append(indent).Append("  ").Append(MiniJson.Quote(k)).Append(": ").Append(MiniJson.Number(v))
              .Append(",\n");
        }

        internal HeroProfile Copy()
        {
            // MemberwiseClone copies every field shallowly. Strings are immutable, so sharing them
            // is fine. The mobility caches are cleared so the clone builds its own on its first
            // IsMobility call instead of sharing arrays.
            var c = (HeroProfile)MemberwiseClone();
            c.mobileSlots = null;
            c.mobileSkills = null;
            return c;
        }

        public string survivor = "*";
        public string role = "";
        /// <summary>
        /// These initialisers are the values used for the "*" fallback and for any key missing from
        /// a file entry whose survivor has no built-in profile.
        /// </summary>
        public float acquireAggressive = 55f;
        public float acquireDefensive = 32f;
        public float leashAggressive = 60f;
        public float leashDefensive = 42f;
        public float retreatHealth = 0.28f;   // fraction; retreat below this
        public float recoverHealth = 0.55f;   // stay in cover until this
        public string primary = "auto";       // never | escape | engage | burst | auto
        public string secondary = "auto";
        public string utility = "auto";
        public string special = "auto";
        public string equipment = "auto";     // never | auto
        public int burstEnemies = 3;          // burst only with ≥ N hostiles nearby
        public float engageDistance = 14f;
        public int fleeSlot = -1;             // the skill used to get away (-1 = none)
        /// <summary>The distance a ranged hero keeps from what they fight
        /// (0 = melee, stays close). A sniper shoots from 30, not 3.</summary>
        public float standoff;
        /// <summary>Skills counted as movement for this hero: slot names
        /// and/or skill names, comma-separated ("utility",
        /// "secondary,utility", "FlyUp").</summary>
        public string mobility = "";

        // Cached for IsMobility (lazily built; reset by Copy).
        private bool[] mobileSlots;
        private HashSet<string> mobileSkills;

        // --- rule names ------------------------------------------------

        public const string RuleAuto = "auto";
        /// <summary>
        /// Rule names are compared exactly, case included, by KnownRule.
        /// </summary>
        public const string RuleNever = "never";
        public const string RuleEscape = "escape";
        public const string RuleEngage = "engage";
        public const string RuleBurst = "burst";
    }

    /// <summary>
    /// Per-survivor playstyle profiles: one file, profiles/hero_profiles.json
    /// beside the plugin, loaded at <see cref="Load"/> time. Unknown
    /// survivors get the fallback ("*"). Rewritten whenever the format
    /// version bumps, so a config never goes stale.
    /// </summary>
    internal static class ProfileStore
    {
        /// <summary>
        /// A file whose "version" is below this is moved to .old and replaced by the current
        /// defaults, so raising this discards edits made in older files.
        /// </summary>
        internal const int FormatVersion = 2;
        /// <summary>
        /// Lookups ignore case, so a file entry "commando" serves For("Commando"). When names
        /// repeat, the later entry wins.
        /// </summary>
        private static readonly Dictionary<string, HeroProfile> ByName =
            new Dictionary<string, HeroProfile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Replaced by the file's "*" entry during Load; otherwise it is a fresh instance holding
        /// the class defaults.
        /// </summary>
        private static HeroProfile fallback = new HeroProfile();   // "*"
        private static bool loaded;

        internal static string FilePath
        {
            get
            {
                // The profiles folder sits beside the plugin's own assembly; "." is used when
                // GetDirectoryName returns null.
                string dir = Path.GetDirectoryName(typeof(ProfileStore).Assembly.Location) ?? ".";
                return Path.Combine(Path.Combine(dir, "profiles"), "hero_profiles.json");
            }
        }

        /// <summary>Profile per survivor, or the fallback ("*").</summary>
        internal static HeroProfile For(string survivorName)
        {
            // The file is read once, lazily, and only read again through Reload.
            if (!loaded) Load();
            HeroProfile p;
            // Null, empty and unknown names all get the fallback. The stored instance itself is
            // returned, not a copy, so changes made by a caller show up in later lookups.
            return !string.IsNullOrEmpty(survivorName) && ByName.TryGetValue(survivorName, out p) ? p : fallback;
        }

        internal static void Reload()
        {
            // Clearing the flag makes Load run in full again: ByName and fallback are rebuilt from
            // the file.
            loaded = false;
            Load();
        }

        internal static HeroProfile BuiltIn(string survivor)
        {
            // The table is built once from Defaults(); entries with the same survivor name
            // overwrite earlier ones.
            if (builtIn == null)
            {
                builtIn = new Dictionary<string, HeroProfile>(StringComparer.OrdinalIgnoreCase);
                foreach (HeroProfile d in Defaults()) builtIn[d.survivor] = d;
            }
            HeroProfile p;
            // A copy is handed out so the cached defaults are never changed by a caller. A null or
            // unknown name gives null, and FromJson then starts from a plain HeroProfile.
            return survivor != null && builtIn.TryGetValue(survivor, out p) ? p.Copy() : null;
        }

        private static Dictionary<string, HeroProfile> builtIn;

        // --- loading ---------------------------------------------------

        private static void Load()
        {
            // The flag is set before any work, so For does not start another load even when
            // reading the file fails.
            loaded = true;
            // Emptied first so a reload drops survivors removed from the file.
            ByName.Clear();
            // Reset so a file without a "*" entry leaves the class defaults as the fallback.
            fallback = new HeroProfile();

            List<HeroProfile> profiles = null;
            string path = FilePath;
            // Marks a read or parse failure so the bad file is copied to .old before the defaults
            // overwrite it.
            bool broken = false;
            try
            {
                if (File.Exists(path))
                {
                    // A JSON root that is not an object casts to null and is handled by the check
                    // below.
                    var root = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                    List<object> arr;
                    // A missing, non-array or empty "profiles" value throws and is treated like an
                    // unreadable file.
                    if (root == null || !root.TryGetValue("profiles", out object a)
                        || (arr = a as List<object>) == null || arr.Count == 0)
                        throw new InvalidDataException("no \"profiles\" array in the file");

                    // A file without a "version" key counts as version 1, and so as old.
                    int version = root != null ? MiniJson.Int(root, "version", 1) : 1;
                    // profiles stays null on this path, so the block below writes the defaults
                    // over the file that was just copied aside.
                    if (version < FormatVersion)
                    {
                        // Old format (an old profile layout silently keeping its values
                        // after a mod update is exactly the trap). Park it, log it, and
                        // write the current defaults below.
                        File.Copy(path, path + ".old", overwrite: true);
                        Plugin.Log.LogInfo($"Hero profiles: format {version} is older than {FormatVersion}; the file was saved as .old and replaced by the new defaults.");
                    }
                    else
                    {
                        profiles = new List<HeroProfile>();
                        // Items that are not JSON objects are skipped. If every item is skipped,
                        // profiles is an empty list rather than null, so no defaults are written
                        // and only the class-default fallback remains.
                        foreach (object item in arr)
                            if (item is Dictionary<string, object> d) profiles.Add(HeroProfile.FromJson(d));
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from reading, parsing, FromJson or the .old copy above lands here.
                Plugin.Log.LogWarning($"Hero profiles: {path} is unreadable ({e.Message}); it is saved as .old and built-in defaults are used.");
                profiles = null;
                broken = true;
            }

            // Null here means no file, an old-format file or an unreadable file.
            if (profiles == null)
            {
                // No file (or an old or broken one, parked as .old): write the built-in
                // defaults so there is something to edit.
                profiles = Defaults();
                try
                {
                    // Creates the profiles folder when it does not exist yet.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // An old-format file was already copied to .old above; only a broken file is
                    // copied here, just before it is overwritten.
                    if (broken) File.Copy(path, path + ".old", overwrite: true);
                    // If the write fails, only a warning is logged; the built-in profiles are
                    // still used in memory for this session.
                    File.WriteAllText(path, Serialize(profiles));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Hero profiles: could not write the default file: {e.Message}");
                }
            }

            // Profiles are sanitised in place. Entries with no survivor name are dropped, "*"
            // becomes the fallback, and a repeated name keeps the last entry. Defaults() builds
            // fresh objects, so the builtIn cache is never changed here.
            foreach (HeroProfile p in profiles)
            {
                if (p == null || string.IsNullOrEmpty(p.survivor)) continue;
                Sanitize(p);
                if (p.survivor == "*") fallback = p;
                else ByName[p.survivor] = p;
            }
            // The count leaves out the fallback.
            Plugin.Log.LogInfo($"Hero profiles: {ByName.Count} survivor profile(s) + fallback loaded.");
        }

        // --- built-in defaults --------------------------------------------

        internal static List<HeroProfile> Defaults()
        {
            // Each call builds new instances, so callers may change them freely. The "*" entry
            // only sets role and keeps every other class default.
            return new List<HeroProfile>
            {
                new HeroProfile { survivor = "*", role = "Survivor" },

                // --- ranged ---
                P("Commando", "Ranged", retreat: 0.30f, standoff: 18f, mobility: "utility", fleeSlot: 2, utility: "escape", special: "burst"),
                P("Huntress", "Ranged", retreat: 0.35f, standoff: 24f, mobility: "utility", fleeSlot: 2, utility: "escape", special: "burst", acquire: 62f, leash: 60f),
                P("Chef", "Ranged", retreat: 0.30f, standoff: 12f, mobility: "utility", fleeSlot: -1, utility: "engage", special: "burst"),
                P("Railgunner", "Sniper", retreat: 0.35f, standoff: 30f, mobility: "", fleeSlot: -1, utility: "escape", special: "burst", acquire: 70f, leash: 75f),
                P("Mage", "Caster", retreat: 0.35f, standoff: 18f, mobility: "FlyUp", fleeSlot: -1, utility: "auto", special: "burst"),
                P("VoidSurvivor", "Caster", retreat: 0.30f, standoff: 14f, mobility: "utility", fleeSlot: 2, utility: "escape", special: "burst"),

                // --- melee ---
                P("Bandit2", "Assassin", retreat: 0.30f, standoff: 10f, mobility: "", fleeSlot: 2, utility: "escape", special: "burst", acquire: 52f),
                P("Merc", "Assassin", retreat: 0.25f, standoff: 0, mobility: "secondary,utility,special", fleeSlot: 2, utility: "engage", special: "burst", acquire: 48f),
                P("Loader", "Melee", retreat: 0.22f, standoff: 0, mobility: "secondary,utility", utility: "engage", special: "burst", acquire: 46f),
                P("Croco", "Melee", retreat: 0.18f, standoff: 0, mobility: "utility", utility: "auto", special: "burst", acquire: 42f),
                P("Toolbot", "Tank", retreat: 0.20f, standoff: 12f, mobility: "utility", utility: "auto", special: "auto", acquire: 48f),
                P("FalseSon", "Tank", retreat: 0.20f, standoff: 0, mobility: "utility", utility: "engage", special: "burst", acquire: 46f),
                P("Enforcer2", "Tank", retreat: 0.20f, standoff: 10f, mobility: "utility,special", utility: "auto", special: "auto", acquire: 46f),
                P("Drifter", "Melee", retreat: 0.22f, standoff: 0, mobility: "utility", utility: "engage", special: "burst", acquire: 46f),
                P("Acolyte", "Melee", retreat: 0.22f, standoff: 0, mobility: "utility", utility: "engage", special: "burst", acquire: 46f),

                // --- specialists ---
                P("Engi", "Summoner", retreat: 0.35f, standoff: 18f, mobility: "", fleeSlot: -1, utility: "auto", special: "auto"),
                P("DroneTech", "Summoner", retreat: 0.35f, standoff: 18f, mobility: "utility", fleeSlot: -1, utility: "auto", special: "auto"),
                P("Treebot", "Support", retreat: 0.30f, standoff: 14f, mobility: "", fleeSlot: -1, utility: "auto", special: "auto"),
                P("Seeker", "Support", retreat: 0.30f, standoff: 12f, mobility: "utility", fleeSlot: -1, utility: "auto", special: "auto"),
                P("Captain", "Support", retreat: 0.30f, standoff: 18f, mobility: "", fleeSlot: -1, utility: "auto", special: "auto"),
            };
        }

        /// <summary>
        /// Only the listed fields are set. Primary, secondary, equipment, burstEnemies,
        /// engageDistance and the defensive acquire and leash distances keep the class defaults.
        /// recoverHealth is retreat + 0.30, capped at 0.90: Huntress 0.35 → 0.65, Croco 0.18 →
        /// 0.48.
        /// </summary>
        private static HeroProfile P(string survivor, string role, float retreat, float standoff = 0f,
            string mobility = "", int fleeSlot = -1, string utility = "auto", string special = "auto",
            float acquire = 55f, float leash = 60f)
        {
            return new HeroProfile
            {
                survivor = survivor, role = role, retreatHealth = retreat,
                recoverHealth = Mathf.Min(0.90f, retreat + 0.30f),
                standoff = standoff,
                mobility = mobility, fleeSlot = fleeSlot,
                utility = utility, special = special,
                acquireAggressive = acquire, leashAggressive = leash,
            };
        }

        /// <summary>
        /// Clamps every value into a usable range so later code does not need to check file input
        /// again.
        /// </summary>
        private static void Sanitize(HeroProfile p)
        {
            p.acquireAggressive = Mathf.Clamp(p.acquireAggressive, 10f, 150f);
            p.acquireDefensive = Mathf.Clamp(p.acquireDefensive, 10f, 150f);
            p.leashAggressive = Mathf.Clamp(p.leashAggressive, 10f, 300f);
            p.leashDefensive = Mathf.Clamp(p.leashDefensive, 10f, 300f);
            p.retreatHealth = Mathf.Clamp(p.retreatHealth, 0f, 0.9f);
            // recoverHealth must sit at least 0.05 above retreatHealth, then within 0.05–1.
            // Retreat 0.5 with recover 0.4 becomes 0.55; retreat 0.9 forces 0.95.
            p.recoverHealth = Mathf.Clamp(Mathf.Max(p.recoverHealth, p.retreatHealth + 0.05f), 0.05f, 1f);
            p.burstEnemies = Mathf.Clamp(p.burstEnemies, 1, 20);
            p.engageDistance = Mathf.Clamp(p.engageDistance, 2f, 80f);
            // Any slot outside 0–3 means no flee skill.
            if (p.fleeSlot < 0 || p.fleeSlot > 3) p.fleeSlot = -1;
            p.standoff = Mathf.Clamp(p.standoff, 0f, 60f);
            // Unknown rule strings, null included, become "auto".
            p.primary = KnownRule(p.primary);
            p.secondary = KnownRule(p.secondary);
            p.utility = KnownRule(p.utility);
            p.special = KnownRule(p.special);
            // Equipment supports only never and auto. Any other value, "burst" included, becomes
            // auto.
            p.equipment = p.equipment == HeroProfile.RuleNever ? HeroProfile.RuleNever : HeroProfile.RuleAuto;
        }

        // --- sanitising --------------------------------------------------

        private static string KnownRule(string rule)
        {
            // Exact comparison, so "Escape" or "escape " falls back to "auto".
            return rule == HeroProfile.RuleNever || rule == HeroProfile.RuleEscape
                || rule == HeroProfile.RuleEngage || rule == HeroProfile.RuleBurst
                ? rule : HeroProfile.RuleAuto;
        }

        /// <summary>
        /// The version is written first so a later Load can compare it. The // comment lines are
        /// not standard JSON; the file is read back only through MiniJson.Parse.
        /// </summary>
        internal static string Serialize(List<HeroProfile> profiles)
        {
            var sb = new StringBuilder();
            sb.Append("{\n");
            sb.Append("  \"version\": ").Append(FormatVersion).Append(",\n");
            sb.Append("  // rules per skill slot: auto | never | escape | engage | burst; mobility: slots (or skill names) whose skill moves the hero\n");
            sb.Append("  // standoff: the distance a ranged hero keeps (0 = melee); fleeSlot: the skill used to get away (-1 = none)\n");
            sb.Append("  \"profiles\": [\n");
            for (int i = 0; i < profiles.Count; i++)
            {
                sb.Append(profiles[i].ToJson("    "));
                // Entries are separated by commas, with none after the last.
                sb.Append(i < profiles.Count - 1 ? ",\n" : "\n");
            }
            sb.Append("  ]\n}\n");
            return sb.ToString();
        }
    }
}
