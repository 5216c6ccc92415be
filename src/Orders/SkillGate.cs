using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// Decides whether a skill button the fight AI reached for is actually worth pressing
    /// right now, per hero. See <see cref="HeroProfile"/> for why this exists at all.
    /// </summary>
    internal sealed class SkillGate
    {
        private const int Slots = 4;

        /// <summary>
        /// Margin around the follow tether within which the locked enemy still counts as
        /// reachable by a mobility skill. It absorbs ordinary moving-target drift.
        /// </summary>
        private const float MobilityTetherMargin = 2f;

        /// <summary>Largest height difference to the enemy that a mobility skill is used across.</summary>
        private const float MobilityMaxClimb = 6f;

        // The ground check runs only when a mobility skill is actually asked for. The result
        // is cached against the enemy for a short while.
        private const float GroundCheckInterval = 0.3f;
        private const float GroundStep = 3f;
        private const int GroundMaxSteps = 12;
        private const float GroundOvershoot = 5f;
        private const float GroundProbeUp = 3f;
        private const float GroundMaxDrop = 6f;

        /// <summary>
        /// -1 means not ready; any other value is the time the slot last became ready.
        /// </summary>
        private readonly float[] readySince = { -1f, -1f, -1f, -1f };
        private CharacterBody groundTarget;
        private float groundCheckedAt = -100f;
        private bool groundSafe;

        /// <summary>Keeps the per-slot ready timers true, with the game's own definition of ready.</summary>
        internal void Track(SkillLocator locator)
        {
            float t = Time.time;
            for (int i = 0; i < Slots; i++)
            {
                GenericSkill skill = locator ? locator.GetSkill((SkillSlot)i) : null;
                // The start time is set only on the change to ready, so a slot left unused keeps
                // accumulating ready time.
                if (skill && skill.IsReady()) { if (readySince[i] < 0f) readySince[i] = t; }
                else readySince[i] = -1f;
            }
        }

        /// <summary>
        /// Whether pressing skill <paramref name="slot"/> is allowed as things stand, given the
        /// slot's auto setting, the identity's rule for it, and the driver that asked for it.
        /// Mobility skills must in addition pass the mobility checks.
        /// </summary>
        internal bool Allows(HeroBrain brain, int slot, AISkillDriver driver, CharacterBody self)
        {
            // Slots outside 0-3, and heroes without a brain, are not gated at all.
            if (slot < 0 || slot >= Slots || brain == null) return true;
            // Turning a slot's auto setting off blocks it, whatever its rule says.
            if (!brain.AutoSlot[slot]) return false;
            HeroProfile p = brain.Profile;
            switch (p.RuleFor(slot))
            {
                case HeroProfile.RuleNever: return false;
                case HeroProfile.RuleEscape:
                    // An escape skill is kept for low health or fleeing.
                    if (!brain.LowHealth && !brain.Fleeing) return false;
                    // An escape is not spent while the driver is chasing its target.
                    if (driver && driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget)
                        return false;
                    break;
                case HeroProfile.RuleEngage:
                    // Engage skills close distance, so they are used only at or beyond the
                    // profile's engage distance.
                    if (!brain.Enemy || brain.TargetDistance < p.engageDistance) return false;
                    break;
                case HeroProfile.RuleBurst:
                    // Burst needs a crowd, a big target, or a slot that has sat ready in a fight
                    // for the hoard time.
                    if (brain.EnemiesNear < p.burstEnemies && !brain.TargetIsBig && !Hoarded(slot, brain)) return false;
                    break;
            }
            // Mobility checks come last, so they only add to the rule and never override a
            // refusal.
            return !IsMobility(p, slot, self) || MobilityAllowed(brain, self);
        }

        /// <summary>Whether that slot of that body holds this identity's mobility kit.</summary>
        internal static bool IsMobility(HeroProfile p, int slot, CharacterBody self)
        {
            GenericSkill skill = self && self.skillLocator ? self.skillLocator.GetSkill((SkillSlot)slot) : null;
            return p.IsMobility(slot, skill && skill.skillDef ? skill.skillDef.skillName : null);
        }

        private bool Hoarded(int slot, HeroBrain brain)
        {
            return brain.Mode == BrainMode.Fight && readySince[slot] >= 0f
                && Time.time - readySince[slot] >= AiTuning.BurstHoardSeconds.Value;
        }

        private bool MobilityAllowed(HeroBrain brain, CharacterBody self)
        {
            if (!brain.MobilitySkills) return false;
            CharacterBody enemy = brain.Enemy;
            // With no enemy or no body there is nothing to measure against, so the skill is
            // allowed.
            if (!enemy || !self) return true;
            // Inside the follow leash: a blink towards an enemy outside it would only be
            // followed by walking straight back.
            if (!brain.Tether.Contains(enemy.footPosition, MobilityTetherMargin)) return false;
            if (Mathf.Abs(enemy.footPosition.y - self.footPosition.y) > MobilityMaxClimb) return false;
            return GroundAllTheWay(self.footPosition, enemy.footPosition, enemy);
        }

        /// <summary>
        /// Ground under the whole path and a little past the target, not only at it: a
        /// mobility skill may keep travelling beyond the enemy, and a gap anywhere along the
        /// way is a fall.
        /// </summary>
        private bool GroundAllTheWay(Vector3 from, Vector3 to, CharacterBody target)
        {
            float now = Time.time;
            // The verdict is reused for the same enemy for 0.3 s; a new enemy forces a fresh
            // check.
            if (target == groundTarget && now - groundCheckedAt < GroundCheckInterval)
                return groundSafe;
            groundTarget = target;
            groundCheckedAt = now;

            Vector3 d = to - from;
            Vector3 flat = new Vector3(d.x, 0f, d.z);
            float dist = flat.magnitude;
            // The overshoot extends horizontally only, 5 past the enemy. When the two are under
            // 0.1 apart there is no direction, so no overshoot is added.
            Vector3 end = to + (dist > 0.1f ? flat / dist * GroundOvershoot : Vector3.zero);
            // There is one probe about every 3. At 10 apart that gives (10 + 5) / 3 = 5 probes. At
            // 40 apart it would give 15, which is clamped to 12 with wider spacing.
            int steps = Mathf.Clamp(Mathf.CeilToInt((dist + GroundOvershoot) / GroundStep), 1, GroundMaxSteps);

            groundSafe = true;
            // Probing starts at the first step rather than at the hero's own feet, and stops at
            // the first gap.
            for (int i = 1; i <= steps && groundSafe; i++)
            {
                Vector3 p = Vector3.Lerp(from, end, (float)i / steps);
                // Each ray starts 3 above the sample point and reaches 6 below it.
                groundSafe = Physics.Raycast(p + Vector3.up * GroundProbeUp, Vector3.down,
                    GroundProbeUp + GroundMaxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            }
            return groundSafe;
        }
    }
}
