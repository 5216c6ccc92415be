// Stand-in for Risk of Rain 2 (RoR2): the camera rig, its state providers, and the run's stat sheets.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2 {
    public partial struct CameraState {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public partial interface ICameraStateProvider {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }

    public partial class CameraRigController : MonoBehaviour {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public LocalUser localUserViewer;
        public GameObject target;
        public float baseFov = 60f;
        public CameraState currentCameraState;
        public bool hudAllowed = true;
        ICameraStateProvider overrideCam;
        float overrideLerp;

        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        public bool IsOverrideCam(ICameraStateProvider cameraStateProvider) {
            return overrideCam != null && ReferenceEquals(overrideCam, cameraStateProvider);
        }

        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f) {
            overrideCam = newOverrideCam;
            overrideLerp = lerpDuration;
        }

        void LateUpdate() {
            if (localUserViewer != null) {
                CharacterBody body = localUserViewer.cachedBody;
                target = body ? body.gameObject : null;
            }
            CameraState state = currentCameraState;
            if (state.fov <= 0f) state.fov = baseFov;
            if (overrideCam != null && !(overrideCam is UnityEngine.Object o && !o)) {
                overrideCam.GetCameraState(this, ref state);
                hudAllowed = overrideCam.IsHudAllowed(this);
            } else if (target) {
                // With no override, the stub parks the camera a fixed 6 units above and 12 behind
                // the target on the world axes, looking at it, unlike the game's rig, which
                // follows the player's aim.
                state.position = target.transform.position + new Vector3(0f, 6f, -12f);
                state.rotation = Quaternion.LookRotation(target.transform.position - state.position);
                hudAllowed = true;
            }
            currentCameraState = state;
            if (sceneCam) {
                sceneCam.transform.position = state.position;
                sceneCam.transform.rotation = state.rotation;
                if (state.fov > 0f) sceneCam.fieldOfView = state.fov;
            }
        }
    }

    public partial class CameraRigControllerSpectateControls : MonoBehaviour { }
}

namespace RoR2.Stats {
    public partial class StatDef {
        public readonly string name;
        public StatDef(string name) { this.name = name; }
        public static readonly StatDef totalKills = new StatDef("totalKills");
        public static readonly StatDef totalDamageDealt = new StatDef("totalDamageDealt");
        public static readonly StatDef totalDamageTaken = new StatDef("totalDamageTaken");
        public static readonly StatDef highestDamageDealt = new StatDef("highestDamageDealt");
        public static readonly StatDef totalDeaths = new StatDef("totalDeaths");
        public static readonly StatDef goldCollected = new StatDef("goldCollected");
        public static readonly StatDef totalItemsCollected = new StatDef("totalItemsCollected");
        public static readonly StatDef totalStagesCompleted = new StatDef("totalStagesCompleted");
        public static readonly StatDef totalTimeAlive = new StatDef("totalTimeAlive");
        public static readonly StatDef highestLevel = new StatDef("highestLevel");
        public static readonly StatDef totalPurchases = new StatDef("totalPurchases");
    }

    public partial class StatSheet {
        public readonly Dictionary<StatDef, double> values = new Dictionary<StatDef, double>();
        public void PushStatValue(StatDef statDef, ulong statValue) { values[statDef] = statValue; }
        public void PushStatValue(StatDef statDef, double statValue) { values[statDef] = statValue; }
        public ulong GetStatValueULong(StatDef statDef) { return values.TryGetValue(statDef, out double v) ? (ulong)v : 0UL; }
    }

    public partial class PlayerStatsComponent : MonoBehaviour {
        public StatSheet currentStats = new StatSheet();
    }
}
