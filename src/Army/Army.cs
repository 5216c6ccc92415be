/*
 * Recruiting, item and equipment transfers, revives, commander abilities and teleporter commands
 * use paired entry points: a Try method forwards the request through CommandChannel when
 * ShouldRelay is set, and otherwise calls the matching Exec method. Each Exec method runs only
 * when NetworkServer.active is true and a TorvoNexRun instance exists. Exec methods return null on
 * success or a localized error string, and the relay path returns whatever the CommandChannel send
 * returns. Recruits are gated by Check before any gold is spent, and a failed spawn or respawn
 * refunds the exact price. Recruits, revives and equip-from-pool call PublishRoster after they
 * succeed.
 */
using System;
using System.Collections.Generic;
using TorvoNex.Mode;
using TorvoNex.Net;
using TorvoNex.Orders;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Army
{
    /// <summary>
    /// Recruitment is server-authoritative and client-validated: clients ask for what they can see,
    /// the host re-checks everything (anti-cheat) and is the sole source of truth.
    /// </summary>
    internal static class ArmyService
    {
        /// <summary>
        /// Lazily walks the catalog's ordered survivor list, so the results keep catalog order and
        /// the settings are read at enumeration time, not when this method is called.
        /// </summary>
        internal static IEnumerable<SurvivorDef> Candidates()
        {
            foreach (var def in SurvivorCatalog.orderedSurvivorDefs)
            {
                // Skips missing definitions and any without a body prefab, since nothing could be
                // spawned from them.
                if (!def || !def.bodyPrefab) continue;
                if (def.hidden && !Settings.AllowHiddenSurvivors.Value) continue;
                yield return def;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure decides the status, so a locked
        /// survivor reports Locked even when the army is also full or gold is short. A missing def
        /// or state yields NotAllowed.
        /// </summary>
        internal static RecruitStatus Check(SurvivorDef def, IReadOnlyList<Hero> heroes, HcState state)
        {
            if (!def || !state) return RecruitStatus.NotAllowed;

            if (!IsUnlocked(def))                     return RecruitStatus.Locked;
            if (!def.CheckRequiredExpansionEnabled(null) || !def.CheckLocalUserHasRequiredEntitlement())
                return RecruitStatus.NotAllowed;

            // Duplicates are found by reference equality on the SurvivorDef, so only the same
            // definition counts as owned.
            if (!Settings.AllowDuplicates.Value)
                for (int i = 0; i < heroes.Count; i++)
                    if (heroes[i].Survivor == def)    return RecruitStatus.AlreadyOwned;

            // Uses >=, so with an ArmyLimit of 4 and 4 heroes the result is ArmyFull.
            if (heroes.Count >= state.ArmyLimit)      return RecruitStatus.ArmyFull;
            if (state.Gold < (uint)state.NextHeroPrice()) return RecruitStatus.NeedGold;

            return RecruitStatus.Available;
        }

        /// <summary>
        /// Returns true if unlocks are ignored, if the survivor has no unlockable, or if any local
        /// user's profile holds it. Only local profiles are consulted, so on a host this reflects
        /// the host's players.
        /// </summary>
        internal static bool IsUnlocked(SurvivorDef def)
        {
            if (Settings.IgnoreUnlocks.Value) return true;
            if (!def.unlockableDef) return true;

            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
                if (user?.userProfile != null && user.userProfile.HasUnlockable(def.unlockableDef)) return true;
            return false;
        }

        /// <summary>Client-facing entry: relays to host in MP, executes locally in SP.</summary>
        internal static string TryRecruit(SurvivorDef def, Loadout loadout)
        {
            // Only the survivor def is sent on the relay path, so the loadout argument is used
            // only for local execution.
            if (CommandChannel.ShouldRelay) return CommandChannel.SendRecruit(def);
            return ExecRecruit(def, loadout);
        }

        /// <summary>Host-only actual recruit. Call ONLY on server.</summary>
        internal static string ExecRecruit(SurvivorDef def, Loadout loadout)
        {
            var run = TorvoNexRun.Instance;
            // Guards against running on a client or outside a mode run, because the gold and
            // roster changes below belong to the host.
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");

            var state = run.State;

            // Repeats the full Check on the host, so a relayed request is judged against the
            // server's roster and gold, not the client's view.
            RecruitStatus status = Check(def, run.Army.Heroes, state);
            if (status != RecruitStatus.Available) return StatusText(status, state);

            uint price = (uint)state.NextHeroPrice();
            // The spend itself is still tested, and a refusal is reported with the same NeedGold
            // text as a failed Check.
            if (!Economy.TrySpend(price)) return StatusText(RecruitStatus.NeedGold, state);

            Vector3 at = Formation.GroundNear(run.RallyPoint, 3f, 9f, run.Army.Heroes);
            // The hero is spawned near the rally point without a drop pod, at a spot chosen by
            // Formation using the current heroes.
            Hero hero = run.RecruitHero(def, loadout, at, Quaternion.identity, withPod: false);
            if (hero == null)
            {
                // The refund uses the same price that was spent, so the gold total ends where it
                // started.
                Economy.Add(price); // refund if spawn failed
                return Loc.Get("TORVONEX_ERR_FAILED");
            }

            // The bought count is raised only after a successful spawn, so failed recruits leave
            // it unchanged.
            state.ServerSetBought(state.Bought + 1);
            run.PublishRoster();
            return null;
        }

        // ---- items -------------------------------------------------------------------------

        internal static string TryMoveItem(Hero from, Hero to, ItemIndex item, int count)
        {
            if (from == null || to == null) return Loc.Get("TORVONEX_ERR_FAILED");
            if (CommandChannel.ShouldRelay) return CommandChannel.SendMoveItem(from.Id, to.Id, item, count);
            return ExecMoveItem(from, to, item, count);
        }

        internal static string ExecMoveItem(Hero from, Hero to, ItemIndex item, int count)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            // Move's result is treated as a count, and zero or less counts as failure. Unlike
            // equip-from-pool, this path does not publish the roster.
            if (run.Items.Move(item, from, to, count) <= 0) return Loc.Get("TORVONEX_ERR_FAILED");
            return null;
        }

        internal static string TryMoveEquipment(Hero from, int fromSlot, Hero to)
        {
            if (from == null || to == null) return Loc.Get("TORVONEX_ERR_FAILED");
            if (CommandChannel.ShouldRelay) return CommandChannel.SendMoveEquipment(from.Id, fromSlot, to.Id);
            return ExecMoveEquipment(from, fromSlot, to);
        }

        internal static string ExecMoveEquipment(Hero from, int fromSlot, Hero to)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            return run.Items.MoveEquipment(from, fromSlot, to) ? null : Loc.Get("TORVONEX_ERR_FAILED");
        }

        internal static string TryEquipFromPool(int poolIndex, Hero to)
        {
            if (to == null) return Loc.Get("TORVONEX_ERR_FAILED");
            if (CommandChannel.ShouldRelay) return CommandChannel.SendEquipFromPool(poolIndex, to.Id);
            return ExecEquipFromPool(poolIndex, to);
        }

        internal static string ExecEquipFromPool(int poolIndex, Hero to)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            // The roster is published only when the pool equip succeeds.
            var ok = run.Items.EquipFromPool(run.Army, poolIndex, to);
            if (ok) run.PublishRoster();
            return ok ? null : Loc.Get("TORVONEX_ERR_FAILED");
        }

        internal static string RedistributeItems()
        {
            if (CommandChannel.ShouldRelay) return CommandChannel.SendRedistribute();
            return ExecRedistribute();
        }

        internal static string ExecRedistribute()
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            run.Items.RedistributeAll(run.Army);
            return null;
        }

        // ---- revive ------------------------------------------------------------------------

        internal static string TryRevive(Hero hero)
        {
            // A null hero gets its own message, distinct from the generic failure used by other
            // Try methods.
            if (hero == null) return Loc.Get("TORVONEX_REVIVE_NONE");
            if (CommandChannel.ShouldRelay) return CommandChannel.SendRevive(hero.Id);
            return ExecRevive(hero);
        }

        /// <summary>Earliest-joined fallen hero, or null.</summary>
        internal static Hero FirstFallen(IReadOnlyList<Hero> heroes)
        {
            // Considers only heroes that are dead and still have a master. The strict < keeps the
            // first list entry on a JoinOrder tie; with JoinOrders 5, 2 and 2, the first hero with
            // 2 wins.
            Hero best = null;
            for (int i = 0; i < heroes.Count; i++)
            {
                Hero h = heroes[i];
                if (h == null || h.IsAlive || !h.Master) continue;
                if (best == null || h.JoinOrder < best.JoinOrder) best = h;
            }
            return best;
        }

        internal static string ExecRevive(Hero hero)
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");
            // Without a master there is nothing to respawn, so the request fails before any gold
            // is spent.
            if (hero == null || !hero.Master) return Loc.Get("TORVONEX_ERR_FAILED");
            if (hero.IsAlive) return Loc.Get("TORVONEX_REVIVE_ALIVE");

            int price = run.State.RevivePrice();
            // On failure this reuses the recruit NeedGold text, filled with the revive price.
            if (!Economy.TrySpend((uint)price)) return Loc.Format("TORVONEX_RECRUIT_NEEDGOLD", price);

            Vector3 at = Formation.GroundNear(run.RallyPoint, 2f, 8f, run.Army.Heroes);
            // Respawns the existing master at a ground point near the rally point, so the hero
            // keeps its master.
            CharacterBody body = hero.Master.Respawn(at, Quaternion.identity, true);
            if (!body)
            {
                Economy.Add((uint)price);
                return Loc.Get("TORVONEX_ERR_FAILED");
            }

            // Grants three seconds of immunity after the respawn.
            body.AddTimedBuff(RoR2Content.Buffs.Immune, 3f);
            // Copies each machine's main state into its initial state, so the respawned body's
            // state machines start in their main states.
            foreach (EntityStateMachine machine in body.GetComponents<EntityStateMachine>())
                machine.initialStateType = machine.mainStateType;

            // The effect prefab is optional; if it fails to load, the revive still succeeds
            // without visuals.
            var rez = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
            if (rez) EffectManager.SpawnEffect(rez, new EffectData { origin = at, rotation = body.transform.rotation }, true);

            run.PublishRoster();
            return null;
        }

        // ---- commander abilities ------------------------------------------------------------

        internal static string TryAbility(int index, Vector3 point, NetworkInstanceId target)
        {
            if (CommandChannel.ShouldRelay) return CommandChannel.SendAbility(index, point, target);
            return CommanderAbilities.Execute(index, point, target);
        }

        // ---- teleporter ---------------------------------------------------------------------

        internal static string TryTeleporter()
        {
            if (CommandChannel.ShouldRelay) return CommandChannel.SendTeleporter();
            return ExecTeleporter();
        }

        internal static string ExecTeleporter()
        {
            var run = TorvoNexRun.Instance;
            if (!NetworkServer.active || run == null) return Loc.Get("TORVONEX_ERR_NORUN");

            TeleporterInteraction tp = TeleporterInteraction.instance;
            if (!tp) return Loc.Get("TORVONEX_TP_NONE");

            var alive = new List<Hero>();
            // Heroes riding a vehicle are left out, along with dead or bodiless ones.
            foreach (Hero h in run.Army.Heroes)
                if (h.IsAlive && h.Body && !h.Body.currentVehicle) alive.Add(h);
            if (alive.Count == 0) return Loc.Get("TORVONEX_TP_NOHEROES");

            Vector3 tpPos = tp.transform.position;
            // Sorts ascending by squared distance to the pad, so alive[0] is the nearest hero.
            alive.Sort((a, b) => (a.Position - tpPos).sqrMagnitude.CompareTo((b.Position - tpPos).sqrMagnitude));

            var tpIdentity = tp.GetComponent<NetworkIdentity>();
            switch (tp.activationState)
            {
                case TeleporterInteraction.ActivationState.Idle:
                case TeleporterInteraction.ActivationState.Charged:
                {
                    // The nearest hero interacts with the teleporter.
                    bool charged = tp.activationState == TeleporterInteraction.ActivationState.Charged;
                    // Only the nearest hero interacts with the pad. If the pad has no
                    // NetworkIdentity, the order targets NetworkInstanceId.Invalid.
                    OrderService.Execute(new OrderCommand
                    {
                        HeroIds = new[] { alive[0].Id },
                        Kind = OrderKind.Interact,
                        TargetId = tpIdentity ? tpIdentity.netId : NetworkInstanceId.Invalid
                    });
                    if (alive.Count > 1) // the rest close in on the pad
                    {
                        // Collects every hero except the nearest; with four alive this holds the
                        // ids of alive[1] through alive[3].
                        var rest = new int[alive.Count - 1];
                        for (int i = 1; i < alive.Count; i++) rest[i - 1] = alive[i].Id;
                        OrderService.Execute(new OrderCommand { HeroIds = rest, Kind = OrderKind.AttackMove, Point = tpPos });
                    }
                    // The rally point is moved to the ground at the pad.
                    run.RallyPoint = Formation.SnapToGround(tpPos); // survivors regroup on the pad after
                    return Loc.Get(charged ? "TORVONEX_TP_LEAVING" : "TORVONEX_TP_ACTIVATING");
                }
                case TeleporterInteraction.ActivationState.IdleToCharging:
                case TeleporterInteraction.ActivationState.Charging:
                {
                    // Already charging: the whole army piles onto the pad.
                    var ids = new int[alive.Count];
                    for (int i = 0; i < alive.Count; i++) ids[i] = alive[i].Id;
                    OrderService.Execute(new OrderCommand { HeroIds = ids, Kind = OrderKind.AttackMove, Point = tpPos });
                    return Loc.Get("TORVONEX_TP_GATHER");
                }
                // Any other activation state gets the busy message, and no orders are issued.
                default:
                    return Loc.Get("TORVONEX_TP_BUSY");
            }
        }

        // ---- helpers -----------------------------------------------------------------------

        internal static string StatusText(RecruitStatus status, HcState state) => status switch
        {
            RecruitStatus.Locked      => Loc.Get("TORVONEX_RECRUIT_LOCKED"),
            RecruitStatus.NotAllowed  => Loc.Get("TORVONEX_RECRUIT_NOTALLOWED"),
            RecruitStatus.AlreadyOwned => Loc.Get("TORVONEX_RECRUIT_OWNED"),
            RecruitStatus.ArmyFull    => Loc.Get("TORVONEX_RECRUIT_FULL"),
            RecruitStatus.NeedGold    => Loc.Format("TORVONEX_RECRUIT_NEEDGOLD", state != null ? state.NextHeroPrice() : 0),
            _ => "",
        };

        /// <summary>The owner's loadout, else the first local player's.</summary>
        internal static Loadout LoadoutFor(SurvivorDef def, NetworkUser owner = null)
        {
            // A fresh Loadout is returned in every case; when neither an owner nor a local player
            // is found, it stays as newly constructed.
            var loadout = new Loadout();
            if (owner != null) { owner.networkLoadout.CopyLoadout(loadout); return loadout; }
            // Falls back to the first non-null local player's network loadout.
            foreach (NetworkUser user in NetworkUser.readOnlyLocalPlayersList)
                if (user != null) { user.networkLoadout.CopyLoadout(loadout); break; }
            return loadout;
        }
    }
}
