// Stand-in for Risk of Rain 2 (EntityStates): entity states and their state machine.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public partial class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public GameObject gameObject => outer ? outer.gameObject : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        protected float GetDeltaTime() => Time.fixedDeltaTime;
        protected T GetComponent<T>() where T : Component => gameObject ? gameObject.GetComponent<T>() : null;
    }

    public partial class Idle : EntityState { }

    [Serializable]
    public partial struct SerializableEntityStateType
    {
        public Type stateType { get; set; }

        public SerializableEntityStateType(Type stateType) {
            this.stateType = stateType;
        }
    }

    public static partial class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType) {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType)) return null;
            return (EntityState)Activator.CreateInstance(stateType);
        }

        public static EntityState InstantiateState(SerializableEntityStateType type) => InstantiateState(type.stateType);
    }
}

namespace RoR2
{
    using EntityStates;

    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        [field: NonSerialized] public EntityState state { get; private set; }
        [NonSerialized] private EntityState nextState;

        private void Start() {
            if (state == null && nextState == null) {
                Type type = initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle);
                SetState(EntityStateCatalog.InstantiateState(type) ?? new Idle());
            }
        }

        public void SetNextState(EntityState newNextState) {
            nextState = newNextState;
        }

        public void SetState(EntityState newState) {
            nextState = null;
            if (newState == null) return;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        private void FixedUpdate() {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() {
            state?.Update();
        }

        private void OnDestroy() {
            state?.OnExit();
            state = null;
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName) {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>()) {
                if (machine.customName == customName) return machine;
            }
            return null;
        }
    }
}
