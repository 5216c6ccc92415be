// Stand-in for Risk of Rain 2 (RoR2.Navigation): node graphs, paths and the navigation systems (a straight walk).
// Boot / stage API: NodeGraph.SetNodes(Vector3[] positions, float linkRange) fills a graph (ScriptableObject.CreateInstance<NodeGraph>() or new NodeGraph()).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum HullClassification {
        Human,
        Golem,
        BeetleQueen
    }

    [Flags]
    public enum HullMask {
        Human = 1
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte {
        NoCeiling = 1,
        TeleporterOK = 2
    }

    public partial class NodeGraph : ScriptableObject
    {
        [Serializable]
        public partial struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;
            public static readonly NodeIndex invalid = new NodeIndex(-1);

            public NodeIndex(int nodeIndex) {
                this.nodeIndex = nodeIndex;
            }

            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex other && Equals(other);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        [Serializable]
        public partial struct LinkIndex
        {
            public int linkIndex;
        }

        [Serializable]
        public partial struct Node
        {
            public Vector3 position;
            public HullMask forbiddenHulls;
            public NodeFlags flags;
            public List<LinkIndex> links;
        }

        [Serializable]
        public partial struct Link
        {
            public NodeIndex nodeIndexA;
            public NodeIndex nodeIndexB;
            public float distanceScore;
        }

        public partial struct PathRequest
        {
            public Path path;
            public Vector3 startPos;
            public Vector3 endPos;
            public HullClassification hullClassification;
            public float maxJumpHeight;
            public float maxSpeed;
        }

        public Node[] nodes = Array.Empty<Node>();
        public Link[] links = Array.Empty<Link>();

        public void SetNodes(Vector3[] positions, float linkRange) {
            nodes = new Node[positions.Length];
            var linkList = new List<Link>();
            for (int i = 0; i < positions.Length; i++) {
                nodes[i] = new Node { position = positions[i], flags = NodeFlags.NoCeiling | NodeFlags.TeleporterOK, links = new List<LinkIndex>() };
            }
            for (int i = 0; i < positions.Length; i++) {
                for (int j = 0; j < positions.Length; j++) {
                    float distance = Vector3.Distance(positions[i], positions[j]);
                    if (i == j || distance > linkRange) continue;
                    nodes[i].links.Add(new LinkIndex { linkIndex = linkList.Count });
                    linkList.Add(new Link { nodeIndexA = new NodeIndex(i), nodeIndexB = new NodeIndex(j), distanceScore = distance });
                }
            }
            links = linkList.ToArray();
        }

        public int GetNodeCount() => nodes.Length;

        private bool Valid(NodeIndex nodeIndex) => nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position) {
            if (!Valid(nodeIndex)) {
                position = Vector3.zero;
                return false;
            }
            position = nodes[nodeIndex.nodeIndex].position;
            return true;
        }

        /// <summary>
        /// Ignores hullClassification and scans every node. The game skips nodes the hull may not
        /// use. Because the comparison is less-or-equal, the later node wins a tie.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity) {
            int best = -1;
            float bestSqr = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++) {
                float sqr = (nodes[i].position - position).sqrMagnitude;
                if (sqr <= bestSqr) {
                    bestSqr = sqr;
                    best = i;
                }
            }
            return new NodeIndex(best);
        }

        public void FindNodesInRange(Vector3 position, float minRange, float maxRange, HullMask hullMask, List<NodeIndex> dest) {
            float minSqr = minRange * minRange, maxSqr = maxRange * maxRange;
            for (int i = 0; i < nodes.Length; i++) {
                float sqr = (nodes[i].position - position).sqrMagnitude;
                if (sqr >= minSqr && sqr <= maxSqr && (nodes[i].forbiddenHulls & hullMask) == 0) dest.Add(new NodeIndex(i));
            }
        }

        /// <summary>
        /// Returns every link of the node. The game leaves out links behind closed gates.
        /// </summary>
        public void GetActiveNodeLinks(NodeIndex nodeIndex, List<LinkIndex> results) {
            if (!Valid(nodeIndex) || nodes[nodeIndex.nodeIndex].links == null) return;
            results.AddRange(nodes[nodeIndex.nodeIndex].links);
        }

        public NodeIndex GetLinkEndNode(LinkIndex linkIndex) {
            if (linkIndex.linkIndex < 0 || linkIndex.linkIndex >= links.Length) return NodeIndex.invalid;
            return links[linkIndex.linkIndex].nodeIndexB;
        }

        /// <summary>
        /// Runs no search over links and ignores maxJumpHeight and maxSpeed. The path is just the
        /// start node then the end node, or only one waypoint when both are the same node. It is
        /// complete at once and reachable whenever the graph has a node within range. The game
        /// computes a real route through the links.
        /// </summary>
        public PathTask ComputePath(PathRequest pathRequest) {
            var task = new PathTask(pathRequest.path);
            Path path = pathRequest.path;
            if (path == null) return task;
            path.Clear();
            NodeIndex start = FindClosestNode(pathRequest.startPos, pathRequest.hullClassification);
            NodeIndex end = FindClosestNode(pathRequest.endPos, pathRequest.hullClassification);
            if (start == NodeIndex.invalid || end == NodeIndex.invalid) {
                task.status = PathTask.TaskStatus.Complete;
                task.wasReachable = false;
                return task;
            }
            path.PushWaypointToFront(end, 0f);
            if (start != end) path.PushWaypointToFront(start, 0f);
            task.status = PathTask.TaskStatus.Complete;
            task.wasReachable = true;
            return task;
        }
    }

    public partial class Path : IDisposable
    {
        public partial struct Waypoint
        {
            public NodeGraph.NodeIndex nodeIndex;
            public float minJumpHeight;
        }

        private readonly List<Waypoint> waypoints = new List<Waypoint>();
        public NodeGraph nodeGraph { get; private set; }
        public int waypointsCount => waypoints.Count;
        public Waypoint this[int i] => waypoints[i];

        public Path(NodeGraph nodeGraph) {
            this.nodeGraph = nodeGraph;
        }

        public void Clear() => waypoints.Clear();

        public void PushWaypointToFront(NodeGraph.NodeIndex nodeIndex, float minJumpHeight) {
            waypoints.Insert(0, new Waypoint { nodeIndex = nodeIndex, minJumpHeight = minJumpHeight });
        }

        public void Dispose() => waypoints.Clear();
    }

    public partial class PathTask
    {
        public enum TaskStatus {
            NotStarted,
            Running,
            Complete
        }

        public TaskStatus status;
        public bool wasReachable;
        public Path path { get; private set; }

        public PathTask(Path path) {
            this.path = path;
        }
    }

    public abstract partial class BroadNavigationSystem : IDisposable
    {
        public partial struct AgentOutput
        {
            public Vector3? nextPosition;
            public bool targetReachable;
            public float lastPathUpdate;
            public PathState pathState;
        }

        public enum PathState {
            Idle,
            ComputingPath,
            FollowingPath
        }

        protected internal partial class AgentData
        {
            public bool alive = true;
            public Vector3? currentPosition;
            public Vector3? goalPosition;
            public NodeGraph nodeGraph;
            public bool pathInvalid = true;
        }

        public partial struct Agent
        {
            internal readonly AgentData data;
            public BroadNavigationSystem system { get; }

            internal Agent(BroadNavigationSystem system, AgentData data) {
                this.system = system;
                this.data = data;
            }

            public Vector3? currentPosition {
                get => data?.currentPosition;
                set { if (data != null) data.currentPosition = value; }
            }

            public Vector3? goalPosition {
                get => data?.goalPosition;
                set { if (data != null) data.goalPosition = value; }
            }

            /// <summary>
            /// Points straight at the goal, always reports it reachable and never shows
            /// ComputingPath. The game's broad navigation follows a computed path.
            /// </summary>
            public AgentOutput output {
                get {
                    if (data == null || !data.goalPosition.HasValue) return new AgentOutput { pathState = PathState.Idle };
                    return new AgentOutput {
                        nextPosition = data.goalPosition,
                        targetReachable = true,
                        pathState = PathState.FollowingPath,
                        lastPathUpdate = Time.fixedTime
                    };
                }
            }

            public void InvalidatePath() {
                if (data != null) data.pathInvalid = true;
            }

            public void Dispose() {
                if (data != null) data.alive = false;
            }
        }

        public Agent RequestAgent() => new Agent(this, new AgentData());

        public void Dispose() { }
    }

    public partial class NodeGraphNavigationSystem : BroadNavigationSystem
    {
        public static readonly NodeGraphNavigationSystem shared = new NodeGraphNavigationSystem();

        public new partial struct Agent
        {
            private readonly BroadNavigationSystem.Agent inner;

            public Agent(BroadNavigationSystem.Agent broadAgent) {
                inner = broadAgent;
            }

            public NodeGraph nodeGraph {
                get => inner.data?.nodeGraph;
                set { if (inner.data != null) inner.data.nodeGraph = value; }
            }
        }
    }
}
