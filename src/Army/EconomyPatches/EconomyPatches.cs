using HarmonyLib;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army.EconomyPatches {
    /// <summary>The player team's gold (kills, barrels) goes to the army purse, shown where it was earned.</summary>
    [HarmonyPatch(typeof(TeamManager), nameof(TeamManager.GiveTeamMoney), new[] { typeof(TeamIndex), typeof(uint) })]
    internal static class KillGold {
        // Returning false skips the game's own payout, so on the server during a run the player
        // team's gold only enters the army purse; other teams keep the normal path.
        static bool Prefix(TeamIndex teamIndex, uint money) {
            if (!NetworkServer.active || !TorvoNexRun.IsActive || teamIndex != TeamIndex.Player) return true;
            Economy.Add(money, RememberVictim.At);
            return false;
        }
    }

    /// <summary>Where the victim of the kill being rewarded died, for the gold popup; null outside a reward.</summary>
    [HarmonyPatch(typeof(DeathRewards), nameof(DeathRewards.OnKilledServer))]
    internal static class RememberVictim {
        internal static Vector3? At;

        /// <summary>
        /// Set for the duration of OnKilledServer, so team gold paid during that call can show
        /// where the victim died.
        /// </summary>
        static void Prefix(DamageReport damageReport) {
            At = damageReport != null && damageReport.victimBody ? damageReport.victimBody.corePosition : (Vector3?)null;
        }

        /// <summary>
        /// Cleared afterwards so gold from any other source carries no position.
        /// </summary>
        static void Postfix() {
            At = null;
        }
    }

    /// <summary>Gold given to a hero's master goes to the army purse.</summary>
    [HarmonyPatch(typeof(CharacterMaster), nameof(CharacterMaster.GiveMoney))]
    internal static class DirectGold {
        static bool Prefix(CharacterMaster __instance, uint amount) {
            // Only hero masters are redirected; every other master keeps its own GiveMoney.
            if (!NetworkServer.active || !TorvoNexRun.IsActive || HeroMarker.Of(__instance) == null) return true;
            Economy.Add(amount);
            return false;
        }
    }
}
