using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TorvoNex.Army;
using TorvoNex.Army.EconomyPatches;
using TorvoNex.Army.LootPatches;
using TorvoNex.Client;
using TorvoNex.Dev;
using TorvoNex.Mode;
using static TorvoNex.Mode.LobbyPatches;
using static TorvoNex.Mode.LobbyRules;
using TorvoNex.Mode.RunPatches;
using TorvoNex.Orders;
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace TorvoNex;

/// <summary>
/// The GUID, name and version come from the constants below, and the assembly attributes in
/// Assembly.cs read the same Name and Version.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin {
    /// <summary>Keep in sync with the BepInPlugin attribute and the manifest.</summary>
    public const string Guid = "ralvolin.TorvoNex";
    public const string Name = "TorvoNex";
    public const string Version = "0.17.0";

    /// <summary>
    /// Set first in Awake; TryPatch goes through Instance.harmony, so no patch can be applied
    /// before Awake has run.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;
    /// <summary>Folder this mod is installed in, for reading its own files.</summary>
    internal static string PluginDirectory;
    /// <summary>
    /// Filled during Awake and by RunPrefabBuilder, then copied into the game's content when the
    /// provider is asked for it.
    /// </summary>
    internal static ContentPack Pack;

    Harmony harmony;

    private void Awake() {
        Instance = this;
        Log = Logger;
        PluginDirectory = Path.GetDirectoryName(Info.Location);
        Pack = new ContentPack();
        // The identifier must match the provider's or content will not resolve.
        typeof(ContentPack).GetField("_identifier", BindingFlags.NonPublic | BindingFlags.Instance)
            ?.SetValue(Pack, Guid);
        // Only registers the provider; the game calls its load steps later, after Awake has
        // finished.
        ContentManager.collectContentPackProviders += add => add(new Provider());

        // Created before any TryPatch call, because TryPatch patches through this instance.
        harmony = new Harmony(Guid);

        // Must run before any of the patch classes' static constructors (which read the settings)
        // and before patching, so patches can honour settings.
        Settings.Init(Config);

        Strings.Register();
        Pack.entityStateTypes.Add(typeof(HeroAIState));

        // Each set of patches is applied on its own, so one that fails
        // does not take the others down with it.
        TryPatch(typeof(LanguagePatches),                  "language tokens");

        TryPatch(typeof(MultiplayerMenu),                  "game mode in the multiplayer menu");
        TryPatch(typeof(LocalMultiplayerMenu),             "game mode in the local multiplayer menu");
        TryPatch(typeof(TorvoNex.Mode.RunRulePatch),    "forced rule choices");
        TryPatch(typeof(MenuButton),                       "Extra Game Mode menu button (on the screen switch)");

        TryPatch(typeof(NoCommanderBody),                  "commander has no body");
        TryPatch(typeof(LivingPlayerCount),                "living player count = living heroes");
        TryPatch(typeof(InitPatch),                        "lobby rules category");
        TryPatch(typeof(DirectorSpawnTarget),              "director spawns around heroes");
        TryPatch(typeof(NoFriendlyFire),                   "no friendly fire inside the army");
        TryPatch(typeof(ActivityGameMode),                 "no platform-activity error for the game mode");
        // The flag records whether the patch took, so the game can run the branch that matches it.
        ClientRoot.EscapeGuardActive = TryPatch(typeof(EscapeGuard), "Esc closes the mode's panels before it pauses");
        TryPatch(typeof(ZoneCountInRadius),                "holdout zones count heroes inside");
        TryPatch(typeof(ZoneCountLiving),                  "holdout zones count living heroes");
        TryPatch(typeof(ParticipatingPlayers),             "army size scales the run like extra players");

        TryPatch(typeof(KillGold),                         "kill gold goes to the army purse");
        TryPatch(typeof(RememberVictim),                   "gold popup position");
        TryPatch(typeof(DirectGold),                       "direct gold goes to the army purse");
        TryPatch(typeof(LostDroplets),                     "item droplets that never land go to the pool");
        TryPatch(typeof(WorldPickups),                     "world pickups go to the pool");
        TryPatch(typeof(KillDrops),                        "enemies drop items (option)");
        TryPatch(typeof(NoPaidInteractables),              "no paid interactables (option)");
        TryPatch(typeof(Purse.Affordable),                 "heroes buy with the army purse");
        TryPatch(typeof(Purse.Pay),                        "heroes pay from the army purse");
        TryPatch(typeof(GameOverStatsPatch),               "army statistics on the end-of-run screen");
        TryPatch(typeof(UpgradeStatsPatch),                "army upgrades and veteran ranks");

        // The options mod is a soft dependency and is used only when it is loaded. A failure here
        // is logged as a warning and loading goes on.
        try {
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
                OptionsIntegration.Register();
        } catch (Exception e) {
            Log.LogWarning("Mod Options not registered: " + e.Message);
        }

        try { AutoExec.Install(); } catch (Exception e) {
            Log.LogWarning("AutoExec not installed: " + e.Message);
        }

        Log.LogInfo($"{Name} {Version} loaded (game build {RoR2Application.GetBuildId()})");
    }

    /// <summary>
    /// The harmony null check covers an Awake that stopped before the Harmony instance was made.
    /// </summary>
    private void OnDestroy() {
        // Remove our patches so that a reload does not apply them twice.
        try { harmony?.UnpatchSelf(); } catch (Exception) { }
    }

    /// <summary>
    /// Applies one set of patches; returns whether it did. A patch that does
    /// not apply (a changed method, a clash with another mod's patch) must
    /// not take the rest of the mod down with it.
    /// The result decides which branch the game runs (see ClientRoot.EscapeGuardActive).
    /// </summary>
    internal static bool TryPatch(Type patchClass, string what) {
        try {
            // Applies every Harmony patch declared in the class. A target that cannot be patched
            // throws here and lands in the catch.
            Instance.harmony.CreateClassProcessor(patchClass).Patch();
            Log.LogInfo("Patch applied: " + what);
            return true;
        } catch (Exception e) {
            Log.LogError($"Patch FAILED ({what}): {e}");
            return false;
        }
    }

    private class Provider : IContentPackProvider {
        public string identifier => Guid;

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
            // Yielding the build makes loading wait for the prefabs before progress is reported as
            // done.
            yield return RunPrefabBuilder.Build(Pack);
            args.ReportProgress(1f);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) {
            // Pack must be complete by this point; anything added afterwards does not reach the
            // game.
            ContentPack.Copy(Pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
