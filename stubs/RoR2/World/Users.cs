// Stand-in for Risk of Rain 2 (RoR2): users, players, the application, language, pause and layers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
    public partial class NetworkUser : NetworkBehaviour {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();
        public static event Action<NetworkUser> onNetworkUserDiscovered;
        public static event Action<NetworkUser> onNetworkUserLost;

        public string userName = "Commander";
        public uint lunarCoins;
        public bool isParticipating = true;
        public GameObject masterObject;
        public LocalUser localUser;
        public NetworkLoadout networkLoadout = new NetworkLoadout();

        public CharacterMaster master { get { return masterObject ? masterObject.GetComponent<CharacterMaster>() : null; } }

        public CharacterBody GetCurrentBody() {
            CharacterMaster m = master;
            return m ? m.GetBody() : null;
        }

        public void DeductLunarCoins(uint count) { lunarCoins = count > lunarCoins ? 0u : lunarCoins - count; }
        public void AwardLunarCoins(uint count) { lunarCoins += count; }

        void OnEnable() {
            if (!instancesList.Contains(this)) instancesList.Add(this);
            if (localUser != null && !localPlayers.Contains(this)) localPlayers.Add(this);
            onNetworkUserDiscovered?.Invoke(this);
        }

        void OnDisable() {
            instancesList.Remove(this);
            localPlayers.Remove(this);
            onNetworkUserLost?.Invoke(this);
        }

        public void SetLocalUser(LocalUser user) {
            localUser = user;
            if (user != null) {
                user.currentNetworkUser = this;
                if (isActiveAndEnabled && !localPlayers.Contains(this)) localPlayers.Add(this);
            }
        }
    }

    public partial class NetworkLoadout : NetworkBehaviour {
        public readonly Loadout loadout = new Loadout();
        public void CopyLoadout(Loadout dest) { if (dest != null) loadout.Copy(dest); }
    }

    public partial class UserProfile {
        public string name = "Commander";
        public readonly HashSet<UnlockableDef> unlocks = new HashSet<UnlockableDef>();
        public bool unlockAll = true;
        /// <summary>
        /// With unlockAll set, as it is by default, every unlockable counts as owned in this stub,
        /// unlike the game's profile, which checks what the user has actually unlocked.
        /// </summary>
        public bool HasUnlockable(UnlockableDef unlockableDef) { return unlockableDef == null || unlockAll || unlocks.Contains(unlockableDef); }
    }

    public partial class LocalUser {
        public int id;
        public UserProfile userProfile = new UserProfile();
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public GameObject pauseScreenController;
        public CharacterBody cachedBody { get { return currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null; } }
    }

    public static partial class LocalUserManager {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn;

        public static LocalUser GetFirstLocalUser() { return users.Count > 0 ? users[0] : null; }

        public static LocalUser AddUser(UserProfile profile) {
            LocalUser user = new LocalUser { id = users.Count + 1, userProfile = profile ?? new UserProfile() };
            users.Add(user);
            onUserSignIn?.Invoke(user);
            return user;
        }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();

        public NetworkUser networkUser;
        CharacterMaster cachedMaster;

        public CharacterMaster master { get { return cachedMaster ? cachedMaster : (cachedMaster = GetComponent<CharacterMaster>()); } }

        void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        void OnDisable() { list.Remove(this); }
    }

    public partial class RoR2Application : MonoBehaviour {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; set; }
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;
        public static event Action onLoad;

        /// <summary>
        /// Returns a fixed string in this stub, unlike the game, which reports the identifier of
        /// the build that is running.
        /// </summary>
        public static string GetBuildId() { return "StandIn-1.0"; }

        void Awake() {
            instance = this;
        }

        void Start() {
            StandIn.Game.FinishLoading();
        }

        void Update() { onUpdate?.Invoke(); }
        void FixedUpdate() { onFixedUpdate?.Invoke(); }
        void LateUpdate() { onLateUpdate?.Invoke(); }
        void OnDestroy() { if (instance == this) instance = null; }

        public static void InvokeOnLoad() { onLoad?.Invoke(); }
    }

    public partial class Language {
        static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        public static Language currentLanguage { get; private set; } = Find("en");
        public static Language english { get { return Find("en"); } }
        public static string currentLanguageName { get { return currentLanguage != null ? currentLanguage.name : "en"; } }
        public static event Action onCurrentLanguageChanged;

        public readonly string name;
        public readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public Language(string name) { this.name = name; }

        static Language Find(string name) {
            if (!languages.TryGetValue(name, out Language lang)) languages[name] = lang = new Language(name);
            return lang;
        }

        public static void SetCurrentLanguage(string name) {
            currentLanguage = Find(name);
            onCurrentLanguageChanged?.Invoke();
        }

        public string GetLocalizedStringByToken(string token) {
            if (token == null) return "";
            if (strings.TryGetValue(token, out string s)) return s;
            if (this != english && english.strings.TryGetValue(token, out s)) return s;
            return token;
        }

        public void SetStringByToken(string token, string value) { strings[token] = value; }

        public static string GetString(string token) {
            return (currentLanguage ?? english).GetLocalizedStringByToken(token);
        }
    }

    public partial class PauseManager : MonoBehaviour {
        public static bool isPaused { get; private set; }
        public static GameObject pauseScreenInstance;
        public static event Action onPauseStartGlobal;
        public static event Action onPauseEndGlobal;
        static float timeScaleBefore = 1f;

        public static bool PauseScreenIsOpen() { return pauseScreenInstance; }

        public static void OpenPauseScreen() {
            if (pauseScreenInstance) return;
            pauseScreenInstance = new GameObject("PauseScreen");
            SetPaused(true);
        }

        public static void ClosePauseScreen(bool shouldResume) {
            if (pauseScreenInstance) UnityEngine.Object.Destroy(pauseScreenInstance);
            pauseScreenInstance = null;
            if (shouldResume) SetPaused(false);
        }

        static void SetPaused(bool paused) {
            if (paused == isPaused) return;
            isPaused = paused;
            if (paused) {
                timeScaleBefore = Time.timeScale;
                Time.timeScale = 0f;
                onPauseStartGlobal?.Invoke();
            } else {
                Time.timeScale = timeScaleBefore > 0f ? timeScaleBefore : 1f;
                onPauseEndGlobal?.Invoke();
            }
        }

        [ConCommand(commandName = "pause", flags = ConVarFlags.None, helpText = "Toggles the pause screen.")]
        static void CCTogglePause(ConCommandArgs args) {
            if (PauseScreenIsOpen()) ClosePauseScreen(true);
            else OpenPauseScreen();
        }

        void Update() {
            if (Input.GetKeyDown(KeyCode.Escape)) Console.instance.SubmitCmd(null, "pause", false);
        }
    }

    public static partial class PlatformActivityManager {
        static readonly Dictionary<string, string> activities = new Dictionary<string, string> {
            { "ClassicRun", "classic" }, { "EclipseRun", "eclipse" }, { "InfiniteTowerRun", "simulacrum" },
        };
        public static string currentActivity { get; private set; }

        public static string GetGameModeActivityName(GameModeIndex gameModeIndex) {
            string name = GameModeCatalog.GetGameModeName(gameModeIndex);
            return activities.TryGetValue(name, out string activity) ? activity : name;
        }

        public static void OnRunStart(Run run) {
            string activity = GetGameModeActivityName(run ? run.gameModeIndex : GameModeIndex.Invalid);
            if (activity == null) { currentActivity = null; return; }
            if (!activities.ContainsValue(activity)) {
                Debug.LogError("PlatformActivityManager: no activity for game mode '" + activity + "'.");
                currentActivity = null;
                return;
            }
            currentActivity = activity;
        }
    }

    public partial struct LayerIndex {
        public int intVal;
        public int mask { get { return intVal >= 0 ? 1 << intVal : 0; } }

        public LayerIndex(int layer) { intVal = layer; }

        public static readonly LayerIndex ui = new LayerIndex(5);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex pickups = new LayerIndex(13);
        public static readonly LayerIndex interactable = new LayerIndex(16);

        public static partial class CommonMasks {
            public static readonly int interactable = LayerIndex.interactable.mask | pickups.mask;
        }
    }

    public partial class ConsoleFunctions : MonoBehaviour {
        public void SubmitCmd(string cmd) { Console.instance.SubmitCmd(null, cmd, false); }
    }

    public partial class ObjectScaleCurve : MonoBehaviour {
        public float timeMax = 1f;
        public bool useOverallCurveOnly;
    }
}

namespace RoR2.Networking {
    public partial class NetworkManagerSystem : MonoBehaviour { }
}
