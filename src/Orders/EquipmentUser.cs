using TorvoNex.Army;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// A hero deciding when his equipment goes off.
    ///
    /// The equipment is used in a fight against an enemy close by, against a big
    /// enemy, or when he is badly hurt, each as the settings allow for that piece of
    /// equipment. He turns toward his target first, but never for long.
    /// </summary>
    internal sealed class EquipmentUser
    {
        /// <summary>Further than this from the one he is fighting, it is not a fight.</summary>
        private const float CombatRange = 40f;

        /// <summary>Below this share of his health he counts as hurt.</summary>
        private const float HurtShare = 0.5f;

        /// <summary>How many degrees off the target he may still be and fire.</summary>
        private const float AimTolerance = 8f;

        /// <summary>Longest he turns toward the target before firing anyway.</summary>
        private const float MaxAimSeconds = 1f;

        /// <summary>Seconds after a use before he tries the equipment again.</summary>
        private const float RetryDelay = 2f;

        // Not before this time does he try again.
        private float retryAt;
        /// <summary>
        /// Name belonging to cachedIndex; looked up again only when the slot's index changes.
        /// </summary>
        private string cachedName;

        /// <summary>When he began turning toward the target; negative while not aiming.</summary>
        private float aimingSince = -1f;

        /// <summary>Stock at the moment the aiming began.</summary>
        private int stockBefore = -1;

        /// <summary>
        /// Starting at None, an empty slot never triggers a lookup and its name reads null, so it
        /// is never used.
        /// </summary>
        private EquipmentIndex cachedIndex = EquipmentIndex.None;

        /// <summary>
        /// Decides the equipment button for one frame. Returns true when the inputs it
        /// set have to stand as given.
        ///
        /// With a target he is turned toward its core first, for at most
        /// <see cref="MaxAimSeconds"/>; then the button is pressed on alternate frames
        /// until a press goes through.
        /// </summary>
        internal bool Apply(HeroBrain brain, CharacterBody self, Vector3 aimOrigin,
                            Vector3 currentAim, in BaseAI.BodyInputs previous,
                            ref BaseAI.BodyInputs inputs)
        {
            float now = Time.time;
            // Whenever he does not want to use it, the aim is dropped, so the next attempt starts
            // a fresh one-second turn.
            if (now < retryAt || !Wanted(brain, self, out CharacterBody target, out EquipmentSlot slot))
            {
                aimingSince = -1f;
                return false;
            }

            if (aimingSince < 0f)
            {
                aimingSince = now;
                // Recorded only for the log line.
                stockBefore = slot.stock;
            }

            if (target)
            {
                // Aimed at the target's core, not its feet.
                Vector3 want = target.corePosition - aimOrigin;
                // With the core within 0.1 m of the aim origin there is nothing to turn to, and it
                // fires at once.
                if (want.sqrMagnitude > 0.01f)
                {
                    inputs.desiredAimDirection = want.normalized;
                    // Returning true while still turning holds the aim for up to a second; after
                    // that it fires whatever the angle.
                    if (Vector3.Angle(currentAim, want) > AimTolerance && now - aimingSince < MaxAimSeconds)
                        return true;
                }
                // Without a target it fires along whatever he was looking at.
            }

            // Pressed only on a frame following one without a press, so the button alternates
            // while he keeps wanting it.
            inputs.pressActivateEquipment = !previous.pressActivateEquipment;
            // On a released frame the retry delay is not started yet.
            if (!inputs.pressActivateEquipment) return true;

            aimingSince = -1f;
            retryAt = now + RetryDelay;
            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"{brain.Hero}: uses its equipment {EquipmentName(slot)} (stock {stockBefore})");
            return true;
        }

        /// <summary>
        /// Whether he should use his equipment now, and at what. Needs automatic
        /// equipment switched on, the slot left to the AI and not ruled "never", and a
        /// charge in stock.
        /// </summary>
        private bool Wanted(HeroBrain brain, CharacterBody self, out CharacterBody target, out EquipmentSlot slot)
        {
            target = null;
            slot = self ? self.equipmentSlot : null;
            if (!AiTuning.AutoEquipment.Value || brain == null
                || !brain.AutoSlot[4] || brain.Profile.RuleFor(4) == HeroProfile.RuleNever)
                return false;
            if (!slot || slot.stock <= 0) return false;

            string name = EquipmentName(slot);
            if (name == null) return false;

            // Only an enemy he is fighting within CombatRange counts.
            CharacterBody enemy = brain.Mode == BrainMode.Fight ? brain.Enemy : null;
            // Squared compare: within 40 m, that is 1600.
            bool close = enemy && (enemy.corePosition - self.corePosition).sqrMagnitude < CombatRange * CombatRange;

            HealthComponent health = self.healthComponent;
            // A hurt use sets no target, so it goes off along his current aim.
            if (health && health.combinedHealthFraction < HurtShare && (close || brain.Fleeing)
                && AiTuning.UseWhenHurt(name))
                return true;

            if (!close) return false;
            target = enemy;
            return AiTuning.UseInCombat(name) || (EnemyTraits.IsBig(enemy) && AiTuning.UseVsBoss(name));
        }

        /// <summary>The catalog's own name for it, which is what the allow-list speaks in.</summary>
        private string EquipmentName(EquipmentSlot slot)
        {
            if (!slot) return null;
            EquipmentIndex index = slot.equipmentIndex;
            if (index != cachedIndex)
            {
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef(index);
                cachedName = def ? def.name : null;
                cachedIndex = index;
            }
            return cachedName;
        }
    }
}
