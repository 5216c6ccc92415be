// Stand-in for Risk of Rain 2 (RoR2): the stand-in game's own content (survivors, monster, items, stage, run prefab, ally card).
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Navigation;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace StandIn {
    public static partial class Game {
        public const string ClassicRunKey = "RoR2/Base/ClassicRun/ClassicRun.prefab";
        public static readonly string[] SurvivorNames = { "Commando", "Huntress", "Engi" };

        public static GameObject PlayerMasterPrefab { get; private set; }
        public static SceneDef FirstStage { get; private set; }
        public static readonly List<SceneDef> StageScenes = new List<SceneDef>();
        public static readonly List<GameObject> BodyPrefabs = new List<GameObject>();
        public static readonly List<GameObject> MasterPrefabs = new List<GameObject>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        public static readonly List<ItemDef> ItemDefs = new List<ItemDef>();
        public static readonly List<EquipmentDef> EquipmentDefs = new List<EquipmentDef>();
        public static readonly List<GameObject> RunPrefabs = new List<GameObject>();
        public static InteractableSpawnCard ChestCard { get; private set; }
        public static InteractableSpawnCard BarrelCard { get; private set; }
        public static CharacterSpawnCard MonsterCard { get; private set; }

        // Where the stage's interactables stand, in the order the scene director fills them.
        public static readonly Vector3[] InteractableSpots = {
            new Vector3(20f, 0f, 10f), new Vector3(-25f, 0f, 18f), new Vector3(12f, 0f, -30f),
            new Vector3(-15f, 0f, -20f), new Vector3(35f, 0f, -8f), new Vector3(-40f, 0f, -35f),
        };
        public static readonly Vector3 PlayerSpawnPosition = new Vector3(0f, 0f, 0f);
        public static readonly Vector3 TeleporterPosition = new Vector3(50f, 0f, 50f);
        public const float GridHalfSize = 80f, GridSpacing = 4f;

        static T Asset<T>(string name) where T : ScriptableObject {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        static GameObject Prefab(string name) {
            return Engine.NewPrefab(name);
        }

        static void MakeContent() {
            MakeItems();
            for (int i = 0; i < SurvivorNames.Length; i++) MakeSurvivor(SurvivorNames[i], i);
            MakeMonster("Lemurian");
            PlayerMasterPrefab = MakePlayerMaster();
            MakeInteractableCards();
            MakeStages();
            MakeRunPrefab();
            MakeGameEndings();
            MakeAllyCard();
        }

        static void MakeGameEndings() {
            RoR2Content.GameEndings.StandardLoss = Ending("StandardLoss", "GAME_RESULT_LOST", false);
            RoR2Content.GameEndings.MainEnding = Ending("MainEnding", "GAME_RESULT_WON", true);
            RoR2Content.GameEndings.ObliterationEnding = Ending("ObliterationEnding", "GAME_RESULT_OBLITERATED", false);
        }

        static GameEndingDef Ending(string name, string token, bool win) {
            GameEndingDef def = Asset<GameEndingDef>(name);
            def.cachedName = name;
            def.endingTextToken = token;
            def.isWin = win;
            return def;
        }

        static void MakeItems() {
            ItemDefs.Add(Item("Syringe", ItemTier.Tier1, ItemTag.Damage));
            ItemDefs.Add(Item("Hoof", ItemTier.Tier1, ItemTag.Utility));
            ItemDefs.Add(Item("Crowbar", ItemTier.Tier1, ItemTag.Damage));
            ItemDefs.Add(Item("Feather", ItemTier.Tier2, ItemTag.Utility));
            ItemDefs.Add(Item("Missile", ItemTier.Tier2, ItemTag.Damage));
            ItemDefs.Add(Item("Behemoth", ItemTier.Tier3, ItemTag.Damage));
            ItemDefs.Add(Item("Knurl", ItemTier.Boss, ItemTag.Healing));
            ItemDefs.Add(Item("ShieldOnly", ItemTier.Lunar));
            EquipmentDefs.Add(Equipment("Blackhole", false));
            EquipmentDefs.Add(Equipment("CommandMissile", false));
            EquipmentDefs.Add(Equipment("Meteor", true));
        }

        static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags) {
            ItemDef def = Asset<ItemDef>(name);
            def.tier = tier;
            def.tags = tags;
            string token = "ITEM_" + name.ToUpperInvariant();
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            Language.english.SetStringByToken(def.nameToken, name);
            Language.english.SetStringByToken(def.pickupToken, name + " (stand-in item).");
            Language.english.SetStringByToken(def.descriptionToken, name + ": a stand-in item with no effect of its own.");
            return def;
        }

        static EquipmentDef Equipment(string name, bool lunar) {
            EquipmentDef def = Asset<EquipmentDef>(name);
            def.isLunar = lunar;
            string token = "EQUIPMENT_" + name.ToUpperInvariant();
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            Language.english.SetStringByToken(def.nameToken, name);
            Language.english.SetStringByToken(def.pickupToken, name + " (stand-in equipment).");
            Language.english.SetStringByToken(def.descriptionToken, name + ": a stand-in equipment with no effect of its own.");
            return def;
        }

        static GameObject MakeBody(string name, TeamIndex team, float health, float speed) {
            // Every body, survivor or monster, comes out the same here: base damage 12, a human
            // hull, four generic skills with cooldowns of 0, 3, 6 and 9 seconds, and a
            // ModelLocator with no model. In Risk of Rain 2, each body carries its own skills,
            // stats and model.
            GameObject body = Prefab(name + "Body");
            body.AddComponent<NetworkIdentity>();
            CharacterBody cb = body.AddComponent<CharacterBody>();
            cb.baseNameToken = name.ToUpperInvariant() + "_BODY_NAME";
            cb.baseMaxHealth = health;
            cb.baseMoveSpeed = speed;
            cb.baseDamage = 12f;
            cb.hullClassification = HullClassification.Human;
            Language.english.SetStringByToken(cb.baseNameToken, name);
            body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterMotor>();
            body.AddComponent<CharacterDirection>();
            body.AddComponent<TeamComponent>().teamIndex = team;
            body.AddComponent<Interactor>();
            body.AddComponent<ModelLocator>();
            SkillLocator skills = body.AddComponent<SkillLocator>();
            skills.primary = Skill(body, name, "Primary", 0f);
            skills.secondary = Skill(body, name, "Secondary", 3f);
            skills.utility = Skill(body, name, "Utility", 6f);
            skills.special = Skill(body, name, "Special", 9f);
            CapsuleCollider collider = body.AddComponent<CapsuleCollider>();
            collider.radius = 0.5f;
            collider.height = 2f;
            collider.center = new Vector3(0f, 1f, 0f);
            return body;
        }

        static GenericSkill Skill(GameObject body, string owner, string slot, float cooldown) {
            GenericSkill skill = body.AddComponent<GenericSkill>();
            SkillDef def = Asset<SkillDef>(owner + slot);
            def.skillName = owner + slot;
            def.skillNameToken = owner.ToUpperInvariant() + "_" + slot.ToUpperInvariant() + "_NAME";
            def.skillDescriptionToken = owner.ToUpperInvariant() + "_" + slot.ToUpperInvariant() + "_DESCRIPTION";
            def.baseRechargeInterval = cooldown;
            Language.english.SetStringByToken(def.skillNameToken, owner + " " + slot);
            skill.skillName = slot;
            skill.SetBaseSkill(def);
            return skill;
        }

        static GameObject MakeAiMaster(string name, GameObject bodyPrefab, TeamIndex team, string suffix = "MonsterMaster") {
            GameObject master = Prefab(name + suffix);
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<Inventory>();
            CharacterMaster cm = master.AddComponent<CharacterMaster>();
            cm.bodyPrefab = bodyPrefab;
            cm.teamIndex = team;
            master.AddComponent<BaseAI>();
            AISkillDriver shoot = master.AddComponent<AISkillDriver>();
            shoot.customName = "Shoot";
            shoot.skillSlot = SkillSlot.Primary;
            shoot.maxDistance = 40f;
            shoot.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            shoot.movementType = AISkillDriver.MovementType.StrafeMovetarget;
            shoot.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            AISkillDriver chase = master.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.skillSlot = SkillSlot.None;
            chase.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            MasterPrefabs.Add(master);
            return master;
        }

        static void MakeSurvivor(string name, int order) {
            GameObject body = MakeBody(name, TeamIndex.Player, 110f, 7f);
            BodyPrefabs.Add(body);
            MakeAiMaster(name, body, TeamIndex.Player);
            SurvivorDef def = Asset<SurvivorDef>(name);
            def.cachedName = name;
            def.bodyPrefab = body;
            def.displayPrefab = body;
            def.displayNameToken = name.ToUpperInvariant() + "_BODY_NAME";
            def.descriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            def.desiredSortPosition = order;
            Language.english.SetStringByToken(def.descriptionToken, name + ", a stand-in survivor.");
            SurvivorDefs.Add(def);
        }

        static void MakeMonster(string name) {
            GameObject body = MakeBody(name, TeamIndex.Monster, 80f, 6f);
            body.AddComponent<DeathRewards>().goldReward = 10;
            BodyPrefabs.Add(body);
            GameObject master = MakeAiMaster(name, body, TeamIndex.Monster, "Master");
            MonsterCard = Asset<CharacterSpawnCard>("csc" + name);
            MonsterCard.prefab = master;
            MonsterCard.directorCreditCost = 10;
        }

        static GameObject MakePlayerMaster() {
            GameObject master = Prefab("CommandoMaster");
            master.AddComponent<NetworkIdentity>();
            master.AddComponent<Inventory>();
            CharacterMaster cm = master.AddComponent<CharacterMaster>();
            cm.teamIndex = TeamIndex.Player;
            master.AddComponent<PlayerCharacterMasterController>();
            master.AddComponent<RoR2.Stats.PlayerStatsComponent>();
            MasterPrefabs.Add(master);
            return master;
        }

        static GameObject Interactable(string name, float colliderRadius) {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            go.layer = LayerIndex.interactable.intVal;
            go.AddComponent<EntityLocator>().entity = go;
            SphereCollider c = go.AddComponent<SphereCollider>();
            c.radius = colliderRadius;
            c.center = new Vector3(0f, colliderRadius, 0f);
            return go;
        }

        static void MakeInteractableCards() {
            GameObject chest = Interactable("Chest1", 1.2f);
            PurchaseInteraction pi = chest.AddComponent<PurchaseInteraction>();
            pi.displayNameToken = "CHEST1_NAME";
            pi.contextToken = "CHEST1_CONTEXT";
            pi.costType = CostTypeIndex.Money;
            pi.cost = 25;
            chest.AddComponent<ChestBehavior>();
            Language.english.SetStringByToken("CHEST1_NAME", "Chest");
            Language.english.SetStringByToken("CHEST1_CONTEXT", "Open chest");
            ChestCard = Asset<InteractableSpawnCard>("iscChest1");
            ChestCard.prefab = chest;
            ChestCard.directorCreditCost = 15;
            ChestCard.maxSpawnsPerStage = 3;

            GameObject barrel = Interactable("Barrel1", 0.8f);
            barrel.AddComponent<BarrelInteraction>();
            Language.english.SetStringByToken("BARREL1_NAME", "Barrel");
            Language.english.SetStringByToken("BARREL1_CONTEXT", "Open barrel");
            BarrelCard = Asset<InteractableSpawnCard>("iscBarrel1");
            BarrelCard.prefab = barrel;
            BarrelCard.directorCreditCost = 1;
            BarrelCard.maxSpawnsPerStage = 1;
        }

        static void MakeStages() {
            // Distant Roost (blackbeach) is a first stage in Risk of Rain 2, but here it is stage
            // 2. The two stages list only each other as destinations, so a run alternates between
            // them.
            SceneDef first = Asset<SceneDef>("golemplains");
            SceneDef second = Asset<SceneDef>("blackbeach");
            first.cachedName = "golemplains";
            first.nameToken = "MAP_GOLEMPLAINS_TITLE";
            first.stageOrder = 1;
            second.cachedName = "blackbeach";
            second.nameToken = "MAP_BLACKBEACH_TITLE";
            second.stageOrder = 2;
            first.destinations = new[] { second };
            second.destinations = new[] { first };
            Language.english.SetStringByToken(first.nameToken, "Titanic Plains");
            Language.english.SetStringByToken(second.nameToken, "Distant Roost");
            StageScenes.Add(first);
            StageScenes.Add(second);
            FirstStage = first;
        }

        static void MakeRunPrefab() {
            GameObject run = Prefab("ClassicRun");
            run.AddComponent<NetworkIdentity>();
            Run r = run.AddComponent<Run>();
            r.nameToken = "GAMEMODE_CLASSIC_RUN_NAME";
            r.userPickable = true;
            r.startingScenes = new[] { FirstStage };
            Language.english.SetStringByToken(r.nameToken, "Classic");
            Language.english.SetStringByToken("OBJECTIVE_FIND_TELEPORTER", "Find and activate the <style=cDeath>Teleporter <sprite name=\"TP\" tint=1></style>");
            Language.english.SetStringByToken("OBJECTIVE_FINISH_TELEPORTER", "Enter the <style=cDeath>Teleporter <sprite name=\"TP\" tint=1></style>");
            Language.english.SetStringByToken("OBJECTIVE_CHARGE_TELEPORTER", "Charge the teleporter ({0}%)");
            Language.english.SetStringByToken("OBJECTIVE_CHARGE_TELEPORTER_OOB", "Enter the teleporter zone! ({0}%)");
            Language.english.SetStringByToken("GAMEMODE_CLASSIC_RUN_NAME", "Classic");
            GameObject ui = Prefab("ClassicRunInfoHudPanel");
            ui.AddComponent<RectTransform>();
            ui.AddComponent<RoR2.UI.ObjectivePanelController>();
            r.uiPrefab = ui;
            ClassicRunPrefab = run;
            RunPrefabs.Add(run);
            Engine.SetAsset(ClassicRunKey, run);
        }

        // The HUD's stock ally card: the portrait, then the name over the health bar.
        static void MakeAllyCard() {
            GameObject card = Engine.NewPrefab("AllyCard", typeof(RectTransform), typeof(Image), typeof(HorizontalLayoutGroup), typeof(AllyCardController));
            GameObject portrait = Engine.NewPrefab("Portrait", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter));
            GameObject bars = Engine.NewPrefab("Bars", typeof(RectTransform), typeof(VerticalLayoutGroup));
            GameObject label = Engine.NewPrefab("NameLabel", typeof(RectTransform), typeof(HGTextMeshProUGUI));
            GameObject health = Engine.NewPrefab("HealthBar", typeof(RectTransform), typeof(HealthBar));
            portrait.transform.SetParent(card.transform, false);
            bars.transform.SetParent(card.transform, false);
            label.transform.SetParent(bars.transform, false);
            health.transform.SetParent(bars.transform, false);
            AllyCardController controller = card.GetComponent<AllyCardController>();
            controller.portraitIconImage = portrait.GetComponent<RawImage>();
            controller.nameLabel = label.GetComponent<HGTextMeshProUGUI>();
            controller.healthBar = health.GetComponent<HealthBar>();
            Engine.SetAsset("RoR2/Base/UI/AllyCard.prefab", card);
        }

        static void FillCatalogues() {
            // Buffs come only from loaded content packs, since the game here defines none of its
            // own. Each catalogue gets this game's list first, then each pack's entries in pack
            // order.
            List<ItemDef> items = new List<ItemDef>(ItemDefs);
            List<EquipmentDef> equipment = new List<EquipmentDef>(EquipmentDefs);
            List<GameObject> bodies = new List<GameObject>(BodyPrefabs);
            List<GameObject> masters = new List<GameObject>(MasterPrefabs);
            List<SurvivorDef> survivors = new List<SurvivorDef>(SurvivorDefs);
            List<SceneDef> scenes = new List<SceneDef>(StageScenes);
            List<Run> runs = new List<Run>();
            List<BuffDef> buffs = new List<BuffDef>();
            foreach (GameObject r in RunPrefabs) runs.Add(r.GetComponent<Run>());
            foreach (ContentPack pack in LoadedPacks) {
                buffs.AddRange(pack.buffDefs);
                items.AddRange(pack.itemDefs);
                equipment.AddRange(pack.equipmentDefs);
                bodies.AddRange(pack.bodyPrefabs);
                masters.AddRange(pack.masterPrefabs);
                survivors.AddRange(pack.survivorDefs);
                scenes.AddRange(pack.sceneDefs);
                foreach (GameObject g in pack.gameModePrefabs) if (g && g.GetComponent<Run>()) runs.Add(g.GetComponent<Run>());
            }
            ItemCatalog.SetItemDefs(items.ToArray());
            EquipmentCatalog.SetEquipmentDefs(equipment.ToArray());
            BodyCatalog.SetBodyPrefabs(bodies.ToArray());
            MasterCatalog.SetEntries(masters.ToArray());
            SurvivorCatalog.SetSurvivorDefs(survivors.ToArray());
            SceneCatalog.SetSceneDefs(scenes.ToArray());
            GameModeCatalog.SetGameModes(runs);
            BuffCatalog.SetBuffDefs(buffs.ToArray());
        }

        // One instance of a stage: the ground nodes, the spawn point, the teleporter and the
        // directors, which place the chests and the barrel.
        static GameObject BuildStage(SceneDef scene) {
            // Each stage is built in code as one GameObject tree rather than loaded from a scene
            // as in Risk of Rain 2. Both stages share the same layout, spawn point, teleporter
            // spot and director cards, and differ only in name.
            GameObject root = new GameObject("Stage (" + scene.cachedName + ")");
            root.AddComponent<NetworkIdentity>();
            SceneInfo info = root.AddComponent<SceneInfo>();
            info.sceneDef = scene;
            info.groundNodes = GroundGrid(scene.cachedName);
            // The air graph is the very same flat grid object as the ground graph, whereas the
            // game's stages have separate ground and air graphs.
            info.airNodes = info.groundNodes;
            ClassicStageInfo stageInfo = root.AddComponent<ClassicStageInfo>();
            stageInfo.interactableCategories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            // There is one chest card and one barrel card, in two categories of equal weight, and
            // a single Lemurian card for monsters, where the game's stages offer many
            // interactables and monsters.
            int chests = stageInfo.interactableCategories.AddCategory("Chests", 1f);
            stageInfo.interactableCategories.AddCard(chests, new DirectorCard { spawnCard = ChestCard, selectionWeight = 10 });
            int barrels = stageInfo.interactableCategories.AddCategory("Barrels", 1f);
            stageInfo.interactableCategories.AddCard(barrels, new DirectorCard { spawnCard = BarrelCard, selectionWeight = 10 });
            stageInfo.monsterCategories = ScriptableObject.CreateInstance<DirectorCardCategorySelection>();
            int monsters = stageInfo.monsterCategories.AddCategory("Basic Monsters", 1f);
            stageInfo.monsterCategories.AddCard(monsters, new DirectorCard { spawnCard = MonsterCard, selectionWeight = 1 });

            GameObject spawn = new GameObject("SpawnPoint");
            spawn.transform.SetParent(root.transform, false);
            spawn.transform.position = PlayerSpawnPosition;
            spawn.AddComponent<SpawnPoint>();

            GameObject tp = new GameObject("Teleporter1");
            tp.transform.SetParent(root.transform, false);
            tp.transform.position = TeleporterPosition;
            tp.layer = LayerIndex.interactable.intVal;
            tp.AddComponent<NetworkIdentity>();
            tp.AddComponent<EntityLocator>().entity = tp;
            SphereCollider tc = tp.AddComponent<SphereCollider>();
            tc.radius = 3f;
            tc.center = new Vector3(0f, 1f, 0f);
            HoldoutZoneController zone = tp.AddComponent<HoldoutZoneController>();
            zone.baseRadius = 60f;
            zone.baseChargeDuration = 90f;
            tp.AddComponent<SceneExitController>();
            tp.AddComponent<TeleporterInteraction>();

            GameObject director = new GameObject("Director");
            director.transform.SetParent(root.transform, false);
            director.AddComponent<SceneDirector>();
            director.AddComponent<CombatDirector>();

            root.AddComponent<Stage>().sceneDef = scene;
            return root;
        }

        static NodeGraph GroundGrid(string name) {
            // The ground graph is a flat square grid at height 0, from -80 to 80 on both axes
            // every 4 units: 41 by 41 = 1681 nodes. The game instead bakes each stage's graph from
            // its terrain.
            NodeGraph graph = ScriptableObject.CreateInstance<NodeGraph>();
            graph.name = name + "GroundNodeGraph";
            List<Vector3> points = new List<Vector3>();
            for (float x = -GridHalfSize; x <= GridHalfSize + 0.01f; x += GridSpacing)
                for (float z = -GridHalfSize; z <= GridHalfSize + 0.01f; z += GridSpacing)
                    points.Add(new Vector3(x, 0f, z));
            graph.SetNodes(points.ToArray(), GridSpacing * 1.5f);
            return graph;
        }
    }
}
