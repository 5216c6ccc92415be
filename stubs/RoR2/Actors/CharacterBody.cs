// Stand-in for Risk of Rain 2 (RoR2): character bodies and what sits on them (motor, input bank, direction, hurt boxes, buffs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex {
        None = -1
    }

    public enum VisibilityLevel {
        Invisible,
        Cloaked,
        Revealed,
        Visible
    }

    public partial class CharacterBody : NetworkBehaviour
    {
        private static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = new ReadOnlyCollection<CharacterBody>(instancesList);
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;

        private struct TimedBuff {
            public BuffIndex buffIndex;
            public float timer;
        }

        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        private GameObject _masterObject;
        private CharacterMaster _master;
        private bool statsDirty = true;
        [NonSerialized] private Inventory subscribedInventory;

        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        public string baseNameToken = "";
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public HullClassification hullClassification;
        public bool isChampion;
        public bool isPlayerControlled;
        public bool isSprinting;
        public float radius = 1f;
        public float height = 2f;

        public float baseMaxHealth = 100f;
        public float baseRegen = 1f;
        public float baseMaxShield;
        public float baseMoveSpeed = 7f;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f;
        public float baseDamage = 12f;
        public float baseAttackSpeed = 1f;
        public float baseCrit = 1f;
        public float baseArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public float levelMaxHealth = 30f;
        public float levelRegen = 0.2f;
        public float levelDamage = 2.4f;
        public float levelArmor;

        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float maxJumpHeight { get; private set; }
        public int maxJumpCount { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public float outOfCombatStopwatch { get; private set; }
        public float outOfDangerStopwatch { get; private set; }
        public bool outOfDanger => outOfDangerStopwatch >= 7f;

        public HealthComponent healthComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public EquipmentSlot equipmentSlot { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public HurtBoxGroup hurtBoxGroup => modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<HurtBoxGroup>() : GetComponentInChildren<HurtBoxGroup>();
        public HurtBox mainHurtBox => hurtBoxGroup ? hurtBoxGroup.mainHurtBox : GetComponentInChildren<HurtBox>();
        public VehicleSeat currentVehicle;

        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action<GenericSkill> onSkillActivatedAuthority;
        public event Action onInventoryChanged;

        public GameObject masterObject {
            get => _masterObject ? _masterObject : null;
            set {
                _masterObject = value;
                _master = value ? value.GetComponent<CharacterMaster>() : null;
                SubscribeInventory();
                statsDirty = true;
            }
        }

        public CharacterMaster master => _master ? _master : null;
        public Inventory inventory => master ? master.inventory : null;
        public TeamIndex teamIndex => teamComponent ? teamComponent.teamIndex : TeamIndex.None;
        public bool isElite => HasBuffWithElite();
        public bool isBoss;
        public bool isFlying => !characterMotor || characterMotor.isFlying;

        /// <summary>
        /// Both positions here come only from the transform: the foot is the pivot and the core is
        /// half the height above it. The game's body takes the foot from the motor's capsule and
        /// the core from its own core transform.
        /// </summary>
        public Vector3 footPosition => transform.position;
        public Vector3 corePosition => transform.position + Vector3.up * (height * 0.5f);
        public Vector3 temporaryPathfindingFootpositionDoNotUseWillBePatchedOut => footPosition;

        private void Awake() {
            healthComponent = GetComponent<HealthComponent>();
            // Awake here adds a HealthComponent, InputBankTest, TeamComponent and EquipmentSlot
            // when they are missing, while the game's body only looks them up.
            if (!healthComponent) healthComponent = gameObject.AddComponent<HealthComponent>();
            inputBank = GetComponent<InputBankTest>();
            if (!inputBank) inputBank = gameObject.AddComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();
            if (!teamComponent) teamComponent = gameObject.AddComponent<TeamComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            skillLocator = GetComponent<SkillLocator>();
            equipmentSlot = GetComponent<EquipmentSlot>();
            if (!equipmentSlot) equipmentSlot = gameObject.AddComponent<EquipmentSlot>();
            modelLocator = GetComponent<ModelLocator>();
            RecalculateStats();
        }

        private void OnEnable() {
            if (!instancesList.Contains(this)) instancesList.Add(this);
        }

        private void OnDisable() {
            instancesList.Remove(this);
        }

        private void Start() {
            RecalculateStats();
            if (healthComponent) healthComponent.InitializeHealth();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy() {
            instancesList.Remove(this);
            if (subscribedInventory) subscribedInventory.onInventoryChanged -= OnInventoryChanged;
            subscribedInventory = null;
            onBodyDestroyGlobal?.Invoke(this);
        }

        private void SubscribeInventory() {
            Inventory current = inventory;
            if (subscribedInventory == current) return;
            if (subscribedInventory) subscribedInventory.onInventoryChanged -= OnInventoryChanged;
            subscribedInventory = current;
            if (current) current.onInventoryChanged += OnInventoryChanged;
        }

        private void OnInventoryChanged() {
            statsDirty = true;
            onInventoryChanged?.Invoke();
        }

        private void FixedUpdate() {
            float dt = Time.fixedDeltaTime;
            outOfCombatStopwatch += dt;
            outOfDangerStopwatch += dt;
            for (int i = timedBuffs.Count - 1; i >= 0; i--) {
                TimedBuff timed = timedBuffs[i];
                timed.timer -= dt;
                if (timed.timer <= 0f) {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(timed.buffIndex);
                } else {
                    timedBuffs[i] = timed;
                }
            }
            if (statsDirty) RecalculateStats();
            // Only this stub moves a body that has no CharacterMotor. Such a body slides along its
            // input at moveSpeed, ignoring walls and gravity.
            if (!characterMotor && inputBank && healthComponent && healthComponent.alive) {
                Vector3 move = inputBank.moveVector;
                if (move.sqrMagnitude > 1f) move = move.normalized;
                transform.position += move * (moveSpeed * dt);
            }
        }

        public void OnTakeDamageServer() {
            outOfCombatStopwatch = 0f;
            outOfDangerStopwatch = 0f;
        }

        public void OnDealtDamage() {
            outOfCombatStopwatch = 0f;
        }

        public void MarkAllStatsDirty() {
            statsDirty = true;
        }

        /// <summary>
        /// Stats here come only from base and level values plus WarCryBuff, while the game's
        /// RecalculateStats also folds in items, most buffs and the sprint bonus. Level never
        /// leaves 1 here, because it is set nowhere, so level terms add nothing; for example,
        /// maxHealth stays 100 + 30 × 0 = 100.
        /// </summary>
        public void RecalculateStats() {
            statsDirty = false;
            float levelBonus = level - 1f;
            float oldMaxHealth = maxHealth;
            maxHealth = baseMaxHealth + levelMaxHealth * levelBonus;
            maxShield = baseMaxShield;
            regen = baseRegen + levelRegen * levelBonus;
            moveSpeed = baseMoveSpeed * (isSprinting ? sprintingSpeedMultiplier : 1f);
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower;
            maxJumpHeight = baseJumpPower * baseJumpPower / (2f * 30f);
            maxJumpCount = baseJumpCount;
            damage = baseDamage + levelDamage * levelBonus;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            armor = baseArmor + levelArmor * levelBonus;
            if (HasBuff(RoR2Content.Buffs.WarCryBuff)) {
                moveSpeed *= 1.5f;
                attackSpeed *= 2f;
            }
            if (healthComponent && healthComponent.alive && maxHealth > oldMaxHealth && oldMaxHealth > 0f) {
                healthComponent.Networkhealth = healthComponent.health + (maxHealth - oldMaxHealth);
            }
            if (healthComponent && healthComponent.health > maxHealth) healthComponent.Networkhealth = maxHealth;
        }

        // ---- buffs ----

        private bool HasBuffWithElite() {
            Inventory inv = inventory;
            EquipmentDef equipment = inv ? EquipmentCatalog.GetEquipmentDef(inv.currentEquipmentIndex) : null;
            if (equipment && equipment.passiveBuffDef && equipment.passiveBuffDef.isElite) return true;
            foreach (KeyValuePair<BuffIndex, int> pair in buffs) {
                BuffDef def = BuffCatalog.GetBuffDef(pair.Key);
                if (def && def.isElite && pair.Value > 0) return true;
            }
            return false;
        }

        public int GetBuffCount(BuffIndex buffType) => buffs.TryGetValue(buffType, out int count) ? count : 0;
        public bool HasBuff(BuffIndex buffType) => GetBuffCount(buffType) > 0;
        public bool HasBuff(BuffDef buffDef) => buffDef && HasBuff(buffDef.buffIndex);

        /// <summary>
        /// AddBuff, RemoveBuff and AddTimedBuff run on clients too here, whereas in the game they
        /// are server-only and log a warning and return when no server is active.
        /// </summary>
        public void AddBuff(BuffIndex buffType) {
            if (buffType == BuffIndex.None) return;
            buffs[buffType] = GetBuffCount(buffType) + 1;
            statsDirty = true;
        }

        public void RemoveBuff(BuffIndex buffType) {
            int count = GetBuffCount(buffType);
            if (count <= 0) return;
            if (count == 1) buffs.Remove(buffType); else buffs[buffType] = count - 1;
            statsDirty = true;
        }

        public void AddTimedBuff(BuffDef buffDef, float duration) {
            if (!buffDef || buffDef.buffIndex == BuffIndex.None) return;
            if (!buffDef.canStack && HasBuff(buffDef)) {
                for (int i = 0; i < timedBuffs.Count; i++) {
                    if (timedBuffs[i].buffIndex == buffDef.buffIndex) {
                        timedBuffs[i] = new TimedBuff { buffIndex = buffDef.buffIndex, timer = Mathf.Max(timedBuffs[i].timer, duration) };
                        return;
                    }
                }
                return;
            }
            AddBuff(buffDef.buffIndex);
            timedBuffs.Add(new TimedBuff { buffIndex = buffDef.buffIndex, timer = duration });
        }

        // ---- the rest ----

        public VisibilityLevel GetVisibilityLevel(TeamIndex observerTeam) {
            if (HasBuff(RoR2Content.Buffs.Cloak) && observerTeam != teamIndex) return VisibilityLevel.Cloaked;
            return VisibilityLevel.Visible;
        }

        public VisibilityLevel GetVisibilityLevel(CharacterBody observer) {
            return GetVisibilityLevel(observer ? observer.teamIndex : TeamIndex.None);
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public void OnSkillActivated(GenericSkill skill) {
            onSkillActivatedAuthority?.Invoke(skill);
            if (NetworkServer.active) onSkillActivatedServer?.Invoke(skill);
        }
    }

    public partial class CharacterMotor : MonoBehaviour
    {
        private CharacterBody body;
        public Vector3 velocity;
        public Vector3 rootMotion;
        public bool isFlying;
        public bool isGrounded => !isFlying;

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        private void FixedUpdate() {
            if (!body || !body.inputBank || !body.healthComponent || !body.healthComponent.alive) {
                velocity = Vector3.zero;
                return;
            }
            Vector3 move = body.inputBank.moveVector;
            if (!isFlying) move.y = 0f;
            if (move.sqrMagnitude > 1f) move = move.normalized;
            // The motor here sets velocity straight from input, with no acceleration, gravity or
            // collisions. A grounded body is only kept from dropping below y = 0, and isGrounded
            // simply means not flying. The game's motor is a full kinematic character controller.
            velocity = move * body.moveSpeed;
            Vector3 position = transform.position + velocity * Time.fixedDeltaTime + rootMotion;
            rootMotion = Vector3.zero;
            if (!isFlying && position.y < 0f) position.y = 0f;
            transform.position = position;
        }
    }

    public partial class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
        public Vector3 moveVector;

        private void FixedUpdate() {
            InputBankTest inputBank = GetComponent<InputBankTest>();
            if (!inputBank) return;
            Vector3 move = inputBank.moveVector;
            move.y = 0f;
            if (move.sqrMagnitude > 0.0001f) {
                moveVector = move;
                // The body snaps to face its move direction at once, unlike the game's
                // CharacterDirection, which turns toward it at a limited turn speed.
                forward = move.normalized;
                transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            }
        }
    }

    public partial class InputBankTest : MonoBehaviour
    {
        public partial struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;

            public void PushState(bool newState) {
                wasDown = down;
                down = newState;
            }
        }

        private Vector3 _aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1;
        public ButtonState skill2;
        public ButtonState skill3;
        public ButtonState skill4;
        public ButtonState jump;
        public ButtonState sprint;
        public ButtonState activateEquipment;

        public Vector3 aimDirection {
            get => _aimDirection;
            set => _aimDirection = value.sqrMagnitude > 0f ? value.normalized : _aimDirection;
        }

        public Vector3 aimOrigin {
            get {
                CharacterBody body = GetComponent<CharacterBody>();
                // Aim origin here is the core position, not an aim origin transform set on the
                // body as in the game.
                return body ? body.corePosition : transform.position;
            }
        }
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public partial class HurtBox : MonoBehaviour
    {
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox mainHurtBox;
    }

    public partial class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster { get; private set; }
        public NetworkInstanceId ownerMasterId { get; private set; }

        public void SetOwner(CharacterMaster newOwnerMaster) {
            ownerMaster = newOwnerMaster;
            NetworkIdentity identity = newOwnerMaster ? newOwnerMaster.GetComponent<NetworkIdentity>() : null;
            ownerMasterId = identity ? identity.netId : NetworkInstanceId.Invalid;
        }
    }
}
