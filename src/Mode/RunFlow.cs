using System.Collections;
using TorvoNex.Army;
using TorvoNex.Dev;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Mode
{
    /// <summary>
    /// Owns the climb between boss fights on the server: brings the squad onto each stage,
    /// decides when the run is lost, and publishes the teleporter's state and each hero's
    /// flags to every client.
    ///
    /// Defeat logic lives here rather than on every death, because "everyone is dead" needs
    /// to know whether anyone can still come back.
    /// </summary>
    sealed class RunFlow : MonoBehaviour
    {
        /// <summary>
        /// Ticks run four times a second on unscaled time, and each tick adds exactly this interval
        /// to the defeat clock, not the real elapsed time.
        /// </summary>
        const float TickInterval = 0.25f;
        /// <summary>
        /// Seconds after a stage begins (or this component is enabled) during which an all-dead
        /// squad is not yet counted as down.
        /// </summary>
        const float StageSettleSeconds = 9f;

        TorvoNexRun run;
        float tickTimer;

        // When the current stage was entered. Defeat is not judged until the squad has had
        // time to arrive on it.
        float stageStart;
        /// <summary>
        /// Grows only while every hero is dead after the settle window. It resets when anyone is
        /// alive, when a hero is raised, or on a new stage.
        /// </summary>
        float noHeroSeconds;
        /// <summary>
        /// Once set, no automatic revival is tried again until a hero is alive or a new stage
        /// begins.
        /// </summary>
        bool autoReviveFailed;
        /// <summary>
        /// Guards against subscribing twice when the component is enabled again.
        /// </summary>
        bool subscribed;

        internal static bool CanAffordRevive()
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null || run.State == null) return false;
            return Economy.Gold >= (uint)run.State.RevivePrice();
        }

        void OnEnable()
        {
            run = GetComponent<TorvoNexRun>();
            // Enabling mid-stage restarts the settle window too.
            stageStart = Time.time;
            if (!subscribed)
            {
                Stage.onServerStageBegin += OnStageBegin;
                subscribed = true;
            }
        }

        void OnDisable()
        {
            if (subscribed)
            {
                Stage.onServerStageBegin -= OnStageBegin;
                subscribed = false;
            }
        }

        void OnStageBegin(Stage stage)
        {
            stageStart = Time.time;
            noHeroSeconds = 0f;
            autoReviveFailed = false;
            // An empty army gets neither the arrival respawn nor a rally.
            if (run != null && run.Army.Count > 0)
            {
                StartCoroutine(ArriveOnStage(stage));
                BeginRelocateRally();
            }
        }

        /// <summary>
        /// Waits briefly for the stage's spawn points, sets the rally point at the player
        /// spawn, and on stages that bring no allies along respawns every hero without a
        /// body near it.
        /// </summary>
        IEnumerator ArriveOnStage(Stage stage)
        {
            float waited = 0f;
            // Waits at most 5 seconds of unscaled time for spawn points, then carries on with
            // whatever exists.
            while (SpawnPoint.readOnlyInstancesList.Count == 0 && waited < 5f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            // The stage object may have been destroyed while waiting.
            if (!stage || run == null)
                yield break;

            Transform spawn = stage.GetPlayerSpawnTransform();
            if (spawn)
                run.RallyPoint = Formation.SnapToGround(spawn.position);

            // On other stages the game itself brings allies along, so respawning here would double
            // them.
            if (!stage.sceneDef || !stage.sceneDef.suppressNpcEntry)
                yield break;

            int arrived = 0;
            foreach (Hero hero in run.Army.Heroes)
            {
                CharacterMaster master = hero.Master;
                if (master && !master.GetBodyObject())
                {
                    Vector3 at = Formation.GroundNear(run.RallyPoint, 2f, 8f, run.Army.Heroes);
                    // Falls back to an identity rotation when the stage has no player spawn
                    // transform.
                    if (master.Respawn(at, spawn ? spawn.rotation : Quaternion.identity, false)) arrived++;
                }
            }
            Plugin.Log.LogInfo($"RunFlow: {stage.sceneDef.cachedName} brings no allies along: {arrived} hero(es) brought in by the mode.");
        }

        /// <summary>
        /// Moves all HeroBrain Anchors to a central rally point at stage start.
        ///
        /// This coroutine waits for the squad to have living, grounded bodies, then
        /// computes a center from them and redistributes Anchors to spiral around it.
        /// </summary>
        internal void BeginRelocateRally() { StartCoroutine(RelocateRally()); }

        IEnumerator RelocateRally()
        {
            float waited = 0f;
            // Polls every 0.5 seconds, up to 80 times. If no hero is ever alive and grounded, it
            // gives up without moving anyone.
            while (waited < 40f)
            {
                waited += 0.5f;
                yield return new WaitForSeconds(0.5f);

                if (run == null)
                    yield break;

                // Center = grounded center of mass of living bodies (ignoring fliers)
                Vector3 sum = Vector3.zero;
                int count = 0;
                foreach (Hero hero in run.Army.Heroes)
                {
                    if (!hero.IsAlive) continue;
                    CharacterBody body = hero.Body;
                    // Riders in a vehicle are left out, so their position does not pull the
                    // centre.
                    if (body == null || body.currentVehicle != null) continue;
                    CharacterMotor cm = body.characterMotor;
                    // Airborne bodies with a motor are skipped. Bodies without any motor still
                    // count.
                    if (cm != null && !cm.isGrounded) continue;
                    sum += hero.Position;
                    count++;
                }

                if (count > 0)
                {
                    Vector3 center = Formation.SnapToGround(sum / count);
                    run.RallyPoint = center;

                    // k counts only the heroes that receive an anchor, so dead or brainless heroes
                    // leave no gap in the spiral.
                    int k = 0;
                    foreach (Hero hero in run.Army.Heroes)
                    {
                        HeroBrain brain = OrderService.BrainOf(hero);
                        if (brain == null || !hero.IsAlive)
                            continue;

                        // Golden-angle spiral: each hero turns about 137.5° from the last. The
                        // radius grows with √k: k=0 sits 3 from the centre and k=4 sits 3+2.2·2 =
                        // 7.4.
                        float ang = k * 2.399963f;
                        float rad = 3.0f + 2.2f * Mathf.Sqrt(k);
                        Vector3 pos = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * rad;

                        brain.ClearOrders(false);
                        // Anchor must be on good ground or NodeGraph yields
                        // screwy paths. Snap to nearest ground AFTER computing the
                        // spiral position.
                        brain.Anchor = Formation.SnapToGround(pos);

                        k++;
                    }

                    // One successful placement ends the coroutine. Later falls from the ground do
                    // not trigger another.
                    yield break;
                }
            }
        }

        void Update()
        {
            if (!NetworkServer.active || run == null) return;
            tickTimer -= Time.unscaledDeltaTime;
            if (tickTimer > 0f) return;
            tickTimer = TickInterval;

            long t = TorvoNex.Dev.Perf.Begin();
            // A failing tick is logged and swallowed, so later ticks keep running and the timing
            // is still recorded.
            try { Tick(TickInterval); }
            catch (System.Exception e) { Plugin.Log.LogError("RunFlow.Tick failed: " + e); }
            TorvoNex.Dev.Perf.End(ref TorvoNex.Dev.Perf.Flow, t);
        }

        void Tick(float dt)
        {
            Run game = Run.instance;
            Stage stage = Stage.instance;
            HcState state = run.State;
            // With no run, stage or state, or once the game is already ending, the defeat clock is
            // held at zero.
            if (!game || !stage || state == null || game.isGameOverServer)
            {
                noHeroSeconds = 0f;
                return;
            }

            // How long until the game is lost, if it is being lost at all. Published so
            // every client - and the HUD banner - can show it without sharing this clock.
            float deathTimer = -1f;
            bool affordable = CanAffordRevive();
            bool revived = false;

            // An army with no heroes at all is never treated as down.
            bool armyDown = run.Army.Count > 0 && run.Army.AliveCount == 0;
            bool settled = Time.time - stageStart > StageSettleSeconds;
            if (armyDown & settled)
            {
                noHeroSeconds += dt;

                // TryAutoRevive is only reached when a revive is affordable and the setting is on.
                // A false result falls back to the grace countdown.
                if (affordable && Settings.AutoRevive.Value && TryAutoRevive(out bool raised))
                {
                    // A hero is coming back: once one is raised the defeat clock starts over.
                    revived = true;
                    // Example: with a delay of 5 and noHeroSeconds at 2, clients see 3. Once a
                    // hero is raised, -1 means no countdown.
                    deathTimer = raised ? -1f : Mathf.Max(0f, Settings.AutoReviveDelay.Value - noHeroSeconds);
                    if (raised) noHeroSeconds = 0f;
                }
                else
                {
                    // Example: with a grace of 10 and noHeroSeconds at 7.5, the timer reads 2.5.
                    // The run ends on the tick that reaches 10.
                    float grace = affordable ? Settings.DefeatGraceRevive.Value
                                             : Settings.DefeatGraceBroke.Value;
                    deathTimer = Mathf.Max(0f, grace - noHeroSeconds);

                    if (noHeroSeconds >= grace)
                    {
                        Plugin.Log.LogInfo("RunFlow: every hero is dead and nobody can come back in time: the run is lost.");
                        // Returning here skips publishing flow state and hero flags for this final
                        // tick.
                        game.BeginGameOver(RoR2Content.GameEndings.StandardLoss);
                        return;
                    }
                }
            }
            else
            {
                noHeroSeconds = 0f;
                autoReviveFailed = false;
            }

            // What the teleporter is doing, and how, for every screen.
            HcState.TeleState tele = HcState.TeleState.None;
            float charge = 0f;
            Vector3 teleCenter = Vector3.zero;
            float teleRadius = 0f;

            var tp = TeleporterInteraction.instance;
            if (tp)
            {
                teleCenter = tp.transform.position;
                var zone = tp.holdoutZoneController;
                charge = zone ? Mathf.Clamp01(zone.charge) : 0f;
                teleRadius = zone ? zone.currentRadius : 0f;

                switch (tp.activationState)
                {
                    case TeleporterInteraction.ActivationState.Idle:
                        tele = HcState.TeleState.Idle;
                        break;
                    case TeleporterInteraction.ActivationState.IdleToCharging:
                    case TeleporterInteraction.ActivationState.Charging:
                        // A full zone whose state has not yet reached Charged is reported as
                        // BossAlive, not Charging.
                        tele = charge >= 0.999f ? HcState.TeleState.BossAlive : HcState.TeleState.Charging;
                        break;
                    case TeleporterInteraction.ActivationState.Charged:
                        tele = HcState.TeleState.Charged;
                        break;
                    // Every remaining activation state is shown as Leaving.
                    default:
                        tele = HcState.TeleState.Leaving;
                        break;
                }
            }
            // Flow state is written on every tick, whether or not it changed.
            state.ServerSetFlow(deathTimer, affordable, revived, tele, charge, teleCenter, teleRadius);

            KeepArmyInZone(tp);
            if (SyncHeroFlags())
            {
                run.PublishRoster();
            }
        }

        /// <summary>
        /// Brings the first body out once the automatic-revive delay has passed.
        /// Returns true while there is still one to wait for, so the caller holds the
        /// GameOver instead of ending the run with a hero gold can still buy back.
        /// </summary>
        bool TryAutoRevive(out bool revived)
        {
            revived = false;
            if (autoReviveFailed) return false;

            Hero down = ArmyService.FirstFallen(run.Army.Heroes);
            if (down == null) return false;

            // While the delay runs, returning true keeps the caller off the grace countdown.
            if (noHeroSeconds < Settings.AutoReviveDelay.Value) return true;

            string error = ArmyService.ExecRevive(down);
            if (error != null)
            {
                // The revival failed, so the body stays down - count that as no
                // revival rather than retrying on every tick.
                autoReviveFailed = true;
                Plugin.Log.LogWarning($"RunFlow: automatic revival of {down} failed: {error}");
                return false;
            }

            revived = true;
            Plugin.Log.LogInfo($"RunFlow: every hero had fallen, {down} was revived automatically.");
            return true;
        }

        /// <summary>
        /// Mirrors each hero's stance and autonomy onto its synced flag, publishing only
        /// when one actually changed - these are read by every client's floating label, so
        /// writing them unconditionally would dirty the roster every tick for nothing.
        /// </summary>
        bool SyncHeroFlags()
        {
            bool changed = false;
            foreach (Hero hero in run.Army.Heroes)
            {
                HeroBrain brain = OrderService.BrainOf(hero);
                if (brain == null) continue;

                byte stance = (byte)brain.Stance;
                byte mask = 0;
                // Only the first 8 slots fit in the byte mask. Any further slots are not synced.
                for (int i = 0; i < brain.AutoSlot.Length && i < 8; i++)
                    if (brain.AutoSlot[i]) mask |= (byte)(1 << i);

                Order current = brain.Current;
                byte orderKind = current == null ? (byte)0 : (byte)current.Kind;
                // A hero with no order publishes the origin as its order point.
                Vector3 orderPoint = current?.Destination() ?? Vector3.zero;

                // The order plus whatever waits behind it, capped so a long queue still
                // fits in a byte.
                byte queued = (byte)Mathf.Min(255, brain.QueuedCount);

                if (hero.NetStance != stance) { hero.NetStance = stance; changed = true; }
                if (hero.NetAutoMask != mask) { hero.NetAutoMask = mask; changed = true; }
                if (hero.NetOrderKind != orderKind) { hero.NetOrderKind = orderKind; changed = true; }
                if (hero.NetQueued != queued) { hero.NetQueued = queued; changed = true; }

                // Publish only on a real move.
                if ((hero.NetOrderPoint - orderPoint).sqrMagnitude > 0.36f)
                {
                    hero.NetOrderPoint = orderPoint;
                    changed = true;
                }

                CharacterBody body = hero.Body;
                // Records each living body's level on every tick as a side effect of syncing.
                if (body != null) RunStats.NoteLevel((int)body.level);

                SkillLocator locator = body != null ? body.skillLocator : null;
                // Slots 0 to 2 are secondary, utility and special. The primary is not tracked.
                for (int slot = 0; slot < 3; slot++)
                {
                    GenericSkill skill = locator == null ? null
                        : slot == 0 ? locator.secondary : slot == 1 ? locator.utility : locator.special;

                    byte wait = 0;
                    // A cooldown is shown only when the skill is out of stock. It is rounded up
                    // and clamped to 1–255, so 0 always means ready. For example, 0.2 s gives 1
                    // and 300 s gives 255.
                    if (skill != null && skill.skillDef != null && skill.stock <= 0)
                    {
                        int whole = Mathf.CeilToInt(skill.cooldownRemaining);
                        wait = (byte)Mathf.Clamp(whole, 1, 255);
                    }

                    if (hero.NetSkillCd[slot] != wait)
                    {
                        hero.NetSkillCd[slot] = wait;
                        changed = true;
                    }
                }

            }
            return changed;
        }

        /// <summary>
        /// Publishes the centre and radius of the zone being held right now to every
        /// Brain, or zero when there is no active holdout. The explicit `tp` argument is
        /// the one Tick already resolved rather than asking the singleton a second time.
        /// </summary>
        void KeepArmyInZone(TeleporterInteraction tp)
        {
            HoldoutZoneController zone = FindActiveZone(tp);
            Vector3 center = zone ? zone.transform.position : Vector3.zero;
            // An active zone always reports at least 8, so a radius of 0 only ever means no zone.
            float radius = zone ? Mathf.Max(8f, zone.currentRadius) : 0f;

            foreach (Hero hero in run.Army.Heroes)
            {
                HeroBrain brain = OrderService.BrainOf(hero);
                if (brain)
                {
                    brain.ZoneCenter = center;
                    brain.ZoneRadius = radius;
                }
            }
        }

        /// <summary>
        /// The charging teleporter's zone, or else the first other active player holdout
        /// zone that is not yet fully charged.
        /// </summary>
        static HoldoutZoneController FindActiveZone(TeleporterInteraction tp)
        {
            // The teleporter's zone takes priority, but only while it is charging.
            if (tp && tp.isCharging && tp.holdoutZoneController)
            {
                return tp.holdoutZoneController;
            }

            foreach (HoldoutZoneController zone in InstanceTracker.GetInstancesList<HoldoutZoneController>())
            {
                if (!zone || !zone.isActiveAndEnabled) continue;
                // Enemy-charged zones and zones already fully charged are never chosen.
                if (zone.chargingTeam != TeamIndex.Player || zone.charge >= 1f) continue;
                // The teleporter's own zone is only taken while it is charging.
                if (tp && zone == tp.holdoutZoneController) continue;
                return zone;
            }

            return null;
        }
    }
}
