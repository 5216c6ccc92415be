using System.Collections.Generic;
using System.Diagnostics;
using TorvoNex.Army;
using TorvoNex.Orders;
using RoR2;
using UnityEngine;

namespace TorvoNex.UI;

// The dotted path a Move order would follow, kept per hero and leg and remade only when
// its endpoints move or it has aged, under a share of each frame's time across all of
// them: a line not remade this frame is simply remade on a later one.
internal sealed class RouteCache
{
    internal sealed class Route
    {
        internal Vector3 From, To;
        internal readonly List<Vector3> Points = new(64);
        internal bool Found;
        internal float MadeAt = -100f;
        internal float UsedAt;
    }

    private readonly Dictionary<(Hero hero, int leg), Route> routes = new(32);
    private readonly List<(Hero hero, int leg)> gone = new(16);
    private readonly Stopwatch watch = new();
    private int frame = -1;
    private int computed, found;

    internal const int Preview = 100;
    // The figures of the last frame: searches made, searches that found a path,
    // routes held and the time spent.
    internal static int LastComputed, LastFound, LastCount;
    internal static double LastMs;

    internal Route Get(Hero hero, int leg, Vector3 from, Vector3 to)
    {
        BeginFrame();
        float now = Time.unscaledTime;
        if (!routes.TryGetValue((hero, leg), out var route))
        {
            route = new();
            routes[(hero, leg)] = route;
        }
        route.UsedAt = now;

        // Distances are compared squared to avoid a square root. A goal moved 2 m gives 4 > 2.25,
        // so the route is remade. A new route has MadeAt -100, so it always counts as moved.
        bool moved = route.MadeAt < 0f || (route.To - to).sqrMagnitude > TargetMoved * TargetMoved;
        bool aged = now - route.MadeAt > RefreshAfter || (route.From - from).sqrMagnitude > StartMoved * StartMoved;
        // A moved goal gets the frame's first search even past the budget, at the cost
        // of a frame over budget now and then.
        bool budget = watch.Elapsed.TotalMilliseconds < FrameBudgetMs || (moved && computed == 0);
        // Aged but over budget, the old points stay as drawn.
        if ((moved || aged) && budget)
        {
            watch.Start();
            var body = hero is { Body: var b } ? b : null;
            // Without a body, a Human hull and a 6 m jump are assumed.
            var hull = body ? body.hullClassification : HullClassification.Human;
            float jump = body ? body.maxJumpHeight : 6f;
            route.Found = PathCost.Route(from, to, hull, jump, route.Points);
            watch.Stop();
            route.From = from;
            route.To = to;
            route.MadeAt = now;
            computed++;
            if (route.Found) found++;
        }
        else if (moved)
        {
            // Over budget with even the straight line out of date: draw that much now
            // and let the curve arrive on a later frame, when there is time.
            route.Points.Clear();
            route.Points.Add(from);
            route.Points.Add(to);
            route.Found = false;
        }
        return route;
    }

    private void BeginFrame()
    {
        int f = Time.frameCount;
        if (f == frame) return;
        frame = f;
        // The watch runs only during searches, so this is last frame's search time. It is read
        // before Reset clears it.
        LastMs = watch.Elapsed.TotalMilliseconds;
        watch.Reset();
        LastComputed = computed;
        LastFound = found;
        computed = found = 0;
        LastCount = routes.Count;

        float now = Time.unscaledTime;
        // Sweeping runs at most every 2 seconds. A route unused for longer, or whose hero is null,
        // is dropped.
        if (now < cleanAt) return;
        cleanAt = now + 2f;
        gone.Clear();
        foreach (var kv in routes)
            if (kv.Key.hero == null || now - kv.Value.UsedAt > 2f) gone.Add(kv.Key);
        // Entries are gathered into a list first because a dictionary cannot lose keys while it is
        // being enumerated.
        for (int i = 0; i < gone.Count; i++) routes.Remove(gone[i]);
    }

    private const float FrameBudgetMs = 1.1f;
    private const float RefreshAfter = 0.9f;   // seconds before a line is remade anyway
    private const float TargetMoved = 1.5f;    // metres the goal may wander
    private const float StartMoved = 5f;       // metres a hero may have walked before his line is stale
    private float cleanAt;

    internal void Clear() => routes.Clear();
}
