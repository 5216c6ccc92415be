using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;

namespace TorvoNex.Orders
{
    /// <summary>
    /// What kind of thing an enemy is, read from what it is made of rather than from
    /// a list of names.
    /// </summary>
    internal static class EnemyTraits
    {
        /// <summary>
        /// A body is ranged if one of its own drivers uses a skill at this distance or
        /// more.
        /// </summary>
        private const float RangedReach = 20f;

        private static readonly Dictionary<BodyIndex, bool> RangedByBody =
            new Dictionary<BodyIndex, bool>();

        internal static bool IsRanged(CharacterBody body)
        {
            if (!body) return false;

            BodyIndex key = body.bodyIndex;
            // The answer is stored per body kind, so the first body of a kind to be checked
            // decides it for every later body of that kind.
            if (RangedByBody.TryGetValue(key, out bool cached)) return cached;

            BaseAI ai = AiOf(body);
            // A body without an AI is not stored, so it is checked again on a later call.
            if (!ai) return false;

            bool ranged = false;
            AISkillDriver[] drivers = ai.skillDrivers;
            // Stops at the first driver that qualifies. A missing driver array counts as not
            // ranged.
            for (int i = 0; drivers != null && i < drivers.Length && !ranged; i++)
            {
                AISkillDriver d = drivers[i];
                // Drivers with no skill slot, or that abstain, do not count toward reach.
                ranged = d && d.skillSlot != SkillSlot.None
                    && d.buttonPressType != AISkillDriver.ButtonPressType.Abstain
                    && d.maxDistance >= RangedReach;
            }

            RangedByBody[key] = ranged;
            return ranged;
        }

        /// <summary>A mending elite, which heals the enemies around it.</summary>
        internal static bool IsHealer(CharacterBody body) =>
            body && body.HasBuff(DLC1Content.Buffs.EliteEarth);

        /// <summary>Carries the Death Mark.</summary>
        internal static bool IsMarked(CharacterBody body) =>
            body && body.HasBuff(RoR2Content.Buffs.DeathMark);

        /// <summary>A boss or a champion.</summary>
        internal static bool IsBig(CharacterBody body) =>
            body && (body.isBoss || body.isChampion);

        /// <summary>The body this enemy's AI is targeting, if it has an AI at all.</summary>
        internal static CharacterBody TargetOf(CharacterBody enemy)
        {
            BaseAI ai = AiOf(enemy);
            return ai != null ? ai.currentEnemy.characterBody : null;
        }

        private static BaseAI AiOf(CharacterBody body)
        {
            CharacterMaster master = body ? body.master : null;
            if (!master) return null;
            BaseAI[] all = master.AiComponents;
            // Only the first AI component is read.
            return all != null && all.Length > 0 ? all[0] : null;
        }
    }
}
