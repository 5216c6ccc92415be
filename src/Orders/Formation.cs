using System.Collections.Generic;
using TorvoNex.Army;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// How a squad takes up its stations around an order.
    ///
    /// The slots are laid out around the point, then handed out nearest-first: the hero
    /// closest to the point picks the free slot closest to him, then the next, and so on.
    /// </summary>
    internal static class Formation
    {
        /// <summary>How far a slot's ground may differ in height from the point's.</summary>
        private const float SlotLevelTolerance = 3f;

        /// <summary>
        /// Any other kind value falls through to the blob layout.
        /// </summary>
        internal const byte Blob = 0;
        internal const byte Line = 1;
        internal const byte Column = 2;

        /// <param name="current">Where each hero stands now, indexed as the caller wants the result.</param>
        /// <returns>One point per hero, same order as <paramref name="current"/>.</returns>
        internal static Vector3[] Layout(IList<Vector3> current, Vector3 point, byte kind,
                                         float spacing = 2.8f)
        {
            int n = current.Count;
            var result = new Vector3[n];
            if (n == 0) return result;
            // A lone hero gets the point itself, snapped to the ground.
            if (n == 1) { result[0] = SnapToGround(point); return result; }

            // A line or a column faces the way from the squad's centre to the point.
            var centre = Vector3.zero;
            for (int i = 0; i < n; i++) centre += current[i];
            centre /= n;

            var facing = point - centre;
            facing.y = 0f;
            // With the squad centred on the point there is no way to face, so world forward is
            // used.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            facing.Normalize();
            var across = Vector3.Cross(Vector3.up, facing);
            var slots = new List<Vector3>(n);

            // A line stands across the facing, a column along it, centred on the
            // point; anything else is a blob around it.
            for (int i = 0; i < n; i++)
            {
                switch (kind)
                {
                    case Line:
                        // Example: four heroes at 2.8 m spacing stand at -4.2, -1.4, 1.4 and 4.2 m
                        // across the point.
                        slots.Add(across * ((i - (n - 1) * 0.5f) * spacing));
                        break;

                    case Column:
                        // One behind the other along the facing.
                        slots.Add(-facing * (i * spacing) + facing * ((n - 1) * 0.5f * spacing));
                        break;

                    default:
                        slots.Add(BlobSlot(i, spacing));
                        break;
                }
            }

            // Hand the slots out nearest-first, so the heroes already closest to the point
            // choose first.
            var taken = new bool[n];
            var order = new List<int>(n);
            for (int i = 0; i < n; i++) order.Add(i);
            // List.Sort is not stable, so heroes at equal distance choose in no set order.
            order.Sort((a, b) =>
            {
                return (current[a] - point).sqrMagnitude.CompareTo((current[b] - point).sqrMagnitude);
            });

            var level = SnapToGround(point);
            foreach (int hero in order)
            {
                int best = -1;
                float bestDist = float.MaxValue;
                for (int s = 0; s < n; s++)
                {
                    if (taken[s]) continue;
                    // Distances are to the unsnapped slot; grounding comes after the choice.
                    float d = (point + slots[s] - current[hero]).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = s; }
                }
                // There are n heroes and n slots, so a free slot is always left.
                taken[best] = true;
                result[hero] = SlotOnLevel(point, slots[best], level);
            }

            return result;
        }

        /// <summary>
        /// The world ground under <paramref name="p"/>, searched from half a metre
        /// above it; <paramref name="p"/> itself if there is none.
        /// </summary>
        internal static Vector3 GroundBelow(Vector3 p)
        {
            var from = p + Vector3.up * 0.5f;
            // Starting 0.5 m up with 100.5 m of ray, it finds ground down to 100 m below p.
            if (Physics.Raycast(from, Vector3.down, out var hit, 100.5f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return p;
        }

        // Rings of six, twelve, eighteen... slots stepping out from the middle.
        private static Vector3 BlobSlot(int index, float spacing)
        {
            if (index == 0) return Vector3.zero;

            int ring = 1;
            int i = index - 1;
            // Example: indices 1 to 6 fall on ring 1 and 7 to 18 on ring 2; index 7 is the first
            // of ring 2.
            while (i >= ring * 6) { i -= ring * 6; ring++; }

            int count = ring * 6;
            // Each ring is turned by another 0.35 rad, so its slots do not line up with the ring
            // inside it.
            float angle = (i / (float)count) * Mathf.PI * 2f + ring * 0.35f;
            float distance = ring * spacing;
            return new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }

        /// <summary>
        /// A point on the ground <paramref name="minRange"/>–<paramref name="maxRange"/>
        /// out from <paramref name="center"/> in a random direction, on about its level
        /// and clear of the heroes in <paramref name="keepClearOf"/>. Ground nodes are
        /// tried first, then rays down; failing both, the ground at the center.
        /// </summary>
        internal static Vector3 GroundNear(Vector3 center, float minRange, float maxRange,
                                           IReadOnlyList<Army.Hero> keepClearOf = null)
        {
            var origin = SnapToGround(center);
            var nodes = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (nodes)
            {
                // The second pass doubles the outer range before rays are tried.
                for (int pass = 0; pass < 2; pass++)
                {
                    NodeBuffer.Clear();
                    nodes.FindNodesInRange(origin, minRange, maxRange * (pass + 1),
                                           HullMask.Human, NodeBuffer);
                    // At most twelve random nodes per pass, each removed when drawn so none is
                    // tried twice.
                    for (int i = 0; i < 12 && NodeBuffer.Count > 0; i++)
                    {
                        int k = Random.Range(0, NodeBuffer.Count);
                        var node = NodeBuffer[k];
                        NodeBuffer.RemoveAt(k);
                        if (nodes.GetNodePosition(node, out var nodePos)
                            && Mathf.Abs(nodePos.y - origin.y) <= 4f
                            && !Occupied(nodePos, keepClearOf))
                        {
                            NodeBuffer.Clear();
                            return nodePos;
                        }
                    }
                }
            }
            NodeBuffer.Clear();

            for (int i = 0; i < 8; i++)
            {
                var offset = Random.insideUnitCircle.normalized
                             * Random.Range(minRange, maxRange);
                // The ray starts 4 m above the origin's level and is 10 m long, reaching 6 m below
                // it.
                var from = origin + new Vector3(offset.x, 4f, offset.y);
                if (Physics.Raycast(from, Vector3.down, out var hit, 10f,
                                    RoR2.LayerIndex.world.mask,
                                    QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.point.y - origin.y) <= 3f
                    && !Occupied(hit.point, keepClearOf))
                    return hit.point;
            }

            // This fallback is returned without the occupancy check.
            return origin;
        }

        // Scratch list for node searches, cleared before use and on every exit.
        private static readonly List<NodeGraph.NodeIndex> NodeBuffer =
            new List<NodeGraph.NodeIndex>(128);

        /// <summary>Whether a living hero stands within 2.5 m of <paramref name="p"/>.</summary>
        private static bool Occupied(Vector3 p, IReadOnlyList<Army.Hero> heroes)
        {
            if (heroes == null) return false;
            for (int i = 0; i < heroes.Count; i++)
            {
                if (!heroes[i].IsAlive) continue;
                if ((heroes[i].Position - p).sqrMagnitude < 6.25f) return true;
            }
            return false;
        }

        internal static Vector3 SnapToGround(Vector3 p)
        {
            var instance = RoR2.SceneInfo.instance;
            if (instance && instance.groundNodes)
            {
                var node = instance.groundNodes.FindClosestNode(p, RoR2.HullClassification.Human, 18f);
                if (node.nodeIndex != -1 && instance.groundNodes.GetNodePosition(node, out var nodePos))
                {
                    // Only a node within 24 m is taken.
                    if ((nodePos - p).sqrMagnitude <= 576f)
                        return nodePos;
                }
            }

            // The ray starts 30 m above p, so ground slightly above p is found too.
            var from = p + Vector3.up * 30f;
            return Physics.Raycast(from, Vector3.down, out var hit, 2500f,
                RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : p;
        }

        // The slot at its full offset, then at half of it, whichever lands within
        // SlotLevelTolerance of the centre's height; otherwise the centre itself.
        private static Vector3 SlotOnLevel(Vector3 point, Vector3 offset, Vector3 center)
        {
            // Scale takes only 1 and 0.5; the next step, 0, ends the loop.
            for (float scale = 1f; scale > 0.2f; scale -= 0.5f)
            {
                var p = SnapToGround(point + offset * scale);
                if (Mathf.Abs(p.y - center.y) <= SlotLevelTolerance) return p;
            }
            // The snapped point, so a slot with no ground near the level collapses onto the point.
            return center;
        }
    }
}
