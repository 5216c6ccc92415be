/*
 * Binds the heroes' AI settings as entries of the "AI" section of one config file and answers
 * which equipment a hero may use. Bind must run before anything reads the entries: until then they
 * are null, and each Use* question answers false. Float entries carry an acceptable range, which
 * the options menu also turns into slider limits. The three equipment questions share one list
 * matcher, each reading its entry's current value on every call, so an edit in the menu takes
 * effect at once.
 */
using System;
using BepInEx.Configuration;

namespace TorvoNex.Orders
{
    /// <summary>
    /// The heroes' AI settings (config section "AI"), bound by <see cref="Settings.Init"/> and read
    /// live by the brain, the target picker, the survival instinct, the unstuck logic, the skill gate
    /// and the equipment user.
    /// </summary>
    internal static class AiTuning
    {
        internal static ConfigEntry<float> ThinkInterval;
        internal static ConfigEntry<float> AssistRange;
        internal static ConfigEntry<float> AttackMoveLeash;
        internal static ConfigEntry<float> AttackMoveRange;
        internal static ConfigEntry<float> HoldRadius;
        internal static ConfigEntry<float> FocusFireWeight;
        internal static ConfigEntry<float> FleeMaxSeconds;
        internal static ConfigEntry<float> FleeCooldownSeconds;
        internal static ConfigEntry<float> StuckSeconds;
        internal static ConfigEntry<float> TeleportAfterSeconds;
        internal static ConfigEntry<float> BurstHoardSeconds;
        internal static ConfigEntry<bool> UnstuckTeleport;
        internal static ConfigEntry<bool> AutoEquipment;
        internal static ConfigEntry<string> EquipmentWhenHurt;
        internal static ConfigEntry<string> EquipmentInCombat;
        internal static ConfigEntry<string> EquipmentVsBoss;

        /// <summary>
        /// The file passed to Bind; BindFloat reads it, so it is held here rather than passed
        /// along.
        /// </summary>
        private static ConfigFile cfg;

        internal static void Bind(ConfigFile file)
        {
            // Must be set before the first BindFloat call below, which would otherwise bind
            // against a null file.
            cfg = file;

            // Each float gets (default, min, max); a value outside the range is clamped by
            // BepInEx's AcceptableValueRange.
            ThinkInterval = BindFloat("ThinkInterval", 0.2f, 0.05f, 1f,
                "Seconds between two decisions of a hero (lower = quicker reactions, more work per frame).");
            AssistRange = BindFloat("AssistRange", 30f, 0f, 100f,
                "A hero also fights enemies this close to itself (meters), even beyond the leash of its post.");
            AttackMoveLeash = BindFloat("AttackMoveLeash", 35f, 5f, 150f,
                "Attack-move and patrol: how far (meters) a hero follows a fight from where it began before it walks on.");
            AttackMoveRange = BindFloat("AttackMoveRange", 35f, 5f, 150f,
                "Attack-move and patrol: enemies within this distance (meters) are fought on the way.");
            HoldRadius = BindFloat("HoldRadius", 6f, 0.5f, 40f,
                "Hold position: how far (meters) a hero may stand from its spot before it walks back.");
            FocusFireWeight = BindFloat("FocusFireWeight", 1f, 0f, 5f,
                "How much heroes prefer the enemy their friends already fight (0 = each picks on its own).");
            FleeMaxSeconds = BindFloat("FleeMaxSeconds", 8f, 1f, 60f,
                "Longest a badly hurt hero runs from a fight before it turns back.");
            FleeCooldownSeconds = BindFloat("FleeCooldownSeconds", 12f, 0f, 120f,
                "After running that long, seconds before the hero may run again.");
            StuckSeconds = BindFloat("StuckSeconds", 1.5f, 0.3f, 10f,
                "Seconds without progress before a walking hero counts as stuck (it jumps and looks for another way).");
            TeleportAfterSeconds = BindFloat("TeleportAfterSeconds", 8f, 2f, 120f,
                "With UnstuckTeleport: seconds stuck before the hero is moved past the obstacle.");
            // Bools and strings are bound directly, with no range.
            UnstuckTeleport = cfg.Bind("AI", "UnstuckTeleport", true,
                "A hero stuck for TeleportAfterSeconds hops a little way towards its goal.");
            BurstHoardSeconds = BindFloat("BurstHoardSeconds", 4f, 0f, 60f,
                "A skill kept for a crowd (\"burst\" in the hero profiles) is used anyway once it has been ready " +
                "this many seconds in a fight.");
            AutoEquipment = cfg.Bind("AI", "AutoEquipment", true,
                "Heroes use their equipment by themselves, as the three lists below allow.");
            // Defaults are equipment catalog names; a name that matches no equipment simply never
            // matches in Listed.
            EquipmentWhenHurt = cfg.Bind("AI", "EquipmentWhenHurt",
                "Fruit,PassiveHealing,LifestealOnHit,GainArmor,Cleanse",
                "Equipment (catalog names, comma separated, * = any) a badly hurt hero uses in a fight or while fleeing.");
            EquipmentInCombat = cfg.Bind("AI", "EquipmentInCombat",
                "CommandMissile,BFG,Lightning,Meteor,CritOnUse,DroneBackup,GoldGat,TeamWarCry,Saw,BurnNearby," +
                "Blackhole,Molotov,FireBallDash,GummyClone,DeathProjectile",
                "Equipment (catalog names, comma separated, * = any) a hero uses against an enemy close by.");
            EquipmentVsBoss = cfg.Bind("AI", "EquipmentVsBoss", "BossHunter",
                "Equipment (catalog names, comma separated, * = any) a hero uses only against a big enemy.");
        }

        /// <summary>
        /// The three questions differ only in which list they check; an equipment may sit on
        /// several lists.
        /// </summary>
        internal static bool UseWhenHurt(string equipmentName) => Listed(EquipmentWhenHurt, equipmentName);

        internal static bool UseInCombat(string equipmentName) => Listed(EquipmentInCombat, equipmentName);

        internal static bool UseVsBoss(string equipmentName) => Listed(EquipmentVsBoss, equipmentName);

        // Whether the entry's comma separated list names the equipment (or holds "*").
        private static bool Listed(ConfigEntry<string> entry, string equipmentName)
        {
            // Before Bind the entry is null, and an empty equipment name matches nothing, not even
            // "*".
            if (entry == null || string.IsNullOrEmpty(equipmentName)) return false;
            // Commas and semicolons both separate, and empty pieces are dropped; a null value
            // counts as an empty list.
            foreach (string part in (entry.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                // Pieces are trimmed and compared ignoring case, so " bfg " in the list matches
                // "BFG"; a piece of only spaces trims to "" and never matches.
                if (name == "*" || string.Equals(name, equipmentName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static ConfigEntry<float> BindFloat(string key, float value, float min, float max, string description)
        {
            return cfg.Bind("AI", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }
    }
}
