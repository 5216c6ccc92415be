// Stand-in for Unity (UnityEngine): Physics on a flat ground at y = 0 plus the colliders in the scene (as boxes).
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public enum QueryTriggerInteraction {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public partial struct RaycastHit {
        internal Collider m_Collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
    }

    public partial class Collider : Component {
        private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        // The world box of the collider (by its kind and the transform).
        public Bounds bounds {
            get {
                Transform t = transform;
                Vector3 s = t.lossyScale;
                s = new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
                Vector3 localCenter, localSize;
                switch (this) {
                    case BoxCollider box: localCenter = box.center; localSize = box.size; break;
                    case SphereCollider sphere: localCenter = sphere.center; localSize = Vector3.one * (sphere.radius * 2f); break;
                    case CapsuleCollider cap:
                        localCenter = cap.center;
                        float d = cap.radius * 2f, h = Math.Max(cap.height, d);
                        localSize = cap.direction == 0 ? new Vector3(h, d, d) : cap.direction == 2 ? new Vector3(d, d, h) : new Vector3(d, h, d);
                        break;
                    default:
                        Renderer r = GetComponent<Renderer>();
                        if (r != null) return r.bounds;
                        localCenter = Vector3.zero; localSize = Vector3.one; break;
                }
                Vector3 c = t.TransformPoint(localCenter);
                Vector3 half = Vector3.Scale(localSize, s) * 0.5f;
                Quaternion q = t.rotation;
                Vector3 ax = q * new Vector3(half.x, 0f, 0f), ay = q * new Vector3(0f, half.y, 0f), az = q * new Vector3(0f, 0f, half.z);
                Vector3 ext = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y), Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
                return new Bounds(c, ext * 2f);
            }
        }
    }

    public partial class BoxCollider : Collider {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public partial class SphereCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public partial class CapsuleCollider : Collider {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public static partial class Physics {
        public const int DefaultRaycastLayers = -5;
        /// <summary>
        /// Unity's Physics.queriesHitTriggers is a bool that defaults to true; here it is this
        /// enum, and a UseGlobal query skips triggers only when it is set to Ignore.
        /// </summary>
        public static QueryTriggerInteraction queriesHitTriggers { get; set; } = QueryTriggerInteraction.Collide;

        private static GameObject groundObject;
        private static BoxCollider groundCollider;

        // The flat ground at y = 0 (a collider that lives outside any scene).
        public static Collider ground {
            get {
                if (!groundCollider) {
                    groundObject = StandIn.Engine.NewPrefab("Ground");
                    groundObject.layer = StandIn.Engine.GroundLayer;
                    groundCollider = groundObject.AddComponent<BoxCollider>();
                    groundCollider.center = new Vector3(0f, -0.5f, 0f);
                    groundCollider.size = new Vector3(100000f, 1f, 100000f);
                }
                return groundCollider;
            }
        }

        private static bool InMask(int layer, int mask) => mask == -1 || (layer >= 0 && layer < 32 && (mask & (1 << layer)) != 0);

        private static bool Hits(Collider c, int mask, QueryTriggerInteraction q) {
            if (!c.enabled || !InMask(c.gameObject.layer, mask)) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers == QueryTriggerInteraction.Ignore))) return false;
            return true;
        }

        // Every hit of a ray thickened by radius (0: a plain ray), nearest first.
        private static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q) {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            Vector3 dir = direction.normalized;
            if (float.IsInfinity(maxDistance) || maxDistance > 1e7f) maxDistance = 1e7f;
            if (InMask(StandIn.Engine.GroundLayer, mask) && dir.y < 0f && origin.y >= 0f) {
                float d = (origin.y - radius) / -dir.y;
                if (d < 0f) d = 0f;
                if (d <= maxDistance) {
                    Vector3 center = origin + dir * d;
                    hits.Add(new RaycastHit { m_Collider = ground, point = new Vector3(center.x, 0f, center.z), normal = Vector3.up, distance = d });
                }
            }
            foreach (Collider c in StandIn.Engine.LiveColliders()) {
                if (ReferenceEquals(c, groundCollider) || !Hits(c, mask, q)) continue;
                // Every collider is tested as its axis-aligned world box from bounds, and the
                // normal is that box face's axis, unlike Unity, which tests the real sphere,
                // capsule or mesh shape.
                Bounds b = c.bounds;
                if (radius > 0f) b.Expand(radius * 2f);
                if (!b.IntersectRay(new Ray(origin, dir), out float dist) || dist > maxDistance) continue;
                Vector3 p = origin + dir * dist;
                Vector3 n = (p - b.center);
                n = Math.Abs(n.y) >= Math.Abs(n.x) && Math.Abs(n.y) >= Math.Abs(n.z) ? new Vector3(0f, Math.Sign(n.y), 0f)
                    : Math.Abs(n.x) >= Math.Abs(n.z) ? new Vector3(Math.Sign(n.x), 0f, 0f) : new Vector3(0f, 0f, Math.Sign(n.z));
                if (radius > 0f) p -= n * radius;
                hits.Add(new RaycastHit { m_Collider = c, point = p, normal = n, distance = dist });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            List<RaycastHit> hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }
        /// <summary>
        /// Results here come sorted nearest first; Unity's non-allocating casts give them in no set
        /// order.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) {
            return Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        }

        private static int Fill(List<RaycastHit> hits, RaycastHit[] results) {
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }
    }
}

namespace UnityEngine {
    public partial class Collision { }
}
