// Stand-in for Risk of Rain 2 (RoR2.UI): the HUD, objective panel, health bars, skins and menu widgets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI {
    public partial class HUD : MonoBehaviour {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public Canvas canvas;
        public LocalUser localUserViewer;
        public CameraRigController cameraRigController;
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    public partial class ObjectivePanelController : MonoBehaviour {
        public static event Action<CharacterMaster, List<ObjectiveSourceDescriptor>> collectObjectiveSources;

        public partial struct ObjectiveSourceDescriptor {
            public UnityEngine.Object source;
            public CharacterMaster master;
            public Type objectiveType;
        }

        public abstract partial class ObjectiveTracker {
            public ObjectiveSourceDescriptor sourceDescriptor;
            public ObjectivePanelController owner;
            public string baseToken = "";
            public string cachedString;
            public bool isPrimary;
            public bool retired;

            protected virtual bool IsDirty() { return cachedString == null; }
            protected virtual string GenerateString() { return Language.GetString(baseToken); }

            public void UpdateText() {
                if (!IsDirty()) return;
                cachedString = GenerateString();
            }

            public void Retire() { retired = true; }

            public static ObjectiveTracker Instantiate(ObjectiveSourceDescriptor descriptor) {
                if (descriptor.objectiveType == null || !typeof(ObjectiveTracker).IsAssignableFrom(descriptor.objectiveType)) return null;
                ObjectiveTracker t = (ObjectiveTracker)Activator.CreateInstance(descriptor.objectiveType, true);
                t.sourceDescriptor = descriptor;
                return t;
            }
        }

        public partial class FindTeleporterObjectiveTracker : ObjectiveTracker {
            public FindTeleporterObjectiveTracker() { baseToken = "OBJECTIVE_FIND_TELEPORTER"; isPrimary = true; }
        }

        public partial class FinishTeleporterObjectiveTracker : ObjectiveTracker {
            public FinishTeleporterObjectiveTracker() { baseToken = "OBJECTIVE_FINISH_TELEPORTER"; isPrimary = true; }
        }

        public partial class ChargeHoldoutZoneObjectiveTracker : ObjectiveTracker {
            public ChargeHoldoutZoneObjectiveTracker() { isPrimary = true; }
            protected override bool IsDirty() { return true; }
            protected override string GenerateString() {
                HoldoutZoneController zone = sourceDescriptor.source as HoldoutZoneController;
                if (!zone) return "";
                return string.Format(Language.GetString(zone.inBoundsObjectiveToken), zone.displayChargePercent);
            }
        }

        public CharacterMaster currentMaster;
        public RectTransform objectiveTrackerContainer;
        public readonly List<ObjectiveTracker> objectiveTrackers = new List<ObjectiveTracker>();
        readonly List<ObjectiveSourceDescriptor> sources = new List<ObjectiveSourceDescriptor>();

        public void SetCurrentMaster(CharacterMaster newMaster) { currentMaster = newMaster; }

        public static void DefaultSources(CharacterMaster master, List<ObjectiveSourceDescriptor> output) {
            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (!tp) return;
            if (tp.activationState == TeleporterInteraction.ActivationState.Idle)
                output.Add(new ObjectiveSourceDescriptor { source = tp, master = master, objectiveType = typeof(FindTeleporterObjectiveTracker) });
            else if (tp.isCharged)
                output.Add(new ObjectiveSourceDescriptor { source = tp, master = master, objectiveType = typeof(FinishTeleporterObjectiveTracker) });
            foreach (HoldoutZoneController zone in InstanceTracker.GetInstancesList<HoldoutZoneController>())
                if (zone && zone.isActiveAndEnabled && zone.showObjective && zone.charge < 1f)
                    output.Add(new ObjectiveSourceDescriptor { source = zone, master = master, objectiveType = typeof(ChargeHoldoutZoneObjectiveTracker) });
        }

        void Update() {
            sources.Clear();
            DefaultSources(currentMaster, sources);
            collectObjectiveSources?.Invoke(currentMaster, sources);
            for (int i = objectiveTrackers.Count - 1; i >= 0; i--) {
                ObjectiveTracker t = objectiveTrackers[i];
                bool keep = false;
                foreach (ObjectiveSourceDescriptor d in sources)
                    if (d.source == t.sourceDescriptor.source && d.objectiveType == t.GetType()) { keep = true; break; }
                if (!keep) { t.Retire(); objectiveTrackers.RemoveAt(i); }
            }
            foreach (ObjectiveSourceDescriptor d in sources) {
                bool have = false;
                foreach (ObjectiveTracker t in objectiveTrackers)
                    if (d.source == t.sourceDescriptor.source && d.objectiveType == t.GetType()) { have = true; break; }
                if (have) continue;
                ObjectiveTracker fresh = ObjectiveTracker.Instantiate(d);
                if (fresh == null) continue;
                fresh.owner = this;
                objectiveTrackers.Add(fresh);
            }
            foreach (ObjectiveTracker t in objectiveTrackers) t.UpdateText();
            // Each entry's text on a label of its own under the panel (nothing is drawn; a dump shows it).
            for (int i = 0; i < objectiveTrackers.Count; i++) {
                if (labels.Count <= i) {
                    var label = new GameObject("Objective", typeof(RectTransform)).AddComponent<HGTextMeshProUGUI>();
                    label.transform.SetParent(objectiveTrackerContainer ? objectiveTrackerContainer : transform, false);
                    labels.Add(label);
                }
                labels[i].text = objectiveTrackers[i].cachedString;
            }
            for (int i = labels.Count - 1; i >= objectiveTrackers.Count; i--) { Destroy(labels[i].gameObject); labels.RemoveAt(i); }
        }
        readonly List<TextMeshProUGUI> labels = new List<TextMeshProUGUI>();
    }

    public partial class HealthBarStyle : ScriptableObject {
        [Serializable]
        public partial struct BarStyle {
            public bool enabled;
            public Color baseColor;
            public Sprite sprite;
            public Image.Type imageType;
            public Vector2 sizeDelta;
        }

        public GameObject barPrefab;
        public bool flashOnHealthCritical;
        public BarStyle trailingUnderHealthBarStyle;
        public BarStyle instantHealthBarStyle;
        public BarStyle trailingOverHealthBarStyle;
        public BarStyle shieldBarStyle;
        public BarStyle barrierBarStyle;
        public BarStyle curseBarStyle;
        public BarStyle lowHealthOverStyle;
        public BarStyle lowHealthUnderStyle;
    }

    public partial class HealthBar : MonoBehaviour {
        [SerializeField] HealthBarStyle _style;
        [SerializeField] HealthBarStyle _allyStyle;
        public HealthComponent source;
    }

    public partial class UISkinData : ScriptableObject {
        [Serializable]
        public partial struct PanelStyle {
            public Sprite sprite;
            public Material material;
            public Color color;
        }

        [Serializable]
        public partial struct TextStyle {
            public TMP_FontAsset font;
            public float fontSize;
            public TextAlignmentOptions alignment;
            public Color color;
        }

        [Serializable]
        public partial struct ButtonStyle {
            public Sprite sprite;
            public Material material;
            public ColorBlock colors;
            public TextStyle interactableTextStyle;
            public TextStyle disabledTextStyle;
            public float recommendedWidth;
            public float recommendedHeight;
        }

        [Serializable]
        public partial struct ScrollRectStyle {
            public PanelStyle backgroundPanelStyle;
        }

        public PanelStyle mainPanelStyle;
        public PanelStyle headerPanelStyle;
        public TextStyle headerTextStyle;
        public PanelStyle detailPanelStyle;
        public TextStyle detailTextStyle;
        public TextStyle bodyTextStyle;
        public ButtonStyle buttonStyle;
        public ScrollRectStyle scrollRectStyle;
    }

    public partial class CursorOpener : MonoBehaviour { }

    public partial class MPButton : Button { }

    public partial class HGButton : MPButton { }

    public partial class LanguageTextMeshController : MonoBehaviour {
        [SerializeField] string _token = "";
        public string token {
            get { return _token; }
            set { _token = value; ApplyText(); }
        }
        void Start() { ApplyText(); }
        void ApplyText() {
            TMP_Text text = GetComponent<TMP_Text>();
            if (text) text.text = Language.GetString(_token);
        }
    }

    public partial class CarouselController : MonoBehaviour {
        [Serializable]
        public partial struct Choice {
            public string suboptionDisplayToken;
            public string convarValue;
        }

        public Choice[] choices = new Choice[0];
    }

    public partial class PingIndicator : MonoBehaviour {
        public Color defaultPingColor = Color.white;
        public Color enemyPingColor = Color.red;
        public Color interactablePingColor = Color.yellow;
        public Color textBaseColor = Color.white;
        public float defaultPingDuration = 6f;
        /// <summary>
        /// Always null in this stub, unlike the game, which returns an icon for the pinged object.
        /// </summary>
        public static Sprite GetInteractableIcon(GameObject gameObject) { return null; }
    }

    public partial class RemoteOperationDronePickerPanel : MonoBehaviour { }

    public partial class ConsoleWindow : MonoBehaviour {
        public static ConsoleWindow instance { get; private set; }
        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }
    }
}

namespace RoR2.UI.MainMenu {
    public partial class BaseMainMenuScreen : MonoBehaviour {
        public MainMenuController myMainMenuController;
        public virtual void OnEnter(MainMenuController mainMenuController) { myMainMenuController = mainMenuController; gameObject.SetActive(true); }
        public virtual void OnExit(MainMenuController mainMenuController) { gameObject.SetActive(false); }
    }

    public partial class MainMenuController : MonoBehaviour {
        public static MainMenuController instance { get; private set; }
        public BaseMainMenuScreen titleMenuScreen;
        public BaseMainMenuScreen extraGameModeMenuScreen;
        public BaseMainMenuScreen multiplayerMenuScreen;
        public BaseMainMenuScreen localMultiplayerMenuScreen;
        public BaseMainMenuScreen currentMenuScreen;
        public BaseMainMenuScreen desiredMenuScreen;

        void OnEnable() { instance = this; }
        void OnDisable() { if (instance == this) instance = null; }

        /// <summary>
        /// The stub switches screens at once, calling OnExit on the old one and OnEnter on the new
        /// one; the game only records the desired screen here and makes the switch later in its
        /// update.
        /// </summary>
        public void SetDesiredMenuScreen(BaseMainMenuScreen newDesiredMenuScreen) {
            desiredMenuScreen = newDesiredMenuScreen;
            if (currentMenuScreen == newDesiredMenuScreen) return;
            if (currentMenuScreen) currentMenuScreen.OnExit(this);
            currentMenuScreen = newDesiredMenuScreen;
            if (currentMenuScreen) currentMenuScreen.OnEnter(this);
        }
    }

    public partial class TitleMenuController : MonoBehaviour {
        public MainMenuController mainMenuController;
        MainMenuController Controller { get { return mainMenuController ? mainMenuController : MainMenuController.instance; } }

        public void OnExtraGameModeButtonPressed() {
            MainMenuController c = Controller;
            if (c) c.SetDesiredMenuScreen(c.extraGameModeMenuScreen);
        }
    }

    public partial class MultiplayerMenuController : BaseMainMenuScreen {
        public CarouselController gameModePicker;
        public override void OnEnter(MainMenuController mainMenuController) { base.OnEnter(mainMenuController); BuildGameModeChoices(); }
        public void BuildGameModeChoices() {
            if (gameModePicker) gameModePicker.choices = StandIn.Game.StockGameModeChoices(gameModePicker.choices);
        }
    }

    public partial class LocalMultiplayerMenuController : BaseMainMenuScreen {
        public CarouselController gameModePicker;
        public override void OnEnter(MainMenuController mainMenuController) { base.OnEnter(mainMenuController); BuildGameModeChoices(); }
        public void BuildGameModeChoices() {
            if (gameModePicker) gameModePicker.choices = StandIn.Game.StockGameModeChoices(gameModePicker.choices);
        }
    }
}

namespace RoR2.HudOverlay {
    public partial class OverlayController { }
}

namespace RoR2.UI {
    public partial class MPEventSystemProvider : MonoBehaviour { }

    public partial class MPEventSystemLocator : MonoBehaviour { }

    public partial class HGTextMeshProUGUI : TextMeshProUGUI {
        public static TMP_FontAsset defaultLanguageFont;
    }

    public partial class AllyCardController : MonoBehaviour {
        public HealthBar healthBar;
        public TextMeshProUGUI nameLabel;
        public RawImage portraitIconImage;
    }
}
