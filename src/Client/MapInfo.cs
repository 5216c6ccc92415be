using System.Collections.Generic;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// What the client knows of the stage's shape, read from its ground nodes once per stage
    /// (<see cref="Rebuild"/>): the bounds, the walkable heights, the minimap image and the
    /// mapping between the world and that image. Also builds the camera's height field.
    /// </summary>
    internal static class MapInfo
    {
        // Pixels per side of the minimap image.
        private const int TextureSize = 256;
        // Room around the walkable ground on the minimap, meters.
        private const float MapMargin = 20f;
        // Side of a bucket of the walkable-height lookup, meters.
        private const float Bucket = 8f;
        // Radius of the mark a node leaves on the minimap, meters.
        private const float NodeMark = 4f;

        private static readonly Color32 Empty = new Color32(0, 0, 0, 0);
        private static readonly Color Low = new Color(0.20f, 0.27f, 0.30f, 0.92f);
        private static readonly Color High = new Color(0.62f, 0.70f, 0.66f, 0.96f);

        private static readonly Dictionary<long, List<Vector3>> Buckets = new Dictionary<long, List<Vector3>>(1024);
        // The minimap square: its south-west corner and its side, meters.
        private static Vector2 mapOrigin;
        private static float mapSize = 1f;

        internal static bool Valid { get; private set; }
        internal static Bounds Bounds { get; private set; }
        internal static float LowestWalkable { get; private set; }
        internal static float HighestWalkable { get; private set; }
        internal static Texture2D MinimapTexture { get; private set; }

        /// <summary>Reads the current stage's ground nodes; invalid when there are none.</summary>
        internal static void Rebuild()
        {
            Valid = false;
            Buckets.Clear();
            SceneInfo info = SceneInfo.instance;
            NodeGraph ground = info ? info.groundNodes : null;
            if (!ground) return;

            var nodes = new List<NodeGraph.NodeIndex>(ground.GetNodeCount());
            var points = new List<Vector3>(nodes.Capacity);
            for (int i = 0; i < ground.GetNodeCount(); i++)
            {
                var node = new NodeGraph.NodeIndex(i);
                if (!ground.GetNodePosition(node, out Vector3 p)) continue;
                nodes.Add(node);
                points.Add(p);
            }
            if (points.Count == 0)
            {
                Plugin.Log.LogWarning("MapInfo: the stage has no ground nodes; no minimap.");
                return;
            }

            var box = new Bounds(points[0], Vector3.zero);
            foreach (Vector3 p in points)
            {
                box.Encapsulate(p);
                long key = Key(p.x, p.z);
                if (!Buckets.TryGetValue(key, out List<Vector3> list)) Buckets[key] = list = new List<Vector3>(8);
                list.Add(p);
            }
            Bounds = box;
            LowestWalkable = box.min.y;
            HighestWalkable = box.max.y;
            mapSize = Mathf.Max(box.size.x, box.size.z) + 2f * MapMargin;
            mapOrigin = new Vector2(box.center.x - mapSize / 2f, box.center.z - mapSize / 2f);
            Valid = true;

            DrawMinimap(points);
            CameraGround.Build(ground, nodes, box);
            Plugin.Log.LogInfo($"MapInfo: {points.Count} ground nodes, bounds {box.min:0}..{box.max:0}, minimap {mapSize:0} m wide.");
        }

        /// <summary>Heights of the walkable ground within <paramref name="radius"/> (across) of the point.</summary>
        internal static void WalkableHeightsNear(Vector3 p, float radius, List<float> heights)
        {
            if (!Valid) return;
            int reach = Mathf.CeilToInt(radius / Bucket);
            int bx = Mathf.FloorToInt(p.x / Bucket), bz = Mathf.FloorToInt(p.z / Bucket);
            float r2 = radius * radius;
            for (int x = bx - reach; x <= bx + reach; x++)
            for (int z = bz - reach; z <= bz + reach; z++)
            {
                if (!Buckets.TryGetValue(((long)x << 32) ^ (uint)z, out List<Vector3> list)) continue;
                foreach (Vector3 q in list)
                {
                    float dx = q.x - p.x, dz = q.z - p.z;
                    if (dx * dx + dz * dz <= r2) heights.Add(q.y);
                }
            }
        }

        /// <summary>A world point as a fraction of the minimap (0..1 each way, x east, y north).</summary>
        internal static Vector2 WorldToMinimap01(Vector3 world)
            => new Vector2((world.x - mapOrigin.x) / mapSize, (world.z - mapOrigin.y) / mapSize);

        /// <summary>Inverse of <see cref="WorldToMinimap01"/>, on the walkable ground there when there is some.</summary>
        internal static Vector3 Minimap01ToWorld(Vector2 p01)
        {
            var world = new Vector3(mapOrigin.x + p01.x * mapSize, Bounds.center.y, mapOrigin.y + p01.y * mapSize);
            var near = new List<float>(16);
            WalkableHeightsNear(world, mapSize / TextureSize * 2f + Bucket, near);
            if (near.Count > 0)
            {
                float sum = 0f;
                foreach (float y in near) sum += y;
                world.y = sum / near.Count;
            }
            return world;
        }

        /// <summary>A length in meters as a fraction of the minimap's side.</summary>
        internal static float MetersToMinimap01(float meters) => meters / mapSize;

        private static long Key(float x, float z)
            => ((long)Mathf.FloorToInt(x / Bucket) << 32) ^ (uint)Mathf.FloorToInt(z / Bucket);

        // Walkable ground as lit discs on a clear square, lighter where higher.
        private static void DrawMinimap(List<Vector3> points)
        {
            if (!MinimapTexture)
            {
                MinimapTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear,
                };
            }
            var pixels = new Color32[TextureSize * TextureSize];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Empty;
            // Higher ground is painted last, so it shows on top of what lies under it.
            points.Sort((a, b) => a.y.CompareTo(b.y));
            float span = Mathf.Max(1f, HighestWalkable - LowestWalkable);
            int r = Mathf.Max(1, Mathf.RoundToInt(NodeMark / mapSize * TextureSize));
            foreach (Vector3 p in points)
            {
                Vector2 at = WorldToMinimap01(p) * TextureSize;
                int cx = (int)at.x, cy = (int)at.y;
                Color32 c = Color.Lerp(Low, High, (p.y - LowestWalkable) / span);
                for (int y = Mathf.Max(0, cy - r); y <= Mathf.Min(TextureSize - 1, cy + r); y++)
                for (int x = Mathf.Max(0, cx - r); x <= Mathf.Min(TextureSize - 1, cx + r); x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) pixels[y * TextureSize + x] = c;
            }
            MinimapTexture.SetPixels32(pixels);
            MinimapTexture.Apply(false, false);
        }
    }
}
