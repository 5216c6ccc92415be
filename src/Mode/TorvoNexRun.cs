using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorvoNex.Army;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Holds the TorvoNex state during a run. The survivors of the lobby's
    /// players, topped up with random unlocked survivors, form the starting army.
    /// </summary>
    public class TorvoNexRun : MonoBehaviour
    {
        /// <summary>Prefab name; also the value of the game-mode choice.</summary>
        public const string PrefabName = "TorvoNexRun";
        public const string NameToken = "TORVONEX_GAMEMODE_NAME";

        public static TorvoNexRun Instance { get; private set; }
        public static bool IsActive => Instance != null;
        /// <summary>
        /// True only when this component sits on the run object itself.
        /// </summary>
        public static bool IsModeRun(Run run) => run && run.GetComponent<TorvoNexRun>();

        public ArmyManager Army { get; } = new ArmyManager();
        internal ItemDistributor Items { get; } = new ItemDistributor();
        private bool subscribed;
        private HcState state;
        private bool syncPending;

        /// <summary>The replicated state on the same object (cached).</summary>
        public HcState State => state ? state : (state = GetComponent<HcState>());

        /// <summary>Where new heroes gather; starts at the spawn point, then you move it.</summary>
        public Vector3 RallyPoint { get; set; }

        /// <summary>Fired after every pool mutation (purchase, death, recruit) so hooks re-sync.</summary>
        public event System.Action PoolChanged;

        /// <summary>Hand out items — right away, or once the current stage has
        /// finished unloading.</summary>
        public void OnPoolChanged()
        {
            if (ItemDistributor.StageUnloading(Army))
            {
                // Stage is being rebuilt: loot handed out now would land in the
                // outgoing stage and be deleted with it — so don't.
                if (!syncPending && isActiveAndEnabled) { syncPending = true; StartCoroutine(SyncAfterUnload()); }
            }
            else
            {
                // A distribution failure is logged and swallowed, so the roster is still published
                // and PoolChanged still fires.
                try { Items.Sync(Army); }
                catch (System.Exception ex) { Plugin.Log.LogError("Item distribution failed: " + ex); }
            }
            // The roster is published even while item hand-out is deferred.
            PublishRoster();
            PoolChanged?.Invoke();
        }

        private IEnumerator SyncAfterUnload()
        {
            // After 300 frames the loop gives up waiting, and Sync runs even if the stage is still
            // unloading.
            int frames = 0;
            // Frame-based, at most 300 frames.
            while (frames < 300 && ItemDistributor.StageUnloading(Army)) { frames++; yield return null; }
            // Cleared before syncing, so a later pool change can schedule a new wait.
            syncPending = false;
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"Items: handed out after the stage unload ({frames} frame(s) later).");
            try { Items.Sync(Army); }
            catch (System.Exception ex) { Plugin.Log.LogError("Item distribution failed: " + ex); }
            PublishRoster();
            PoolChanged?.Invoke();
        }

        public void PublishRoster()
        {
            if (NetworkServer.active && State != null)
                State.ServerPublishRoster(Army);
        }

        private void OnEnable()
        {
            Instance = this;
            Plugin.Log.LogInfo($"TorvoNex run started (server={NetworkServer.active}).");
            // On a host both blocks run. The subscribed flag keeps a re-enable from adding the
            // server handlers twice.
            if (NetworkServer.active && !subscribed)
            {
                Stage.onServerStageBegin += OnServerStageBegin;
                PurchaseInteraction.onPurchaseGlobalServer += Purse.OnPurchase;
                subscribed = true;
                Economy.ResetForNewRun();
                RunStats.Reset();
                RunStats.Subscribe();
                ArmyUpgrades.Reset();
                TorvoNex.Net.CommandChannel.RegisterServer();
                // Added only when missing, so re-enabling does not stack duplicate components.
                if (!GetComponent<RunFlow>()) gameObject.AddComponent<RunFlow>();
                if (!GetComponent<EnemyHunt>()) gameObject.AddComponent<EnemyHunt>();
            }
            if (NetworkClient.active)
            {
                TorvoNex.Net.CommandChannel.RegisterClient();
                CreateClientSide();
            }
        }

        private void OnDisable()
        {
            DestroyClientSide();
            // Only handlers this instance subscribed are removed, and the army and items are reset
            // for the next run.
            if (subscribed)
            {
                Stage.onServerStageBegin -= OnServerStageBegin;
                PurchaseInteraction.onPurchaseGlobalServer -= Purse.OnPurchase;
                subscribed = false;
                RunStats.Unsubscribe();
            }
            if (Instance == this) Instance = null;
            Army.Clear();
            Items.Reset();
        }

        private void OnServerStageBegin(Stage stage)
        {
            // Interactables reset on every stage; the army spawns only while it is empty, which is
            // normally just the first stage.
            Interactables.ResetForStage();
            try
            {
                // First server-side stage of the run: assemble the starting army.
                if (Army.Count == 0)
                    StartCoroutine(SpawnStartingArmy(stage));
            }
            catch (System.Exception ex) { Plugin.Log.LogError("OnServerStageBegin failed: " + ex); }
        }

        private IEnumerator SpawnStartingArmy(Stage stage)
        {
            // Wait (within the stage) for spawn points so positions are meaningful.
            float waited = 0f;
            // Waits at most 5 s of unscaled time. If no spawn point appears, heroes start at the
            // origin or at the stage's player spawn.
            while (SpawnPoint.readOnlyInstancesList.Count == 0 && waited < 5f)
            {
                waited += UnityEngine.Time.unscaledDeltaTime;
                yield return null;
            }
            // Rechecked after the wait, because the stage may be gone or the army may already be
            // filled.
            if (!stage || Army.Count > 0) yield break;

            Economy.ResetForNewRun();

            // Every player's survivor joins the starting army.
            var players = PlayerCharacterMasterController.instances;
            if (players.Count == 0)
                Plugin.Log.LogWarning("No commander (player master) found; starting with the default survivor.");

            int started = 0;
            // Runs at least once, so with no players a single hero of the default survivor is
            // still recruited.
            for (int i = 0; i < System.Math.Max(1, players.Count); i++)
            {
                CharacterMaster master = i < players.Count ? players[i].master : null;
                SurvivorDef survivor = null;
                if (master && master.bodyPrefab)
                    survivor = SurvivorCatalog.FindSurvivorDefFromBody(master.bodyPrefab);
                if (!survivor) survivor = SurvivorCatalog.defaultSurvivor;
                if (!survivor)
                {
                    Plugin.Log.LogError("No survivor to start the army with.");
                    continue;
                }

                // Heroes start at the stage's player spawn; the rally point
                // follows the first of them.
                Vector3 pos = Vector3.zero;
                Quaternion rot = Quaternion.identity;
                Transform spawn = stage.GetPlayerSpawnTransform();
                if (spawn) { pos = spawn.position; rot = spawn.rotation; }
                // The rally point keeps moving until one recruit succeeds, so a failed first
                // recruit does not leave it at that position.
                if (started == 0) RallyPoint = Orders.Formation.SnapToGround(pos);

                Loadout loadout = master ? master.loadout : null;
                bool withPod = stage.usePod && RoR2.Run.instance && RoR2.Run.instance.spawnWithPod;
                if (RecruitHero(survivor, loadout, pos, rot, withPod) != null) started++;
            }

            // Fill up to the starting size with random unlocked survivors.
            int startLimit = Mathf.Min(Settings.StartingHeroes.Value, LobbyRules.ArmyLimit);
            // The army is topped up only if a player hero started, and never beyond the lobby's
            // army limit.
            if (started > 0 && Army.Count < startLimit)
            {
                var pool = new List<SurvivorDef>();
                foreach (SurvivorDef s in ArmyService.Candidates())
                    if (!Army.Contains(s) && ArmyService.IsUnlocked(s) && s.CheckRequiredExpansionEnabled()
                        && s.CheckLocalUserHasRequiredEntitlement())
                        pool.Add(s);
                // Each picked survivor is removed from the pool, so no survivor is added twice.
                // The loop stops early once the pool runs out.
                while (Army.Count < startLimit && pool.Count > 0)
                {
                    int pick = UnityEngine.Random.Range(0, pool.Count);
                    SurvivorDef s = pool[pick];
                    pool.RemoveAt(pick);
                    Vector3 pos = Orders.Formation.GroundNear(RallyPoint, 3f, 9f, Army.Heroes);
                    bool withPod = stage.usePod && RoR2.Run.instance && RoR2.Run.instance.spawnWithPod;
                    if (RecruitHero(s, ArmyService.LoadoutFor(s), pos, Quaternion.identity, withPod) != null)
                        started++;
                }
            }

            // Published once, after all recruits, rather than once per hero.
            PublishRoster();
            RunFlow flow = GetComponent<RunFlow>();
            if (flow) flow.BeginRelocateRally();
            Plugin.Log.LogInfo($"Starting army created: {started} hero(es).");
        }

        /// <summary>Create one army hero. Spawn/rally behaviour lives in ArmyManager.</summary>
        public Hero RecruitHero(SurvivorDef survivor, Loadout loadout, Vector3 position, Quaternion rotation, bool withPod)
        {
            Hero hero = Army.Recruit(survivor, loadout, position, rotation, withPod);
            if (hero == null) return null;

            // Open the pod once the hero has landed.
            if (withPod) StartCoroutine(OpenPodWhenLanded(hero));

            // Give the new hero the items the others already have.
            try
            {
                // Catch-up runs before Sync so that the new hero counts in the distribution.
                Items.CatchUp(Army, hero);
                Items.Sync(Army);
            }
            catch (System.Exception ex) { Plugin.Log.LogError("Item catch-up failed: " + ex); }

            return hero;
        }

        /// <summary>Every half second, try to leave the pod while the body still
        /// sits in a vehicle; stop once it is out (after the first second) or
        /// after 40 seconds.</summary>
        private IEnumerator OpenPodWhenLanded(Hero hero)
        {
            float timeout = 40f;
            while (timeout > 0f && hero != null && hero.Exists)
            {
                timeout -= 0.5f;
                yield return new WaitForSeconds(0.5f);
                CharacterBody body = hero.Body;
                if (!body) continue;
                VehicleSeat seat = body.currentVehicle;
                if (!seat)
                {
                    // The timer starts at 40 and drops 0.5 per tick, so below 38 means more than a
                    // second has passed. An unseated body during that first second is not yet
                    // taken as landed.
                    if (timeout < 38f) break; // landed (had time to be seated)
                    continue;
                }
                Interactor interactor = body.GetComponent<Interactor>();
                if (interactor) interactor.AttemptInteraction(seat.gameObject);
            }
        }

        // ---------- client side ----------
        private GameObject clientRoot;

        private void CreateClientSide()
        {
            // Guards against a second client root when OnEnable runs again.
            if (clientRoot) return;
            clientRoot = new GameObject("TorvoNex.Client");
            // Kept across scene loads and destroyed only in OnDisable.
            Object.DontDestroyOnLoad(clientRoot);
            try { clientRoot.AddComponent<TorvoNex.Client.ClientRoot>(); }
            catch (System.Exception ex) { Plugin.Log.LogError("Client side failed to start: " + ex); }
        }

        private void DestroyClientSide()
        {
            if (clientRoot) Object.Destroy(clientRoot);
            clientRoot = null;
        }
    }

    /// <summary>Adds TorvoNex to the game-mode pickers of the multiplayer menus.</summary>
    internal static class LobbyPatches
    {
        internal static void AddChoice(RoR2.UI.CarouselController picker)
        {
            if (!picker) return;
            // Null choices are treated as an empty list.
            var choices = picker.choices ?? new RoR2.UI.CarouselController.Choice[0];
            // Skipped if the mode is already listed, so rebuilding the menu does not add it twice.
            if (choices.Any(c => c.suboptionDisplayToken == TorvoNexRun.NameToken)) return;
            var list = choices.ToList();
            list.Add(new RoR2.UI.CarouselController.Choice
            {
                suboptionDisplayToken = TorvoNexRun.NameToken,
                convarValue = TorvoNexRun.PrefabName,
            });
            picker.choices = list.ToArray();
        }

        [HarmonyLib.HarmonyPatch(typeof(RoR2.UI.MainMenu.MultiplayerMenuController), "BuildGameModeChoices")]
        internal static class MultiplayerMenu
        {
            /// <summary>
            /// Runs before the original BuildGameModeChoices.
            /// </summary>
            private static void Prefix(RoR2.UI.MainMenu.MultiplayerMenuController __instance)
            {
                AddChoice(__instance.gameModePicker);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(RoR2.UI.MainMenu.LocalMultiplayerMenuController), "BuildGameModeChoices")]
        internal static class LocalMultiplayerMenu
        {
            private static void Prefix(RoR2.UI.MainMenu.LocalMultiplayerMenuController __instance)
            {
                AddChoice(__instance.gameModePicker);
            }
        }
    }
}
