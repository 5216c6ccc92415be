using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using TorvoNex.Army;
using TorvoNex.Mode;

namespace TorvoNex.UI {
    /// <summary>
    /// The mode's entries in the game's objective panel
    /// (RoR2.UI.ObjectivePanelController): the game's teleporter entries
    /// are replaced by the mode's own, the holdout zone's entry by the
    /// mode's holdout, and an entry for unopened chests is added.
    /// </summary>
    internal static class ArmyObjectives {
        const float CountEvery = 0.5f;

        static bool hooked;
        static int chestsOpened;
        static int chestsTotal;
        /// <summary>
        /// Starting 10 seconds back makes the first call count at once.
        /// </summary>
        static float countedAt = -10f;

        /// <summary>Opened and total chests, recounted at most every CountEvery seconds.</summary>
        internal static void Chests(out int opened, out int total) {
            // Unscaled time keeps the recount going while game time is slowed or paused.
            float now = Time.unscaledTime;
            if (now - countedAt >= CountEvery) {
                countedAt = now;
                Interactables.CountChests(out chestsOpened, out chestsTotal);
            }
            opened = chestsOpened;
            total = chestsTotal;
        }

        internal static void Hook() {
            // The flag keeps Collect from being added twice and lets Unhook be called freely.
            if (hooked) return;
            hooked = true;
            ObjectivePanelController.collectObjectiveSources += Collect;
        }

        internal static void Unhook() {
            if (!hooked) return;
            hooked = false;
            ObjectivePanelController.collectObjectiveSources -= Collect;
        }

        /// <summary>How many of the army's heroes are within a zone's charging radius, and how many stand.</summary>
        internal static void InZone(HoldoutZoneController zone, out int inside, out int alive) {
            inside = alive = 0;
            var state = HcState.Instance;
            if (state == null || !zone) return;
            var heroes = state.Heroes;
            for (int i = 0; i < heroes.Count; i++) {
                CharacterBody body = heroes[i].Body;
                // Heroes without a body or not alive count neither as standing nor as inside.
                if (body && heroes[i].IsAlive) {
                    alive++;
                    if (zone.IsBodyInChargingRadius(body)) inside++;
                }
            }
        }

        static void Collect(CharacterMaster master,
                List<ObjectivePanelController.ObjectiveSourceDescriptor> output) {
            // Collect is called on every objective panel refresh, and outside the mode it leaves
            // the game's entries untouched.
            if (!TorvoNexRun.IsActive) return;

            // The game's own teleporter entries go; the mode adds its own
            // below. The holdout zone's entry becomes the mode's.
            for (int i = output.Count - 1; i >= 0; i--) {
                string kind = output[i].objectiveType?.Name;
                if (kind == "FindTeleporterObjectiveTracker" || kind == "FinishTeleporterObjectiveTracker")
                    output.RemoveAt(i);
                else if (kind == "ChargeHoldoutZoneObjectiveTracker") {
                    // The descriptor is taken out, changed and stored back into the list.
                    var d = output[i];
                    d.objectiveType = typeof(HoldoutObjective);
                    output[i] = d;
                }
            }

            // The mode's teleporter entry for the teleporter's current state.
            var tele = TeleporterInteraction.instance;
            var state = HcState.Instance;
            if (tele && state != null) {
                System.Type entry = null;
                // Any other teleporter state adds no teleporter entry.
                switch (state.Teleporter) {
                    case HcState.TeleState.Idle: entry = typeof(FindTeleporterObjective); break;
                    case HcState.TeleState.Charged: entry = typeof(ExitObjective); break;
                }
                if (entry != null) output.Add(new ObjectivePanelController.ObjectiveSourceDescriptor {
                    source = tele, master = master, objectiveType = entry,
                });
            }

            // Only while some chests stand unopened.
            Chests(out int opened, out int total);
            // The chests entry is tied to the scene's SceneInfo, and is skipped when there is
            // none.
            if (total > 0 && opened < total && SceneInfo.instance) output.Add(
                new ObjectivePanelController.ObjectiveSourceDescriptor {
                    source = SceneInfo.instance, master = master,
                    objectiveType = typeof(ChestsObjective),
                });
        }

        internal static string KeyLine(KeyCode key, string token)
            => "\n<size=85%>" + Tooltip.KeyHint(UiKit.KeyText(key)) + " <style=cSub>" + Loc.Get(token) + "</style></size>";
    }

    /// <summary>The mode's find-the-teleporter entry, with the key that activates it.</summary>
    internal sealed class FindTeleporterObjective : ObjectivePanelController.ObjectiveTracker {
        KeyCode shownKey;
        public FindTeleporterObjective() {
            base.baseToken = "OBJECTIVE_FIND_TELEPORTER";
            isPrimary = true;
        }

        // The key line follows the Teleporter control's live value, so a
        // rebinding rebuilds it.
        protected override bool IsDirty() => cachedString == null || shownKey != Settings.KeyTeleporter.Value;

        protected override string GenerateString() {
            shownKey = Settings.KeyTeleporter.Value;
            return Language.GetString(base.baseToken) + ArmyObjectives.KeyLine(shownKey, "TORVONEX_OBJ_TP_ACTIVATE");
        }
    }

    /// <summary>Shown once the teleporter has charged, with the key that leaves the stage.</summary>
    internal sealed class ExitObjective : ObjectivePanelController.ObjectiveTracker {
        KeyCode shownKey;
        public ExitObjective() {
            base.baseToken = "OBJECTIVE_FINISH_TELEPORTER";
            isPrimary = true;
        }

        /// <summary>
        /// This follows the same rule as the find-the-teleporter entry: rebinding the Teleporter
        /// key rebuilds the line.
        /// </summary>
        protected override bool IsDirty() => cachedString == null || shownKey != Settings.KeyTeleporter.Value;

        protected override string GenerateString() {
            shownKey = Settings.KeyTeleporter.Value;
            return Language.GetString(base.baseToken) + ArmyObjectives.KeyLine(shownKey, "TORVONEX_OBJ_TP_LEAVE");
        }
    }
}
