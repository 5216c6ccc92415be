using System.Collections.Generic;
using HarmonyLib;
using TorvoNex.Army;
using TorvoNex.Client;
using TorvoNex.UI;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Mode.RunPatches {
    /// <summary>The commander leads from above: the game never spawns a body for a player's master.</summary>
    [HarmonyPatch(typeof(Stage), nameof(Stage.RespawnCharacter))]
    internal static class NoCommanderBody {
        static bool Prefix(CharacterMaster characterMaster) {
            if (!TorvoNexRun.IsActive || !NetworkServer.active || !characterMaster) return true;
            // Skips the respawn only for masters with a PlayerCharacterMasterController; every
            // other master still spawns.
            return !characterMaster.GetComponent<PlayerCharacterMasterController>();
        }
    }

    /// <summary>The run's living players are the living heroes (the commander has no body).</summary>
    [HarmonyPatch(typeof(Run), nameof(Run.livingPlayerCount), MethodType.Getter)]
    internal static class LivingPlayerCount {
        static void Postfix(Run __instance, ref int __result) {
            if (!NetworkServer.active || !TorvoNexRun.IsModeRun(__instance) || TorvoNexRun.Instance == null) return;
            __result = TorvoNexRun.Instance.Army.AliveCount;
        }
    }

    /// <summary>Each hero beyond one per player counts as <see cref="LobbyRules.ThreatPerExtraHero"/> of an
    /// extra player for the game's difficulty scaling.</summary>
    [HarmonyPatch(typeof(Run), nameof(Run.participatingPlayerCount), MethodType.Getter)]
    internal static class ParticipatingPlayers {
        static void Postfix(Run __instance, ref int __result) {
            if (!NetworkServer.active || !TorvoNexRun.IsModeRun(__instance) || TorvoNexRun.Instance == null) return;
            // With no players counted the run counts one. Example: 2 players, 6 heroes, 0.65 per
            // hero: 4 extra, round(2.6) = 3, so 5.
            int extra = TorvoNexRun.Instance.Army.Count - Mathf.Max(1, __result);
            if (extra > 0) __result += Mathf.RoundToInt(extra * LobbyRules.ThreatPerExtraHero);
        }
    }

    /// <summary>Monsters spawn around a living hero, as they would around a player.</summary>
    [HarmonyPatch(typeof(CombatDirector), nameof(CombatDirector.PickPlayerAsSpawnTarget))]
    internal static class DirectorSpawnTarget {
        static readonly List<CharacterBody> Living = new List<CharacterBody>();

        static bool Prefix(CombatDirector __instance) {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null || !NetworkServer.active) return true;
            Living.Clear();
            run.Army.CollectLivingBodies(Living);
            // With no living hero the director has no target; the stock pick never runs while a
            // TorvoNex run exists.
            __instance.currentSpawnTarget = Living.Count > 0 ? Living[Random.Range(0, Living.Count)].gameObject : null;
            return false;
        }
    }

    /// <summary>A hero's hit on a body of its own team is dropped (and counted, see hc_ff).</summary>
    [HarmonyPatch(typeof(HealthComponent), nameof(HealthComponent.TakeDamage))]
    internal static class NoFriendlyFire {
        /// <summary>Hits blocked so far.</summary>
        internal static int Blocked;

        static bool Prefix(HealthComponent __instance, DamageInfo damageInfo) {
            if (!TorvoNexRun.IsActive || !NetworkServer.active || damageInfo == null || !damageInfo.attacker) return true;
            CharacterBody attacker = damageInfo.attacker.GetComponent<CharacterBody>();
            CharacterBody victim = __instance.body;
            // Self-hits, hits on a body that is gone and hits by non-heroes go through untouched.
            if (!victim || victim == attacker || HeroMarker.Of(attacker) == null) return true;
            if (!attacker.teamComponent || !victim.teamComponent
                || attacker.teamComponent.teamIndex != victim.teamComponent.teamIndex) return true;
            Blocked++;
            return false;
        }
    }

    /// <summary>The platform has no activity for the mode: a TorvoNex run reports none instead of an unknown one.</summary>
    [HarmonyPatch(typeof(PlatformActivityManager), nameof(PlatformActivityManager.GetGameModeActivityName))]
    internal static class ActivityGameMode {
        static bool Prefix(GameModeIndex gameModeIndex, ref string __result) {
            if (GameModeCatalog.GetGameModeName(gameModeIndex) != TorvoNexRun.PrefabName) return true;
            __result = null;
            return false;
        }
    }

    /// <summary>Esc first closes the mode's panels (<see cref="ClientRoot.ConsumeEscape"/>); only then does it pause.</summary>
    [HarmonyPatch(typeof(PauseManager), "CCTogglePause")]
    internal static class EscapeGuard {
        static bool Prefix() {
            ClientRoot root = ClientRoot.Instance;
            // Pause goes ahead with no ClientRoot or with the pause screen open; only otherwise is
            // ConsumeEscape called, and a panel it closes takes the key.
            return !root || PauseManager.PauseScreenIsOpen() || !root.ConsumeEscape();
        }
    }

    /// <summary>A holdout zone charges for the heroes inside its radius.</summary>
    [HarmonyPatch(typeof(HoldoutZoneController), nameof(HoldoutZoneController.CountPlayersInRadius))]
    internal static class ZoneCountInRadius {
        static void Postfix(HoldoutZoneController holdoutZoneController, TeamIndex teamIndex, ref int __result) {
            if (!NetworkServer.active || !TorvoNexRun.IsActive || teamIndex != TeamIndex.Player) return;
            // Replaces the stock count with the heroes inside; the second count is discarded.
            ArmyObjectives.InZone(holdoutZoneController, out __result, out _);
        }
    }

    /// <summary>A holdout zone compares the heroes inside with the living heroes.</summary>
    [HarmonyPatch(typeof(HoldoutZoneController), nameof(HoldoutZoneController.CountLivingPlayers))]
    internal static class ZoneCountLiving {
        static void Postfix(TeamIndex teamIndex, ref int __result) {
            if (!NetworkServer.active || TorvoNexRun.Instance == null || teamIndex != TeamIndex.Player) return;
            // Checks Instance, not IsActive, unlike the radius count.
            __result = TorvoNexRun.Instance.Army.AliveCount;
        }
    }
}
