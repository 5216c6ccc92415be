/*
 * A single MonoBehaviour turns the army game state into a screen for the local player and turns
 * mouse and keyboard input into camera moves, selections and orders. Awake creates everything in a
 * fixed order: first the canvas layers, then the panels on those layers, then the selection and
 * order controllers that take the overlay and minimap as arguments. It also subscribes to static
 * game events, and OnDestroy undoes each subscription. Each Update refreshes input, settles scale
 * and visibility, routes clicks and keys, ticks the controllers and then every panel. Per-stage
 * state is reset by OnStageStart and rebuilt lazily in Update.
 */
using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Orders;
using TorvoNex.UI;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// Owns the per-scene view pipeline: it spawns the camera controller, builds the whole HUD
    /// once, and each frame gathers the living heroes, services command input, and feeds every
    /// panel. The world overlay (selection and area markers) and the minimap are drawn in
    /// LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal sealed class ClientRoot : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points at this component, so a newer
        /// instance is never cleared by an older one going away.
        /// </summary>
        internal static ClientRoot Instance { get; private set; }
        internal RtsCamera Camera { get; private set; }
        internal Selection Selection { get; private set; }
        internal TorvoNex.UI.InventoryPanel Inventory { get { return inventory; } }
        internal OrderController Orders { get { return orders; } }
        internal HudLayers Layers { get { return layers; } }
        private HudLayers layers;

        /// <summary>
        /// Shared empty list returned when there is no HcState, so every consumer can iterate
        /// heroes without a null check.
        /// </summary>
        private static readonly IReadOnlyList<Hero> NoHeroes = new List<Hero>();

        private Canvas canvas;
        /// <summary>
        /// Built on the top canvas after the other windows, so it draws above them.
        /// </summary>
        private ItemCardView itemCard;                 // always-on-top item popup

        private Minimap minimap;
        private HelpOverlay help;
        private WorldOverlay overlay;

        private SelectionController selectionController;
        private OrderController orders;
        private ToastView toast;

        private PurseCluster purse;
        private RunPanel runPanel;
        private ArmyItemStrip itemStrip;
        private DefeatBanner defeat;
        private CommandCard commandCard;
        private AbilityBar abilityBar;

        private RosterPanel roster;
        private BarracksPanel barracks;
        private InventoryPanel inventory;
        private TooltipView tooltip;
        private LootFeed lootFeed;

        private readonly AlertService alerts = new AlertService();

        /// <summary>
        /// Starts true, so the first frame that has ground nodes builds the map. OnStageStart sets
        /// it again for each new stage.
        /// </summary>
        private bool mapDirty = true;
        /// <summary>
        /// Stays false until TryInitialFocus finds a hero on foot, so the initial camera focus
        /// keeps being retried every frame until then.
        /// </summary>
        private bool focusedThisStage;
        /// <summary>
        /// Starts at -1, which lies outside the clamped 0.5..1.8 range, so the first ApplyUiScale
        /// always pushes a reference resolution.
        /// </summary>
        private float appliedUiScale = -1f;

        /// <summary>
        /// Mouse button index passed to ClientInput; 1 is the other button checked in the
        /// two-button loops.
        /// </summary>
        private const int LMB = 0;

        /// <summary>
        /// Panel ids are indexes into both PanelNames and panelFailed, so a new panel needs a new
        /// id and a name at the same position.
        /// </summary>
        private const int PanelPurse = 0;
        private const int PanelRun = 1;
        private const int PanelItems = 2;
        private const int PanelDefeat = 3;
        private const int PanelBarracks = 4;
        private const int PanelInventory = 5;
        private const int PanelHelp = 6;
        private const int PanelRoster = 7;
        private const int PanelCommand = 8;
        private const int PanelAbilities = 9;
        private const int PanelLoot = 10;
        private const int PanelToast = 11;
        private const int PanelTooltip = 12;
        private const int PanelItemCard = 13;
        private static readonly string[] PanelNames = { "purse", "run panel", "items", "defeat", "barracks", "inventory", "help",
            "roster", "command card", "abilities", "loot feed", "toast", "tooltip", "item card" };
        /// <summary>
        /// One flag per panel name. Once a flag is set it is never cleared, so each panel logs at
        /// most one error for the lifetime of this component.
        /// </summary>
        private readonly bool[] panelFailed = new bool[PanelNames.Length];

        /// <summary>
        /// While true, a raw Escape press is left alone here; an injected Escape is still
        /// handled.
        /// </summary>
        internal static bool EscapeGuardActive;

        /// <summary>
        /// Only these three windows are mutually exclusive through Open and CloseWindows.
        /// </summary>
        private enum WindowKind { Barracks, Items, Help }

        /// <summary>
        /// Starts at -10 so the first focus press can never fall within the 0.35 second
        /// double-press window.
        /// </summary>
        private float lastFocusPress = -10f;

        /// <summary>
        /// Order matters here: the canvases must exist before any panel is parented to them, and
        /// the overlay and minimap must exist before OrderController and SelectionController
        /// receive them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Camera = gameObject.AddComponent<RtsCamera>();
            Selection = new Selection();

            // Every panel below is parented to one of these layer roots. Destroying the layers in
            // OnDestroy therefore takes the panel objects with it.
            layers = new HudLayers(transform, 100);
            canvas = layers.Top;
            // The top canvas carries the game's UI event system and a CursorOpener, so the HUD
            // receives pointer input and the cursor is released while it is up.
            canvas.gameObject.AddComponent<MPEventSystemProvider>();
            canvas.gameObject.AddComponent<MPEventSystemLocator>();
            canvas.gameObject.AddComponent<CursorOpener>();
            HudArt.Preload();

            // Parented to the world layer rather than a screen canvas, so its markers sit in the
            // scene.
            overlay = new WorldOverlay(layers.World.transform);   // 3D selection / area (ground decals)

            minimap = new Minimap(layers.LowerLeft);               // green-wash map
            purse = new PurseCluster(layers.UpperLeft);
            roster = new RosterPanel(layers.UpperLeft);

            runPanel = new RunPanel(layers.UpperRight);
            lootFeed = new LootFeed(layers.UpperRight);
            commandCard = new CommandCard(layers.LowerRight);
            itemStrip = new ArmyItemStrip(layers.Hud.transform);   // top-center
            abilityBar = new AbilityBar(layers.Hud.transform);    // bottom-center
            defeat = new DefeatBanner(canvas.transform);

            barracks = new BarracksPanel(canvas.transform);
            inventory = new InventoryPanel(canvas.transform);
            help = new HelpOverlay(canvas.transform);
            itemCard = new ItemCardView(canvas.transform);
            toast = new ToastView(canvas.transform);
            tooltip = new TooltipView(canvas.transform);

            // Both controllers share the same Selection instance, so a box select made through one
            // is what the other issues orders for.
            selectionController = new SelectionController(Selection, overlay);
            orders = new OrderController(Selection, minimap, overlay);
            // The same method group is passed to the unregister call in OnDestroy, and delegates
            // built from the same target and method compare equal, so the removal matches.
            ClientInput.RegisterUiHitTest(HudContains);
            RegisterHelp();

            // These static events outlive the scene. Each subscription has a matching unsubscribe
            // in OnDestroy, which stops a destroyed instance from still being called.
            RoR2.Stage.onStageStartGlobal += OnStageStart;
            Economy.OnGoldGained += OnGoldGained;
            ArmyUpgrades.RankedUp += OnRankedUp;
            HeroBrain.InteractFailed += OnInteractFailed;
        }

        /// <summary>
        /// Null-conditional calls keep teardown going even if Awake stopped partway and left some
        /// panels unset.
        /// </summary>
        private void OnDestroy()
        {
            RoR2.Stage.onStageStartGlobal -= OnStageStart;
            Economy.OnGoldGained -= OnGoldGained;
            ArmyUpgrades.RankedUp -= OnRankedUp;
            HeroBrain.InteractFailed -= OnInteractFailed;
            ClientInput.UnregisterUiHitTest(HudContains);
            minimap?.Destroy();
            help?.Destroy();
            overlay?.Destroy();
            purse?.Destroy();
            runPanel?.Destroy();
            itemStrip?.Destroy(); defeat?.Destroy();
            roster?.Destroy(); commandCard?.Destroy(); abilityBar?.Destroy();
            barracks?.Destroy();
            inventory?.Destroy();
            itemCard?.Destroy();
            tooltip?.Destroy();
            lootFeed?.Destroy();
            toast?.Destroy();
            // Destroyed after the panels so each panel's own Destroy still finds its objects.
            layers?.Destroy();        // the panel roots live on these canvases
            // These static queues would otherwise carry stale toasts, cards, pings and popups into
            // the next scene.
            TorvoNex.UI.Toast.Clear();
            TorvoNex.UI.ItemCard.Clear();
            Feedback.Pings.Clear();
            Feedback.Popups.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Clears first so a second Awake does not append duplicate rows. Key labels are read from
        /// Settings once, at Awake, so the sheet shows the bindings as they were then.
        /// </summary>
        private static void RegisterHelp()
        {
            HelpOverlay.Clear();
            HelpOverlay.Section(Loc.Get("TORVONEX_HELP_SEC_CAMERA"));
            HelpOverlay.Add(Settings.KeyUp.Value + " " + Settings.KeyLeft.Value + " " + Settings.KeyDown.Value + " " + Settings.KeyRight.Value, Loc.Get("TORVONEX_HELP_PAN"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_EDGE"), Loc.Get("TORVONEX_HELP_EDGE"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_WHEEL"), Loc.Get("TORVONEX_HELP_ZOOM"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_MMB_SIDE") + " / " + UiKit.KeyText(Settings.KeyRotateLeft.Value) + " " + UiKit.KeyText(Settings.KeyRotateRight.Value), Loc.Get("TORVONEX_HELP_ROTATE"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_MMB_VERT") + " / " + UiKit.KeyText(Settings.KeyTiltUp.Value) + " " + UiKit.KeyText(Settings.KeyTiltDown.Value), Loc.Get("TORVONEX_HELP_TILT"));
            HelpOverlay.Add(Settings.KeyFocusSelected.Value.ToString(), Loc.Get("TORVONEX_HELP_FOCUS"));
            HelpOverlay.Add(Settings.KeyLastAlert.Value.ToString(), Loc.Get("TORVONEX_HELP_ALERT"));
            HelpOverlay.Add(Settings.KeyResetCamera.Value.ToString(), Loc.Get("TORVONEX_HELP_RESETCAM"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_MINIMAP"), Loc.Get("TORVONEX_HELP_MINIMAP"));

            HelpOverlay.Section(Loc.Get("TORVONEX_HELP_SEC_SELECT"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_LMB"), Loc.Get("TORVONEX_HELP_SELECT"));
            HelpOverlay.Add("Shift + " + Loc.Get("TORVONEX_KEY_LMB"), Loc.Get("TORVONEX_HELP_SELECT_ADD"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_DOUBLE"), Loc.Get("TORVONEX_HELP_SELECT_TYPE"));
            HelpOverlay.Add("Ctrl + " + Settings.KeySelectAll.Value, Loc.Get("TORVONEX_HELP_SELECT_ALL"));
            HelpOverlay.Add("Ctrl + 1..9", Loc.Get("TORVONEX_HELP_GROUP_SET"));
            HelpOverlay.Add("1..9 (x2)", Loc.Get("TORVONEX_HELP_GROUP_RECALL"));
            HelpOverlay.Add(Settings.KeyCycleSelection.Value.ToString(), Loc.Get("TORVONEX_HELP_CYCLE"));

            HelpOverlay.Section(Loc.Get("TORVONEX_HELP_SEC_GENERAL"));
            HelpOverlay.Add(Settings.KeyHelp.Value.ToString(), Loc.Get("TORVONEX_HELP_HELP"));
            HelpOverlay.Add("Esc", Loc.Get("TORVONEX_HELP_PAUSE"));

            // Everything after this call goes into the second column of the help sheet.
            HelpOverlay.NextColumn();
            HelpOverlay.Section(Loc.Get("TORVONEX_HELP_SEC_ORDERS"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_RMB"), Loc.Get("TORVONEX_HELP_RMB"));
            HelpOverlay.Add("Shift + " + Loc.Get("TORVONEX_KEY_RMB"), Loc.Get("TORVONEX_HELP_QUEUE"));
            HelpOverlay.Add(Loc.Get("TORVONEX_KEY_RMB_OBJECT"), Loc.Get("TORVONEX_HELP_LOOT"));
            HelpOverlay.Add(Settings.KeyAttackMove.Value + " + " + Loc.Get("TORVONEX_KEY_LMB"), Loc.Get("TORVONEX_HELP_ATTACKMOVE"));
            HelpOverlay.Add(Settings.KeyFocusFire.Value.ToString(), Loc.Get("TORVONEX_HELP_FOCUSFIRE"));
            HelpOverlay.Add(Settings.KeyStop.Value + " / " + Settings.KeyHold.Value, Loc.Get("TORVONEX_HELP_STOPHOLD"));
            HelpOverlay.Add(Settings.KeyRetreat.Value + " / " + Settings.KeyPatrol.Value + " / " + Settings.KeyRally.Value, Loc.Get("TORVONEX_HELP_RETREAT"));
            HelpOverlay.Add(Settings.KeySeekEnemies.Value + " / " + Settings.KeySeekChests.Value, Loc.Get("TORVONEX_HELP_SEEK"));
            HelpOverlay.Add(Settings.KeyCastSecondary.Value + " " + Settings.KeyCastUtility.Value + " " + Settings.KeyCastSpecial.Value + " " + Settings.KeyCastEquipment.Value, Loc.Get("TORVONEX_HELP_CAST"));
            HelpOverlay.Add(Settings.KeyToggleAuto.Value + " + Z/X/C/Y", Loc.Get("TORVONEX_HELP_AUTO"));
            HelpOverlay.Add(Settings.KeyStanceAggressive.Value + " / " + Settings.KeyStanceDefensive.Value + " / " + Settings.KeyStancePassive.Value, Loc.Get("TORVONEX_HELP_STANCE"));
            HelpOverlay.Add(Settings.KeyFormationCycle.Value.ToString(), Loc.Get("TORVONEX_HELP_FORMATION"));

            HelpOverlay.Section(Loc.Get("TORVONEX_HELP_SEC_ARMY"));
            HelpOverlay.Add(Settings.KeyBarracks.Value.ToString(), Loc.Get("TORVONEX_HELP_BARRACKS"));
            HelpOverlay.Add(Settings.KeyInventory.Value.ToString(), Loc.Get("TORVONEX_HELP_INVENTORY"));
            HelpOverlay.Add(Settings.KeyRevive.Value.ToString(), Loc.Get("TORVONEX_HELP_REVIVE"));
            HelpOverlay.Add(Settings.KeyTeleporter.Value.ToString(), Loc.Get("TORVONEX_HELP_TELEPORTER"));
            HelpOverlay.Add(Settings.KeyAbility[0].Value + " " + Settings.KeyAbility[1].Value + " " + Settings.KeyAbility[2].Value + " " + Settings.KeyAbility[3].Value, Loc.Get("TORVONEX_HELP_ABILITIES"));
        }

        /// <summary>
        /// Backs Escape out of our UI, most recently opened first: an item card closes before
        /// the window under it, then pending target mode, then the help, inventory and barracks
        /// windows. True when something was closed, so callers know Escape was ours.
        /// </summary>
        internal bool ConsumeEscape()
        {
            if (itemCard != null && itemCard.Visible) { itemCard.Hide(); return true; }
            if (orders != null && orders.Mode != OrderController.Pending.None) { orders.CancelMode(); return true; }
            if (help != null && help.Visible) { help.Hide(); return true; }
            if (inventory != null && inventory.Visible) { inventory.Hide(); return true; }
            if (barracks != null && barracks.Visible) { barracks.Hide(); return true; }
            return false;
        }

        /// <summary>
        /// What the order controller currently reports under the cursor; default when there is
        /// no order controller.
        /// </summary>
        internal OrderController.CursorInfo CursorInfo { get { return orders == null ? default(OrderController.CursorInfo) : orders.Cursor; } }

        /// <summary>
        /// Compact state line for diagnostics. It reads the panels directly, so it is only
        /// meaningful after Awake has run.
        /// </summary>
        internal string Describe()
        {
            return "mode=" + orders.Mode + " help=" + help.Visible + " barracks=" + barracks.Visible +
                   " inventory=" + inventory.Visible + " " +
                   "card=" + (itemCard.Visible ? itemCard.ShownName : "none") + " " +
                   "selected=" + Selection.Count + " scale=" + appliedUiScale.ToString("0.00") + " screen=" + Screen.width + "x" + Screen.height;
        }

        /// <summary>
        /// Combines the mod's scale setting with the game's HUD scale. For example, UiScale 1.2 and
        /// hud_scale 100 give s = 1.2, and the reference resolution becomes 1920x1080 / 1.2 =
        /// 1600x900.
        /// </summary>
        private void ApplyUiScale()
        {
            // The game's hud_scale is folded into our own scale, re-read once a second.
            if (Time.unscaledTime - hudScaleReadAt > 1f)
            {
                hudScaleReadAt = Time.unscaledTime;
                hudScale = GameHudScale();
            }
            // The 0.5..1.8 clamp bounds the reference resolution between 3840x2160 (s = 0.5) and
            // about 1067x600 (s = 1.8).
            float s = Mathf.Clamp(Settings.UiScale.Value * hudScale, 0.5f, 1.8f);
            // Skipping unchanged scales avoids a relayout of every canvas on every frame.
            if (Mathf.Approximately(s, appliedUiScale)) return;
            appliedUiScale = s;
            // Smaller UI = a BIGGER reference res, so every panel (the help sheet included) keeps its
            // proportions and simply covers fewer real pixels.
            layers.SetReferenceResolution(new Vector2(1920f, 1080f) / s);
        }

        /// <summary>
        /// Cached result of GameHudScale, refreshed by ApplyUiScale.
        /// </summary>
        private float hudScale = 1f;
        /// <summary>
        /// Starts at -10 so the first ApplyUiScale reads the convar immediately.
        /// </summary>
        private float hudScaleReadAt = -10f;

        /// <summary>
        /// hud_scale is a percentage. For example, "80" becomes 0.8 and "200" is clamped to 1.5. A
        /// missing console or convar, text that does not parse, a value of zero or less, or any
        /// thrown exception all give 1.
        /// </summary>
        private static float GameHudScale()
        {
            try
            {
                var cv = Console.instance ? Console.instance.FindConVar("hud_scale") : null;
                float v;
                // Invariant culture keeps a value like "90.5" parsing the same on locales that use
                // a comma as the decimal separator.
                if (cv != null && float.TryParse(cv.GetString(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0f)
                    return Mathf.Clamp(v / 100f, 0.5f, 1.5f);
            }
            catch (System.Exception) { }
            return 1f;
        }

        internal void SetUiHidden(bool hidden)
        {
            layers.SetHidden(hidden);
        }

        /// <summary>
        /// Step order matters. Input is refreshed before any reads, windows and Escape are handled
        /// before the controllers see clicks that may have been swallowed, and the controllers run
        /// before the panels that display their state.
        /// </summary>
        private void Update()
        {
            long perf = Dev.Perf.Begin();
            Dev.Perf.Frame();
            ClientInput.Refresh();
            ApplyUiScale();
            layers.Tick();          // drain input-enable requests BEFORE anything reads the mouse
            // A fully transparent HUD while paused hides it behind the pause screen. The 0.35
            // alpha only dims it while mouse input belongs to something else.
            bool paused = PauseManager.isPaused || PauseManager.PauseScreenIsOpen();
            layers.SetAlpha(paused ? 0f : (ClientInput.MouseBlocked ? 0.35f : 1f));

            // The rebuild waits for SceneInfo ground nodes because the map is built from them.
            if (mapDirty && SceneInfo.instance && SceneInfo.instance.groundNodes)
            {
                // Cleared before the attempt, so a failing rebuild is logged once per stage
                // instead of on every frame.
                mapDirty = false;
                try { MapInfo.Rebuild(); minimap.OnMapChanged(); }
                catch (System.Exception e) { Plugin.Log.LogError("MapInfo.Rebuild failed: " + e); }
            }

            // The same condition is recomputed in LateUpdate. Without a live stage and run, or
            // once the server reports game over, run-only panels are hidden and run-only windows
            // are closed.
            bool runActive = Stage.instance != null && Run.instance != null && !Run.instance.isGameOverServer;
            minimap.SetVisible(runActive);
            purse.SetVisible(runActive);
            runPanel.SetVisible(runActive);
            itemStrip.SetVisible(runActive);

            // Keeps retrying each frame until TryInitialFocus marks the stage as focused.
            if (!focusedThisStage && runActive && Camera) TryInitialFocus();

            // A real Escape press is ignored while the guard is set or the keyboard is claimed
            // elsewhere. An injected Escape bypasses both checks.
            if ((!EscapeGuardActive && ClientInput.RawKeyDown(KeyCode.Escape) && !ClientInput.KeyboardBlocked) ||
                ClientInput.InjectedKeyDown(KeyCode.Escape)) ConsumeEscape();

            // Any click on either button dismisses the item card. Swallowing the click stops the
            // same click from also selecting or ordering.
            if (itemCard.Visible)
                for (int b = 0; b < 2; b++)
                    if (ClientInput.MouseDown(b)) { itemCard.Hide(); ClientInput.Swallow(b); }

            // Help is the only window that can open outside an active run.
            if (ClientInput.KeyDown(Settings.KeyHelp.Value)) Open(WindowKind.Help);
            if (runActive)
            {
                if (ClientInput.KeyDown(Settings.KeyBarracks.Value)) Open(WindowKind.Barracks);
                if (ClientInput.KeyDown(Settings.KeyInventory.Value)) Open(WindowKind.Items);
                // A click on the purse opens the barracks, on the item strip an item card, on the
                // objectives the teleporter action, on the defeat banner a revive.
                if (ClientInput.MouseDown(LMB))
                {
                    Vector2 at = ClientInput.Mouse;
                    // Looked up before the chain below. It is only used when the click is not on
                    // the purse, which wins where the two overlap.
                    ItemIndex strip = itemStrip.ItemAt(at);
                    if (purse.Contains(at)) Open(WindowKind.Barracks);
                    else if (strip != ItemIndex.None) ItemCard.Show(strip);
                    else if (runPanel.ObjectivesContain(at)) orders.TeleporterAction();
                    else if (defeat.Contains(at)) orders.Revive(null);
                }
            }
            else { barracks.Hide(); inventory.Hide(); itemCard.Hide(); }
            // Clicking anywhere outside the UI closes the open window, and the click is swallowed
            // so it does not reach the world.
            if (AnyWindow && !ClientInput.PointerOverUi)
                for (int b = 0; b < 2; b++)
                    if (ClientInput.MouseDown(b)) { CloseWindows(); ClientInput.Swallow(b); }

            // Fetched once so the alerts, scouting, order and selection steps all see the same
            // hero list this frame.
            IReadOnlyList<Hero> heroes = CurrentHeroes();
            // World input is suppressed while paused or while the help sheet covers the screen.
            bool cameraActive = runActive && !PauseManager.isPaused && !help.Visible;

            if (Camera & runActive)
            {
                HandleMinimapMouse();
                if (ClientInput.KeyDown(Settings.KeyFocusSelected.Value)) FocusSelectionOrArmy();
                // Jumps instantly (false) to the position of the most recent alert, and only when
                // an alert is pending.
                if (alerts.HasAlert && ClientInput.KeyDown(Settings.KeyLastAlert.Value))
                    Camera.FocusOn(alerts.LastPosition, false);
            }

            if (runActive)
            {
                // Alert state is cleared outside a run so an old alert cannot be jumped to in the
                // next one.
                alerts.Tick(heroes);
                Scouting.Tick(heroes, Camera);
            }
            else alerts.Reset();

            // Each block is timed into its own Dev.Perf slot, and the whole Update is timed into
            // Ui at the end.
            long perfPart = Dev.Perf.Begin();
            orders.Tick(heroes, cameraActive);
            Dev.Perf.End(ref Dev.Perf.Part[6], perfPart);
            perfPart = Dev.Perf.Begin();
            selectionController.Tick(heroes, Camera, cameraActive);
            // Hover is only tracked when a scene camera exists to cast from.
            orders.UpdateHover(heroes, cameraActive && Camera && Camera.SceneCam);
            Dev.Perf.End(ref Dev.Perf.Part[5], perfPart);

            perfPart = Dev.Perf.Begin();
            // Each panel ticks inside its own try, so an exception in one panel still lets every
            // later panel update this frame.
            try { purse.Tick(Time.unscaledDeltaTime); } catch (System.Exception e) { Failed(PanelPurse, e); }
            try { runPanel.Tick(); } catch (System.Exception e) { Failed(PanelRun, e); }
            try { itemStrip.Tick(); } catch (System.Exception e) { Failed(PanelItems, e); }
            try { defeat.Tick(runActive); } catch (System.Exception e) { Failed(PanelDefeat, e); }
            Dev.Perf.End(ref Dev.Perf.Part[4], perfPart);

            perfPart = Dev.Perf.Begin();
            try { barracks.Tick(); } catch (System.Exception e) { Failed(PanelBarracks, e); }
            try { inventory.Tick(); } catch (System.Exception e) { Failed(PanelInventory, e); }
            try { help.Tick(); } catch (System.Exception e) { Failed(PanelHelp, e); }
            try { itemCard.Tick(); } catch (System.Exception e) { Failed(PanelItemCard, e); }
            Dev.Perf.End(ref Dev.Perf.Part[7], perfPart);

            perfPart = Dev.Perf.Begin();
            try { roster.Tick(Selection, orders, runActive); } catch (System.Exception e) { Failed(PanelRoster, e); }
            Dev.Perf.End(ref Dev.Perf.Part[2], perfPart);
            perfPart = Dev.Perf.Begin();
            try { commandCard.Tick(Selection, orders, runActive); } catch (System.Exception e) { Failed(PanelCommand, e); }
            try
            {
                // The ability bar reports which window button was clicked. Routing it through Open
                // gives it the same toggle behaviour as the hotkeys.
                var target = abilityBar.Tick(orders, runActive, barracks.Visible, inventory.Visible, help.Visible);
                if (target == AbilityBar.Screen.Barracks) Open(WindowKind.Barracks);
                else if (target == AbilityBar.Screen.Items) Open(WindowKind.Items);
                else if (target == AbilityBar.Screen.Help) Open(WindowKind.Help);
            }
            catch (System.Exception e) { Failed(PanelAbilities, e); }
            Dev.Perf.End(ref Dev.Perf.Part[3], perfPart);

            perfPart = Dev.Perf.Begin();
            // runPanel has already ticked this frame, so its Bottom is current when the loot feed
            // is placed just below it.
            try { lootFeed.SetTop(runPanel.Bottom); lootFeed.Tick(); } catch (System.Exception e) { Failed(PanelLoot, e); }
            try { toast.Tick(); } catch (System.Exception e) { Failed(PanelToast, e); }
            // No tooltip while the mouse is blocked or an item card is up.
            if (ClientInput.MouseBlocked || itemCard.Visible) TorvoNex.UI.Tooltip.Clear();
            // Ticked last, after every panel has had a chance to set or clear the tooltip this
            // frame.
            try { tooltip.Tick(); } catch (System.Exception e) { Failed(PanelTooltip, e); }
            Dev.Perf.End(ref Dev.Perf.Part[7], perfPart);
            Dev.Perf.End(ref Dev.Perf.Ui, perf);
        }

        /// <summary>
        /// Covers only the three mutually exclusive windows; the item card is handled separately.
        /// </summary>
        private bool AnyWindow { get { return barracks.Visible || inventory.Visible || help.Visible; } }
        /// <summary>
        /// Acts as a toggle. If barracks is open and barracks is requested, everything closes and
        /// it stays closed. If inventory is open and barracks is requested, inventory closes and
        /// barracks opens.
        /// </summary>
        private void Open(WindowKind which)
        {
            bool was = which == WindowKind.Barracks ? barracks.Visible
                : which == WindowKind.Items ? inventory.Visible : help.Visible;
            CloseWindows();
            if (was) return;
            // CloseWindows has just hidden help, so Toggle below always opens it.
            if (which == WindowKind.Barracks) barracks.Show();
            else if (which == WindowKind.Items) inventory.Show();
            else help.Toggle();
        }

        private void CloseWindows()
        {
            barracks.Hide();
            inventory.Hide();
            help.Hide();
        }

        /// <summary>
        /// UI hit test registered with ClientInput: true for a point over one of these HUD widgets.
        /// </summary>
        private bool HudContains(Vector2 point)
        {
            return purse.Contains(point) || itemStrip.Contains(point) ||
                   runPanel.ObjectivesContain(point) || defeat.Contains(point) ||
                   help.Contains(point) || itemCard.Contains(point);
        }

        /// <summary>
        /// One panel failing must not take the others down with it: a display glitch is not a
        /// reason to lose the picture. The first failure per panel is logged, the rest are silent.
        /// </summary>
        private void Failed(int panel, System.Exception e)
        {
            if (panelFailed[panel]) return;
            panelFailed[panel] = true;
            Plugin.Log.LogError("TorvoNex UI: the " + PanelNames[panel] + " failed (the rest goes on): " + e);
        }

        /// <summary>
        /// Running in LateUpdate with a late execution order means the overlay and minimap see this
        /// frame's final camera and selection.
        /// </summary>
        private void LateUpdate()
        {
            bool runActive = Stage.instance != null && Run.instance != null && !Run.instance.isGameOverServer;
            long overlayPart = Dev.Perf.Begin();
            // Without a usable camera, or while the mouse is blocked, the overlay is still drawn,
            // but with no camera and an empty cursor.
            if (runActive && !ClientInput.MouseBlocked && Camera && Camera.SceneCam)
                overlay.Draw(Camera, Selection, CurrentHeroes(), orders.Cursor);
            else
                overlay.Draw(null, Selection, CurrentHeroes(), default(OrderController.CursorInfo));
            Dev.Perf.End(ref Dev.Perf.Part[0], overlayPart);
            overlayPart = Dev.Perf.Begin();
            // Ticked even outside a run. Whether it shows is decided by SetVisible in Update.
            minimap.Tick(Camera, Selection, Time.unscaledDeltaTime);
            Dev.Perf.End(ref Dev.Perf.Part[1], overlayPart);
        }

        /// <summary>
        /// Works in two stages. While any hero is airborne or in a vehicle, the camera only looks
        /// at the rough army position, snapped to the ground. Once everyone is on foot, it focuses
        /// on them, sets the rally point there, and selects all heroes if nothing is selected yet.
        /// </summary>
        private void TryInitialFocus()
        {
            Vector3? center = ArmyCenter(true);
            if (!center.HasValue)
            {
                // Nobody on foot yet: look at the army, but leave the initial focus pending.
                Vector3? anywhere = ArmyCenter(false);
                if (anywhere.HasValue)
                {
                    Camera.FocusOn(Formation.SnapToGround(anywhere.Value), true);
                    Camera.SetDistance(StartDistance);
                }
                return;
            }

            Camera.FocusOn(center.Value, true);
            Camera.SetDistance(StartDistance);
            focusedThisStage = true;
            orders.RallyPoint = center.Value;
            if (Selection.Count == 0)
            {
                var heroes = CurrentHeroes();
                if (heroes.Count > 0) Selection.Set(heroes);
            }
        }

        /// <summary>
        /// Stays true across frames while the button that began on the map is held, and clears when
        /// the button is released.
        /// </summary>
        private bool draggingMinimap;
        /// <summary>
        /// Camera distance applied by both branches of TryInitialFocus.
        /// </summary>
        private const float StartDistance = 31f;

        /// <summary>
        /// Pans rather than jumps (true) while dragging. If the cursor maps to no world point, the
        /// camera stays where it is.
        /// </summary>
        private void HandleMinimapMouse()
        {
            if (!ClientInput.MouseHeld(LMB)) { draggingMinimap = false; return; }
            // Only a click that began on the map grabs it: a camera drag that wanders over it must
            // not yank the view around.
            if (ClientInput.MouseDown(LMB) && minimap.Contains(ClientInput.Mouse)) draggingMinimap = true;
            if (!draggingMinimap) return;
            Vector3? world = minimap.ScreenToWorld(ClientInput.Mouse);
            if (world.HasValue) Camera.PanTo(world.Value, true);
        }

        /// <summary>
        /// Two presses less than 0.35 seconds apart switch to follow. For example, presses at 10.0
        /// and 10.2 differ by 0.2, which counts as a double. A single press stops following and
        /// jumps to the selection, or to the army when nothing is selected.
        /// </summary>
        private void FocusSelectionOrArmy()
        {
            float now = Time.unscaledTime;
            bool doubled = now - lastFocusPress < 0.35f;
            lastFocusPress = now;

            if (doubled)
            {
                // The lambda is re-evaluated whenever the camera asks for a target, so following
                // tracks the selection as it moves and changes, and falls back to the army when
                // the selection empties.
                Camera.FollowTarget = () =>
                {
                    Vector3? c = Selection.Center();
                    return c.HasValue ? c : ArmyCenter();
                };
                TorvoNex.UI.Toast.Show(Loc.Get("TORVONEX_CAMERA_FOLLOW"));
                return;
            }

            if (Camera.IsFollowing) Camera.FollowTarget = null;
            Vector3? target = Selection.Center();
            if (!target.HasValue) target = ArmyCenter();
            if (target.HasValue) Camera.FocusOn(target.Value, false);
        }

        /// <summary>
        /// Returns the mean corePosition of matching bodies. For example, heroes at (0,0,0) and
        /// (10,0,4) give (5,0,2). Returns null when no body matches.
        /// </summary>
        internal static Vector3? ArmyCenter(bool requireOnFoot = false)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            var all = CharacterBody.readOnlyInstancesList;
            // Without marked heroes, any living player body counts as the army.
            for (int pass = 0; pass < 2 && n == 0; pass++)
                for (int i = 0; i < all.Count; i++)
                {
                    var b = all[i];
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    if (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player) continue;
                    // When requireOnFoot is set, bodies in a vehicle or with a motor that is not
                    // grounded are skipped.
                    if (requireOnFoot && (b.currentVehicle || (b.characterMotor && !b.characterMotor.isGrounded))) continue;
                    if (pass == 0 && HeroMarker.Of(b) == null) continue;
                    sum += b.corePosition;
                    n++;
                }
            return n > 0 ? (Vector3?)(sum / n) : null;
        }

        private IReadOnlyList<Hero> CurrentHeroes()
        {
            var state = HcState.Instance;
            return state != null ? state.Heroes : NoHeroes;
        }

        /// <summary>
        /// Only flags and caches are reset here. The map is rebuilt by the next Update that finds
        /// ground nodes, and the initial focus is retried until it succeeds.
        /// </summary>
        private void OnStageStart(Stage stage)
        {
            mapDirty = true;
            CameraGround.Clear();
            focusedThisStage = false;
            Scouting.Reset();
            Interactables.ResetForStage();
        }

        /// <summary>
        /// Gold with no known position produces no popup. For example, 25 gold at a point shows
        /// "+$25" there in gold.
        /// </summary>
        private static void OnGoldGained(uint amount, Vector3? at)
        {
            if (at.HasValue)
                Feedback.Popup("+$" + amount, at.Value, UiKit.Gold);
        }

        /// <summary>
        /// A rank-up is announced with a toast and a row of stars over the hero's body.
        /// </summary>
        private static void OnRankedUp(Hero hero)
        {
            // The star count equals the rank, so rank 3 shows three stars, 2 units above the
            // body's core. The toast is still shown when the body is gone.
            Toast.Show(Loc.Format("TORVONEX_RANK_UP", hero.DisplayName, hero.Rank));
            var anchor = hero.Body;
            if (!anchor) return;
            Feedback.Popup(new string('★', hero.Rank), anchor.corePosition + Vector3.up * 2f, UiKit.Gold);
        }

        /// <summary>
        /// Explains why a hero's interaction was refused; other failure kinds stay silent.
        /// </summary>
        private static void OnInteractFailed(Hero hero, GameObject target, InteractFailure why)
        {
            // A null hero is shown as "?" so the message still formats.
            string who = hero != null ? hero.DisplayName : "?";
            switch (why)
            {
                case InteractFailure.NoGold:
                    CostTypeIndex kind; int price;
                    // The price reported by the lookup becomes part of the message; the cost kind
                    // is not used.
                    Interactables.TryGetPrice(target, out kind, out price);
                    Toast.Error(Loc.Format("TORVONEX_LOOT_FAILED_GOLD", who, price));
                    break;
                case InteractFailure.CannotPay:
                    Toast.Error(Loc.Format("TORVONEX_LOOT_FAILED_PRICE", who));
                    break;
                case InteractFailure.Unreachable:
                    Toast.Error(Loc.Format("TORVONEX_LOOT_FAILED_REACH", who));
                    break;
            }
        }
    }
}
