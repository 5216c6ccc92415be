/*
 * Builds a smoothed ground height field for the camera from the walk node graph, and answers
 * height queries against it. Build splats node and link heights into a 4 m grid and fills the gaps
 * with a push-pull pyramid. It can raise cells far from walkable ground toward the top of big
 * level pieces found by raycast. It then blurs the result into levels of growing radius, which
 * Height blends by log sigma. Separately, per-column raycasts are cached in a dictionary and feed
 * FreeHeight, Inside and GroundAt. Height, WalkHeight, Inside and GroundAt return NaN or false
 * until a Build succeeds.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

namespace TorvoNex.Client
{
    internal static class CameraGround
    {
        /// <summary>
        /// Cell size in metres; Margin pads the node bounds on every side.
        /// </summary>
        private const float Cell = 4f;
        private const float Margin = 100f;
        /// <summary>
        /// Example: a 1000 x 800 m box gives 301 x 251 = 75551 cells, well under the cap.
        /// </summary>
        private const int MaxCells = 1_500_000;
        /// <summary>
        /// levels[i] is the filled grid blurred with BlurRadius[i], row-major with index z * w + x.
        /// </summary>
        private static float[][] levels;
        private static int w, h;
        /// <summary>
        /// World x and z of cell (0, 0).
        /// </summary>
        private static float ox, oz;
        private static int samples;
        private static float buildMs;

        internal static bool Valid { get; private set; }

        internal const float FineSigma = 4f;
        private static NodeGraph lastGround;
        /// <summary>
        /// Inputs of the last Build, kept so Rebuild can repeat it.
        /// </summary>
        private static List<NodeGraph.NodeIndex> lastNodes;
        private static Bounds lastBox;

        // The weight that makes a cell walkable, how far big ground may raise a
        // cell above the walk level, and the distance from walkable cells over
        // which that raise fades in.
        private const float WalkWeight = 0.15f;
        private const float RockReach = 80f;
        private const float RockNear = 12f;
        private const float RockFar = 40f;
        /// <summary>
        /// Count of cells raised in the last Build, for Describe.
        /// </summary>
        private static int rockCells;
        // The walk mesh's own ground level, lightly smoothed, before any raise.
        private static float[] walkLevel;

        // Chamfer step to a diagonal neighbour cell.
        private const float DiagonalStep = 5.656854f;

        // Blur radius per level, in cells. Three box passes of radius r come
        // close to a gaussian of sigma Cell * sqrt(r * (r + 1)).
        private static readonly int[] BlurRadius = { 0, 1, 2, 4, 8, 16 };
        /// <summary>
        /// Filled by Build. Example values: r 0 gives 2, r 1 gives about 5.66, r 16 gives 4 *
        /// sqrt(272), about 66 m.
        /// </summary>
        private static readonly float[] LevelSigma = new float[BlurRadius.Length];
        /// <summary>
        /// Logs of LevelSigma, used by Height to blend levels on a log scale.
        /// </summary>
        private static readonly float[] LogSigma = new float[BlurRadius.Length];

        // A downward and an upward ray per (x, z) column, cached, record where
        // big level pieces begin and end above and below any point.
        private sealed class Column
        {
            // Top surfaces, from the highest down.
            internal float[] Tops;
            // Bottom surfaces, from the lowest up.
            internal float[] Unders;
        }

        /// <summary>
        /// Columns are cached per 2 m cell and read at the cell centre.
        /// </summary>
        private const float ColumnCell = 2f;
        /// <summary>
        /// Once the cache reaches this size, it is cleared whole rather than trimmed.
        /// </summary>
        private const int MaxColumns = 250_000;
        /// <summary>
        /// At most this many surfaces are recorded per ray.
        /// </summary>
        private const int MaxLayers = 16;
        // How far the viewpoint is kept above a big piece's top surface.
        internal const float Clearance = 1f;
        /// <summary>
        /// Key packs the column's cx into the high 32 bits and cz into the low 32.
        /// </summary>
        private static readonly Dictionary<long, Column> Columns = new Dictionary<long, Column>(4096);
        private static readonly List<float> Found = new List<float>(16);
        /// <summary>
        /// Defaults until Build sets the ray range from the node bounds.
        /// </summary>
        private static float rayTop = 2000f, rayBottom = -2000f;

        /// <summary>
        /// Columns are dropped too, because a new Build changes the ray range they were read with.
        /// </summary>
        internal static void Clear() { Valid = false; levels = null; Columns.Clear(); }

        internal static void Build(NodeGraph ground, List<NodeGraph.NodeIndex> nodes, Bounds box)
        {
            var sw = Stopwatch.StartNew();
            Clear();
            lastGround = ground;
            lastNodes = nodes;
            lastBox = box;
            // Rays start 400 m above the bounds and end 300 m below them.
            float top = box.max.y + 400f;
            float bottom = box.min.y - 300f;
            rayTop = top;
            rayBottom = bottom;
            ox = box.min.x - Margin;
            oz = box.min.z - Margin;
            // The +1 gives a cell on both the near and far edges.
            w = Mathf.CeilToInt((box.size.x + 2 * Margin) / Cell) + 1;
            h = Mathf.CeilToInt((box.size.z + 2 * Margin) / Cell) + 1;
            // Clear has already set Valid to false, so grid queries return NaN, while the column
            // queries still work.
            if ((long)w * h > MaxCells)
            {
                Plugin.Log.LogWarning($"CameraGround: map too big for the height field ({w}x{h} cells); the camera reads the ground directly.");
                return;
            }
            var sum = new float[w * h];
            var weight = new float[w * h];
            samples = 0;

            var links = new List<NodeGraph.LinkIndex>(8);
            for (int i = 0; i < nodes.Count; i++)
            {
                if (!ground.GetNodePosition(nodes[i], out Vector3 p)) continue;
                Splat(sum, weight, p, 1f);
                // Walk along each link too, every two metres, half as heavy as
                // a node. A link only counts when it climbs no more than it runs.
                links.Clear();
                ground.GetActiveNodeLinks(nodes[i], links);
                foreach (NodeGraph.LinkIndex lk in links)
                {
                    // Links whose end node has no position are skipped.
                    if (!ground.GetNodePosition(ground.GetLinkEndNode(lk), out Vector3 q)) continue;
                    float dx = q.x - p.x;
                    float dz = q.z - p.z;
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    // Drops links steeper than 45 degrees, where the rise exceeds the horizontal
                    // run.
                    if (Mathf.Abs(q.y - p.y) > d) continue;
                    // Example: a 10 m link gives mid 5, and t runs 1 to 4, splatting at 2, 4, 6
                    // and 8 m. The ends are skipped, since the nodes splat themselves, and a link
                    // under 4 m adds nothing.
                    int mid = Mathf.FloorToInt(d / 2f);
                    for (int t = 1; t < mid; t++)
                        Splat(sum, weight, Vector3.Lerp(p, q, t / (float)mid), 0.5f);
                }
            }
            // With nothing splatted, Valid stays false.
            if (samples == 0) return;

            // Fill gives every cell a height, even cells far from any node.
            float[] filled = Fill(sum, weight, w, h);
            // The walk level keeps the filled node heights, lightly smoothed,
            // before any raise by big ground.
            walkLevel = (float[])filled.Clone();
            var scratch = new float[w * h];
            for (int i = 0; i < 3; i++) BoxBlur(walkLevel, scratch, w, h, 1);
            int raised = 0;
            if (RaiseByRock)
            {
                // Cells away from walkable ground take the top of the big level
                // piece under them, faded in with the distance to walkable cells
                // and capped at RockReach above the filled level.
                var walkDist = DistanceToWalkable(weight);
                for (int z = 0; z < h; z++)
                for (int x = 0; x < w; x++)
                {
                    int i = z * w + x;
                    // Example: a cell 26 m from walkable ground has InverseLerp(12, 40, 26) = 0.5,
                    // and SmoothStep keeps it 0.5. Cells within 12 m get 0 and are skipped.
                    float fade = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RockNear, RockFar, walkDist[i]));
                    if (fade <= 0f) continue;
                    // This raycasts once per remaining cell, which is the costly part of Build.
                    float high = BigTop(ox + x * Cell, oz + z * Cell);
                    // Cells are only raised, never lowered.
                    if (float.IsNaN(high) || high <= filled[i]) continue;
                    // Example: filled 10 with a big top at 200 caps at 90, since RockReach is 80.
                    // With fade 0.5, the cell ends at 50.
                    filled[i] += (Mathf.Min(high, filled[i] + RockReach) - filled[i]) * fade;
                    raised++;
                }
            }
            rockCells = raised;
            levels = new float[BlurRadius.Length][];
            var temp = new float[w * h];
            for (int i = 0; i < BlurRadius.Length; i++)
            {
                int r = BlurRadius[i];
                var level = (float[])filled.Clone();
                // Radius 0 leaves the level as an unblurred copy.
                for (int p = 0; p < 3 && r > 0; p++) BoxBlur(level, temp, w, h, r);
                levels[i] = level;
                // The unblurred level is given a sigma of 2 so the log blend has a finite lower
                // end.
                LevelSigma[i] = r > 0 ? Cell * Mathf.Sqrt(r * (r + 1f)) : 2f;
                LogSigma[i] = Mathf.Log(LevelSigma[i]);
            }
            // Valid is set only after every level and sigma is in place.
            Valid = true;
            buildMs = (float)sw.Elapsed.TotalMilliseconds;
            Plugin.Log.LogInfo($"CameraGround: {w}x{h} cells of {Cell:0} m, {samples} samples from {nodes.Count} nodes, {raised} cells raised by big ground, built in {buildMs:0} ms.");
        }

        internal static void Rebuild()
        {
            // Does nothing before the first Build; a destroyed graph also skips it.
            if (lastGround && lastNodes != null) Build(lastGround, lastNodes, lastBox);
        }

        internal static string Describe()
        {
            if (!Valid) return "none";
            return $"{w}x{h} cells, {samples} samples, {rockCells} raised by rock, built in {buildMs:0} ms, {Columns.Count} columns read";
        }

        // Chamfer distance in metres from every cell to the nearest walkable one.
        private static float[] DistanceToWalkable(float[] weight)
        {
            // Two-pass chamfer. Cells with weight of at least WalkWeight start at 0. A forward
            // pass takes left and upper neighbours, and a backward pass takes right and lower
            // ones. Straight steps add Cell and diagonal steps add DiagonalStep, which is Cell
            // times sqrt 2, so it must follow any change to Cell.
            var dist = new float[w * h];
            for (int i = 0; i < dist.Length; i++)
                dist[i] = weight[i] >= WalkWeight ? 0f : float.MaxValue;
            for (int z = 0; z < h; z++)
            for (int x = 0; x < w; x++)
            {
                int i = z * w + x;
                float best = dist[i];
                if (x > 0) best = Mathf.Min(best, dist[i - 1] + Cell);
                if (z > 0)
                {
                    best = Mathf.Min(best, dist[i - w] + Cell);
                    if (x > 0) best = Mathf.Min(best, dist[i - w - 1] + DiagonalStep);
                    if (x < w - 1) best = Mathf.Min(best, dist[i - w + 1] + DiagonalStep);
                }
                dist[i] = best;
            }
            for (int z = h - 1; z >= 0; z--)
            for (int x = w - 1; x >= 0; x--)
            {
                int i = z * w + x;
                float best = dist[i];
                if (x < w - 1) best = Mathf.Min(best, dist[i + 1] + Cell);
                if (z < h - 1)
                {
                    best = Mathf.Min(best, dist[i + w] + Cell);
                    if (x < w - 1) best = Mathf.Min(best, dist[i + w + 1] + DiagonalStep);
                    if (x > 0) best = Mathf.Min(best, dist[i + w - 1] + DiagonalStep);
                }
                dist[i] = best;
            }
            return dist;
        }

        // The highest top surface of a big level piece under (x, z), or NaN.
        private static float BigTop(float x, float z)
        {
            var origin = new Vector3(x, rayTop, z);
            float left = rayTop - rayBottom;
            int mask = LayerIndex.world.mask;
            // Up to six hits; each hit that isn't big is stepped past, and the ray continues below
            // it.
            for (int hit = 0; hit < 6 && left > 0f; hit++)
            {
                if (!Physics.Raycast(origin, Vector3.down, out RaycastHit info, left, mask, QueryTriggerInteraction.Ignore)) break;
                if (LevelPieces.IsBig(info.collider)) return info.point.y;
                // The 0.05 m nudge keeps the next ray from hitting the same surface again.
                float step = info.distance + 0.05f;
                origin.y -= step;
                left -= step;
            }
            return float.NaN;
        }

        /// <summary>
        /// sigma picks the blur. Below the first level's sigma or above the last, a single level is
        /// read. Between two levels, the result is lerped by log sigma. Example: sigma 10 lies
        /// between 9.80 (r 2) and 17.89 (r 4), giving t = (ln 10 - ln 9.80) / (ln 17.89 - ln 9.80),
        /// about 0.03.
        /// </summary>
        internal static float Height(Vector2 xz, float sigma)
        {
            if (!Valid) return float.NaN;
            // u and v are in cell units from the grid origin.
            float u = (xz.x - ox) / Cell;
            float v = (xz.y - oz) / Cell;
            int last = levels.Length - 1;
            if (sigma <= LevelSigma[0]) return Bilinear(levels[0], w, h, u, v);
            if (sigma >= LevelSigma[last]) return Bilinear(levels[last], w, h, u, v);
            float logSigma = Mathf.Log(sigma);
            for (int i = 1; i <= last; i++)
            {
                if (sigma > LevelSigma[i]) continue;
                float t = (logSigma - LogSigma[i - 1]) / (LogSigma[i] - LogSigma[i - 1]);
                return Mathf.Lerp(Bilinear(levels[i - 1], w, h, u, v), Bilinear(levels[i], w, h, u, v), t);
            }
            return Bilinear(levels[last], w, h, u, v);
        }

        internal static float WalkHeight(Vector2 xz)
        {
            if (!Valid) return float.NaN;
            // Reads the lightly smoothed walk level, without the raise from big ground.
            return Bilinear(walkLevel, w, h, (xz.x - ox) / Cell, (xz.y - oz) / Cell);
        }

        /// <summary>
        /// Spreads the sample over the four surrounding cells with bilinear weights that sum to
        /// amount. Example: u 2.25 and v 3.5 give 0.375, 0.125, 0.375 and 0.125.
        /// </summary>
        private static void Splat(float[] sum, float[] weight, Vector3 p, float amount)
        {
            float u = (p.x - ox) / Cell;
            float v = (p.z - oz) / Cell;
            int x = Mathf.FloorToInt(u);
            int z = Mathf.FloorToInt(v);
            float fx = u - x;
            float fz = v - z;
            Add(sum, weight, x, z, p.y, amount * (1f - fx) * (1f - fz));
            Add(sum, weight, x + 1, z, p.y, amount * fx * (1f - fz));
            Add(sum, weight, x, z + 1, p.y, amount * (1f - fx) * fz);
            Add(sum, weight, x + 1, z + 1, p.y, amount * fx * fz);
            // Counts every splat, link points included.
            samples++;
        }

        private static void Add(float[] sum, float[] weight, int x, int z, float y, float amount)
        {
            // Corners outside the grid and zero weights are dropped.
            if (x < 0 || z < 0 || x >= w || z >= h || amount <= 0f) return;
            int i = z * w + x;
            sum[i] += y * amount;
            weight[i] += amount;
        }

        // Push-pull fill: halve the weighted grid down to a single cell, then
        // walk back up, blending each level's own average over the upsampled
        // coarser result by how much weight the cell carries.
        private static float[] Fill(float[] sum, float[] weight, int width, int height)
        {
            // Sums and weights are added up raw, not averaged, so a coarse cell carries the total
            // weight beneath it. (cw + 1) / 2 keeps a trailing odd row or column.
            var sums = new List<float[]> { sum };
            var weights = new List<float[]> { weight };
            var widths = new List<int> { width };
            var heights = new List<int> { height };
            int cw = width, ch = height;
            while (cw > 1 || ch > 1)
            {
                int nw = (cw + 1) / 2;
                int nh = (ch + 1) / 2;
                var s = new float[nw * nh];
                var wt = new float[nw * nh];
                float[] fineSum = sums[sums.Count - 1];
                float[] fineWeight = weights[weights.Count - 1];
                for (int z = 0; z < ch; z++)
                for (int x = 0; x < cw; x++)
                {
                    int j = z / 2 * nw + x / 2;
                    s[j] += fineSum[z * cw + x];
                    wt[j] += fineWeight[z * cw + x];
                }
                sums.Add(s);
                weights.Add(wt);
                widths.Add(nw);
                heights.Add(nh);
                cw = nw;
                ch = nh;
            }
            int top = sums.Count - 1;
            // The single top cell holds the weighted mean of all samples, or 0 with no weight.
            float[] result = { weights[top][0] > 0f ? sums[top][0] / weights[top][0] : 0f };
            for (int l = top - 1; l >= 0; l--)
            {
                int lw = widths[l], lh = heights[l];
                int pw = widths[l + 1], ph = heights[l + 1];
                float[] levelSum = sums[l];
                float[] levelWeight = weights[l];
                var next = new float[lw * lh];
                for (int z = 0; z < lh; z++)
                for (int x = 0; x < lw; x++)
                {
                    int j = z * lw + x;
                    // Maps a fine cell centre into coarse cell units. Example: x 3 gives 1.25.
                    float coarse = Bilinear(result, pw, ph, (x + 0.5f) * 0.5f - 0.5f, (z + 0.5f) * 0.5f - 0.5f);
                    // A weight of 1 or more uses the cell's own average outright. A weight of 0.3
                    // blends in 30% of its own average and 70% of the coarse value.
                    next[j] = levelWeight[j] > 0f
                        ? Mathf.Lerp(coarse, levelSum[j] / levelWeight[j], Mathf.Clamp01(levelWeight[j]))
                        : coarse;
                }
                result = next;
            }
            return result;
        }

        /// <summary>
        /// Coordinates are clamped, so points off the grid read the edge values.
        /// </summary>
        private static float Bilinear(float[] grid, int gw, int gh, float u, float v)
        {
            u = Mathf.Clamp(u, 0f, gw - 1);
            v = Mathf.Clamp(v, 0f, gh - 1);
            int x0 = Mathf.Min((int)u, gw - 1);
            int z0 = Mathf.Min((int)v, gh - 1);
            int x1 = Mathf.Min(x0 + 1, gw - 1);
            int z1 = Mathf.Min(z0 + 1, gh - 1);
            float fx = u - x0;
            float fz = v - z0;
            float near = Mathf.Lerp(grid[z0 * gw + x0], grid[z0 * gw + x1], fx);
            float far = Mathf.Lerp(grid[z1 * gw + x0], grid[z1 * gw + x1], fx);
            return Mathf.Lerp(near, far, fz);
        }

        // One separable box pass of radius r, edges repeated.
        private static void BoxBlur(float[] data, float[] temp, int width, int height, int r)
        {
            // Sliding-window sum with clamped indices, so edge values repeat. It blurs rows into
            // temp, then columns back into data, so temp must hold width * height values.
            float scale = 1f / (2 * r + 1);
            for (int z = 0; z < height; z++)
            {
                int row = z * width;
                float acc = 0f;
                // The starting window covers -r to r with clamping, so the edge value counts r + 1
                // times.
                for (int k = -r; k <= r; k++) acc += data[row + Mathf.Clamp(k, 0, width - 1)];
                for (int x = 0; x < width; x++)
                {
                    temp[row + x] = acc * scale;
                    // Slides the window one step: adds the entering sample and removes the leaving
                    // one.
                    acc += data[row + Mathf.Min(width - 1, x + r + 1)] - data[row + Mathf.Max(0, x - r)];
                }
            }
            for (int x = 0; x < width; x++)
            {
                float acc = 0f;
                for (int k = -r; k <= r; k++) acc += temp[Mathf.Clamp(k, 0, height - 1) * width + x];
                for (int z = 0; z < height; z++)
                {
                    data[z * width + x] = acc * scale;
                    acc += temp[Mathf.Min(height - 1, z + r + 1) * width + x] - temp[Mathf.Max(0, z - r) * width + x];
                }
            }
        }

        // Lifts p out of any big piece it is inside of and keeps it Clearance
        // above the top under it.
        internal static float FreeHeight(Vector3 p)
        {
            // Each pass checks the nearest top and the nearest underside above y. If the top is
            // nearer, y is inside a piece and is lifted to that top plus Clearance. If y sits
            // within Clearance of the top below, it is pushed up. The lift is repeated because it
            // can land inside a stacked piece. Example: tops {50, 10}, unders {30}, y 40 becomes
            // 51, then the next pass stops.
            Column column = ColumnAt(p.x, p.z);
            float y = p.y;
            for (int pass = 0; pass < 6; pass++)
            {
                float topAbove = float.PositiveInfinity;
                float underAbove = float.PositiveInfinity;
                float topBelow = float.NegativeInfinity;
                for (int i = 0; i < column.Tops.Length; i++)
                {
                    float t = column.Tops[i];
                    if (t > y) { if (t < topAbove) topAbove = t; }
                    else if (t > topBelow) topBelow = t;
                }
                for (int i = 0; i < column.Unders.Length; i++)
                {
                    float u = column.Unders[i];
                    if (u > y && u < underAbove) underAbove = u;
                }
                // An infinite top above means nothing is overhead, so this branch is not taken.
                if (topAbove < underAbove) y = topAbove + Clearance;
                else if (y - topBelow < Clearance) y = topBelow + Clearance;
                else break;
            }
            return y;
        }

        // True when p sits inside a big piece; top is that piece's top surface.
        internal static bool Inside(Vector3 p, out float top)
        {
            // Same inside test as FreeHeight, with no clearance or lifting.
            top = float.NaN;
            if (!Valid) return false;
            Column column = ColumnAt(p.x, p.z);
            float topAbove = float.PositiveInfinity;
            float underAbove = float.PositiveInfinity;
            for (int i = 0; i < column.Tops.Length; i++)
                if (column.Tops[i] > p.y && column.Tops[i] < topAbove) topAbove = column.Tops[i];
            for (int i = 0; i < column.Unders.Length; i++)
                if (column.Unders[i] > p.y && column.Unders[i] < underAbove) underAbove = column.Unders[i];
            // With no top above, or with an underside nearer than the top, p is in open space.
            if (topAbove >= underAbove || float.IsPositiveInfinity(topAbove)) return false;
            top = topAbove;
            return true;
        }

        /// <summary>
        /// Inside a piece, this returns that piece's top. Otherwise it returns the highest top at
        /// or below p, or NaN when there is none.
        /// </summary>
        internal static float GroundAt(Vector3 p)
        {
            if (!Valid) return float.NaN;
            if (Inside(p, out float top)) return top;
            Column column = ColumnAt(p.x, p.z);
            float ground = float.NaN;
            for (int i = 0; i < column.Tops.Length; i++)
            {
                if (column.Tops[i] <= p.y && (float.IsNaN(ground) || column.Tops[i] > ground))
                    ground = column.Tops[i];
            }
            return ground;
        }

        internal static string DescribeColumn(Vector3 p)
        {
            Column column = ColumnAt(p.x, p.z);
            var sb = new StringBuilder("tops");
            for (int i = 0; i < column.Tops.Length; i++) sb.Append(' ').Append(column.Tops[i].ToString("0.0"));
            sb.Append(" unders");
            for (int i = 0; i < column.Unders.Length; i++) sb.Append(' ').Append(column.Unders[i].ToString("0.0"));
            sb.Append(" free ").Append(FreeHeight(p).ToString("0.0"));
            return sb.ToString();
        }

        private static Column ColumnAt(float x, float z)
        {
            // Floor sends negative coordinates to the right cell. The uint cast keeps cz from
            // sign-extending into cx's bits. Example: cx 1 and cz -1 give 0x1FFFFFFFF.
            int cx = Mathf.FloorToInt(x / ColumnCell);
            int cz = Mathf.FloorToInt(z / ColumnCell);
            long key = ((long)cx << 32) ^ (uint)cz;
            if (Columns.TryGetValue(key, out Column cached)) return cached;
            if (Columns.Count >= MaxColumns) Columns.Clear();
            // Reading at the cell centre gives every point in the same 2 m cell the same surfaces.
            Column column = Read((cx + 0.5f) * ColumnCell, (cz + 0.5f) * ColumnCell);
            Columns[key] = column;
            return column;
        }

        private static Column Read(float x, float z)
        {
            return new Column
            {
                Tops = Surfaces(new Vector3(x, rayTop, z), Vector3.down),
                Unders = Surfaces(new Vector3(x, rayBottom, z), Vector3.up),
            };
        }

        private static float[] Surfaces(Vector3 origin, Vector3 direction)
        {
            Found.Clear();
            int mask = LayerIndex.world.mask;
            float left = rayTop - rayBottom;
            for (int layer = 0; layer < MaxLayers && left > 0f; layer++)
            {
                if (!Physics.Raycast(origin, direction, out RaycastHit info, left, mask, QueryTriggerInteraction.Ignore)) break;
                // Every hit is stepped through, but only big pieces are recorded. A downward ray
                // lists tops from the highest down, and an upward ray lists undersides from the
                // lowest up.
                float step = info.distance + 0.05f;
                origin += direction * step;
                left -= step;
                if (LevelPieces.IsBig(info.collider)) Found.Add(info.point.y);
            }
            // ToArray copies out the shared Found buffer, so each column owns its array.
            return Found.ToArray();
        }

        /// <summary>
        /// Read only by Build, so a change takes effect on the next Build or Rebuild.
        /// </summary>
        internal static bool RaiseByRock = true;
    }
}
