using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.Mode;
using TorvoNex.Net;
using TorvoNex.UI;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Orders
{
    /// <summary>
    /// Turns one user command into per-hero orders. This is the only place a selection arrives
    /// as anything but per-hero truth: UI work happens once, here, on the client where it
    /// happened, and the wire never carries information the UI had to interpret.
    /// </summary>
    internal static class OrderService
    {
        internal static void Submit(OrderCommand command)
        {
            if (command == null) return;
            // Without a relay, the command runs here directly. Otherwise it is only sent, and any
            // answer other than Relayed is shown to the player as a toast.
            if (!CommandChannel.ShouldRelay)
            {
                Execute(command);
                return;
            }
            string reason = CommandChannel.SendOrder(command);
            if (reason != CommandChannel.Relayed) Toast.Show(reason);
        }

        internal static void Execute(OrderCommand command)
        {
            TorvoNexRun run = TorvoNexRun.Instance;
            if (run == null) return;

            // A rally command only moves the retreat home; its hero list and kind are ignored.
            if (command.SetRally)
            {
                run.RallyPoint = command.Point;
                return;
            }

            // Heroes keep the order of HeroIds, and the formation spots below rely on that.
            // Unknown ids are skipped. A repeated id adds the same hero twice, so it is issued two
            // orders.
            List<Hero> heroes = new List<Hero>(command.HeroIds.Length);
            foreach (int id in command.HeroIds)
            {
                foreach (Hero hero in run.Army.Heroes)
                {
                    if (hero.Id == id)
                    {
                        heroes.Add(hero);
                        break;
                    }
                }
            }
            if (heroes.Count == 0) return;

            if (command.SetAutoSlot)
            {
                foreach (Hero hero in heroes)
                {
                    HeroBrain brain = BrainOf(hero);
                    // Slots outside the brain's AutoSlot array are ignored rather than thrown on.
                    if (brain != null && command.Slot >= 0 && command.Slot < brain.AutoSlot.Length)
                        brain.AutoSlot[command.Slot] = command.AutoValue;
                }
                return;
            }

            if (command.NewStance.HasValue)
            {
                foreach (Hero hero in heroes)
                {
                    HeroBrain brain = BrainOf(hero);
                    if (brain) brain.SetStance(command.NewStance.Value);
                }
                // A stance change with no kind ends here. When a kind is also given, the order
                // below is issued too.
                if (command.Kind == OrderKind.None) return;
            }

            if (command.Kind == OrderKind.None) return;

            // An invalid id gives no target, and no lookup is made.
            GameObject target = command.TargetId != NetworkInstanceId.Invalid
                ? NetworkServer.FindLocalObject(command.TargetId) : null;

            // Someone has to go and do this. The orders it replaces had everyone walk up to it
            // at once.
            if (command.Kind == OrderKind.Interact && target && !target.GetComponent<TeleporterInteraction>())
            {
                // The teleporter is excluded above, so every selected hero gets its own Interact
                // order for it.
                SendRunner(heroes, target, command);
                return;
            }

            bool movesTogether = command.Kind == OrderKind.Move || command.Kind == OrderKind.AttackMove
                || command.Kind == OrderKind.Retreat || command.Kind == OrderKind.Patrol;
            Vector3[] spots = null;
            if (movesTogether)
            {
                List<Vector3> start = new List<Vector3>(heroes.Count);
                foreach (Hero hero in heroes) start.Add(hero.Position);
                // spots[i] is used for heroes[i], so Layout must return at least one spot per
                // hero, in the same order.
                spots = Formation.Layout(start, command.Point, command.Formation, 2.8f);
            }

            for (int i = 0; i < heroes.Count; i++)
            {
                HeroBrain brain = BrainOf(heroes[i]);
                if (brain == null) continue;
                // Mark keeps the shared click point for group moves, while each Point is the
                // hero's own formation spot.
                Order order = new Order
                {
                    Kind = command.Kind,
                    Point = spots != null ? spots[i] : command.Point,
                    Point2 = command.Point2,
                    Mark = movesTogether ? command.Point : Vector3.zero,
                    Target = target,
                    TargetId = command.TargetId,
                    Slot = command.Slot,
                    Focus = command.Focus
                };
                if (command.Kind == OrderKind.Patrol)
                {
                    // Click 1 picked where to walk to, this click is where to come back to.
                    order.Point2 = order.Point;
                    // command.Point2 is overwritten here: the patrol runs between where the hero
                    // stands now and its formation spot.
                    order.Point = heroes[i].Position;
                }
                // Hold and Stop pin the hero to the ground under its feet. A hero without a body
                // is pinned to its recorded position instead.
                if (command.Kind == OrderKind.Hold || command.Kind == OrderKind.Stop)
                    order.Point = heroes[i].Body ? Formation.GroundBelow(heroes[i].Body.footPosition) : heroes[i].Position;
                brain.Issue(order, command.Queue);
            }

            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"Order {command.Kind} -> {heroes.Count} hero(es), queue={command.Queue}");
        }

        /// <summary>
        /// The runner of the last errand. Null when the last errand found nobody to send.
        /// </summary>
        internal static Hero LastRunner { get; private set; }

        /// <summary>
        /// A fetch order with more than one hero in the selection. Exactly one of them goes,
        /// and it is the one that gets there first. The others carry on with what they were
        /// doing.
        /// </summary>
        private static void SendRunner(List<Hero> heroes, GameObject target, OrderCommand command)
        {
            Hero carry = LastRunner;
            // Cleared first, so any early return leaves LastRunner null, as its summary says.
            LastRunner = null;

            // Queuing means do it in the order given. If the last one is still on its way to
            // this same object it still is the right answer, because whatever it was going to
            // do is now what this one wanted it to do.
            Hero trustCarry = null;
            float carryCostFromRest = float.MaxValue;
            Vector3 goal = target.transform.position;
            // A queued errand goes to the previous runner while it is alive, selected and still
            // busy with errands. Its cost is then measured from where those errands end.
            if (command.Queue && carry != null && carry.IsAlive && carry.Body && heroes.Contains(carry))
            {
                HeroBrain b = BrainOf(carry);
                if (b != null && b.HasErrands)
                {
                    trustCarry = carry;
                    carryCostFromRest = PathCost.Walk(b.ErrandsEnd(carry.Body.footPosition), goal);
                }
            }

            Hero best = trustCarry;
            float bestCost = carryCostFromRest;
            if (best == null)
            {
                foreach (Hero hero in heroes)
                {
                    HeroBrain b = BrainOf(hero);
                    CharacterBody body = hero.Body;
                    // Dead heroes, heroes without a body and heroes riding a vehicle cannot run.
                    if (b == null || !hero.IsAlive || !body || body.currentVehicle) continue;

                    float cost = PathCost.Walk(command.Queue ? b.ErrandsEnd(body.footPosition) : body.footPosition, goal);
                    // A fleeing hero is chosen only when no other hero comes within 80 of its
                    // cost.
                    if (b.Fleeing) cost += 80f;
                    if (cost < bestCost) { bestCost = cost; best = hero; }
                }
            }
            if (best == null) return;

            // The walk budget grows with the route; a goal the mesh could not reach gets a
            // short fixed one.
            float budget = bestCost >= 50000f ? 60f : Mathf.Clamp(30f + bestCost / 4f, 45f, 300f);
            // walkBudget follows the route cost. A cost of 50000 or more counts as unreachable and
            // gets 60. Otherwise the budget is 30 plus a quarter of the cost, clamped to 45..300:
            // cost 100 gives 55, cost 20 gives 45, and cost 1200 gives 300.
            Order errand = new Order
            {
                Kind = OrderKind.Interact,
                Target = target,
                TargetId = command.TargetId,
                Point = goal,
                walkBudget = budget
            };
            // best always has a brain, because both the carry path and the loop skip heroes
            // without one.
            BrainOf(best).Errand(errand, command.Queue);
            LastRunner = best;

            if (Settings.VerboseLog.Value)
                Plugin.Log.LogInfo($"Errand {target.name} -> {best} (walk {bestCost:0} m, queued={command.Queue})");
        }

        internal static HeroBrain BrainOf(Hero hero)
        {
            if (hero == null) return null;
            // The hero's own brain reference is used first; the Master's HeroBrain component is
            // the fallback.
            return hero.Brain ? hero.Brain : hero.Master ? hero.Master.GetComponent<HeroBrain>() : null;
        }
    }
}
