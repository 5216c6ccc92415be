// Stand-in for Risk of Rain 2 (RoR2, RoR2.Skills): skills, skill slots and the equipment slot of a body.
// A skill fired by its input button hits the nearest enemy along the aim within SkillDef.range (the stand-in's only attack).
using System;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public Sprite icon;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool hideStockCount;
        public bool hideCooldown;
        /// <summary>
        /// damageCoefficient and range are not fields of the game's SkillDef; in this stub they
        /// only drive Strike, the hit on the nearest enemy.
        /// </summary>
        public float damageCoefficient = 1f;
        public float range = 40f;
    }

    public partial class SkillFamily : ScriptableObject
    {
        [Serializable]
        public partial struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[defaultVariantIndex < variants.Length ? defaultVariantIndex : 0].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot {
        None = -1,
        Primary,
        Secondary,
        Utility,
        Special
    }

    public partial class GenericSkill : MonoBehaviour
    {
        private SkillDef _skillDef;
        public string skillName = "";
        public SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch;
        public float cooldownScale = 1f;
        public float flatCooldownReduction;

        public CharacterBody characterBody { get; private set; }
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef baseSkill => skillFamily ? skillFamily.defaultSkillDef : _skillDef;

        public SkillDef skillDef {
            get => _skillDef ? _skillDef : baseSkill;
            set {
                _skillDef = value;
                stock = maxStock;
            }
        }

        public void SetBaseSkill(SkillDef newSkillDef) {
            _skillDef = newSkillDef;
            stock = maxStock;
        }

        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public float baseRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float finalRechargeInterval => CalculateFinalRechargeInterval();
        public float rechargeRate => 1f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public Sprite icon => skillDef ? skillDef.icon : null;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        public string skillDescriptionToken => skillDef ? skillDef.skillDescriptionToken : "";

        private void Awake() {
            characterBody = GetComponent<CharacterBody>();
            stock = maxStock;
        }

        /// <summary>
        /// The game also caps this at baseRechargeInterval, so a skill with a 0.2 second base keeps
        /// 0.2 there, while this stub raises it to 0.5.
        /// </summary>
        public float CalculateFinalRechargeInterval() => Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction);

        public bool IsReady() => skillDef && stock >= (skillDef ? skillDef.requiredStock : 1);

        public bool ExecuteIfReady() {
            if (!IsReady()) return false;
            OnExecute();
            return true;
        }

        /// <summary>
        /// The game hands the skill to its SkillDef, which puts the body into an entity state; this
        /// stub instead takes stock, tells the body and, on the server, strikes at once.
        /// </summary>
        public void OnExecute() {
            stock -= skillDef ? skillDef.stockToConsume : 1;
            if (stock < 0) stock = 0;
            if (!characterBody) characterBody = GetComponent<CharacterBody>();
            if (characterBody) {
                characterBody.OnSkillActivated(this);
                if (NetworkServer.active) Strike();
            }
        }

        private void Strike() {
            CharacterBody self = characterBody;
            InputBankTest inputBank = self.inputBank;
            if (!inputBank || !skillDef || skillDef.damageCoefficient <= 0f) return;
            Vector3 origin = inputBank.aimOrigin;
            Vector3 direction = inputBank.aimDirection.normalized;
            CharacterBody best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (CharacterBody other in CharacterBody.readOnlyInstancesList) {
                if (!other || other == self || !other.healthComponent || !other.healthComponent.alive) continue;
                if (other.teamIndex == self.teamIndex) continue;
                Vector3 toOther = other.corePosition - origin;
                float along = Vector3.Dot(toOther, direction);
                if (along < 0f || along > skillDef.range) continue;
                float off = (toOther - direction * along).magnitude;
                if (off > other.radius + 2f + along * 0.1f) continue;
                if (along < bestDistance) {
                    bestDistance = along;
                    best = other;
                }
            }
            if (!best) return;
            best.healthComponent.TakeDamage(new DamageInfo {
                attacker = self.gameObject,
                inflictor = self.gameObject,
                damage = self.damage * skillDef.damageCoefficient,
                position = best.corePosition,
                procCoefficient = 1f,
                crit = false
            });
        }

        private void FixedUpdate() {
            if (stock >= maxStock) {
                rechargeStopwatch = 0f;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch >= interval) {
                rechargeStopwatch -= interval;
                stock = Mathf.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1));
            }
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;

        public GenericSkill GetSkill(SkillSlot skillSlot) {
            switch (skillSlot) {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
                default: return null;
            }
        }

        public SkillSlot FindSkillSlot(GenericSkill skillComponent) {
            if (!skillComponent) return SkillSlot.None;
            if (skillComponent == primary) return SkillSlot.Primary;
            if (skillComponent == secondary) return SkillSlot.Secondary;
            if (skillComponent == utility) return SkillSlot.Utility;
            if (skillComponent == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

        /// <summary>
        /// The game's SkillLocator fires no skills itself; here it polls the four skill buttons
        /// every fixed tick and runs each held one that is ready.
        /// </summary>
        private void FixedUpdate() {
            InputBankTest inputBank = GetComponent<InputBankTest>();
            HealthComponent health = GetComponent<HealthComponent>();
            if (!inputBank || (health && !health.alive)) return;
            if (inputBank.skill1.down && primary) primary.ExecuteIfReady();
            if (inputBank.skill2.down && secondary) secondary.ExecuteIfReady();
            if (inputBank.skill3.down && utility) utility.ExecuteIfReady();
            if (inputBank.skill4.down && special) special.ExecuteIfReady();
        }
    }

    public partial class EquipmentSlot : MonoBehaviour
    {
        public static event Action<EquipmentSlot, EquipmentIndex> onServerEquipmentActivated;

        public CharacterBody characterBody { get; private set; }
        public Inventory inventory => characterBody ? characterBody.inventory : null;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
        public int stock => inventory ? inventory.currentEquipmentState.charges : 0;

        private void Awake() {
            characterBody = GetComponent<CharacterBody>();
        }

        private void FixedUpdate() {
            InputBankTest inputBank = characterBody ? characterBody.inputBank : null;
            if (inputBank && inputBank.activateEquipment.justPressed) ExecuteIfReady();
        }

        /// <summary>
        /// The game runs the equipment's action and spends the charge and raises the event only if
        /// that action succeeds; this stub performs no action, spends one charge once the check
        /// passes and raises the event on the server.
        /// </summary>
        public bool ExecuteIfReady() {
            if (equipmentIndex == EquipmentIndex.None || stock <= 0) return false;
            Inventory inv = inventory;
            EquipmentIndex used = equipmentIndex;
            inv.DeductEquipmentCharges(inv.activeEquipmentSlot, 1);
            if (NetworkServer.active) onServerEquipmentActivated?.Invoke(this, used);
            return true;
        }
    }
}
