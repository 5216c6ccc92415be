// Stand-in for Risk of Rain 2 (RoR2): stages, scenes, spawn points and the directors.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
    public partial class Stage : NetworkBehaviour {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onServerStageComplete;
        public static event Action<Stage> onStageStartGlobal;

        public SceneDef sceneDef;
        public bool usePod;
        public float entryTime;
        public bool completed;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        void Start() {
            entryTime = Time.time;
            onStageStartGlobal?.Invoke(this);
        }

        public void BeginServer() {
            onServerStageBegin?.Invoke(this);
            if (Run.instance)
                foreach (CharacterMaster master in new List<CharacterMaster>(Run.instance.userMasters))
                    if (master) RespawnCharacter(master);
            if (sceneDef && sceneDef.suppressNpcEntry) return;
            Transform spawn = GetPlayerSpawnTransform();
            Vector3 at = spawn ? spawn.position : Vector3.zero;
            int n = 0;
            foreach (CharacterMaster ally in UnityEngine.Object.FindObjectsOfType<CharacterMaster>()) {
                if (!ally || ally.teamIndex != TeamIndex.Player || ally.GetComponent<PlayerCharacterMasterController>()) continue;
                if (ally.GetBodyObject()) continue;
                float angle = n++ * 0.9f;
                ally.Respawn(at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (3f + n * 0.5f), Quaternion.identity, false);
            }
        }

        public void CompleteServer() {
            if (completed) return;
            completed = true;
            onServerStageComplete?.Invoke(this);
        }

        /// <summary>
        /// This stub always hands back the first registered spawn point, or null when there is
        /// none; the game chooses among the stage's spawn points and nodes rather than reusing one
        /// fixed point for every player.
        /// </summary>
        public Transform GetPlayerSpawnTransform() {
            ReadOnlyCollection<SpawnPoint> points = SpawnPoint.readOnlyInstancesList;
            return points.Count > 0 ? points[0].transform : null;
        }

        public void RespawnCharacter(CharacterMaster characterMaster) {
            if (!characterMaster) return;
            Transform spawn = GetPlayerSpawnTransform();
            Vector3 pos = spawn ? spawn.position : Vector3.zero;
            Quaternion rot = spawn ? spawn.rotation : Quaternion.identity;
            characterMaster.Respawn(pos, rot, false);
        }
    }

    public partial class SpawnPoint : MonoBehaviour {
        static readonly List<SpawnPoint> instances = new List<SpawnPoint>();
        public static readonly ReadOnlyCollection<SpawnPoint> readOnlyInstancesList = instances.AsReadOnly();
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    public partial class SceneInfo : MonoBehaviour {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        public NodeGraph groundNodes;
        public NodeGraph airNodes;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public enum SceneType { Invalid = -1, Menu, Stage }
    public enum SceneIndex { Invalid = -1 }

    public partial class SceneDef : ScriptableObject {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName = "";
        public string baseSceneNameOverride = "";
        public string nameToken = "";
        public SceneType sceneType = SceneType.Stage;
        public int stageOrder = 1;
        public bool suppressNpcEntry;
        public SceneDef[] destinations = new SceneDef[0];
        public string baseSceneName { get { return string.IsNullOrEmpty(baseSceneNameOverride) ? cachedName : baseSceneNameOverride; } }
    }

    public static partial class SceneCatalog {
        static readonly List<SceneDef> defs = new List<SceneDef>();
        public static IEnumerable<SceneDef> allSceneDefs { get { return defs; } }
        public static IEnumerable<SceneDef> allStageSceneDefs {
            get { foreach (SceneDef d in defs) if (d && d.sceneType == SceneType.Stage) yield return d; }
        }
        public static SceneDef mostRecentSceneDef { get; set; }
        public static event Action<SceneDef> onMostRecentSceneDefChanged;

        public static void SetSceneDefs(SceneDef[] newDefs) {
            defs.Clear();
            foreach (SceneDef d in newDefs) {
                if (!d || defs.Contains(d)) continue;
                d.sceneDefIndex = (SceneIndex)defs.Count;
                defs.Add(d);
            }
        }

        public static void SetMostRecent(SceneDef def) {
            mostRecentSceneDef = def;
            onMostRecentSceneDefChanged?.Invoke(def);
        }

        public static SceneDef FindSceneDef(string name) {
            foreach (SceneDef d in defs) if (d && (d.cachedName == name || d.baseSceneName == name)) return d;
            return null;
        }
    }

    public partial class SceneExitController : MonoBehaviour {
        public enum ExitState { Idle, ExtractExp, TeleportOut, Finished }
        public bool useRunNextStageScene = true;
        public SceneDef destinationScene;
        public ExitState exitState;

        public void Begin() {
            if (!NetworkServer.active || exitState != ExitState.Idle) return;
            exitState = ExitState.Finished;
            Run run = Run.instance;
            if (!run) return;
            if (Stage.instance) Stage.instance.CompleteServer();
            SceneDef next = useRunNextStageScene ? run.nextStageScene : destinationScene;
            if (!next) { run.PickNextStageSceneFromCurrentSceneDestinations(); next = run.nextStageScene; }
            run.AdvanceStage(next);
        }
    }

    public partial class ClassicStageInfo : MonoBehaviour {
        public static ClassicStageInfo instance { get; private set; }
        public DirectorCardCategorySelection interactableCategories;
        public DirectorCardCategorySelection monsterCategories;
        public int sceneDirectorInteractibleCredits = 200;
        public int sceneDirectorMonsterCredits = 20;
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }

    public partial class SpawnCard : ScriptableObject {
        public GameObject prefab;
        public bool sendOverNetwork = true;
        public int directorCreditCost = 1;

        public virtual GameObject DoSpawn(Vector3 position, Quaternion rotation) {
            if (!prefab) return null;
            GameObject go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (NetworkServer.active && sendOverNetwork && go.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(go);
            return go;
        }
    }

    public partial class InteractableSpawnCard : SpawnCard {
        public int maxSpawnsPerStage = -1;
    }

    public partial class CharacterSpawnCard : SpawnCard {
        public override GameObject DoSpawn(Vector3 position, Quaternion rotation) {
            if (!prefab) return null;
            CharacterMaster master = new MasterSummon {
                masterPrefab = prefab,
                position = position,
                rotation = rotation,
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            }.Perform();
            return master ? master.gameObject : null;
        }
    }

    public partial class DirectorCard {
        public SpawnCard spawnCard;
        public int selectionWeight = 1;
        public int minimumStageCompletions;
        public int cost { get { return spawnCard ? spawnCard.directorCreditCost : 0; } }
        public bool IsAvailable() { return spawnCard && (!Run.instance || Run.instance.stageClearCount >= minimumStageCompletions); }
    }

    public partial class DirectorCardCategorySelection : ScriptableObject {
        [Serializable]
        public partial struct Category {
            public string name;
            public DirectorCard[] cards;
            public float selectionWeight;
        }

        public Category[] categories = new Category[0];

        public int AddCategory(string name, float selectionWeight) {
            Category[] grown = new Category[categories.Length + 1];
            Array.Copy(categories, grown, categories.Length);
            grown[categories.Length] = new Category { name = name, selectionWeight = selectionWeight, cards = new DirectorCard[0] };
            categories = grown;
            return categories.Length - 1;
        }

        public int AddCard(int categoryIndex, DirectorCard card) {
            Category c = categories[categoryIndex];
            DirectorCard[] grown = new DirectorCard[c.cards.Length + 1];
            Array.Copy(c.cards, grown, c.cards.Length);
            grown[c.cards.Length] = card;
            c.cards = grown;
            categories[categoryIndex] = c;
            return grown.Length - 1;
        }

        public WeightedSelection<DirectorCard> GenerateDirectorCardWeightedSelection() {
            WeightedSelection<DirectorCard> selection = new WeightedSelection<DirectorCard>();
            foreach (Category c in categories)
                foreach (DirectorCard card in c.cards)
                    if (card != null && card.IsAvailable()) selection.AddChoice(card, card.selectionWeight * c.selectionWeight);
            return selection;
        }
    }

    public partial class SceneDirector : MonoBehaviour {
        public static event Action<SceneDirector> onPrePopulateSceneServer;
        public static event Action<SceneDirector> onPostPopulateSceneServer;
        public int interactableCredit;
        public int monsterCredit;
        public Xoroshiro128Plus rng;
        public readonly List<GameObject> spawned = new List<GameObject>();

        bool populated;

        void Start() { PopulateServer(); }

        public void PopulateServer() {
            if (!NetworkServer.active || populated) return;
            populated = true;
            rng = new Xoroshiro128Plus(Run.instance && Run.instance.stageRng != null ? Run.instance.stageRng.nextUlong : 0UL);
            ClassicStageInfo info = ClassicStageInfo.instance;
            if (info) { interactableCredit = info.sceneDirectorInteractibleCredits; monsterCredit = info.sceneDirectorMonsterCredits; }
            onPrePopulateSceneServer?.Invoke(this);
            PopulateScene();
            onPostPopulateSceneServer?.Invoke(this);
        }

        /// <summary>
        /// Interactables here are placed in category and card order onto the fixed list of spots,
        /// and each card spawns up to maxSpawnsPerStage times (once if that is unset) while credit
        /// lasts. monsterCredit is loaded but never spent on monsters. The game's scene director
        /// instead draws cards by weight and places them at random nodes on the stage.
        /// </summary>
        public void PopulateScene() {
            ClassicStageInfo info = ClassicStageInfo.instance;
            if (!info || !info.interactableCategories) return;
            int spot = 0;
            foreach (DirectorCardCategorySelection.Category category in info.interactableCategories.categories) {
                foreach (DirectorCard card in category.cards) {
                    if (card == null || !card.IsAvailable()) continue;
                    InteractableSpawnCard isc = card.spawnCard as InteractableSpawnCard;
                    int count = isc && isc.maxSpawnsPerStage > 0 ? isc.maxSpawnsPerStage : 1;
                    for (int i = 0; i < count && spot < StandIn.Game.InteractableSpots.Length; i++) {
                        if (card.cost > interactableCredit) break;
                        interactableCredit -= card.cost;
                        Vector3 pos = StandIn.Game.InteractableSpots[spot++];
                        GameObject go = card.spawnCard.DoSpawn(pos, Quaternion.identity);
                        if (!go) continue;
                        if (StandIn.Game.StageRoot) go.transform.SetParent(StandIn.Game.StageRoot.transform, true);
                        spawned.Add(go);
                    }
                }
            }
        }
    }

    public partial class CombatDirector : MonoBehaviour {
        static readonly List<CombatDirector> instances = new List<CombatDirector>();
        public static readonly ReadOnlyCollection<CombatDirector> instancesList = instances.AsReadOnly();
        public GameObject currentSpawnTarget;
        public DirectorCard currentMonsterCard;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public Xoroshiro128Plus rng = new Xoroshiro128Plus(0UL);

        public float spawnInterval = 45f;
        public int maxMonsters = 3;
        public float spawnDistance = 30f;
        float spawnTimer = 30f;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        /// <summary>
        /// The stub spawns one monster per spawnInterval, but only while the team has fewer than
        /// maxMonsters members, at spawnDistance from a random living player. It keeps no credit
        /// budget, unlike the game's combat director, which buys monster cards with credits that
        /// build up over time.
        /// </summary>
        void FixedUpdate() {
            if (!NetworkServer.active || !Run.instance || Run.instance.isGameOverServer) return;
            spawnTimer -= Time.fixedDeltaTime;
            if (spawnTimer > 0f) return;
            spawnTimer = spawnInterval;
            if (TeamComponent.GetTeamMembers(teamIndex).Count >= maxMonsters) return;
            ClassicStageInfo info = ClassicStageInfo.instance;
            if (!info || !info.monsterCategories) return;
            WeightedSelection<DirectorCard> cards = info.monsterCategories.GenerateDirectorCardWeightedSelection();
            if (cards.Count == 0) return;
            PickPlayerAsSpawnTarget();
            if (!currentSpawnTarget) return;
            currentMonsterCard = cards.Evaluate(rng.nextNormalizedFloat);
            float angle = rng.RangeFloat(0f, Mathf.PI * 2f);
            Vector3 at = currentSpawnTarget.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * spawnDistance;
            at.y = 0f;
            currentMonsterCard.spawnCard.DoSpawn(at, Quaternion.identity);
        }

        public void PickPlayerAsSpawnTarget() {
            currentSpawnTarget = null;
            List<GameObject> bodies = new List<GameObject>();
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances) {
                if (!p || !p.master) continue;
                CharacterBody body = p.master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) bodies.Add(body.gameObject);
            }
            if (bodies.Count > 0) currentSpawnTarget = bodies[rng.RangeInt(0, bodies.Count)];
        }
    }
}
