using System;
using HarmonyLib;
using TorvoNex.Mode;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army.LootPatches {
    /// <summary>A droplet that never lands (the stage ends under it) still reaches the pool.</summary>
    [HarmonyPatch(typeof(PickupDropletController), "OnDestroy")]
    internal static class LostDroplets {
        static void Prefix(PickupDropletController __instance) {
            // Only droplets still alive are granted; clearing the flag marks this one handled.
            if (!NetworkServer.active || !TorvoNexRun.IsActive || !__instance.alive) return;
            __instance.alive = false;
            LootService.Grant(__instance.pickup, __instance.transform.position);
        }
    }

    /// <summary>Nobody walks over pickups in the mode: each one is put into the pool the moment it appears.</summary>
    [HarmonyPatch(typeof(GenericPickupController), nameof(GenericPickupController.CreatePickup))]
    internal static class WorldPickups {
        static void Postfix(GenericPickupController __result) {
            if (!NetworkServer.active || !TorvoNexRun.IsActive || !__result) return;
            // The world pickup is destroyed only when the pool accepted it; otherwise it stays in
            // the world.
            if (LootService.Grant(__result.pickup, __result.transform.position))
                UnityEngine.Object.Destroy(__result.gameObject);
        }
    }

    /// <summary>Enemies killed may drop an item into the pool (Settings.ItemDropsEnabled, read by LootService).</summary>
    [HarmonyPatch(typeof(DeathRewards), nameof(DeathRewards.OnKilledServer))]
    internal static class KillDrops {
        static void Postfix(DeathRewards __instance, DamageReport damageReport) {
            if (!TorvoNexRun.IsActive || damageReport == null || !damageReport.victimBody) return;
            // Player-team deaths never drop items.
            if (damageReport.victimTeamIndex == TeamIndex.Player) return;
            LootService.OnEnemyKilled(damageReport.victimBody, __instance.goldReward);
        }
    }

    /// <summary>With RemovePaidInteractables the scene director leaves out every interactable that costs
    /// something, but for those named in KeepInteractables.</summary>
    [HarmonyPatch(typeof(DirectorCard), nameof(DirectorCard.IsAvailable))]
    internal static class NoPaidInteractables {
        static void Postfix(DirectorCard __instance, ref bool __result) {
            if (!__result || !TorvoNexRun.IsActive || !Settings.RemovePaidInteractables.Value) return;
            // Only interactable spawn cards are filtered; monster and other cards pass through
            // unchanged.
            GameObject prefab = __instance.spawnCard is InteractableSpawnCard ? __instance.spawnCard.prefab : null;
            // Interactables without a price are never removed.
            if (!prefab || !Interactables.TryGetPrice(prefab, out _, out _)) return;
            foreach (string keep in Settings.KeptInteractables())
                if (prefab.name.IndexOf(keep, StringComparison.OrdinalIgnoreCase) >= 0) return;
            __result = false;
        }
    }
}
