using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// What a hero body does when walking has stopped taking them anywhere: no forward
    /// progress for a stretch while intent still says move. One shared copy of the
    /// jump-sidestep-reroute-teleport cycle, for the follow driver and the order driver
    /// alike.
    /// </summary>
    internal sealed class StuckRecovery
    {
        /// <summary>Forward movement that counts as progress.</summary>
        private const float ProgressMeters = 1.2f;

        /// <summary>Elapsed into a stall before trying the other side.</summary>
        private const float SidestepAfter = 2f;

        /// <summary>One side's probing time before switching.</summary>
        private const float SidestepSeconds = 0.8f;

        /// <summary>How far the hop heads towards the goal when the navigator offers no usable next point.</summary>
        private const float TeleportReach = 14f;

        /// <summary>
        /// Seconds that must pass between two hops. Together with the reset after a hop, a body
        /// still stuck goes back through the jump and sidestep steps before it can hop again.
        /// </summary>
        private const float MinTeleportGap = 6f;

        /// <summary>Nearest the navigator's next point may be and still be taken as the hop's aim.</summary>
        private const float NextPointMin = 3f;

        /// <summary>How far from the aim a ground node is searched for.</summary>
        private const float NodeSearch = 20f;

        private Vector3 progressPos;
        private float progressAt;
        /// <summary>
        /// Negative means no stall is in progress; Stuck reads only this sign.
        /// </summary>
        private float stuckSince = -1f;
        private float sideSign = 1f;
        private float sidestepUntil;
        /// <summary>
        /// Set far in the past so the gap check never holds back the first hop.
        /// </summary>
        private float lastTeleport = -100f;

        /// <summary>Whether the body is currently inside a stall — this frame or recently.</summary>
        internal bool Stuck => stuckSince >= 0f;

        /// <summary>Set for exactly the frame a jump was requested, so the caller can press it.</summary>
        internal bool WantsJump { get; private set; }

        /// <summary>Start tracking from wherever the body is now.</summary>
        internal void Reset(Vector3 foot)
        {
            progressPos = foot;
            progressAt = Time.time;
            stuckSince = -1f;
            WantsJump = false;
        }

        /// <summary>
        /// Advance the stall clock against this movement tick, and in the grace window
        /// return a sidestep direction to blend into the caller's own.
        /// </summary>
        /// <param name="tryingToMove">Intent still says move; anything else is not a stall.</param>
        internal Vector3? Update(Vector3 foot, Vector3 goal, bool tryingToMove,
            BaseAI ai, CharacterBody body, string who)
        {
            WantsJump = false;
            float now = Time.time;
            // Compared squared, so 1.2 m becomes 1.44. The anchor moves only on reset, so slow
            // creeping that adds up to 1.2 m still counts as progress.
            if (!tryingToMove || (foot - progressPos).sqrMagnitude > ProgressMeters * ProgressMeters)
            {
                Reset(foot);
                return null;
            }
            // No stall yet: StuckSeconds of no progress must pass first.
            if (now - progressAt < AiTuning.StuckSeconds.Value) return null;

            // The first stalled tick only jumps and drops the path. Sidestepping waits for later
            // ticks.
            if (stuckSince < 0f)
            {
                stuckSince = now;
                WantsJump = true;
                // The new start — the same spot, now with accumulated separation and
                // occasionally a corrected position — is a genuinely different problem,
                // not a repeat of the one that just failed.
                ai.broadNavigationAgent.InvalidatePath();
                if (Settings.VerboseLog.Value)
                    Plugin.Log.LogInfo($"{who}: stuck at {foot:0}, jumping and looking for another way");
                return null;
            }

            // Measured from when the stall was declared, so a sidestep starts StuckSeconds plus 2
            // s after the last progress, and a hop StuckSeconds plus TeleportAfterSeconds after
            // it.
            float stuck = now - stuckSince;
            if (stuck > AiTuning.TeleportAfterSeconds.Value && AiTuning.UnstuckTeleport.Value
                && now - lastTeleport > MinTeleportGap)
            {
                Hop(foot, goal, ai, body, who);
                lastTeleport = now;
                Reset(foot);
                return null;
            }
            if (stuck < SidestepAfter) return null;

            // Switch sides periodically instead of alternating frame by frame: two hulls
            // shuffling against each other otherwise challenge each other's path.
            if (now > sidestepUntil)
            {
                // sideSign starts at 1 and is not reset, so a new instance's first probe is -1.
                // With the goal straight along +z, Cross(up, dir) is +x, so the body first probes
                // towards -x.
                sideSign = -sideSign;
                sidestepUntil = now + SidestepSeconds;
                WantsJump = true;
                ai.broadNavigationAgent.InvalidatePath();
            }

            Vector3 toGoal = goal - foot;
            // Flattened so that a goal above or below does not tilt the sidestep.
            toGoal.y = 0f;
            // Within 0.1 m of the goal there is no direction to take, so the body's facing stands
            // in.
            if (toGoal.sqrMagnitude < 0.01f) toGoal = body.transform.forward;
            return Vector3.Cross(Vector3.up, toGoal.normalized) * sideSign;
        }

        /// <summary>
        /// Teleport a hero that has been stuck for long a short way along its route. The aim
        /// is the navigator's next point, or a point towards the goal; the body lands on the
        /// nearest ground node for its hull, or on the game's own safe teleport position when
        /// no node is close enough.
        /// </summary>
        private static void Hop(Vector3 foot, Vector3 goal, BaseAI ai, CharacterBody body, string who)
        {
            // This may have no value; the check below then falls back to heading for the goal.
            Vector3? next = ai.broadNavigationAgent.output.nextPosition;
            // The navigator's next point is only used when it is a real step away; otherwise
            // the hop heads straight for the goal, at most TeleportReach far.
            Vector3 wanted = next.HasValue && (next.Value - foot).sqrMagnitude > NextPointMin * NextPointMin
                ? next.Value
                : foot + Vector3.ClampMagnitude(goal - foot, TeleportReach);

            var landing = wanted;
            SceneInfo si = SceneInfo.instance;
            RoR2.Navigation.NodeGraph graph = si ? si.groundNodes : null;
            var node = graph ? graph.FindClosestNode(wanted, body.hullClassification, NodeSearch)
                : RoR2.Navigation.NodeGraph.NodeIndex.invalid;
            // The found node's own position is checked again against the search radius before it
            // is used.
            if (graph && node != RoR2.Navigation.NodeGraph.NodeIndex.invalid
                && graph.GetNodePosition(node, out var p) && (p - wanted).sqrMagnitude <= NodeSearch * NodeSearch)
            {
                landing = p;
            }
            else if (Run.instance)
            {
                landing = Run.instance.FindSafeTeleportPositionSimplified(body.hullClassification, wanted,
                    float.NegativeInfinity, float.NegativeInfinity);
            }

            TeleportHelper.TeleportBody(body, landing, false);
            // The old path starts where the body no longer is.
            ai.broadNavigationAgent.InvalidatePath();
            Plugin.Log.LogInfo($"{who}: stuck for long at {foot:0}, hopped to {landing:0} on the way to {goal:0}");
        }
    }
}
