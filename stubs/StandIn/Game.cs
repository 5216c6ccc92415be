// Stand-in for Risk of Rain 2 (RoR2): the game's boot, loading, run and stage flow, and its console commands.
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn {
    public static partial class Game {
        public static bool Booted { get; private set; }
        public static bool Loaded { get; private set; }
        public static GameObject ClassicRunPrefab { get; private set; }
        public static GameObject SelectedRunPrefab { get; private set; }
        public static RunReport LastRunReport { get; private set; }
        public static LocalUser LocalUser { get; private set; }
        public static NetworkUser LocalNetworkUser { get; private set; }
        public static GameObject StageRoot { get; private set; }
        public static readonly List<ContentPack> LoadedPacks = new List<ContentPack>();
        // The seed of the runs started from now on (as the game's pre-game seed); null: the clock's.
        public static ulong? RunSeed { get; set; }

        static GameObject appObject;
        static readonly Dictionary<Run, bool> started = new Dictionary<Run, bool>();

        public static void Boot() {
            if (Booted) return;
            Booted = true;
            MakeContent();
            RoR2.Console c = RoR2.Console.instance;
            appObject = new GameObject("RoR2Application");
            UnityEngine.Object.DontDestroyOnLoad(appObject);
            appObject.AddComponent<RoR2Application>();
            appObject.AddComponent<PauseManager>();
            LocalUser = LocalUserManager.AddUser(new UserProfile());
            Engine.LoadScene("title", BuildTitleMenu);
        }

        // The loading that the game does once the plug-ins are in: the content-pack providers, the
        // catalogues and the rules. Runs on the first frame (RoR2Application.Start), or when called.
        public static void FinishLoading() {
            if (Loaded) return;
            if (!Booted) Boot();
            Loaded = true;
            List<IContentPackProvider> providers = ContentManager.CollectProviders();
            foreach (IContentPackProvider provider in providers) {
                ContentPack output = new ContentPack();
                try {
                    RunToEnd(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                    RunToEnd(provider.GenerateContentPackAsync(new GetContentPackAsyncArgs { output = output }));
                    RunToEnd(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                    LoadedPacks.Add(output);
                } catch (Exception e) {
                    Debug.LogError("Content pack provider '" + provider.identifier + "' failed: " + e);
                }
            }
            FillCatalogues();
            RuleCatalog.Init();
            RoR2Application.loadFinished = true;
            RoR2Application.InvokeOnLoad();
        }

        // Runs a coroutine (nested enumerators too) to its end, without frames.
        public static void RunToEnd(IEnumerator routine) {
            if (routine == null) return;
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(routine);
            int guard = 0;
            while (stack.Count > 0 && guard++ < 1000000) {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) stack.Push(nested);
            }
        }

        // The game's modes, followed by the choices already on the picker that are not among them.
        public static CarouselController.Choice[] StockGameModeChoices(CarouselController.Choice[] present = null) {
            List<CarouselController.Choice> choices = new List<CarouselController.Choice> {
                new CarouselController.Choice { suboptionDisplayToken = "GAMEMODE_CLASSIC_RUN_NAME", convarValue = "ClassicRun" },
            };
            foreach (CarouselController.Choice c in present ?? new CarouselController.Choice[0])
                if (!choices.Exists(s => s.convarValue == c.convarValue)) choices.Add(c);
            return choices.ToArray();
        }

        // ---------- the title menu ----------

        public static MainMenuController MainMenu { get; private set; }

        static void BuildTitleMenu() {
            GameObject root = new GameObject("MainMenu");
            MainMenuController controller = root.AddComponent<MainMenuController>();
            MainMenu = controller;
            TitleMenuController title = Screen<TitleMenuController>(root, "TitleMenu").GetComponent<TitleMenuController>();
            title.mainMenuController = controller;
            controller.titleMenuScreen = title.gameObject.AddComponent<BaseMainMenuScreen>();

            GameObject extra = Screen<BaseMainMenuScreen>(root, "ExtraGameModeMenu");
            controller.extraGameModeMenuScreen = extra.GetComponent<BaseMainMenuScreen>();
            Transform juice = Child(Child(Child(extra.transform, "Main Panel"), "GenericMenuButtonPanel"), "JuicePanel");
            MenuButton(juice, "GenericMenuButton (Eclipse)", "TITLE_ECLIPSE", "transition_command \"gamemode EclipseRun; host 0;\"");
            MenuButton(juice, "GenericMenuButton (Back)", "PAUSE_BACK", "");
            extra.SetActive(false);

            GameObject multi = Screen<MultiplayerMenuController>(root, "MultiplayerMenu");
            MultiplayerMenuController mm = multi.GetComponent<MultiplayerMenuController>();
            mm.gameModePicker = Child(multi.transform, "GameModePicker").gameObject.AddComponent<CarouselController>();
            controller.multiplayerMenuScreen = mm;
            multi.SetActive(false);

            GameObject local = Screen<LocalMultiplayerMenuController>(root, "LocalMultiplayerMenu");
            LocalMultiplayerMenuController lm = local.GetComponent<LocalMultiplayerMenuController>();
            lm.gameModePicker = Child(local.transform, "GameModePicker").gameObject.AddComponent<CarouselController>();
            controller.localMultiplayerMenuScreen = lm;
            local.SetActive(false);

            GameObject titleButtons = Child(title.transform, "Buttons").gameObject;
            MenuButton(titleButtons.transform, "GenericMenuButton (Singleplayer)", "TITLE_SINGLEPLAYER", "transition_command \"gamemode ClassicRun; host 0;\"");
            MenuButton(titleButtons.transform, "GenericMenuButton (Extra Game Mode)", "TITLE_EXTRAGAMEMODE", null).onClick.AddListener(title.OnExtraGameModeButtonPressed);
            controller.currentMenuScreen = controller.titleMenuScreen;
        }

        static GameObject Screen<T>(GameObject root, string name) where T : Component {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<RectTransform>();
            go.AddComponent<T>();
            return go;
        }

        static Transform Child(Transform parent, string name) {
            Transform found = parent.Find(name);
            if (found) return found;
            GameObject go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go.transform;
        }

        static HGButton MenuButton(Transform parent, string name, string token, string command) {
            GameObject go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            HGButton button = go.AddComponent<HGButton>();
            go.AddComponent<LanguageTextMeshController>().token = token;
            if (!string.IsNullOrEmpty(command)) {
                ConsoleFunctions functions = go.AddComponent<ConsoleFunctions>();
                button.onClick.AddListener(() => functions.SubmitCmd(command));
            }
            return button;
        }

        // ---------- the run ----------

        [ConCommand(commandName = "transition_command", flags = ConVarFlags.None, helpText = "Runs the given console command (after the screen transition).")]
        static void CCTransitionCommand(ConCommandArgs args) {
            if (args.Count < 1) throw new ConCommandException("Usage: transition_command \"commands\"");
            // No screen transition plays here: the quoted commands go straight to the console. For
            // example, "gamemode ClassicRun; host 0;" from the title buttons is submitted as soon
            // as the button is clicked.
            RoR2.Console.instance.SubmitCmd(args.sender, args.GetArgString(0), false);
        }

        [ConCommand(commandName = "gamemode", flags = ConVarFlags.None, helpText = "Picks the game mode (the run prefab) of the next run.")]
        static void CCGameMode(ConCommandArgs args) {
            if (args.Count < 1) {
                Debug.Log("gamemode = " + (SelectedRunPrefab ? SelectedRunPrefab.name : "ClassicRun"));
                return;
            }
            if (!Loaded) FinishLoading();
            string name = args.GetArgString(0);
            Run prefab = GameModeCatalog.FindGameModePrefabComponent(name);
            if (!prefab) throw new ConCommandException("No game mode named \"" + name + "\".");
            SelectedRunPrefab = prefab.gameObject;
            PreGameController pre = PreGameController.instance;
            if (pre) pre.gameModeIndex = prefab.gameModeIndex;
        }

        [ConCommand(commandName = "host", flags = ConVarFlags.None, helpText = "host 0: hosts a game of the chosen game mode (single player).")]
        static void CCHost(ConCommandArgs args) {
            if (!Loaded) FinishLoading();
            if (Run.instance) throw new ConCommandException("A run is already going on.");
            NetworkServer.active = true;
            StartRun(SelectedRunPrefab ? SelectedRunPrefab : ClassicRunPrefab);
        }

        [ConCommand(commandName = "quit", flags = ConVarFlags.None, helpText = "Closes the game.")]
        static void CCQuit(ConCommandArgs args) {
            Application.Quit();
        }

        [ConCommand(commandName = "run_end", flags = ConVarFlags.None, helpText = "Ends the current run (back to the menu).")]
        static void CCRunEnd(ConCommandArgs args) {
            EndRun();
        }

        [ConCommand(commandName = "next_stage", flags = ConVarFlags.None, helpText = "next_stage [scene]: the run goes on to the next stage.")]
        static void CCNextStage(ConCommandArgs args) {
            Run run = Run.instance;
            if (!run) throw new ConCommandException("No run.");
            SceneDef scene = args.Count > 0 ? SceneCatalog.FindSceneDef(args.GetArgString(0)) : null;
            if (!scene) { run.PickNextStageSceneFromCurrentSceneDestinations(); scene = run.nextStageScene; }
            run.AdvanceStage(scene);
        }

        public static Run StartRun(GameObject runPrefab) {
            if (!runPrefab) throw new ConCommandException("No run prefab.");
            GameObject pregame = new GameObject("PreGameController");
            PreGameController pre = pregame.AddComponent<PreGameController>();
            Run prefabRun = runPrefab.GetComponent<Run>();
            pre.gameModeIndex = prefabRun ? prefabRun.gameModeIndex : GameModeIndex.Invalid;
            ulong seed = RunSeed ?? (ulong)DateTime.UtcNow.Ticks;

            RuleChoiceMask include = new RuleChoiceMask();
            RuleChoiceMask exclude = new RuleChoiceMask();
            if (prefabRun) prefabRun.OverrideRuleChoices(include, exclude, seed);
            pre.readOnlyRuleBook.SetToDefaults();
            pre.readOnlyRuleBook.ApplyMasks(include, exclude);

            GameObject instance = UnityEngine.Object.Instantiate(runPrefab);
            instance.name = runPrefab.name;
            instance.SetActive(true);
            UnityEngine.Object.DontDestroyOnLoad(instance);
            Run run = instance.GetComponent<Run>();
            if (run) {
                run.ruleBook.Copy(pre.readOnlyRuleBook);
                run.selectedDifficulty = run.ruleBook.FindDifficulty();
                run.seed = seed;
                run.runRNG = new Xoroshiro128Plus(seed);
                run.nextStageRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
                run.stageRngGenerator = new Xoroshiro128Plus(run.runRNG.nextUlong);
                run.treasureRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
                run.spawnRng = new Xoroshiro128Plus(run.runRNG.nextUlong);
                FillDropLists(run);
            }
            NetworkServer.Spawn(instance);
            UnityEngine.Object.Destroy(pregame);
            return run;
        }

        // Run.Start: once per run; true the first time.
        internal static bool RunStarting(Run run) {
            if (started.ContainsKey(run)) return false;
            started[run] = true;
            MakeLocalPlayer(run);
            PlatformActivityManager.OnRunStart(run);
            return true;
        }

        internal static void BeginFirstStage(Run run) {
            SceneDef first = run.startingScenes != null && run.startingScenes.Length > 0 ? run.startingScenes[0] : null;
            if (!first && run.startingSceneGroup && run.startingSceneGroup.sceneEntries.Length > 0) first = run.startingSceneGroup.sceneEntries[0];
            if (!first) first = FirstStage;
            LoadStage(run, first);
        }

        static void MakeLocalPlayer(Run run) {
            GameObject userObject = new GameObject("NetworkUser");
            userObject.AddComponent<NetworkIdentity>();
            UnityEngine.Object.DontDestroyOnLoad(userObject);
            NetworkUser user = userObject.AddComponent<NetworkUser>();
            userObject.AddComponent<NetworkLoadout>();
            user.networkLoadout = userObject.GetComponent<NetworkLoadout>();
            user.SetLocalUser(LocalUser);
            user.userName = LocalUser.userProfile.name;
            LocalNetworkUser = user;
            NetworkServer.Spawn(userObject);

            GameObject masterObject = UnityEngine.Object.Instantiate(PlayerMasterPrefab);
            masterObject.name = "PlayerMaster";
            masterObject.SetActive(true);
            UnityEngine.Object.DontDestroyOnLoad(masterObject);
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            SurvivorDef survivor = SurvivorCatalog.defaultSurvivor;
            if (survivor) master.bodyPrefab = survivor.bodyPrefab;
            PlayerCharacterMasterController pcmc = masterObject.GetComponent<PlayerCharacterMasterController>();
            pcmc.networkUser = user;
            user.masterObject = masterObject;
            NetworkServer.Spawn(masterObject);
            run.userMasters.Add(master);
            MakeCameraAndHud();
        }

        public static CameraRigController CameraRig { get; private set; }
        public static HUD Hud { get; private set; }

        // The local user's camera rig (with its scene camera) and HUD, kept across stages.
        static void MakeCameraAndHud() {
            GameObject rigObject = new GameObject("CameraRig");
            UnityEngine.Object.DontDestroyOnLoad(rigObject);
            GameObject camObject = new GameObject("Scene Camera");
            camObject.tag = "MainCamera";
            camObject.transform.SetParent(rigObject.transform, false);
            Camera cam = camObject.AddComponent<Camera>();
            CameraRigController rig = rigObject.AddComponent<CameraRigController>();
            rig.sceneCam = cam;
            rig.localUserViewer = LocalUser;
            LocalUser.cameraRigController = rig;
            CameraRig = rig;

            GameObject hudObject = new GameObject("HUDSimple(Clone)");
            UnityEngine.Object.DontDestroyOnLoad(hudObject);
            hudObject.AddComponent<RectTransform>();
            Canvas canvas = hudObject.AddComponent<Canvas>();
            HUD hud = hudObject.AddComponent<HUD>();
            hud.canvas = canvas;
            hud.localUserViewer = LocalUser;
            hud.cameraRigController = rig;
            Hud = hud;
        }

        public static void EndRun() {
            Run run = Run.instance;
            if (run) {
                started.Remove(run);
                UnityEngine.Object.Destroy(run.gameObject);
                foreach (CharacterMaster m in run.userMasters) if (m) UnityEngine.Object.Destroy(m.gameObject);
            }
            if (GameOverController.instance) UnityEngine.Object.Destroy(GameOverController.instance.gameObject);
            if (CameraRig) UnityEngine.Object.Destroy(CameraRig.gameObject);
            if (Hud) UnityEngine.Object.Destroy(Hud.gameObject);
            if (LocalUser != null) LocalUser.cameraRigController = null;
            if (LocalNetworkUser) UnityEngine.Object.Destroy(LocalNetworkUser.gameObject);
            LocalNetworkUser = null;
            // The session ends: the masters kept across stages (the AI allies) go with it.
            foreach (CharacterMaster kept in UnityEngine.Object.FindObjectsOfType<CharacterMaster>())
                if (kept && kept.GetComponent<SetDontDestroyOnLoad>()) UnityEngine.Object.Destroy(kept.gameObject);
            UnloadStage();
            Engine.LoadScene("title", BuildTitleMenu);
        }

        internal static void GameOver(Run run, RunReport report) {
            LastRunReport = report;
            GameObject go = new GameObject("GameOverController");
            UnityEngine.Object.DontDestroyOnLoad(go);
            GameOverController controller = go.AddComponent<GameOverController>();
            controller.runReport = report;
            // The report is only written to the log here; nothing is shown on screen, whereas the
            // game shows it on its end-of-run report panel.
            Debug.Log("Game over: " + (report.gameEnding ? report.gameEnding.cachedName : "no ending") + " after "
                + report.stageClearCount + " stage(s), " + report.runStopwatch.ToString("0") + " s.");
            // The end screen's scoreboard: each player's stat sheet.
            foreach (RunReport.PlayerInfo player in report.players) {
                if (player.statSheet == null) continue;
                var text = new System.Text.StringBuilder("  " + player.name + ":");
                foreach (var stat in player.statSheet.values) text.Append(' ').Append(stat.Key.name).Append('=').Append(stat.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                Debug.Log(text.ToString());
            }
        }

        static void FillDropLists(Run run) {
            run.availableTier1DropList.Clear();
            run.availableTier2DropList.Clear();
            run.availableTier3DropList.Clear();
            run.availableBossDropList.Clear();
            run.availableLunarItemDropList.Clear();
            run.availableEquipmentDropList.Clear();
            run.availableLunarEquipmentDropList.Clear();
            foreach (ItemDef item in ItemCatalog.allItemDefs) {
                if (!item || item.hidden) continue;
                PickupIndex p = PickupCatalog.FindPickupIndex(item.itemIndex);
                switch (item.tier) {
                    case ItemTier.Tier1: run.availableTier1DropList.Add(p); break;
                    case ItemTier.Tier2: run.availableTier2DropList.Add(p); break;
                    case ItemTier.Tier3: run.availableTier3DropList.Add(p); break;
                    case ItemTier.Boss: run.availableBossDropList.Add(p); break;
                    case ItemTier.Lunar: run.availableLunarItemDropList.Add(p); break;
                }
            }
            foreach (EquipmentDef e in EquipmentCatalog.allEquipmentDefs) {
                if (!e || !e.canDrop) continue;
                PickupIndex p = PickupCatalog.FindPickupIndex(e.equipmentIndex);
                if (e.isLunar) run.availableLunarEquipmentDropList.Add(p);
                else if (!e.isBoss) run.availableEquipmentDropList.Add(p);
            }
        }

        // ---------- stages ----------

        public static int StageInstanceCount { get; private set; }

        static void UnloadStage() {
            StageRoot = null;
        }

        internal static void LoadStage(Run run, SceneDef scene) {
            if (!scene) scene = FirstStage;
            // BepInEx keeps its plug-ins' objects across scenes.
            foreach (BepInEx.BaseUnityPlugin plugin in UnityEngine.Object.FindObjectsOfType<BepInEx.BaseUnityPlugin>())
                UnityEngine.Object.DontDestroyOnLoad(plugin.gameObject);
            StageInstanceCount++;
            if (run) {
                run.nextStageScene = null;
                run.stageRng = new Xoroshiro128Plus(run.stageRngGenerator != null ? run.stageRngGenerator.nextUlong : 0UL);
            }
            SceneCatalog.SetMostRecent(scene);
            Engine.LoadScene(scene.cachedName, () => { StageRoot = BuildStage(scene); });
            Stage stage = StageRoot ? StageRoot.GetComponent<Stage>() : null;
            if (!stage || !NetworkServer.active) return;
            NetworkServer.Spawn(StageRoot);
            SceneDirector director = StageRoot.GetComponentInChildren<SceneDirector>();
            if (director) director.PopulateServer();
            stage.BeginServer();
        }
    }
}
