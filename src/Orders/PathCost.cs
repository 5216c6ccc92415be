using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Orders
{
    /// <summary>
    /// The cost of getting from one place to another, which those two points quite often
    /// cannot give you: a straight line ignores slopes and walls, so the ground node graph is
    /// asked instead whenever the scene has one.
    /// </summary>
    internal static class PathCost
    {
        /// <summary>Cost of somewhere the mesh could not walk to at all.</summary>
        private const float Unreachable = 100000f;

        /// <summary>
        /// Gives a cost for walking from one point to another, using the ground node graph when the
        /// scene has one with at least 20 nodes and the straight-line estimate otherwise.
        /// </summary>
        internal static float Walk(Vector3 from, Vector3 to)
        {
            float rough = Rough(from, to);

            SceneInfo si = SceneInfo.instance;
            NodeGraph graph = si ? si.groundNodes : null;
            if (!graph || graph.GetNodeCount() < 20) return rough;

            using (Path path = new Path(graph))
            {
                NodeGraph.PathRequest request = new NodeGraph.PathRequest
                {
                    startPos = from,
                    endPos = to,
                    hullClassification = HullClassification.Human,
                    maxJumpHeight = 12f,
                    maxSpeed = 8f,
                    path = path
                };
                PathTask task = graph.ComputePath(request);
                // Unreachable is added to the rough cost rather than replacing it, so of two
                // targets the mesh cannot reach, the nearer one still costs less.
                if (task == null || !task.wasReachable || path.waypointsCount == 0)
                    return rough + Unreachable;

                float walk = 0f;
                // The sum starts at the caller's own position and ends with the leg to the exact
                // target, not just from node to node.
                Vector3 prev = from;
                for (int i = 0; i < path.waypointsCount; i++)
                {
                    // A node whose position cannot be read is skipped, and the next leg is
                    // measured from the last node that could be.
                    if (!graph.GetNodePosition(path[i].nodeIndex, out Vector3 node)) continue;
                    walk += Vector3.Distance(prev, node);
                    prev = node;
                }
                return walk + Vector3.Distance(prev, to);
            }
        }

        private static readonly List<Vector3> SoftBuffer = new List<Vector3>(128);

        /// <summary>
        /// The node graph's answer to the same question, straightened out, for anything that
        /// is going to follow the route as a whole rather than node by node.
        ///
        /// Raw node paths zigzag a metre or two either side of the straight line even across
        /// open ground, because nodes sit where space was carved around collision rather than
        /// where bodies want to go through. The route therefore starts at
        /// <paramref name="from"/>, ends at <paramref name="to"/> itself rather than at the
        /// node nearest to it, and drops the detours at both ends before it is smoothed.
        /// Returns false when the graph found no path; the list then holds just the two ends.
        /// </summary>
        internal static bool Route(Vector3 from, Vector3 to, HullClassification hull, float maxJump, List<Vector3> points)
        {
            points.Clear();
            points.Add(from);

            SceneInfo si = SceneInfo.instance;
            NodeGraph graph = si ? si.groundNodes : null;
            bool found = false;
            if (graph && graph.GetNodeCount() >= 20)
            {
                using (Path path = new Path(graph))
                {
                    NodeGraph.PathRequest request = new NodeGraph.PathRequest
                    {
                        startPos = from,
                        endPos = to,
                        hullClassification = hull,
                        // No-jump humans still need to take one-node steps. A small allowance
                        // also lets the mesh include short, controlled bridge edges instead of
                        // refusing a nearer, straighter route.
                        maxJumpHeight = Mathf.Max(maxJump, 4f),
                        maxSpeed = 8f,
                        path = path
                    };
                    PathTask task = graph.ComputePath(request);
                    if (task != null && task.wasReachable && path.waypointsCount > 0)
                    {
                        found = true;
                        for (int i = 0; i < path.waypointsCount; i++)
                        {
                            if (graph.GetNodePosition(path[i].nodeIndex, out Vector3 node))
                                points.Add(node);
                        }
                    }
                }
            }
            points.Add(to);
            // With no path the list is exactly [from, to].
            if (!found) return false;

            // The first nodes often lie behind the body. Start from the nearest of the first
            // few rather than the second node outright: travelling away from their own feet
            // first, a step or two around a corner, is exactly what nobody does.
            int count = points.Count;
            int first = 1;
            // Only the nodes at indices 1 to 8 are considered, and the final point, the goal
            // itself, is never chosen.
            for (int i = 2; i < count - 1 && i <= 8; i++)
                if ((points[i] - from).sqrMagnitude < (points[first] - from).sqrMagnitude) first = i;
            if (first > 1) points.RemoveRange(1, first - 1);

            // The same at the far end: end at the node nearest to the goal among the last few.
            count = points.Count;
            int last = count - 2;
            // Only the last nine nodes are searched, and index 0, the start, is never chosen.
            for (int i = count - 3; i >= 1 && i >= count - 10; i--)
                if ((points[i] - to).sqrMagnitude < (points[last] - to).sqrMagnitude) last = i;
            if (last < count - 2) points.RemoveRange(last + 1, (count - 2) - last);
            // Drop the first node while the start lies nearer to the second node than the first
            // node does. Count > 3 keeps at least one node between the ends.
            while (points.Count > 3
                   && (points[2] - points[0]).sqrMagnitude < (points[2] - points[1]).sqrMagnitude)
                points.RemoveAt(1);

            // The last three: when a node lies close to the straight line from the one before
            // it to the target goal, stepping onto it and immediately back off is what the
            // zigzag looked like at the end — the mirror of the finding above.
            count = points.Count;
            while (count > 3 && (points[count - 3] - points[count - 1]).sqrMagnitude
                                < (points[count - 3] - points[count - 2]).sqrMagnitude)
            {
                points.RemoveAt(count - 2);
                count--;
            }
            // Each pass turns n points into 2n - 2, so 4 points become 6 and then 10.
            Soften(points);
            Soften(points);
            return true;
        }

        /// <summary>
        /// Rounds every inner corner in place: each one is replaced by the points a quarter of
        /// the way along the segments on either side of it, while the two ends stay where
        /// they are.
        /// </summary>
        private static void Soften(List<Vector3> points)
        {
            int n = points.Count;
            // With fewer than three points there is no inner corner to round.
            if (n < 3) return;
            SoftBuffer.Clear();
            SoftBuffer.Add(points[0]);
            // The first segment gets no quarter point and the last no three-quarter point, so both
            // ends stay fixed. For example, 3 points become p0, three-quarters along p0-p1, a
            // quarter along p1-p2, and p2.
            for (int i = 0; i < n - 1; i++)
            {
                Vector3 a = points[i];
                Vector3 b = points[i + 1];
                // Quarter and three-quarter points, not midpoints: a midpoint lies on the
                // original line, so nothing would bend.
                if (i > 0) SoftBuffer.Add(Vector3.Lerp(a, b, 0.25f));
                if (i < n - 2) SoftBuffer.Add(Vector3.Lerp(a, b, 0.75f));
            }
            SoftBuffer.Add(points[n - 1]);
            points.Clear();
            points.AddRange(SoftBuffer);
        }

        private static float Rough(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from;
            float up = Mathf.Abs(d.y);
            d.y = 0f;
            // Height counts 2.5 times as much as horizontal distance. An offset of (3, 2, 4) gives
            // 5 + 2.5 × 2 = 10.
            return d.magnitude + 2.5f * up;
        }
    }
}
