/*
 * Assigns each survivor a HeroRole from its internal name, turns that role into a localization
 * token, and scores how well a role uses items of a given tag. The token and the score both go
 * through RoleOf or HeroRole, so adding a survivor to RoleOf updates its label and its item
 * weights together.
 */
using RoR2;

namespace TorvoNex.Army
{
    /// <summary>
    /// Maps each survivor to the part it was designed to play.
    /// </summary>
    internal static class HeroRoles
    {
        /// <summary>
        /// A tag made from a raw enum value, scored in the same group as Utility and OnKillEffect.
        /// </summary>
        const ItemTag SupportTag = (ItemTag)29;

        internal static HeroRole RoleOf(string survivorName)
        {
            // Exact, case-sensitive match on the survivor's cachedName. Any name not listed,
            // modded survivors included, becomes Generic.
            switch (survivorName)
            {
                case "Commando": case "Huntress": case "Chef": return HeroRole.Ranged;
                case "Merc": case "Bandit2": return HeroRole.Assassin;
                case "FalseSon": case "Toolbot": case "Enforcer2": return HeroRole.Tank;
                case "Drifter": case "Acolyte": case "Croco": case "Loader": return HeroRole.Melee;
                case "Mage": case "VoidSurvivor": return HeroRole.Caster;
                case "Railgunner": return HeroRole.Sniper;
                case "Treebot": case "Captain": case "Seeker": return HeroRole.Support;
                case "Engi": case "DroneTech": return HeroRole.Summoner;
                default: return HeroRole.Generic;
            }
        }

        /// <summary>
        /// A null definition is Generic rather than an error.
        /// </summary>
        internal static HeroRole RoleOf(SurvivorDef def) => def ? RoleOf(def.cachedName) : HeroRole.Generic;

        internal static string RoleToken(string survivorName)
        {
            // The token is chosen through RoleOf, so it always agrees with the role used for item
            // scoring.
            switch (RoleOf(survivorName))
            {
                case HeroRole.Ranged: return "TORVONEX_ROLE_RANGED";
                case HeroRole.Assassin: return "TORVONEX_ROLE_ASSASSIN";
                case HeroRole.Tank: return "TORVONEX_ROLE_TANK";
                case HeroRole.Melee: return "TORVONEX_ROLE_MELEE";
                case HeroRole.Caster: return "TORVONEX_ROLE_CASTER";
                case HeroRole.Sniper: return "TORVONEX_ROLE_SNIPER";
                case HeroRole.Support: return "TORVONEX_ROLE_SUPPORT";
                case HeroRole.Summoner: return "TORVONEX_ROLE_SUMMONER";
                default: return "TORVONEX_ROLE_GENERIC";
            }
        }

        // How well a role makes use of items carrying the given tag.
        internal static float Affinity(HeroRole role, ItemTag tag)
        {
            // Weights run from 0.5 to 1. For example, a Tank with a Damage item scores 0.55, a
            // Generic role with Damage 0.7, and any role with an unlisted tag 0.6.
            switch (tag)
            {
                case ItemTag.Damage:
                    switch (role)
                    {
                        case HeroRole.Ranged: case HeroRole.Assassin: case HeroRole.Caster: case HeroRole.Sniper: return 1f;
                        case HeroRole.Melee: return 0.9f;
                        case HeroRole.Summoner: return 0.8f;
                        case HeroRole.Tank: return 0.55f;
                        case HeroRole.Support: return 0.5f;
                        default: return 0.7f;
                    }
                case ItemTag.Healing:
                    switch (role)
                    {
                        case HeroRole.Tank: case HeroRole.Melee: return 1f;
                        case HeroRole.Assassin: return 0.8f;
                        case HeroRole.Support: return 0.7f;
                        default: return 0.6f;
                    }
                case ItemTag.Utility:
                case ItemTag.OnKillEffect:
                // Utility, OnKillEffect and SupportTag share one table, so Support and Summoner
                // score 1 for each of them.
                case SupportTag:
                    switch (role)
                    {
                        case HeroRole.Support: case HeroRole.Summoner: return 1f;
                        case HeroRole.Assassin: case HeroRole.Melee: return 0.85f;
                        default: return 0.7f;
                    }
                // Tags outside the three groups get the same flat 0.6 for every role, so they
                // never favour one hero over another.
                default: return 0.6f;
            }
        }
    }
}
