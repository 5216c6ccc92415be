// Stand-in for Risk of Rain 2 (RoR2): character masters, summoning, loadouts and the body / master / survivor catalogues.
// Boot API: BodyCatalog.SetBodyPrefabs(GameObject[]), MasterCatalog.SetEntries(GameObject[]), SurvivorCatalog.SetSurvivorDefs(SurvivorDef[])
// (in this order: bodies first, since masters and survivors are matched to bodies by their body prefab).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();
        public static readonly ReadOnlyCollection<CharacterMaster> readOnlyInstancesList = new ReadOnlyCollection<CharacterMaster>(instancesList);
        public static event Action<CharacterMaster> onStartGlobal;
        public static event Action<CharacterMaster> onCharacterMasterDiscovered;
        public static event Action<CharacterMaster> onCharacterMasterLost;

        [NonSerialized] private GameObject bodyInstanceObject;
        private TeamIndex _teamIndex = TeamIndex.Neutral;
        private Inventory _inventory;
        private BaseAI[] aiComponents;

        public GameObject bodyPrefab;
        public bool spawnOnStart;
        public bool destroyOnBodyDeath = true;
        public uint money;
        public float luck;
        public bool lostBodyToDeath { get; private set; }
        public Vector3 deathFootPosition { get; private set; }
        [NonSerialized] public Loadout loadout = new Loadout();
        public event Action<CharacterBody> onBodyStart;
        public event Action<CharacterBody> onBodyDeath;
        public event Action<CharacterBody> onBodyDestroyed;

        public TeamIndex teamIndex {
            get => _teamIndex;
            set {
                _teamIndex = value;
                CharacterBody body = GetBody();
                if (body && body.teamComponent) body.teamComponent.teamIndex = value;
            }
        }

        public Inventory inventory {
            get {
                if (!_inventory) _inventory = GetComponent<Inventory>();
                return _inventory;
            }
        }

        public BaseAI[] AiComponents {
            get {
                if (aiComponents == null) aiComponents = GetComponents<BaseAI>();
                return aiComponents;
            }
        }

        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public bool isPlayerControlled => GetComponent<PlayerCharacterMasterController>();
        public bool hasBody => bodyInstanceObject;

        private void Awake() {
            // A missing Inventory is added here, whereas the game's master only looks one up.
            if (!GetComponent<Inventory>()) gameObject.AddComponent<Inventory>();
            aiComponents = GetComponents<BaseAI>();
        }

        private void OnEnable() {
            if (!instancesList.Contains(this)) instancesList.Add(this);
            onCharacterMasterDiscovered?.Invoke(this);
        }

        private void OnDisable() {
            instancesList.Remove(this);
            onCharacterMasterLost?.Invoke(this);
        }

        private void Start() {
            if (spawnOnStart && NetworkServer.active && !hasBody) SpawnBodyHere();
            onStartGlobal?.Invoke(this);
        }

        public CharacterBody GetBody() {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        public GameObject GetBodyObject() {
            return bodyInstanceObject ? bodyInstanceObject : null;
        }

        public void SetBodyPrefabSilently(GameObject newBodyPrefab) {
            bodyPrefab = newBodyPrefab;
        }

        public void SetLoadoutServer(Loadout newLoadout) {
            if (newLoadout == null) return;
            newLoadout.Copy(loadout);
        }

        public void GiveMoney(uint amount) {
            money += amount;
        }

        public void SpawnBodyHere() {
            SpawnBody(transform.position, transform.rotation);
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation) {
            if (!NetworkServer.active || !bodyPrefab) return null;
            if (bodyInstanceObject) DestroyBody();
            GameObject bodyObject = Instantiate(bodyPrefab, position, rotation);
            if (!bodyObject.activeSelf) bodyObject.SetActive(true);
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            if (!body) {
                Destroy(bodyObject);
                return null;
            }
            bodyObject.name = bodyPrefab.name;
            bodyInstanceObject = bodyObject;
            lostBodyToDeath = false;
            body.masterObject = gameObject;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            body.isPlayerControlled = isPlayerControlled;
            body.RecalculateStats();
            if (body.healthComponent) body.healthComponent.ResetHealth();
            if (bodyObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(bodyObject);
            OnBodyStart(body);
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false) {
            return SpawnBody(footPosition, rotation);
        }

        public void OnBodyStart(CharacterBody body) {
            foreach (BaseAI ai in AiComponents) {
                if (ai) ai.OnBodyStart(body);
            }
            onBodyStart?.Invoke(body);
        }

        /// <summary>
        /// Death here only records the position, informs the AIs and may destroy the master. No
        /// extra-life item is checked, unlike in the game, where such an item can bring the body
        /// back first.
        /// </summary>
        public void OnBodyDeath(CharacterBody body) {
            if (!body || body.gameObject != bodyInstanceObject) return;
            deathFootPosition = body.footPosition;
            lostBodyToDeath = true;
            // The dead body stays this master's until it is destroyed (after its death time).
            foreach (BaseAI ai in AiComponents) {
                if (ai) ai.OnBodyDeath(body);
            }
            onBodyDeath?.Invoke(body);
            if (destroyOnBodyDeath && NetworkServer.active) Destroy(gameObject);
        }

        public void DestroyBody() {
            GameObject bodyObject = bodyInstanceObject;
            bodyInstanceObject = null;
            if (!bodyObject) return;
            CharacterBody body = bodyObject.GetComponent<CharacterBody>();
            foreach (BaseAI ai in AiComponents) {
                if (ai && body) ai.OnBodyLost(body);
            }
            onBodyDestroyed?.Invoke(body);
            Destroy(bodyObject);
        }

        private void OnDestroy() {
            instancesList.Remove(this);
        }
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;
        public Action<CharacterMaster> preSpawnSetupCallback;
        public Loadout loadout;
        public bool? useAmbientLevel;

        /// <summary>
        /// Team member limits are never applied here, so ignoreTeamMemberLimit and useAmbientLevel
        /// have no effect. preSpawnSetupCallback runs after NetworkServer.Spawn, while the game
        /// calls it before the master is spawned.
        /// </summary>
        public CharacterMaster Perform() {
            if (!NetworkServer.active || !masterPrefab) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            if (!masterObject.activeSelf) masterObject.SetActive(true);
            masterObject.name = masterPrefab.name;
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            if (!master) {
                UnityEngine.Object.Destroy(masterObject);
                return null;
            }
            CharacterBody summonerBody = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerBody) master.teamIndex = summonerBody.teamIndex;
            if (summonerBody && summonerBody.master) {
                MinionOwnership ownership = master.GetComponent<MinionOwnership>() ?? masterObject.AddComponent<MinionOwnership>();
                ownership.SetOwner(summonerBody.master);
            }
            if (inventoryToCopy && master.inventory) {
                foreach (ItemIndex item in inventoryToCopy.itemAcquisitionOrder) {
                    if (inventoryItemCopyFilter != null && !inventoryItemCopyFilter(item)) continue;
                    master.inventory.GiveItemPermanent(item, inventoryToCopy.GetItemCountPermanent(item));
                }
                master.inventory.CopyEquipmentFrom(inventoryToCopy);
            }
            if (loadout != null) master.SetLoadoutServer(loadout);
            if (masterObject.GetComponent<NetworkIdentity>()) NetworkServer.Spawn(masterObject);
            preSpawnSetupCallback?.Invoke(master);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class Loadout
    {
        public uint[] skillVariants = new uint[4];

        public void Copy(Loadout dest) {
            if (dest == null) return;
            dest.skillVariants = (uint[])skillVariants.Clone();
        }
    }

    public partial class SetDontDestroyOnLoad : MonoBehaviour
    {
        private void Awake() {
            DontDestroyOnLoad(gameObject);
        }
    }

    public static partial class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        private static readonly Dictionary<string, BodyIndex> nameToIndex = new Dictionary<string, BodyIndex>();

        public static void SetBodyPrefabs(GameObject[] newBodyPrefabs) {
            bodyPrefabs = newBodyPrefabs ?? Array.Empty<GameObject>();
            nameToIndex.Clear();
            for (int i = 0; i < bodyPrefabs.Length; i++) {
                CharacterBody body = bodyPrefabs[i] ? bodyPrefabs[i].GetComponent<CharacterBody>() : null;
                if (body) body.bodyIndex = (BodyIndex)i;
                if (bodyPrefabs[i]) nameToIndex[bodyPrefabs[i].name] = (BodyIndex)i;
            }
        }
    }

    public static partial class MasterCatalog
    {
        public partial struct MasterIndex : IEquatable<MasterIndex>
        {
            private readonly int i;
            public static readonly MasterIndex none = new MasterIndex(-1);

            public MasterIndex(int i) {
                this.i = i;
            }

            public bool isValid => i >= 0;
            public bool Equals(MasterIndex other) => i == other.i;
            public override bool Equals(object obj) => obj is MasterIndex other && Equals(other);
            public override int GetHashCode() => i;
            public static explicit operator int(MasterIndex masterIndex) => masterIndex.i;
        }

        private static GameObject[] masterPrefabs = Array.Empty<GameObject>();
        private static readonly Dictionary<string, MasterIndex> nameToIndex = new Dictionary<string, MasterIndex>();

        public static void SetEntries(GameObject[] newMasterPrefabs) {
            masterPrefabs = newMasterPrefabs ?? Array.Empty<GameObject>();
            nameToIndex.Clear();
            for (int i = 0; i < masterPrefabs.Length; i++) {
                if (masterPrefabs[i]) nameToIndex[masterPrefabs[i].name] = new MasterIndex(i);
            }
        }

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) {
            int i = (int)masterIndex;
            return i >= 0 && i < masterPrefabs.Length ? masterPrefabs[i] : null;
        }

        public static string GetMasterName(MasterIndex masterIndex) {
            GameObject prefab = GetMasterPrefab(masterIndex);
            return prefab ? prefab.name : null;
        }

        public static MasterIndex FindMasterIndex(string masterName) {
            return masterName != null && nameToIndex.TryGetValue(masterName, out MasterIndex index) ? index : MasterIndex.none;
        }

        public static GameObject FindMasterPrefab(string masterName) => GetMasterPrefab(FindMasterIndex(masterName));

        public static MasterIndex FindAiMasterIndexForBody(BodyIndex bodyIndex) {
            if (bodyIndex == BodyIndex.None) return MasterIndex.none;
            for (int i = 0; i < masterPrefabs.Length; i++) {
                GameObject prefab = masterPrefabs[i];
                CharacterMaster master = prefab ? prefab.GetComponent<CharacterMaster>() : null;
                if (!master || !master.bodyPrefab || !prefab.GetComponent<BaseAI>()) continue;
                CharacterBody body = master.bodyPrefab.GetComponent<CharacterBody>();
                if (body && body.bodyIndex == bodyIndex) return new MasterIndex(i);
            }
            return MasterIndex.none;
        }
    }

    public enum SurvivorIndex {
        None = -1
    }

    public partial class UnlockableDef : ScriptableObject
    {
    }

    public partial class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public UnlockableDef unlockableDef;
        public string displayNameToken = "";
        public string descriptionToken = "";
        public float desiredSortPosition;
        public bool hidden;
        public SurvivorIndex survivorIndex { get; set; } = SurvivorIndex.None;

        private string _cachedName;
        public string cachedName {
            get => _cachedName ?? name;
            set => _cachedName = value;
        }

        /// <summary>
        /// Both checks always pass here, unlike the game, which tests whether the required
        /// expansion is enabled and owned.
        /// </summary>
        public bool CheckRequiredExpansionEnabled(NetworkUser networkUser = null) => true;
        public bool CheckLocalUserHasRequiredEntitlement() => true;
    }

    public static partial class SurvivorCatalog
    {
        private static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        private static SurvivorDef[] ordered = Array.Empty<SurvivorDef>();

        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => ordered;
        public static SurvivorDef defaultSurvivor { get; set; }

        public static void SetSurvivorDefs(SurvivorDef[] newSurvivorDefs) {
            survivorDefs = newSurvivorDefs ?? Array.Empty<SurvivorDef>();
            for (int i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
            var list = new List<SurvivorDef>(survivorDefs);
            list.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
            ordered = list.ToArray();
            if (!defaultSurvivor || Array.IndexOf(survivorDefs, defaultSurvivor) < 0) defaultSurvivor = ordered.Length > 0 ? ordered[0] : null;
        }

        public static SurvivorDef GetSurvivorDef(SurvivorIndex survivorIndex) {
            int i = (int)survivorIndex;
            return i >= 0 && i < survivorDefs.Length ? survivorDefs[i] : null;
        }

        public static SurvivorDef FindSurvivorDef(string survivorName) {
            if (string.IsNullOrEmpty(survivorName)) return null;
            foreach (SurvivorDef def in survivorDefs) {
                if (string.Equals(def.cachedName, survivorName, StringComparison.OrdinalIgnoreCase)) return def;
            }
            return null;
        }

        public static SurvivorDef FindSurvivorDefFromBody(GameObject body) {
            if (!body) return null;
            foreach (SurvivorDef def in survivorDefs) {
                if (def.bodyPrefab == body || (def.bodyPrefab && def.bodyPrefab.name == body.name)) return def;
            }
            return null;
        }
    }
}
