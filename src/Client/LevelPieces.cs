using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace TorvoNex.Client
{
    /// <summary>
    /// Which colliders are pieces of the level itself (static scenery, not bodies or spawned
    /// objects) and which renderers draw them, cached until <see cref="Clear"/>.
    /// </summary>
    internal static class LevelPieces
    {
        // A piece at least this wide both ways (meters) is big ground, not a prop.
        private const float BigSize = 12f;

        private static readonly Dictionary<Collider, Renderer[]> Pieces = new Dictionary<Collider, Renderer[]>(256);

        internal static void Clear() => Pieces.Clear();

        /// <summary>Whether the collider is a level piece wide enough to be ground.</summary>
        internal static bool IsBig(Collider collider)
        {
            if (Of(collider) == null) return false;
            Vector3 size = collider.bounds.size;
            return Mathf.Min(size.x, size.z) >= BigSize;
        }

        /// <summary>
        /// The renderers drawing the level piece, empty for undraped scenery; null when the
        /// collider is no level piece (a body or a spawned, networked object).
        /// </summary>
        internal static Renderer[] Of(Collider collider)
        {
            if (!collider) return null;
            if (Pieces.TryGetValue(collider, out Renderer[] found)) return found;
            Renderer[] parts = null;
            if (!collider.GetComponentInParent<CharacterBody>() && !collider.GetComponentInParent<NetworkIdentity>())
            {
                parts = collider.GetComponents<Renderer>();
                if (parts.Length == 0) parts = collider.GetComponentsInChildren<Renderer>();
            }
            Pieces[collider] = parts;
            return parts;
        }
    }
}
