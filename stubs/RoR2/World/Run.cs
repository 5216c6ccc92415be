// Stand-in for Risk of Rain 2 (RoR2): the run, game modes, difficulty and game endings.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
    public partial class Run : NetworkBehaviour {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, RunReport> onServerGameOver;

        public string nameToken = "";
        public bool userPickable = true;
        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public SceneCollection startingSceneGroup;
        public GameObject gameOverPrefab;
        public GameObject uiPrefab;
        public SceneDef[] startingScenes = new SceneDef[0];

        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public Xoroshiro128Plus runRNG;
        public Xoroshiro128Plus nextStageRng;
        public Xoroshiro128Plus stageRngGenerator;
        public Xoroshiro128Plus stageRng;
        public Xoroshiro128Plus treasureRng;
        public Xoroshiro128Plus spawnRng;
        public int stageClearCount;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel = 1f;
        public int ambientLevelFloor = 1;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public SceneDef nextStageScene;
        public bool isRunStopwatchPaused;
        public bool spawnWithPod = true;
        public bool isGameOverServer { get; private set; }
        public float fixedTime;
        public float time;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarEquipmentDropList = new List<PickupIndex>();
        public List<CharacterMaster> userMasters = new List<CharacterMaster>();
        List<GameObject> uiInstances = new List<GameObject>();
        float runStopwatch;

        public int livingPlayerCount { get { return CountPlayers(true); } }
        public int participatingPlayerCount { get { return CountPlayers(false); } }
        public int effectiveStageClearCount { get { return stageClearCount; } }

        int CountPlayers(bool living) {
            int n = 0;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances) {
                if (!p || !p.master) continue;
                if (!living) { n++; continue; }
                CharacterBody body = p.master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) n++;
            }
            return n;
        }

        public float GetRunStopwatch() { return runStopwatch; }
        public float GetEffectiveRunStopwatch() { return runStopwatch; }

        protected virtual void Awake() {
            ruleBook = new RuleBook();
            userMasters = new List<CharacterMaster>();
            uiInstances = new List<GameObject>();
            availableTier1DropList = new List<PickupIndex>();
            availableTier2DropList = new List<PickupIndex>();
            availableTier3DropList = new List<PickupIndex>();
            availableBossDropList = new List<PickupIndex>();
            availableLunarItemDropList = new List<PickupIndex>();
            availableEquipmentDropList = new List<PickupIndex>();
            availableLunarEquipmentDropList = new List<PickupIndex>();
        }

        protected virtual void OnEnable() {
            instance = this;
        }

        protected virtual void OnDisable() {
            if (instance == this) instance = null;
        }

        protected virtual void Start() {
            if (StandIn.Game.RunStarting(this)) onRunStartGlobal?.Invoke(this);
            if (NetworkServer.active) StandIn.Game.BeginFirstStage(this);
        }

        protected virtual void FixedUpdate() {
            fixedTime += Time.fixedDeltaTime;
            if (!isRunStopwatchPaused && !isGameOverServer) runStopwatch += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        protected virtual void Update() {
            time += Time.deltaTime;
        }

        protected virtual void OnDestroy() {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        public virtual void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed) { }

        public void RecalculateDifficultyCoefficent() {
            DifficultyDef def = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = def != null ? def.scalingValue : 2f;
            float minutes = runStopwatch / 60f;
            // More players: a higher start and a faster rise.
            int players = Mathf.Max(1, participatingPlayerCount);
            float timeFactor = 0.0506f * scaling * Mathf.Pow(players, 0.2f);
            difficultyCoefficient = (1f + 0.3f * (players - 1) + timeFactor * minutes) * Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = difficultyCoefficient;
            ambientLevel = Mathf.Min(1f + (difficultyCoefficient - 1f) * 3f, 99f);
            ambientLevelFloor = Mathf.FloorToInt(ambientLevel);
        }

        public virtual void PickNextStageScene(WeightedSelection<SceneDef> choices) {
            if (choices != null && choices.Count > 0) nextStageScene = choices.Evaluate(nextStageRng != null ? nextStageRng.nextNormalizedFloat : 0f);
        }

        public void PickNextStageSceneFromCurrentSceneDestinations() {
            SceneDef current = Stage.instance ? Stage.instance.sceneDef : null;
            WeightedSelection<SceneDef> choices = new WeightedSelection<SceneDef>();
            if (current && current.destinations != null)
                foreach (SceneDef d in current.destinations) if (d) choices.AddChoice(d, 1f);
            if (choices.Count == 0)
                foreach (SceneDef d in SceneCatalog.allStageSceneDefs) choices.AddChoice(d, 1f);
            PickNextStageScene(choices);
        }

        public virtual void AdvanceStage(SceneDef nextScene) {
            if (Stage.instance) stageClearCount++;
            StandIn.Game.LoadStage(this, nextScene);
        }

        public void BeginGameOver(GameEndingDef gameEndingDef) {
            if (isGameOverServer) return;
            isGameOverServer = true;
            RunReport report = RunReport.Generate(this, gameEndingDef);
            onServerGameOver?.Invoke(this, report);
            StandIn.Game.GameOver(this, report);
        }

        /// <summary>
        /// Empty in this stub, so a new player body gets no entry animation or drop pod, unlike
        /// RoR2, where the base run spawns the body's preferred pod when spawnWithPod is set.
        /// </summary>
        public virtual void HandlePlayerFirstEntryAnimation(CharacterBody body, Vector3 spawnPosition, Quaternion spawnRotation) { }

        public virtual Vector3 FindSafeTeleportPositionSimplified(HullClassification hull, Vector3 wanted, float minDistance, float maxDistance) {
            return new Vector3(wanted.x, 0f, wanted.z);
        }

        public GameObject InstantiateUi(Transform uiRoot) {
            if (!uiPrefab) return null;
            GameObject ui = UnityEngine.Object.Instantiate(uiPrefab, uiRoot);
            uiInstances.Add(ui);
            return ui;
        }

        public void UnregisterUi(GameObject uiInstance) {
            uiInstances.Remove(uiInstance);
        }
    }

    public partial class SceneCollection : ScriptableObject {
        public SceneDef[] sceneEntries = new SceneDef[0];
    }

    public partial class WeightedSelection<T> {
        readonly List<T> values = new List<T>();
        readonly List<float> weights = new List<float>();
        public int Count { get { return values.Count; } }
        public float totalWeight { get; private set; }
        public void AddChoice(T value, float weight) { values.Add(value); weights.Add(weight); totalWeight += weight; }
        public T Evaluate(float normalizedIndex) {
            if (values.Count == 0) return default(T);
            float target = normalizedIndex * totalWeight;
            for (int i = 0; i < values.Count; i++) {
                if (target < weights[i]) return values[i];
                target -= weights[i];
            }
            return values[values.Count - 1];
        }
    }

    public partial class RunReport {
        public GameEndingDef gameEnding;
        public string gameModeName;
        public ulong seed;
        public int stageClearCount;
        public float runStopwatch;
        public readonly List<PlayerInfo> players = new List<PlayerInfo>();

        public partial class PlayerInfo {
            public CharacterMaster master;
            public string name;
            public RoR2.Stats.StatSheet statSheet;
        }

        public static RunReport Generate(Run run, GameEndingDef ending) {
            RunReport report = new RunReport { gameEnding = ending };
            if (run) {
                report.gameModeName = run.name;
                report.seed = run.seed;
                report.stageClearCount = run.stageClearCount;
                report.runStopwatch = run.GetRunStopwatch();
                foreach (CharacterMaster m in run.userMasters) {
                    if (!m) continue;
                    RoR2.Stats.PlayerStatsComponent stats = m.GetComponent<RoR2.Stats.PlayerStatsComponent>();
                    report.players.Add(new PlayerInfo { master = m, name = m.name, statSheet = stats ? stats.currentStats : null });
                }
            }
            return report;
        }
    }

    public partial class GameOverController : MonoBehaviour {
        public static GameOverController instance { get; private set; }
        public RunReport runReport;
        public float secondsUntilMenu = 5f;
        void OnEnable() { instance = this; }
        void Update() {
            secondsUntilMenu -= Time.unscaledDeltaTime;
            if (secondsUntilMenu <= 0f && Run.instance) StandIn.Game.EndRun();
        }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public partial class GameEndingDef : ScriptableObject {
        public string cachedName = "";
        public string endingTextToken = "";
        public bool isWin;
    }

    public static partial class RoR2Content {
        public static partial class GameEndings {
            public static GameEndingDef StandardLoss;
            public static GameEndingDef MainEnding;
            public static GameEndingDef ObliterationEnding;
        }
    }

    public enum GameModeIndex { Invalid = -1 }

    public static partial class GameModeCatalog {
        static readonly List<Run> prefabs = new List<Run>();
        public static int gameModeCount { get { return prefabs.Count; } }

        public static void SetGameModes(IEnumerable<Run> runs) {
            prefabs.Clear();
            foreach (Run r in runs) {
                if (!r) continue;
                r.gameModeIndex = (GameModeIndex)prefabs.Count;
                prefabs.Add(r);
            }
        }

        public static Run GetGameModePrefabComponent(GameModeIndex index) {
            int i = (int)index;
            return i >= 0 && i < prefabs.Count ? prefabs[i] : null;
        }

        public static Run FindGameModePrefabComponent(string name) {
            foreach (Run r in prefabs) if (r && r.name == name) return r;
            return null;
        }

        public static string GetGameModeName(GameModeIndex index) {
            Run r = GetGameModePrefabComponent(index);
            return r ? r.name : "";
        }
    }

    /// <summary>
    /// Only three difficulties exist in this stub, unlike RoR2, whose DifficultyIndex also has the
    /// Eclipse levels.
    /// </summary>
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }

    public partial class DifficultyDef {
        public float scalingValue;
        public string nameToken = "";
        public string descriptionToken = "";
        public Color color = Color.white;
        public bool countsAsHardMode;
        public DifficultyDef(float scalingValue, string nameToken, string descriptionToken, Color color, bool countsAsHardMode) {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static partial class DifficultyCatalog {
        static readonly DifficultyDef[] defs = {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", "DIFFICULTY_EASY_DESCRIPTION", Color.cyan, false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", "DIFFICULTY_NORMAL_DESCRIPTION", Color.yellow, false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", "DIFFICULTY_HARD_DESCRIPTION", Color.red, true),
        };
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) {
            int i = (int)index;
            return i >= 0 && i < defs.Length ? defs[i] : null;
        }
    }

    public partial class PreGameController : NetworkBehaviour {
        public static PreGameController instance { get; private set; }
        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public RuleBook readOnlyRuleBook = new RuleBook();
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}
