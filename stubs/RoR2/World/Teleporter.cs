// Stand-in for Risk of Rain 2 (RoR2): the teleporter and its holdout zone.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2 {
    public partial class TeleporterInteraction : NetworkBehaviour, IInteractable {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }

        public static TeleporterInteraction instance { get; private set; }
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static event Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public static event Action<TeleporterInteraction> onTeleporterFinishGlobal;

        public HoldoutZoneController holdoutZoneController;
        public SceneExitController sceneExitController;
        public bool locked;
        ActivationState state = ActivationState.Idle;

        public ActivationState activationState {
            get { return state; }
            set { state = value; }
        }

        public bool isCharging { get { return state == ActivationState.Charging || state == ActivationState.IdleToCharging; } }
        public bool isCharged { get { return state >= ActivationState.Charged; } }

        void Awake() {
            if (!holdoutZoneController) holdoutZoneController = GetComponent<HoldoutZoneController>();
            if (!sceneExitController) sceneExitController = GetComponent<SceneExitController>();
            if (holdoutZoneController) holdoutZoneController.enabled = false;
        }

        void OnEnable() {
            instance = this;
            InterfaceInstanceTracker<IInteractable>.Add(this);
        }

        void OnDisable() {
            if (instance == this) instance = null;
            InterfaceInstanceTracker<IInteractable>.Remove(this);
        }

        void FixedUpdate() {
            if (!NetworkServer.active) return;
            switch (state) {
                case ActivationState.IdleToCharging:
                    // In this stub IdleToCharging lasts a single server physics step before
                    // charging starts, whereas the game holds the teleporter in a timed start-up
                    // state first.
                    state = ActivationState.Charging;
                    break;
                case ActivationState.Charging:
                    if (holdoutZoneController && holdoutZoneController.charge >= 1f) {
                        state = ActivationState.Charged;
                        onTeleporterChargedGlobal?.Invoke(this);
                    }
                    break;
            }
        }

        public Interactability GetInteractability(Interactor activator) {
            if (locked) return Interactability.Disabled;
            return state == ActivationState.Idle || state == ActivationState.Charged ? Interactability.Available : Interactability.Disabled;
        }

        public void OnInteractionBegin(Interactor activator) {
            if (!NetworkServer.active) return;
            if (state == ActivationState.Idle) {
                state = ActivationState.IdleToCharging;
                if (holdoutZoneController) holdoutZoneController.enabled = true;
                onTeleporterBeginChargingGlobal?.Invoke(this);
            } else if (state == ActivationState.Charged) {
                state = ActivationState.Finished;
                onTeleporterFinishGlobal?.Invoke(this);
                if (sceneExitController) sceneExitController.Begin();
                else if (Run.instance) {
                    if (Stage.instance) Stage.instance.CompleteServer();
                    Run.instance.PickNextStageSceneFromCurrentSceneDestinations();
                    Run.instance.AdvanceStage(Run.instance.nextStageScene);
                }
            }
        }
    }

    public partial class HoldoutZoneController : MonoBehaviour {
        public static event Action<HoldoutZoneController> onChargedGlobal;

        public float baseRadius = 60f;
        public float baseChargeDuration = 90f;
        public float minimumRadius = 1f;
        public TeamIndex chargingTeam = TeamIndex.Player;
        public string inBoundsObjectiveToken = "OBJECTIVE_CHARGE_TELEPORTER";
        public string outOfBoundsObjectiveToken = "OBJECTIVE_CHARGE_TELEPORTER_OOB";
        public bool showObjective = true;
        public float dischargeRate;
        public float currentRadius;
        float _charge;

        public float charge { get { return _charge; } set { _charge = Mathf.Clamp01(value); } }
        public int displayChargePercent { get { return Mathf.FloorToInt(_charge * 100f); } }
        public bool isAnyoneCharging { get; private set; }

        public delegate void CalcRadiusDelegate(ref float radius);
        public delegate void CalcChargeRateDelegate(ref float rate);
        public event CalcRadiusDelegate calcRadius;
        public event CalcChargeRateDelegate calcChargeRate;

        void Awake() { currentRadius = baseRadius; }

        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }

        void FixedUpdate() {
            if (!NetworkServer.active || _charge >= 1f) return;
            float radius = baseRadius;
            calcRadius?.Invoke(ref radius);
            currentRadius = Mathf.Max(minimumRadius, radius);
            int inside = CountPlayersInRadius(this, transform.position, currentRadius * currentRadius, chargingTeam);
            int living = CountLivingPlayers(chargingTeam);
            isAnyoneCharging = inside > 0;
            float rate = 0f;
            if (inside > 0) rate = Mathf.Pow(inside / (float)Mathf.Max(1, living), 0.5f) / Mathf.Max(0.01f, baseChargeDuration);
            else rate = -dischargeRate;
            calcChargeRate?.Invoke(ref rate);
            charge = _charge + rate * Time.fixedDeltaTime;
            if (_charge >= 1f) onChargedGlobal?.Invoke(this);
        }

        public void FullyChargeHoldoutZone() {
            charge = 1f;
            onChargedGlobal?.Invoke(this);
        }

        public bool IsBodyInChargingRadius(CharacterBody body) {
            if (!body) return false;
            return IsInBounds(body.transform.position);
        }

        public bool IsInBounds(Vector3 position) {
            Vector3 d = position - transform.position;
            d.y = 0f;
            return d.sqrMagnitude <= currentRadius * currentRadius;
        }

        public static int CountPlayersInRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, TeamIndex teamIndex) {
            int n = 0;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances) {
                if (!p || !p.master || p.master.teamIndex != teamIndex) continue;
                CharacterBody body = p.master.GetBody();
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                Vector3 d = body.transform.position - origin;
                if (d.sqrMagnitude <= chargingRadiusSqr) n++;
            }
            return n;
        }

        public static int CountLivingPlayers(TeamIndex teamIndex) {
            int n = 0;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances) {
                if (!p || !p.master || p.master.teamIndex != teamIndex) continue;
                CharacterBody body = p.master.GetBody();
                if (body && body.healthComponent && body.healthComponent.alive) n++;
            }
            return n;
        }
    }
}
