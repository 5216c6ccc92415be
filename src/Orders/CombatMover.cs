using TorvoNex.Army;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// How a hero moves while its profile says to fight.
    ///
    /// A melee hero closes until it is touching, and from close to it steps in at one
    /// of three places beside the enemy, so a squad comes at it from several sides
    /// rather than converging on one spot.
    ///
    /// A ranged hero walks in until it has a shot, backs off when the enemy is too
    /// close, and strafes from side to side while in range.
    /// </summary>
    internal sealed class CombatMover
    {
        // How close a melee hero stands, over the radii of the two bodies.
        private const float MeleeContact = 1.5f;

        // Straight at the enemy only from close to, and only if it is on about the
        // same level; otherwise the path is followed.
        private const float DirectPursuit = 18f;
        /// <summary>
        /// Largest height difference, up or down, at which pursuit still goes straight at the
        /// enemy.
        /// </summary>
        private const float DirectClimb = 2.5f;

        // How far below him a target must be before a melee hero may drop off a ledge to it.
        private const float DropToTarget = 3f;

        // Sideways step between the places a melee squad takes beside its enemy.
        private const float SpreadStep = 1.2f;

        // Inside this share of his range a ranged hero gives ground: a step back, and
        // a little aside.
        private const float KiteShare = 0.6f;
        private const float BackOffStep = 6f;
        private const float BackOffSidestep = 2f;

        // In range a ranged hero strafes, flipping direction every StrafeMin to
        // StrafeMax seconds, a few metres to either side.
        private const float StrafeStep = 4f;
        private const float StrafeMin = 1.2f;
        private const float StrafeMax = 2.4f;

        // Inside this margin of the tether he holds his point; outside it he walks home.
        private const float TetherReturnMargin = 1.5f;

        /// <summary>
        /// Length of the step away when a fleeing driver has its way; the tether then clamps the
        /// point.
        /// </summary>
        private const float WalkAway = 10f;

        private float strafeSign = 1f;
        /// <summary>
        /// Zero at first, so the first ranged decision flips the sign at once and sets the first
        /// real interval.
        /// </summary>
        private float strafeFlipAt;

        /// <summary>Called when the body has run into something.</summary>
        internal void ObstacleHit() => strafeSign = -strafeSign;

        /// <summary>
        /// Builds this frame's plan against the enemy; every return leaves Point set, at his own
        /// feet when he stands.
        /// </summary>
        internal Plan Decide(HeroBrain brain, CharacterBody self, Vector3 foot,
                             CharacterBody enemy, bool hasSight,
                             in BroadNavigationSystem.AgentOutput path,
                             AISkillDriver driver, bool driverPresses)
        {
            var plan = new Plan { Point = foot };

            Vector3 ground = enemy.footPosition;
            var toward = ground - foot;
            float rise = toward.y;
            toward.y = 0f;
            float dist = toward.magnitude;
            // With the enemy straight above or below, the horizontal heading would be zero, so his
            // own facing stands in and side stays usable.
            Vector3 heading = dist > 0.01f ? toward / dist : self.transform.forward;
            // Horizontal unit vector to his right as he faces the enemy.
            Vector3 side = Vector3.Cross(Vector3.up, heading);

            // A stand-still order comes before anything the driver wants.
            if (brain.StandStill)
            {
                plan.Stand = true;
                return plan;
            }

            // What the AI driver decided this frame wins while it is pressing its skill:
            // a driver that stops is left standing.
            if (driver && driverPresses)
            {
                if (driver.movementType == AISkillDriver.MovementType.Stop)
                {
                    plan.Stand = true;
                    return plan;
                }

                // A driver that flees while aiming along its own movement steps away
                // from the enemy, kept inside the tether.
                if (driver.movementType == AISkillDriver.MovementType.FleeMoveTarget
                    && driver.aimType == AISkillDriver.AimType.MoveDirection)
                {
                    plan.Point = brain.Tether.Clamp(foot - heading * WalkAway);
                    return plan;
                }
            }

            // Without a next path point, the enemy's ground serves as the path point.
            Vector3 pathPoint = path.nextPosition ?? ground;
            bool direct = hasSight && dist < DirectPursuit && Mathf.Abs(rise) < DirectClimb;

            if (brain.Melee)
            {
                // Example: radii of 0.5 and 1.0 put contact at 3 m horizontally.
                float contact = MeleeContact + self.radius + enemy.radius;
                if (dist <= contact)
                {
                    // At contact the point is the enemy's feet itself, with no fan-out offset.
                    plan.Point = ground;
                }
                else if (direct)
                {
                    // Fanned out so the squad comes at him from three sides instead
                    // of one.
                    plan.Point = ground + side * Spread(brain);
                }
                else
                {
                    plan.Point = pathPoint;
                    plan.FollowsPath = true;
                }

                plan.Approaching = dist > contact;

                // Dropping off a ledge is allowed only when the enemy is well below
                // and the path says it can be reached.
                plan.AllowWalkOffCliff = rise < -DropToTarget && path.targetReachable;
            }
            else
            {
                float preferred = brain.FightRange;
                // Range is judged by the driver's distance, not by the horizontal dist above.
                float gap = Perception.DriverDistance(self, enemy);

                if (!hasSight || gap > preferred)
                {
                    // Without a shot, or out of range: straight at the enemy when the
                    // way is clear and level, otherwise along the path.
                    plan.Point = direct ? ground : pathPoint;
                    plan.FollowsPath = !direct;
                    plan.Approaching = true;
                }
                else if (gap < preferred * KiteShare)
                {
                    // Too close: give ground, and a little to one side.
                    plan.Point = foot - heading * BackOffStep
                               + side * (strafeSign * BackOffSidestep);
                }
                else
                {
                    // In range: strafe instead of standing still.
                    plan.Point = foot + side * (strafeSign * StrafeStep);
                }

                // The timer runs whichever ranged leg was taken, so strafing and backing off share
                // one side.
                if (Time.time >= strafeFlipAt)
                {
                    strafeFlipAt = Time.time + Random.Range(StrafeMin, StrafeMax);
                    strafeSign = -strafeSign;
                }
            }

            // An active tether overrules every leg above: inside it the point is
            // clamped to it, outside it he walks back to its centre.
            Tether tether = brain.Tether;
            if (tether.Active)
            {
                Vector3 anchored = tether.Contains(foot, TetherReturnMargin)
                    ? tether.Clamp(plan.Point)           // inside: just hold it
                    : tether.Center;                     // out here: walk home
                // A tether that moved the point more than 0.1 m makes it a straight walk rather
                // than a path point.
                if ((anchored - plan.Point).sqrMagnitude > 0.01f)
                    plan.FollowsPath = false;
                plan.Point = anchored;
                // Under a tether he never walks off a ledge, not even toward an enemy below.
                plan.AllowWalkOffCliff = false;
            }

            return plan;
        }

        /// <summary>
        /// Sideways offset of this hero beside its enemy, in metres: -1.2, 0 or +1.2
        /// by hero id, so a melee squad comes at it from three places.
        /// </summary>
        private static float Spread(HeroBrain brain) =>
            ((brain.Hero != null ? brain.Hero.Id : 0) % 3 - 1) * SpreadStep;

        /// <summary>
        /// All flags default to false, so each leg sets only the ones it needs.
        /// </summary>
        internal struct Plan
        {
            internal Vector3 Point;
            internal bool Stand;

            /// <summary>May walk off a ledge to get there.</summary>
            internal bool AllowWalkOffCliff;

            /// <summary>Walking in rather than holding a station.</summary>
            internal bool Approaching;

            /// <summary>The point came from the navigation path, not from a straight line.</summary>
            internal bool FollowsPath;
        }
    }
}
