using System.Collections.Generic;
using TorvoNex.Army;
using RoR2;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// Discovery tracking for the minimap "fog of war": which world interactables
    /// the player has actually seen. Marks are stored by instance id and never
    /// expire — once found, always known. The teleporter is always known.
    /// </summary>
    internal static class Scouting
    {
        /// <summary>Direct hero sight, in metres, independent of the camera view.</summary>
        private const float HeroSight = 40f;

        /// <summary>
        /// Seconds between scans, measured in unscaled time so discovery keeps running while the
        /// game is paused or slowed.
        /// </summary>
        private const float Interval = 0.4f;

        /// <summary>
        /// Instance ids, which are only unique within the current session. Entries are removed only
        /// by Reset.
        /// </summary>
        private static readonly HashSet<int> Known = new HashSet<int>();
        private static float nextAt;

        internal static int KnownCount => Known.Count;

        internal static void Reset()
        {
            Known.Clear();
            // Zero makes the next Tick scan at once.
            nextAt = 0f;
        }

        /// <summary>Whether the player has discovered this world object.</summary>
        internal static bool IsKnown(GameObject thing)
        {
            if (!thing) return false;

            // The teleporter is always known: players should always be able to find it.
            return Known.Contains(thing.GetInstanceID())
                   || thing.GetComponent<TeleporterInteraction>();
        }

        /// <summary>Mark everything currently in view of the camera, or within
        /// direct hero sight, as seen. Throttled.</summary>
        internal static void Tick(IReadOnlyList<Hero> heroes, RtsCamera camera)
        {
            if (Time.unscaledTime < nextAt) return;
            nextAt = Time.unscaledTime + Interval;

            Camera cam = camera ? camera.SceneCam : null;
            // Reach is at least 30 m, else 1.4× the camera distance. A distance of 50 gives 70 m.
            float camReach = camera ? Mathf.Max(30f, camera.Distance * 1.4f) : 0f;
            Vector3 focus = camera ? camera.Focus : Vector3.zero;

            // Every interactable currently in the world, with no type filter.
            // Discovery is one way — once found, never expires.
            List<IInteractable> instances = InterfaceInstanceTracker<IInteractable>.GetInstancesList();
            for (int i = 0; i < instances.Count; i++)
            {
                // Tracked interactables that are not Unity objects, or have been destroyed, fail
                // this check and are skipped.
                UnityEngine.Object item = instances[i] as UnityEngine.Object;
                if (!item) continue;
                var mb = item as MonoBehaviour;
                if (!mb) continue;
                GameObject entity = mb.gameObject;
                int id = entity.GetInstanceID();
                // Known entries are skipped first, so later scans only pay for objects not yet
                // found.
                if (Known.Contains(id)) continue;

                Vector3 pos = entity.transform.position;
                bool seen = false;

                // Within the camera range around the commander's focus and on
                // screen (with a little slack at the edges).
                if (cam)
                {
                    if ((pos - focus).sqrMagnitude < camReach * camReach)
                    {
                        Vector2 s;
                        // A negative margin shrinks the accepted area. With -20 the point must be
                        // at least 20 px inside every screen edge.
                        if (WorldPicker.ProjectPoint(cam, pos, out s) && WorldPicker.IsOnScreen(s, -20f))
                            seen = true;
                    }
                }

                if (!seen)
                {
                    for (int h = 0; h < heroes.Count && !seen; h++)
                    {
                        CharacterBody body = heroes[h].Body;
                        // Squared compare with no square root: 40 m becomes 1600.
                        if (body && (body.corePosition - pos).sqrMagnitude < HeroSight * HeroSight)
                            seen = true;
                    }
                }

                if (seen) Known.Add(id);
            }
        }
    }
}
