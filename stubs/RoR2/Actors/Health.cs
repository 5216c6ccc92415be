// Stand-in for Risk of Rain 2 (RoR2): health, damage, death and its rewards, blasts and effects.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint {
        Generic = 0,
        NonLethal = 1,
        BypassArmor = 2
    }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;

        public DamageTypeCombo(DamageType damageType) {
            this.damageType = damageType;
        }

        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo(damageType);
        public override bool Equals(object obj) => obj is DamageTypeCombo other && other.damageType == damageType;
        public override int GetHashCode() => (int)damageType;
    }

    public enum DamageColorIndex : byte {
        Default,
        Poison,
        CritHeal,
        Heal,
        Bleed,
        Item,
        WeakPoint,
        DeathMark
    }

    public partial struct ProcChainMask
    {
    }

    public partial class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public ProcChainMask procChainMask;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType = DamageType.Generic;
        public DamageColorIndex damageColorIndex;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly BodyIndex victimBodyIndex = BodyIndex.None;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly bool victimIsElite;
        public readonly bool victimIsBoss;
        public readonly bool victimIsChampion;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterMaster attackerOwnerMaster;
        public readonly BodyIndex attackerBodyIndex = BodyIndex.None;
        public readonly TeamIndex attackerTeamIndex = TeamIndex.None;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage) {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            attacker = damageInfo != null && damageInfo.attacker ? damageInfo.attacker : null;
            victimBody = victim ? victim.body : null;
            if (victimBody) {
                victimMaster = victimBody.master;
                victimBodyIndex = victimBody.bodyIndex;
                victimTeamIndex = victimBody.teamIndex;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
            }
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody) {
                attackerMaster = attackerBody.master;
                attackerBodyIndex = attackerBody.bodyIndex;
                attackerTeamIndex = attackerBody.teamIndex;
            } else if (attacker) {
                attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
            }
            if (attackerMaster) {
                MinionOwnership ownership = attackerMaster.minionOwnership;
                attackerOwnerMaster = ownership ? ownership.ownerMaster : null;
            }
        }
    }

    public partial interface IOnKilledServerReceiver
    {
        void OnKilledServer(DamageReport damageReport);
    }

    public partial interface IOnTakeDamageServerReceiver
    {
        void OnTakeDamageServer(DamageReport damageReport);
    }

    public partial class HealthComponent : MonoBehaviour
    {
        private float _health;
        private float _shield;
        private float _barrier;
        private bool initialized;
        private float lastHitTime = float.NegativeInfinity;

        public CharacterBody body { get; private set; }
        public bool godMode;
        public GameObject lastHitAttacker { get; private set; }
        public float timeSinceLastHit => Time.fixedTime - lastHitTime;
        public bool alive => _health > 0f;

        public float health => _health;
        public float shield => _shield;
        public float barrier => _barrier;
        public float fullHealth => body ? body.maxHealth : 100f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullBarrier => fullCombinedHealth;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => _health + _shield + _barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;

        public float Networkhealth {
            get => _health;
            set => _health = value;
        }

        public float Networkshield {
            get => _shield;
            set => _shield = value;
        }

        public float Networkbarrier {
            get => _barrier;
            set => _barrier = value;
        }

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        public void InitializeHealth() {
            if (initialized) return;
            initialized = true;
            _health = fullHealth;
            _shield = fullShield;
            _barrier = 0f;
        }

        public void ResetHealth() {
            initialized = true;
            _health = fullHealth;
            _shield = fullShield;
            _barrier = 0f;
        }

        private void FixedUpdate() {
            if (!alive || !body) return;
            float dt = Time.fixedDeltaTime;
            if (body.regen > 0f && _health < fullHealth) _health = Mathf.Min(fullHealth, _health + body.regen * dt);
            if (_barrier > 0f) _barrier = Mathf.Max(0f, _barrier - fullBarrier / 30f * dt);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) {
            if (!alive || amount <= 0f) return 0f;
            float before = _health;
            _health = Mathf.Min(fullHealth, _health + amount);
            return _health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) {
            return Heal(fraction * fullHealth, procChainMask);
        }

        public void AddBarrier(float value) {
            if (!alive) return;
            _barrier = Mathf.Min(fullBarrier, _barrier + value);
        }

        private bool Invulnerable() {
            if (godMode) return true;
            return body && (body.HasBuff(RoR2Content.Buffs.Immune) || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)
                || body.HasBuff(RoR2Content.Buffs.Intangible));
        }

        public void TakeDamage(DamageInfo damageInfo) {
            if (!NetworkServer.active || damageInfo == null || !alive) return;
            if (Invulnerable()) {
                damageInfo.rejected = true;
                return;
            }
            CharacterBody attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            float amount = damageInfo.damage;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) {
                float armor = body.armor;
                amount *= armor >= 0f ? 1f - armor / (armor + 100f) : 2f - 100f / (100f - armor);
            }
            if (damageInfo.crit) amount *= 2f;
            if (body && body.HasBuff(RoR2Content.Buffs.DeathMark)) amount *= 1.5f;
            amount = Mathf.Max(0f, amount);

            float combinedBefore = combinedHealth;
            float left = amount;
            float fromBarrier = Mathf.Min(_barrier, left);
            _barrier -= fromBarrier;
            left -= fromBarrier;
            float fromShield = Mathf.Min(_shield, left);
            _shield -= fromShield;
            left -= fromShield;
            _health -= left;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && _health < 1f) _health = 1f;

            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.fixedTime;
            if (body) body.OnTakeDamageServer();
            if (attackerBody) attackerBody.OnDealtDamage();

            var report = new DamageReport(damageInfo, this, amount, combinedBefore);
            foreach (IOnTakeDamageServerReceiver receiver in GetComponents<IOnTakeDamageServerReceiver>()) receiver.OnTakeDamageServer(report);
            GlobalEventManager.ServerDamageDealt(report);
            if (!alive) {
                _health = 0f;
                Die(report);
            }
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo)) {
            if (!NetworkServer.active || !alive) return;
            var damageInfo = new DamageInfo {
                damage = combinedHealth,
                attacker = killerOverride,
                inflictor = inflictorOverride,
                position = transform.position,
                damageType = damageType
            };
            float before = combinedHealth;
            _health = 0f;
            _shield = 0f;
            _barrier = 0f;
            Die(new DamageReport(damageInfo, this, before, before));
        }

        private void Die(DamageReport report) {
            GlobalEventManager.instance.OnCharacterDeath(report);
            foreach (IOnKilledServerReceiver receiver in GetComponents<IOnKilledServerReceiver>()) receiver.OnKilledServer(report);
            if (body) body.OnDeathServer(report);
        }
    }

    public partial class CharacterBody
    {
        // A dead body stays through its death for this long, as in the game, before it is removed.
        public const float DeathTime = 2f;

        public void OnDeathServer(DamageReport damageReport) {
            CharacterMaster owner = master;
            if (owner) owner.OnBodyDeath(this);
            Destroy(gameObject, DeathTime);
        }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        private static GlobalEventManager _instance;

        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onClientDamageNotified;

        public static GlobalEventManager instance {
            get {
                if (!_instance) {
                    var holder = new GameObject("GlobalEventManager");
                    DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<GlobalEventManager>();
                }
                return _instance;
            }
        }

        private void Awake() {
            if (!_instance) _instance = this;
        }

        public void OnCharacterDeath(DamageReport damageReport) {
            if (!NetworkServer.active || damageReport == null) return;
            onCharacterDeathServer?.Invoke(damageReport);
            onCharacterDeathGlobal?.Invoke(damageReport);
        }

        /// <summary>
        /// In this stub the client event is raised at once on the server, in the same call as the
        /// server event. In the game, the server sends a message to clients and the client event is
        /// raised when that message arrives.
        /// </summary>
        public static void ServerDamageDealt(DamageReport damageReport) {
            onServerDamageDealt?.Invoke(damageReport);
            onClientDamageNotified?.Invoke(damageReport);
        }
    }

    public partial class DeathRewards : MonoBehaviour, IOnKilledServerReceiver
    {
        public uint goldReward;

        public void OnKilledServer(DamageReport damageReport) {
            if (damageReport == null) return;
            TeamIndex team = damageReport.attackerTeamIndex;
            // No attacker (a suicide): the gold goes to the team that the victim fights.
            if (team == TeamIndex.None && !damageReport.attacker)
                team = damageReport.victimTeamIndex == TeamIndex.Player ? TeamIndex.Monster : TeamIndex.Player;
            if (goldReward > 0 && team != TeamIndex.None && team != damageReport.victimTeamIndex) {
                TeamManager.instance.GiveTeamMoney(team, goldReward);
            }
        }
    }

    public partial class BlastAttack
    {
        public enum FalloffModel {
            None,
            Linear,
            SweetSpot
        }

        public partial struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType = DamageType.Generic;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public AttackerFiltering attackerFiltering;

        /// <summary>
        /// The stub never reads baseForce, and each hit's force is just bonusForce. In the game,
        /// each target is also pushed away from the blast centre by baseForce, on top of
        /// bonusForce.
        /// </summary>
        public Result Fire() {
            var hit = new List<HealthComponent>();
            foreach (CharacterBody body in new List<CharacterBody>(CharacterBody.readOnlyInstancesList)) {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (body.teamIndex == teamIndex && FriendlyFireManager.friendlyFireMode == FriendlyFireManager.FriendlyFireMode.Off) continue;
                if (body.gameObject == attacker && attackerFiltering != AttackerFiltering.AlwaysHit) continue;
                float distance = Vector3.Distance(body.corePosition, position) - body.radius;
                if (distance > radius) continue;
                float falloff = 1f;
                if (falloffModel == FalloffModel.Linear) falloff = Mathf.Clamp01(1f - distance / Mathf.Max(0.01f, radius));
                else if (falloffModel == FalloffModel.SweetSpot) falloff = distance < radius * 0.25f ? 1f : 0.5f;
                hit.Add(body.healthComponent);
                body.healthComponent.TakeDamage(new DamageInfo {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * falloff,
                    crit = crit,
                    position = body.corePosition,
                    force = bonusForce,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex
                });
            }
            return new Result { hitCount = hit.Count };
        }
    }

    public enum AttackerFiltering {
        Default,
        AlwaysHit
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static partial class EffectManager
    {
        /// <summary>
        /// In this stub the body is empty, so no effect appears and all arguments are ignored. In
        /// the game, this creates the effect from the prefab and, when transmit is set, sends it to
        /// the other clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) {
        }
    }
}
