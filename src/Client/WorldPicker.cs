using System.Collections.Generic;
using System.Collections.ObjectModel;
using TorvoNex.Army;
using RoR2;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// All world↔screen geometry for selection: projecting bodies to screen space,
    /// ground clicks to world space, and hit-testing clicks against hero bodies.
    /// Pixel pick radius follows the body's actual on-screen size, so zooming in
    /// makes the units easier to grab rather than harder.
    /// </summary>
    internal static class WorldPicker
    {
        /// <summary>
        /// Null whenever no RtsCamera exists, so every query below returns false or null.
        /// </summary>
        private static Camera Cam
        {
            get
            {
                RtsCamera rc = RtsCamera.Instance;
                return rc ? rc.SceneCam : null;
            }
        }

        /// <summary>Project a world position; also returns the equivalent on-screen
        /// radius of a `worldRadius` around it, measured along the camera's right vector.</summary>
        internal static bool Project(Vector3 world, float worldRadius, out Vector2 screen, out float pixelRadius)
        {
            screen = Vector2.zero;
            pixelRadius = 0f;

            Camera cam = Cam;
            if (!cam) return false;

            Vector3 sp = cam.WorldToScreenPoint(world);
            // Points behind or almost on the camera plane would project mirrored, so they are
            // rejected.
            if (sp.z <= 0.1f) return false;

            screen = new Vector2(sp.x, sp.y);

            // Measure along the camera's right vector rather than assuming world X is
            // horizontal on screen — once the camera yaws the two differ.
            Vector3 side = cam.WorldToScreenPoint(world + cam.transform.right * worldRadius);
            // Example: a point at x=500 whose offset projects to x=532 gives a radius of 32 px.
            pixelRadius = Mathf.Abs(side.x - sp.x);
            return true;
        }

        /// <summary>Project regardless of screen bounds; true when the point is in
        /// front of the camera.</summary>
        internal static bool ProjectPoint(Camera cam, Vector3 world, out Vector2 screen)
        {
            Vector3 sp = cam.WorldToScreenPoint(world);
            screen = new Vector2(sp.x, sp.y);
            // Uses the same 0.1 depth cutoff as Project, but never clamps to the screen.
            return sp.z > 0.1f;
        }

        /// <summary>A screen point within the screen, widened by the margin.</summary>
        internal static bool IsOnScreen(Vector2 s, float margin = 40f)
        {
            // The margin widens every side. The default allows 40 px outside the screen.
            return s.x > -margin && s.y > -margin
                && s.x < Screen.width + margin && s.y < Screen.height + margin;
        }

        /// <summary>Project a screen point onto the ground plane (Y = the RTS focus height).
        /// Prefers a physics raycast against world geometry, falling back to the plane.</summary>
        internal static bool GroundPoint(Vector2 screen, out Vector3 point)
        {
            point = Vector3.zero;
            Camera cam = Cam;
            if (!cam) return false;

            Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));

            // Only world geometry within 1500 m counts, and trigger volumes are ignored.
            if (Physics.Raycast(ray, out RaycastHit hit, 1500f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
                return true;
            }

            RtsCamera rc = RtsCamera.Instance;
            // With no camera the fallback plane is Y = 0.
            float planeY = rc ? rc.Focus.y : 0f;

            Plane plane = new Plane(Vector3.up, new Vector3(0f, planeY, 0f));
            // Fails when the ray is parallel to the plane or points away from it.
            if (plane.Raycast(ray, out float enter))
            {
                point = ray.GetPoint(enter);
                return true;
            }
            return false;
        }

        /// <summary>Best hero under a screen point, or null.</summary>
        internal static Hero PickHero(Vector2 screen, IReadOnlyList<Hero> heroes)
        {
            Hero best = null;
            float bestDist = float.MaxValue;

            for (int i = 0; i < heroes.Count; i++)
            {
                Hero hero = heroes[i];
                CharacterBody body = hero.Body;
                if (!body || !hero.IsAlive) continue;

                // World radius is at least 0.6 m, else 1.25× the body radius, so small bodies stay
                // clickable.
                if (!Project(body.corePosition, Mathf.Max(0.6f, body.radius * 1.25f),
                    out Vector2 center, out float pixelRadius)) continue;

                // Example: 30 px on screen gives a 38 px grab. A 5 px body still gets the 18 px
                // floor.
                float grab = Mathf.Max(18f, pixelRadius + 8f);
                float dist = (center - screen).magnitude;

                // When grab circles overlap, the nearest centre wins. On an exact tie the earlier
                // hero wins.
                if (dist <= grab && dist < bestDist)
                {
                    bestDist = dist;
                    best = hero;
                }
            }

            return best;
        }

        /// <summary>Beyond this cursor distance a candidate isn't reachable by clicking —
        /// scaled by monitor height so the range is sane at any resolution.</summary>
        private const float FarFromCursor = 400f;

        /// <summary>Best hostile body under a screen point, or null.
        /// Bodies can number in the hundreds, so candidates far from the cursor
        /// are rejected before the full projection.</summary>
        internal static CharacterBody PickEnemy(Vector2 screen)
        {
            CharacterBody best = null;
            float bestDist = float.MaxValue;
            Camera cam = Cam;
            if (!cam) return null;

            // At 1080 px tall the cutoff is 400 px, and at 2160 it is 800. Shorter screens never
            // go below 400.
            float farScaled = FarFromCursor * Mathf.Max(1f, Screen.height / 1080f);
            float farSqr = farScaled * farScaled;

            ReadOnlyCollection<CharacterBody> all = CharacterBody.readOnlyInstancesList;
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody body = all[i];
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if (!body.teamComponent || !IsHostileToPlayer(body.teamComponent.teamIndex)) continue;

                // Reject the ones nowhere near the cursor on screen before paying
                // for the radius projection.
                Vector3 pos = body.corePosition;
                Vector2 quickCenter;
                if (!ProjectPoint(cam, pos, out quickCenter)) continue;
                // Squared compare with no square root. This cheap cut avoids the second projection
                // in Project.
                if ((quickCenter - screen).sqrMagnitude > farSqr) continue;

                if (!Project(pos, Mathf.Max(0.6f, body.radius * 1.2f),
                    out Vector2 center, out float pixelRadius)) continue;

                // Enemies get a slightly tighter grab than heroes: a 16 px floor plus 6 px.
                float grab = Mathf.Max(16f, pixelRadius + 6f);
                float dist = (center - screen).magnitude;
                if (dist <= grab && dist < bestDist)
                {
                    bestDist = dist;
                    best = body;
                }
            }
            return best;
        }

        /// <summary>World object under a screen point: a chest, shrine, the
        /// teleporter, a 3D printer, and so on. Returns the entity of the EntityLocator
        /// hit on the `interactable` layers, or null.</summary>
        internal static GameObject PickInteractable(Vector2 screen)
        {
            Camera cam = Cam;
            if (!cam) return null;

            Ray ray = cam.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            int mask = LayerIndex.CommonMasks.interactable;

            // Collide counts trigger colliders as hits, since an interactable's hit volume can be
            // a trigger.
            if (!Physics.Raycast(ray, out RaycastHit hit, 1200f, mask, QueryTriggerInteraction.Collide))
                return null;

            // The hit collider may belong to a child. The locator leads back to the owning entity.
            if (!EntityLocator.HasEntityLocator(hit.collider.gameObject, out EntityLocator locator))
                return null;

            GameObject entity = locator.entity;
            if (!entity) return null;

            if (!entity.TryGetComponent(out IInteractable interactable)) return null;

            // Skip interactables whose component is inactive or disabled.
            if (!((MonoBehaviour)interactable).isActiveAndEnabled) return null;
            return entity;
        }

        internal static bool IsHostileToPlayer(TeamIndex team)
        {
            // Only these three teams count as hostile. Neutral and player-team bodies are never
            // picked as enemies.
            return team == TeamIndex.Monster || team == TeamIndex.Void || team == TeamIndex.Lunar;
        }

        /// <summary>All live heroes whose body projects into the given screen rect.</summary>
        internal static void HeroesInRect(Rect screenRect, IReadOnlyList<Hero> heroes, List<Hero> into)
        {
            for (int i = 0; i < heroes.Count; i++)
            {
                Hero hero = heroes[i];
                CharacterBody body = hero.Body;
                if (!body || !hero.IsAlive) continue;

                // The body's projected centre must lie inside the rect; bodies
                // behind the camera are skipped.
                if (!Project(body.corePosition, body.radius,
                    out Vector2 c, out float _)) continue;
                // Only the projected centre is tested. A body partly inside the rect is not
                // selected unless its centre is.
                if (screenRect.Contains(c)) into.Add(hero);
            }
        }
    }
}
