// Stand-in for Risk of Rain 2 (RoR2.CharacterAI): the AI of a master, its skill drivers and targets.
using System;
using EntityStates;
using RoR2.Navigation;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour
    {
        public partial struct BodyInputs
        {
            public Vector3 desiredAimDirection;
            public Vector3 moveVector;
            public bool pressSprint;
            public bool pressJump;
            public bool pressSkill1;
            public bool pressSkill2;
            public bool pressSkill3;
            public bool pressSkill4;
            public bool pressActivateEquipment;
        }

        public partial struct SkillDriverEvaluation
        {
            public AISkillDriver dominantSkillDriver;
            public Target target;
            public Target aimTarget;
            public float separationSqrMagnitude;
        }

        public delegate void OnBeginSkillDriverDelegate(in SkillDriverEvaluation skillDriverEvaluation);

        public partial class SkillDriverEvaluationContext
        {
            public BaseAI ai;
            public CharacterBody body;
            public HealthComponent healthComponent;
            public float healthFraction;

            public void InitializeFromBaseAI(BaseAI baseAI) {
                ai = baseAI;
                body = baseAI ? baseAI.body : null;
                healthComponent = body ? body.healthComponent : null;
                healthFraction = healthComponent ? healthComponent.combinedHealthFraction : 1f;
            }

            public void Clear() {
                ai = null;
                body = null;
                healthComponent = null;
                healthFraction = 1f;
            }
        }

        public partial class Target
        {
            private readonly BaseAI owner;
            private GameObject _gameObject;

            public CharacterBody characterBody { get; private set; }
            public HealthComponent healthComponent { get; private set; }
            public HurtBox bestHurtBox;
            public bool hasLoS;
            public Vector3? lastKnownBullseyePosition;

            public Target(BaseAI owner) {
                this.owner = owner;
            }

            public GameObject gameObject {
                get => _gameObject ? _gameObject : null;
                set {
                    if (_gameObject == value) return;
                    _gameObject = value;
                    characterBody = value ? value.GetComponent<CharacterBody>() : null;
                    healthComponent = characterBody ? characterBody.healthComponent : null;
                    bestHurtBox = null;
                    hasLoS = value;
                }
            }

            public void Reset() {
                gameObject = null;
                lastKnownBullseyePosition = null;
                hasLoS = false;
            }

            /// <summary>
            /// Line of sight here is only whether the target object still exists, so walls never
            /// block sight in this stub; the game tests sight against world geometry.
            /// </summary>
            public bool TestLOSNow() {
                hasLoS = gameObject;
                return hasLoS;
            }

            public bool GetBullseyePosition(out Vector3 position) {
                if (characterBody) {
                    position = characterBody.corePosition;
                    lastKnownBullseyePosition = position;
                    return true;
                }
                if (gameObject) {
                    position = gameObject.transform.position;
                    lastKnownBullseyePosition = position;
                    return true;
                }
                position = lastKnownBullseyePosition ?? Vector3.zero;
                return lastKnownBullseyePosition.HasValue;
            }

            public void Update() {
                if (gameObject) TestLOSNow();
            }
        }

        public SerializableEntityStateType scanState;
        public bool fullVision;
        public float enemyAttentionDuration = 5f;
        public float enemyAttention;
        public float aimVectorDampTimeOverride = -1f;
        public float aimVectorMaxSpeedOverride = -1f;
        public bool hasAimConfirmation;
        public string selectedSkilldriverName = "";
        [NonSerialized] public SkillDriverEvaluation skillDriverEvaluation;
        public AISkillDriver[] skillDrivers = Array.Empty<AISkillDriver>();
        [NonSerialized] public Target currentEnemy;
        [NonSerialized] public Target customTarget;
        [NonSerialized] public Target leader;
        [NonSerialized] public Target buddy;
        [NonSerialized] public LocalNavigator localNavigator = new LocalNavigator();
        [NonSerialized] public BroadNavigationSystem.Agent broadNavigationAgent;
        public BodyInputs bodyInputs;

        public CharacterMaster master { get; private set; }
        public CharacterBody body { get; private set; }
        public Transform bodyTransform { get; private set; }
        public InputBankTest bodyInputBank { get; private set; }
        public CharacterDirection bodyCharacterDirection { get; private set; }
        public HealthComponent bodyHealthComponent { get; private set; }
        public SkillLocator bodySkillLocator { get; private set; }
        public EntityStateMachine stateMachine { get; private set; }

        public event OnBeginSkillDriverDelegate onBeginSkillDriver;

        private float driverTimer;

        public BaseAI() {
            currentEnemy = new Target(this);
            customTarget = new Target(this);
            leader = new Target(this);
            buddy = new Target(this);
            broadNavigationAgent = NodeGraphNavigationSystem.shared.RequestAgent();
        }

        private void Awake() {
            master = GetComponent<CharacterMaster>();
            stateMachine = EntityStateMachine.FindByCustomName(gameObject, "AI") ?? GetComponent<EntityStateMachine>();
            if (!stateMachine) {
                stateMachine = gameObject.AddComponent<EntityStateMachine>();
                stateMachine.customName = "AI";
            }
            skillDrivers = GetComponents<AISkillDriver>();
        }

        private void OnDestroy() {
            broadNavigationAgent.Dispose();
        }

        public virtual void OnBodyStart(CharacterBody newBody) {
            body = newBody;
            bodyTransform = newBody ? newBody.transform : null;
            bodyInputBank = newBody ? newBody.GetComponent<InputBankTest>() : null;
            bodyCharacterDirection = newBody ? newBody.GetComponent<CharacterDirection>() : null;
            bodyHealthComponent = newBody ? newBody.healthComponent : null;
            bodySkillLocator = newBody ? newBody.GetComponent<SkillLocator>() : null;
            localNavigator.SetBody(newBody);
            broadNavigationAgent.currentPosition = newBody ? newBody.footPosition : (Vector3?)null;
            bodyInputs = default(BodyInputs);
            if (stateMachine && scanState.stateType != null) {
                EntityState state = EntityStateCatalog.InstantiateState(scanState);
                if (state != null) stateMachine.SetNextState(state);
            }
        }

        public virtual void OnBodyDeath(CharacterBody characterBody) {
            OnBodyLost(characterBody);
        }

        public virtual void OnBodyLost(CharacterBody characterBody) {
            if (body != characterBody) return;
            body = null;
            bodyTransform = null;
            bodyInputBank = null;
            bodyCharacterDirection = null;
            bodyHealthComponent = null;
            bodySkillLocator = null;
            localNavigator.SetBody(null);
        }

        protected void FixedUpdate() {
            if (!body && master && master.GetBody()) OnBodyStart(master.GetBody());
            enemyAttention -= Time.fixedDeltaTime;
            if (body) broadNavigationAgent.currentPosition = body.footPosition;
            currentEnemy.Update();
            driverTimer -= Time.fixedDeltaTime;
            if (driverTimer <= 0f) {
                driverTimer = 0.2f;
                BeginSkillDriver(EvaluateSkillDrivers());
            }
            if (!body) return;
            if (stateMachine && stateMachine.state is EntityStates.AI.BaseAIState aiState) {
                bodyInputs = aiState.GenerateBodyInputs(bodyInputs);
            } else {
                bodyInputs = PlainDriverInputs();
            }
            SendInputs();
        }

        // Without an AI state of its own (a plain monster master), the dominant skill driver steers
        // straight at (or away from) its target and presses its skill.
        private BodyInputs PlainDriverInputs() {
            if (!currentEnemy.gameObject || !currentEnemy.healthComponent || !currentEnemy.healthComponent.alive) {
                currentEnemy.Reset();
                AcquireNearestEnemy(60f);
            }
            var inputs = new BodyInputs();
            AISkillDriver driver = skillDriverEvaluation.dominantSkillDriver;
            Target target = skillDriverEvaluation.target;
            if (!driver || target == null || !target.GetBullseyePosition(out Vector3 position)) return inputs;
            Vector3 toTarget = position - body.footPosition;
            toTarget.y = 0f;
            Vector3 direction = toTarget.sqrMagnitude > 0.01f ? toTarget.normalized : Vector3.zero;
            switch (driver.movementType) {
                case AISkillDriver.MovementType.ChaseMoveTarget: inputs.moveVector = toTarget.magnitude > 2f ? direction : Vector3.zero; break;
                case AISkillDriver.MovementType.FleeMoveTarget: inputs.moveVector = -direction; break;
            }
            Vector3 aim = position - (bodyInputBank ? bodyInputBank.aimOrigin : body.corePosition);
            if (aim.sqrMagnitude > 0.0001f) inputs.desiredAimDirection = aim.normalized;
            hasAimConfirmation = true;
            bool press = driver.buttonPressType != AISkillDriver.ButtonPressType.Abstain;
            switch (driver.skillSlot) {
                case SkillSlot.Primary: inputs.pressSkill1 = press; break;
                case SkillSlot.Secondary: inputs.pressSkill2 = press; break;
                case SkillSlot.Utility: inputs.pressSkill3 = press; break;
                case SkillSlot.Special: inputs.pressSkill4 = press; break;
            }
            inputs.pressSprint = driver.shouldSprint;
            return inputs;
        }

        private void AcquireNearestEnemy(float range) {
            if (!body) return;
            CharacterBody best = null;
            float bestSqr = range * range;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList) {
                if (!other || other == body || other.teamIndex == body.teamIndex || other.teamIndex == TeamIndex.Neutral) continue;
                if (!other.healthComponent || !other.healthComponent.alive) continue;
                float sqr = (other.corePosition - body.corePosition).sqrMagnitude;
                if (sqr < bestSqr) {
                    bestSqr = sqr;
                    best = other;
                }
            }
            if (best) {
                currentEnemy.gameObject = best.gameObject;
                currentEnemy.bestHurtBox = GetBestHurtBox(best.gameObject);
                enemyAttention = enemyAttentionDuration;
            }
        }

        private void SendInputs() {
            if (!bodyInputBank) return;
            bodyInputBank.moveVector = bodyInputs.moveVector;
            if (bodyInputs.desiredAimDirection != Vector3.zero) bodyInputBank.aimDirection = bodyInputs.desiredAimDirection;
            bodyInputBank.skill1.PushState(bodyInputs.pressSkill1);
            bodyInputBank.skill2.PushState(bodyInputs.pressSkill2);
            bodyInputBank.skill3.PushState(bodyInputs.pressSkill3);
            bodyInputBank.skill4.PushState(bodyInputs.pressSkill4);
            bodyInputBank.jump.PushState(bodyInputs.pressJump);
            bodyInputBank.sprint.PushState(bodyInputs.pressSprint);
            bodyInputBank.activateEquipment.PushState(bodyInputs.pressActivateEquipment);
        }

        private SkillDriverEvaluation EvaluateSkillDrivers() {
            var context = new SkillDriverEvaluationContext();
            context.InitializeFromBaseAI(this);
            foreach (AISkillDriver driver in skillDrivers) {
                if (!driver || !driver.enabled) continue;
                SkillDriverEvaluation? evaluation = EvaluateSingleSkillDriver(driver, context);
                if (evaluation.HasValue) return evaluation.Value;
            }
            return default(SkillDriverEvaluation);
        }

        private void BeginSkillDriver(SkillDriverEvaluation evaluation) {
            skillDriverEvaluation = evaluation;
            selectedSkilldriverName = evaluation.dominantSkillDriver ? evaluation.dominantSkillDriver.customName : "";
            if (evaluation.dominantSkillDriver) evaluation.dominantSkillDriver.OnSelected();
            onBeginSkillDriver?.Invoke(in evaluation);
        }

        /// <summary>
        /// This stub checks only the user and target health fractions, skill readiness and
        /// distance; selectionRequiresTargetLoS and requiredSkill are ignored, and
        /// NearestFriendlyInSkillRange gives a null target, while the game applies all of them.
        /// </summary>
        public SkillDriverEvaluation? EvaluateSingleSkillDriver(AISkillDriver aiSkillDriver, SkillDriverEvaluationContext context) {
            if (!aiSkillDriver || !body) return null;
            float healthFraction = context != null ? context.healthFraction : 1f;
            if (healthFraction < aiSkillDriver.minUserHealthFraction || healthFraction > aiSkillDriver.maxUserHealthFraction) return null;
            if (aiSkillDriver.requireSkillReady && aiSkillDriver.skillSlot != SkillSlot.None) {
                GenericSkill skill = bodySkillLocator ? bodySkillLocator.GetSkill(aiSkillDriver.skillSlot) : null;
                if (!skill || !skill.IsReady()) return null;
            }
            Target target;
            switch (aiSkillDriver.moveTargetType) {
                case AISkillDriver.TargetType.CurrentEnemy: target = currentEnemy; break;
                case AISkillDriver.TargetType.CurrentLeader: target = leader; break;
                case AISkillDriver.TargetType.Custom: target = customTarget; break;
                default: target = null; break;
            }
            float separation = 0f;
            if (target != null) {
                if (!target.gameObject) return null;
                if (!target.GetBullseyePosition(out Vector3 position)) return null;
                separation = (position - body.footPosition).sqrMagnitude;
                float min = aiSkillDriver.minDistance, max = aiSkillDriver.maxDistance;
                if (separation < min * min || separation > max * max) return null;
                if (target.healthComponent) {
                    float f = target.healthComponent.combinedHealthFraction;
                    if (f < aiSkillDriver.minTargetHealthFraction || f > aiSkillDriver.maxTargetHealthFraction) return null;
                }
            }
            return new SkillDriverEvaluation {
                dominantSkillDriver = aiSkillDriver,
                target = target,
                aimTarget = target,
                separationSqrMagnitude = separation
            };
        }

        public HurtBox GetBestHurtBox(GameObject target) {
            CharacterBody targetBody = target ? target.GetComponent<CharacterBody>() : null;
            return targetBody ? targetBody.mainHurtBox : null;
        }

        public void SetGoalPosition(Vector3? newPosition) {
            broadNavigationAgent.goalPosition = newPosition;
        }

        public void SetGoalPosition(Target goalTarget) {
            Vector3? position = null;
            if (goalTarget != null && goalTarget.GetBullseyePosition(out Vector3 p)) position = p;
            broadNavigationAgent.goalPosition = position;
        }
    }

    public partial class LocalNavigator
    {
        private CharacterBody body;
        public Vector3 targetPosition;
        public bool allowWalkOffCliff = true;
        public Vector3 moveVector { get; private set; }
        public bool wasObstructedLastUpdate { get; private set; }

        public void SetBody(CharacterBody newBody) {
            body = newBody;
            moveVector = Vector3.zero;
        }

        /// <summary>
        /// This stub steers in a flat straight line toward targetPosition, never reports an
        /// obstruction and never checks for ledges, so allowWalkOffCliff has no effect; the game's
        /// navigator probes for walls and drops.
        /// </summary>
        public void Update(float deltaTime) {
            wasObstructedLastUpdate = false;
            if (!body) {
                moveVector = Vector3.zero;
                return;
            }
            Vector3 delta = targetPosition - body.transform.position;
            delta.y = 0f;
            moveVector = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector3.zero;
        }
    }

    public partial class AISkillDriver : MonoBehaviour
    {
        public enum TargetType {
            CurrentEnemy,
            NearestFriendlyInSkillRange,
            CurrentLeader,
            Custom
        }

        public enum AimType {
            None,
            AtMoveTarget,
            AtCurrentEnemy,
            AtCurrentLeader,
            MoveDirection
        }

        public enum MovementType {
            Stop,
            ChaseMoveTarget,
            StrafeMovetarget,
            FleeMoveTarget
        }

        public enum ButtonPressType {
            Hold,
            Abstain,
            TapContinuous
        }

        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
        public SkillDef requiredSkill;
        public bool requireSkillReady;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public bool selectionRequiresTargetLoS;
        public TargetType moveTargetType;
        public bool activationRequiresTargetLoS;
        public bool activationRequiresAimTargetLoS;
        public bool activationRequiresAimConfirmation;
        public MovementType movementType = MovementType.ChaseMoveTarget;
        public AimType aimType = AimType.AtMoveTarget;
        public bool shouldSprint;
        public bool shouldFireEquipment;
        public bool shouldJump;
        public ButtonPressType buttonPressType;
        public bool buttonEnsureReleasedForOneSample;
        public float aimVectorDampTimeOverride = -1f;
        public float aimVectorMaxSpeedOverride = -1f;
        public int timesSelected { get; private set; }

        public void OnSelected() {
            timesSelected++;
        }
    }
}
