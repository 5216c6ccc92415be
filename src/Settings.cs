using System;
using BepInEx.Configuration;
using TorvoNex.Army;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;

namespace TorvoNex
{
    /// <summary>
    /// Configuration entries, read once at <see cref="Init"/>.
    /// </summary>
    internal static class Settings
    {
        private static ConfigFile cfg;

        // ---- Camera ------------------------------------------------------

        internal static ConfigEntry<float> CameraPanSpeed;
        internal static ConfigEntry<float> CameraZoomSpeed;
        internal static ConfigEntry<float> CameraMinDistance;
        internal static ConfigEntry<float> CameraMaxDistance;
        internal static ConfigEntry<bool> ZoomToCursor;
        internal static ConfigEntry<bool> ZoomTilt;
        internal static ConfigEntry<bool> FollowGround;
        internal static ConfigEntry<float> CameraPitch;
        internal static ConfigEntry<float> CameraFov;
        internal static ConfigEntry<float> CameraRotateSpeed;
        internal static ConfigEntry<float> CameraSmoothing;
        internal static ConfigEntry<bool> EdgeScroll;
        internal static ConfigEntry<int> EdgeScrollPixels;

        // ---- Keys --------------------------------------------------------

        internal static ConfigEntry<KeyCode> KeyUp;
        internal static ConfigEntry<KeyCode> KeyDown;
        internal static ConfigEntry<KeyCode> KeyLeft;
        internal static ConfigEntry<KeyCode> KeyRight;
        internal static ConfigEntry<KeyCode> KeyRotateLeft;
        internal static ConfigEntry<KeyCode> KeyRotateRight;
        internal static ConfigEntry<KeyCode> KeyTiltUp;
        internal static ConfigEntry<KeyCode> KeyTiltDown;
        internal static ConfigEntry<float> CameraTiltSpeed;
        internal static ConfigEntry<bool> InvertTilt;
        internal static ConfigEntry<KeyCode> KeyFocusSelected;
        internal static ConfigEntry<KeyCode> KeyHelp;
        internal static ConfigEntry<KeyCode> KeyFastCamera;
        internal static ConfigEntry<KeyCode> KeyAttackMove;
        internal static ConfigEntry<KeyCode> KeyStop;
        internal static ConfigEntry<KeyCode> KeyHold;
        internal static ConfigEntry<KeyCode> KeyFocusFire;
        internal static ConfigEntry<KeyCode> KeyRetreat;
        internal static ConfigEntry<KeyCode> KeyPatrol;
        internal static ConfigEntry<KeyCode> KeyRally;
        internal static ConfigEntry<KeyCode> KeySeekEnemies;
        internal static ConfigEntry<KeyCode> KeySeekChests;
        internal static ConfigEntry<KeyCode> KeyCastSecondary;
        internal static ConfigEntry<KeyCode> KeyCastUtility;
        internal static ConfigEntry<KeyCode> KeyCastSpecial;
        internal static ConfigEntry<KeyCode> KeyCastEquipment;
        /// <summary>
        /// Four slots, filled in Init in a fixed order: 0 strike, 1 medic, 2 war cry, 3 mark. The
        /// array exists from type load, but each slot stays null until Init binds it, so code
        /// indexing it earlier gets null entries.
        /// </summary>
        internal static readonly ConfigEntry<KeyCode>[] KeyAbility = new ConfigEntry<KeyCode>[4];
        internal static ConfigEntry<KeyCode> KeyStanceAggressive;
        internal static ConfigEntry<KeyCode> KeyStanceDefensive;
        internal static ConfigEntry<KeyCode> KeyStancePassive;
        internal static ConfigEntry<KeyCode> KeyToggleAuto;
        internal static ConfigEntry<KeyCode> KeyBarracks;
        internal static ConfigEntry<KeyCode> KeyInventory;
        internal static ConfigEntry<KeyCode> KeyRevive;
        internal static ConfigEntry<KeyCode> KeyTeleporter;
        internal static ConfigEntry<KeyCode> KeyFormationCycle;
        internal static ConfigEntry<KeyCode> KeyCycleSelection;
        internal static ConfigEntry<KeyCode> KeySelectAll;
        internal static ConfigEntry<KeyCode> KeyLastAlert;
        internal static ConfigEntry<KeyCode> KeyResetCamera;

        // ---- Interface ---------------------------------------------------

        internal static ConfigEntry<float> UiScale;

        internal static ConfigEntry<bool> Alerts;
        internal static ConfigEntry<bool> AlwaysShowRoutes;

        // ---- Economy -----------------------------------------------------

        internal static ConfigEntry<int> StartingGold;
        internal static ConfigEntry<float> GoldMultiplier;
        internal static ConfigEntry<int> HeroBasePrice;
        internal static ConfigEntry<float> HeroPriceGrowth;
        internal static ConfigEntry<float> PriceMultiplier;
        internal static ConfigEntry<int> ArmyLimit;
        internal static ConfigEntry<int> StartingHeroes;
        internal static ConfigEntry<bool> AllowDuplicates;
        internal static ConfigEntry<bool> IgnoreUnlocks;
        internal static ConfigEntry<bool> AllowHiddenSurvivors;
        internal static ConfigEntry<float> ReviveCostFraction;
        internal static ConfigEntry<bool> AutoRetreat;
        internal static ConfigEntry<float> DefeatGraceBroke;
        internal static ConfigEntry<float> DefeatGraceRevive;
        internal static ConfigEntry<bool> AutoRevive;
        internal static ConfigEntry<float> AutoReviveDelay;
        internal static ConfigEntry<float> ThreatPerExtraHero;
        internal static ConfigEntry<bool> EnemiesHunt;
        internal static ConfigEntry<float> EnemyHuntRange;

        internal static ConfigEntry<bool> ItemDropsEnabled;
        internal static ConfigEntry<float> ItemGoldFactor;
        internal static ConfigEntry<float> ItemDropMultiplier;
        internal static ConfigEntry<bool> RemovePaidInteractables;
        internal static ConfigEntry<string> KeepInteractables;
        internal static ConfigEntry<ItemDistributor.SharingMode> ItemSharing;
        internal static ConfigEntry<bool> RebalanceOnRecruit;
        internal static ConfigEntry<bool> AutoOpenBarrels;
        internal static ConfigEntry<bool> AutoOpenChests;

        // ---- Dev / misc --------------------------------------------------

        internal static ConfigEntry<int> ConfigVersion;
        /// <summary>
        /// The parsed form of KeepInteractables. A null value means nothing has been parsed yet,
        /// which forces the first call to parse.
        /// </summary>
        private static string[] keepCache;
        /// <summary>
        /// The exact string keepCache was built from. KeptInteractables compares it with the
        /// current setting to decide whether the cache is stale.
        /// </summary>
        private static string keepCacheSource;
        internal static ConfigEntry<bool> MinimapEnabled;
        internal static ConfigEntry<float> MinimapSize;
        internal static ConfigEntry<bool> ListenerAtFocus;

        internal static ConfigEntry<bool> VerboseLog;

        /// <summary>
        /// <see cref="KeepInteractables"/> split on commas and semicolons, cached until the string changes.
        /// </summary>
        internal static string[] KeptInteractables()
        {
            // A null setting is treated as the empty string. Split with RemoveEmptyEntries on an
            // empty string yields an empty array, so callers get zero names rather than one empty
            // name.
            var now = KeepInteractables.Value ?? string.Empty;
            // The cache is rebuilt on the first call and whenever the stored text differs from the
            // live value, so an edit to the entry at run time is picked up on the next call.
            // Example: "ShrineBoss; Duplicator,," splits on both separators, drops the two empty
            // pieces, and trims to ["ShrineBoss", "Duplicator"].
            if (keepCache == null || keepCacheSource != now)
            {
                keepCacheSource = now;
                keepCache = now.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < keepCache.Length; i++)
                {
                    keepCache[i] = keepCache[i].Trim();
                }
            }

            // The same array instance is returned on every call until the setting changes, so a
            // caller that writes into it alters what later callers see.
            return keepCache;
        }

        /// <summary>
        /// Binding order matters in one place. Every entry that Migrate reads or writes
        /// (ConfigVersion, ItemDropsEnabled, RemovePaidInteractables, CameraMinDistance,
        /// CameraMaxDistance) is bound above the Migrate call, so those fields are non-null when it
        /// runs. New entries for future migrations must also be bound before that call.
        /// </summary>
        internal static void Init(ConfigFile file)
        {
            cfg = file;

            CameraPanSpeed = F("Camera", "PanSpeed", 1f, 0.2f, 4f,
                "Camera pan speed multiplier (WASD and screen edge). The speed also scales with zoom.");
            CameraZoomSpeed = F("Camera", "ZoomSpeed", 1f, 0.2f, 4f, "Mouse wheel zoom speed multiplier.");
            CameraMinDistance = F("Camera", "MinDistance", 6f, 3f, 60f,
                "Closest camera distance to the ground focus point, meters.");
            // Bool entries are bound straight on cfg with a plain description string, since a
            // true/false value needs no range.
            ZoomToCursor = cfg.Bind("Camera", "ZoomToCursor", true,
                "The wheel zooms towards the point under the mouse (it stays under the mouse), as in " +
                "Company of Heroes or Total War. Off: towards the middle of the screen.");
            ZoomTilt = cfg.Bind("Camera", "ZoomTilt", true,
                "Zooming in close also lowers the view towards the ground (a side view of the heroes at the " +
                "closest zoom); zooming out brings your tilt back.");
            FollowGround = cfg.Bind("Camera", "FollowGround", false,
                "Off (free camera): panning never changes the camera's height or tilt; the height is set by " +
                "you (flying to heroes, the minimap, zooming towards the cursor, Home), and the camera only " +
                "steps up onto ground higher than itself. On: the height follows a smoothed copy of the " +
                "ground and the camera tilts up a little over slopes.");
            // The default of 220 matches the value Migrate moves old 95 settings to. MinDistance
            // (3-60) and MaxDistance (30-500) are each clamped only to their own range.
            CameraMaxDistance = F("Camera", "MaxDistance", 220f, 30f, 500f, "Farthest camera distance, meters.");
            // The float is in degrees, with 90 meaning straight down per the description. It is
            // bound as the starting value only and is clamped to 25-85.
            CameraPitch = F("Camera", "Pitch", 58f, 25f, 85f,
                "Camera tilt in degrees (90 = straight down). The starting tilt: middle mouse drag up / " +
                "down and PageUp / PageDown change it during the game.");
            CameraTiltSpeed = F("Camera", "TiltSpeed", 1f, 0.2f, 4f,
                "Tilt speed multiplier for middle mouse drag up / down and the tilt keys.");
            InvertTilt = cfg.Bind("Camera", "InvertTilt", false,
                "Swap the direction of the tilt (middle mouse drag up looks more down).");
            CameraFov = F("Camera", "FieldOfView", 50f, 20f, 100f, "Camera field of view in degrees.");
            CameraRotateSpeed = F("Camera", "RotateSpeed", 1f, 0.2f, 4f,
                "Rotation speed multiplier for middle mouse drag and the rotate keys.");
            // 0 is inside the allowed range of 0-0.6 and is described as snappy, so consumers of
            // this value can receive exactly zero.
            CameraSmoothing = F("Camera", "Smoothing", 0.12f, 0f, 0.6f,
                "Camera smoothing time in seconds (0 = snappy).");
            EdgeScroll = cfg.Bind("Camera", "EdgeScroll", true, "Pan the camera when the mouse touches the screen edge.");
            // The range is 1-40 pixels, so a saved 0 is raised to 1 and the edge zone is never
            // empty.
            EdgeScrollPixels = I("Camera", "EdgeScrollPixels", 4, 1, 40, "Width of the screen edge zone in pixels.");

            KeyUp = cfg.Bind("Keys", "CameraUp", KeyCode.W, "Camera forward.");
            KeyDown = cfg.Bind("Keys", "CameraDown", KeyCode.S, "Camera back.");
            KeyLeft = cfg.Bind("Keys", "CameraLeft", KeyCode.A, "Camera left.");
            KeyRight = cfg.Bind("Keys", "CameraRight", KeyCode.D, "Camera right.");
            KeyRotateLeft = cfg.Bind("Keys", "RotateLeft", KeyCode.LeftBracket,
                "Rotate the camera left (middle mouse drag also rotates).");
            KeyRotateRight = cfg.Bind("Keys", "RotateRight", KeyCode.RightBracket, "Rotate the camera right.");
            KeyTiltUp = cfg.Bind("Keys", "TiltUp", KeyCode.PageUp,
                "Tilt the camera up: a flatter view towards the horizon (middle mouse drag up does the same).");
            KeyTiltDown = cfg.Bind("Keys", "TiltDown", KeyCode.PageDown,
                "Tilt the camera down: a view more from above (middle mouse drag down).");

            // The default is Q, not A, because A is already the default for KeyLeft. The
            // description string tells players why.
            KeyAttackMove = cfg.Bind("Keys", "AttackMove", KeyCode.Q,
                "Attack-move: press, then left click a point (A would clash with camera panning).");
            KeyStop = cfg.Bind("Keys", "Stop", KeyCode.E, "Stop: drop all orders.");
            KeyHold = cfg.Bind("Keys", "HoldPosition", KeyCode.R, "Hold position: stand and fight only what comes into range.");
            KeyFocusFire = cfg.Bind("Keys", "FocusFire", KeyCode.F,
                "Focus fire: attack the enemy under the cursor (or press, then click an enemy).");
            KeyRetreat = cfg.Bind("Keys", "Retreat", KeyCode.V, "Retreat to the rally point.");
            KeySeekEnemies = cfg.Bind("Keys", "SeekEnemies", KeyCode.K,
                "Seek enemies: the selected heroes go after the nearest enemy anywhere on the map, then the next one.");
            KeySeekChests = cfg.Bind("Keys", "SeekChests", KeyCode.L,
                "Seek chests: the selected heroes open the chests of the map the purse can pay for, nearest first.");
            KeyPatrol = cfg.Bind("Keys", "Patrol", KeyCode.T, "Patrol: press, then left click the far point.");
            KeyRally = cfg.Bind("Keys", "RallyPoint", KeyCode.G, "Set the rally point: press, then left click.");

            KeyCastSecondary = cfg.Bind("Keys", "CastSecondary", KeyCode.Z,
                "Use the selected heroes' secondary skill (then click a target).");
            KeyCastUtility = cfg.Bind("Keys", "CastUtility", KeyCode.X, "Use the selected heroes' utility skill.");
            KeyCastSpecial = cfg.Bind("Keys", "CastSpecial", KeyCode.C, "Use the selected heroes' special skill.");
            KeyCastEquipment = cfg.Bind("Keys", "CastEquipment", KeyCode.Y, "Use the selected heroes' equipment.");
            KeyBarracks = cfg.Bind("Keys", "Barracks", KeyCode.B, "Open / close the recruiting panel.");
            KeyInventory = cfg.Bind("Keys", "Inventory", KeyCode.I,
                "Open / close the item panel (the army's items, per hero; drag an item onto a hero to give it).");
            // The slot index, not the key name, ties each entry to its ability. Code reading
            // KeyAbility[i] depends on this 0-3 order.
            KeyAbility[0] = cfg.Bind("Keys", "AbilityStrike", KeyCode.F5, "Commander ability: orbital strike (click a point).");
            KeyAbility[1] = cfg.Bind("Keys", "AbilityMedic", KeyCode.F6, "Commander ability: field medic (heals every hero).");
            KeyAbility[2] = cfg.Bind("Keys", "AbilityWarCry", KeyCode.F7, "Commander ability: war cry (attack and move speed for every hero).");
            KeyAbility[3] = cfg.Bind("Keys", "AbilityMark", KeyCode.F8, "Commander ability: mark an enemy (everybody focuses it, it takes more damage).");
            KeyRevive = cfg.Bind("Keys", "Revive", KeyCode.U, "Revive the first fallen hero (costs gold).");
            KeyTeleporter = cfg.Bind("Keys", "Teleporter", KeyCode.H,
                "Teleporter: activate it, gather the army in the zone, or leave the stage - whatever is possible now.");

            KeyStanceAggressive = cfg.Bind("Keys", "StanceAggressive", KeyCode.F2,
                "Stance: aggressive (chase anything seen).");
            KeyStanceDefensive = cfg.Bind("Keys", "StanceDefensive", KeyCode.F3,
                "Stance: defensive (fight near the post, then return).");
            KeyStancePassive = cfg.Bind("Keys", "StancePassive", KeyCode.F4, "Stance: passive (never start a fight).");
            // Its description ties it to the Z / X / C / Y cast keys. Those are only the defaults
            // of the four Cast entries, so rebinding them changes which keys it pairs with in
            // practice.
            KeyToggleAuto = cfg.Bind("Keys", "ToggleAutoSkills", KeyCode.LeftAlt,
                "Hold with Z / X / C / Y to switch that skill's automatic use on or off.");
            KeyFormationCycle = cfg.Bind("Keys", "FormationCycle", KeyCode.N,
                "Cycle the formation used by move orders: blob / line / column.");
            KeyFocusSelected = cfg.Bind("Keys", "FocusSelected", KeyCode.Space,
                "Fly the camera to the selected heroes (or the whole army).");
            KeyHelp = cfg.Bind("Keys", "Help", KeyCode.F1, "Show / hide the hotkey cheat sheet.");
            KeyFastCamera = cfg.Bind("Keys", "FastCamera", KeyCode.LeftShift, "Hold to pan the camera faster.");
            KeyCycleSelection = cfg.Bind("Keys", "CycleSelection", KeyCode.Tab,
                "Select the next hero (hold Shift: the previous one).");
            // KeyCode.A is also the default of KeyLeft. The description marks this key as acting
            // together with Ctrl, and the digit control groups it mentions are not entries in this
            // class.
            KeySelectAll = cfg.Bind("Keys", "SelectAll", KeyCode.A,
                "Together with Ctrl: select the whole army. (Digits 1-0 are the control groups: Ctrl+digit sets, digit recalls.)");
            KeyLastAlert = cfg.Bind("Keys", "LastAlert", KeyCode.Backspace,
                "Fly the camera to the place of the last alert (a fallen or nearly dead hero).");
            KeyResetCamera = cfg.Bind("Keys", "ResetCamera", KeyCode.Home,
                "Reset the camera's turn, tilt and zoom to the start view and bring its height back onto the ground under it (it stays where it looks).");

            Alerts = cfg.Bind("Interface", "Alerts", true, "Message, sound and a mark on the map when a hero falls or is nearly dead.");
            AlwaysShowRoutes = cfg.Bind("Interface", "AlwaysShowRoutes", false,
                "Always draw the selected heroes' routes to their orders. Off: an order shows only as a mark at its " +
                "place, the routes and the queued orders appear while Shift is held.");
            // The range is 0.6-1.6. The description says this multiplier stacks on the
            // resolution-based scaling rather than replacing it.
            UiScale = F("Interface", "UiScale", 1f, 0.6f, 1.6f,
                "Size of the whole interface of the mode: 1 = normal, 1.25 = bigger text and panels, 0.8 = smaller. " +
                "It comes on top of the automatic scaling to the screen resolution.");

            // The range is 0-100000 for the starting purse. A value of 0 is allowed.
            StartingGold = I("Economy", "StartingGold", 100, 0, 100000, "Gold the army starts the run with.");
            GoldMultiplier = F("Economy", "GoldMultiplier", 1f, 0.1f, 10f, "Multiplier on all gold the army receives.");
            HeroBasePrice = I("Economy", "HeroBasePrice", 250, 10, 100000,
                "Price of the first recruit at the start of the run (scales with the run's difficulty).");
            HeroPriceGrowth = F("Economy", "HeroPriceGrowth", 1.4f, 1f, 4f,
                "Every hero bought makes the next one this many times more expensive.");
            PriceMultiplier = F("Economy", "PriceMultiplier", 1f, 0.1f, 10f,
                "Multiplier on all hero prices (recruiting and reviving).");
            // The file section comes from the first Bind argument, not from the field grouping
            // above. ArmyLimit, AllowDuplicates, IgnoreUnlocks, AllowHiddenSurvivors,
            // StartingHeroes and AutoRetreat therefore appear under Army, and the defeat and
            // revive settings appear under Run.
            ArmyLimit = I("Army", "ArmyLimit", 6, 1, 20, "Largest army size (including the starting hero).");
            AllowDuplicates = cfg.Bind("Army", "AllowDuplicates", false, "Allow recruiting several heroes of the same kind.");
            IgnoreUnlocks = cfg.Bind("Army", "IgnoreUnlocks", false, "Offer survivors you have not unlocked yet.");
            AllowHiddenSurvivors = cfg.Bind("Army", "AllowHiddenSurvivors", false,
                "Offer hidden survivors (for example Heretic). Experimental: they are not meant to be played " +
                "and may misbehave.");
            // The range is 0-3, so a value of 0 is accepted for the revive fraction.
            ReviveCostFraction = F("Economy", "ReviveCostFraction", 0.4f, 0f, 3f,
                "A fallen hero's revival costs this fraction of the price of a first recruit " +
                "(it grows with time and stages, not with the army size).");
            // The range is 1-4, so the army always starts with at least the lobby survivor.
            // ArmyLimit is clamped separately to 1-20.
            StartingHeroes = I("Army", "StartingHeroes", 2, 1, 4,
                "Heroes the army starts with: the survivor chosen in the lobby plus random unlocked survivors " +
                "(free; recruit prices are not raised by them).");
            AutoRetreat = cfg.Bind("Army", "AutoRetreat", true,
                "A badly hurt hero (threshold per survivor in profiles\\hero_profiles.json) runs to its friends " +
                "until it recovers. Explicit move / hold / interact orders are never interrupted.");
            // The two grace times cover different cases: 0-120 s when no revival is affordable and
            // 0-600 s when one is. Which timer applies is decided outside this class.
            DefeatGraceBroke = F("Run", "DefeatGraceSecondsBroke", 6f, 0f, 120f,
                "When every hero is dead and the army cannot pay for a revival, the run is lost after this many seconds.");
            DefeatGraceRevive = F("Run", "DefeatGraceSecondsCanRevive", 45f, 0f, 600f,
                "When every hero is dead but a revival is affordable, the commander has this many seconds to pay for it.");
            AutoRevive = cfg.Bind("Run", "AutoRevive", true,
                "When every hero has fallen and the army can pay for a revival, the first fallen hero is " +
                "revived automatically (after AutoReviveDelay seconds) instead of waiting for the Revive key.");
            AutoReviveDelay = F("Run", "AutoReviveDelay", 4f, 0f, 30f,
                "Seconds between the fall of the last hero and the automatic revival.");
            // The range is 0-2. A value of 1 is described as counting each extra hero like a real
            // co-op player, so values above 1 count heroes as more than one player.
            ThreatPerExtraHero = F("Run", "ThreatPerExtraHero", 0.65f, 0f, 2f,
                "How much each hero beyond the first counts as an extra player for the game's difficulty scaling " +
                "(monster credits, boss count, loot). 1 = like a real co-op player.");
            EnemiesHunt = cfg.Bind("Run", "EnemiesHunt", true,
                "Monsters with no target go for the nearest hero, seen or not, so they come at the army from " +
                "all sides like at a player in a normal run. Off: the stock rule, a monster attacks only what " +
                "it has seen.");
            EnemyHuntRange = F("Run", "EnemyHuntRange", 250f, 30f, 2000f,
                "With EnemiesHunt: monsters farther than this from every hero (meters) stay where they are " +
                "until they see one.");

            ItemDropsEnabled = cfg.Bind("Loot", "ItemDropsEnabled", false,
                "Enemies also drop items straight into the army's pool (the old way of the mode; " +
                "normally items come from chests).");
            // The range is 0.2-30. Per its description, a larger value means fewer drops, and the
            // setting only matters with ItemDropsEnabled.
            ItemGoldFactor = F("Loot", "ItemGoldFactor", 2.5f, 0.2f, 30f,
                "With ItemDropsEnabled: an item is worth this many chests' worth of gold: bigger = fewer drops.");
            ItemDropMultiplier = F("Loot", "ItemDropMultiplier", 1f, 0f, 10f,
                "With ItemDropsEnabled: multiplier on the chance of every item drop.");
            RemovePaidInteractables = cfg.Bind("Loot", "RemovePaidInteractables", false,
                "Do not place chests, printers, shrines of chance and other interactables that cost something " +
                "(the old way of the mode).");
            // A free-form string with no validation at bind time. It is parsed lazily by
            // KeptInteractables, not here.
            KeepInteractables = cfg.Bind("Loot", "KeepInteractables", "",
                "With RemovePaidInteractables: comma separated name fragments of paid interactables that should " +
                "stay (for example: ShrineBoss,Duplicator).");
            AutoOpenBarrels = cfg.Bind("Loot", "AutoOpenBarrels", true,
                "Heroes with nothing to do open barrels (free gold) near their post by themselves.");
            AutoOpenChests = cfg.Bind("Loot", "AutoOpenChests", true,
                "Heroes with nothing to do, with no enemy near, open a chest near their post by themselves when " +
                "the purse can pay for it. Only chests: shops, shrines, printers and drones wait for an order.");

            // A fresh file gets version 0 and so always passes through Migrate once. For a fresh
            // file, the loot step writes values already at their defaults, the camera steps find 6
            // and 220 rather than the old values, and only the stamp changes to 4.
            ConfigVersion = cfg.Bind("Dev", "ConfigVersion", 0, "Version of this file's defaults (the mod updates old values once; do not change).");
            // Runs after the entries it touches are bound and before ItemSharing and the remaining
            // entries. Those later entries are therefore never migrated.
            Migrate();
            // An enum entry with Split as its default.
            ItemSharing = cfg.Bind("Loot", "ItemSharing", ItemDistributor.SharingMode.Split,
                "Split: every item unit belongs to one hero (like a normal co-op run). Mirror: every hero gets " +
                "a copy of every item (much stronger).");
            RebalanceOnRecruit = cfg.Bind("Loot", "RebalanceOnRecruit", true,
                "A newly recruited hero takes a fair share of items from the heroes who have the most.");

            MinimapEnabled = cfg.Bind("Minimap", "Enabled", true, "Show the minimap.");
            // The range is 140-520, in pixels at a 1080p reference per the description.
            MinimapSize = F("Minimap", "Size", 260f, 140f, 520f, "Minimap size in reference pixels (1080p).");
            ListenerAtFocus = cfg.Bind("Audio", "ListenerAtFocus", true,
                "Place the audio listener on the ground below the camera focus instead of on the high camera, " +
                "so battle sounds stay audible.");

            VerboseLog = cfg.Bind("Dev", "VerboseLog", false, "Write extra diagnostic lines to the BepInEx log.");

            // AiTuning binds its own entries into the same ConfigFile, so they are saved in the
            // same file as the settings here.
            AiTuning.Bind(cfg);
        }

        /// <summary>
        /// Updates settings saved with an earlier mod version: old defaults that turned out wrong.
        /// Only values still at the old default are touched, so manual settings stay.
        /// </summary>
        private static void Migrate()
        {
            // 4 is the current defaults version. A file already at or above it skips every step
            // and is not saved here.
            if (ConfigVersion.Value >= 4)
            {
                return;
            }

            // Unlike the two camera steps, this step sets both loot values without checking their
            // current value, so any file below version 2 ends up with both switched off.
            if (ConfigVersion.Value < 2)
            {
                // loot moved from enemy drops to chests on the map
                ItemDropsEnabled.Value = false;
                RemovePaidInteractables.Value = false;
                Plugin.Log.LogInfo("Config: loot switched to chests on the map " +
                    "(Loot/ItemDropsEnabled = false, Loot/RemovePaidInteractables = false).");
            }

            // Mathf.Approximately limits the change to a MinDistance still at the old default of
            // 10. Example: a version 2 file holding 10 moves to 6, one holding 12 keeps 12, and a
            // version 3 file is never changed by this step.
            if (ConfigVersion.Value < 3 && Mathf.Approximately(CameraMinDistance.Value, 10f))
            {
                CameraMinDistance.Value = 6f;
                Plugin.Log.LogInfo("Config: Camera/MinDistance 10 -> 6 (closer zoom).");
            }

            // The same rule applies to the far limit. Example: a version 3 file with MaxDistance
            // 95 moves to 220, while 150 stays, and the new value is within the 30-500 range, so
            // it is not clamped.
            if (ConfigVersion.Value < 4 && Mathf.Approximately(CameraMaxDistance.Value, 95f))
            {
                CameraMaxDistance.Value = 220f;
                Plugin.Log.LogInfo("Config: Camera/MaxDistance 95 -> 220 (farther zoom).");
            }

            // The stamp is written after every step, so the next launch returns at the version
            // check above. cfg.Save then writes the stamp and any changed values to disk.
            ConfigVersion.Value = 4;
            cfg.Save();
        }

        /// <summary>
        /// AcceptableValueRange makes BepInEx clamp out-of-range values, whether they come from the
        /// file or from a later set. Example: a PanSpeed of 10 in the file is read as 4.
        /// </summary>
        private static ConfigEntry<float> F(string section, string key, float value, float min, float max, string description)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
        }

        /// <summary>
        /// The int form of F, clamped the same way. Example: an ArmyLimit of 25 becomes 20, and an
        /// EdgeScrollPixels of 0 becomes 1.
        /// </summary>
        private static ConfigEntry<int> I(string section, string key, int value, int min, int max, string description)
        {
            return cfg.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max)));
        }
    }
}
