// Pictures of pickups and equipment, drawn into RawImages.
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    internal static class PickupIcons
    {
        // ------------------------------------------------------------------
        // The picture of a pickup, as a Sprite: the def's own sprite if it has one, else its sprite
        // reference loaded synchronously. Hits and misses are both cached by pickup index.

        /// <summary>A pickup's icon as a Sprite, or null.</summary>
        internal static Sprite SpriteOf(PickupDef def)
        {
            if (def == null) return null;

            int id = def.pickupIndex.value;
            // A cached sprite that Unity has since destroyed tests false, so it falls through and
            // is resolved again.
            if (Sprites.TryGetValue(id, out Sprite cached) && cached) return cached;
            // A pickup that once failed is never retried, so a failed load lasts for the rest of
            // the process.
            if (Failed.Contains(id)) return null;

            // The def's own sprite, if it has one.
            Sprite sprite = def.iconSprite;

            // Otherwise load the sprite reference and wait for it.
            if (!sprite && def.iconSpriteReference != null)
                try
                {
                    if (def.iconSpriteReference.RuntimeKeyIsValid())
                    {
                        AssetOrDirectReference<Sprite> handle = def.GetIconAODR(true, null, null);
                        if (handle.loadHandle.IsValid())
                        {
                            // Blocks the calling thread until the load finishes, which can stall a
                            // frame on first use.
                            if (!handle.loadHandle.IsDone) handle.loadHandle.WaitForCompletion();
                        }
                        sprite = handle.Result;
                        // Handles are only ever added here, never removed.
                        KeepAlive.Add(handle);
                    }
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning("PickupIcons: could not load the icon of " +
                        def.internalName + ": " + ex.Message);
                }

            // Both results are cached, so each pickup index is resolved at most once unless its
            // sprite is destroyed.
            if (sprite) Sprites[id] = sprite; else Failed.Add(id);
            return sprite;
        }

        /// <summary>The PickupDef for an item, or null if the catalog does not know it yet.</summary>
        internal static PickupDef DefOf(ItemIndex item)
        {
            PickupIndex index = PickupCatalog.FindPickupIndex(item);
            return index.isValid ? PickupCatalog.GetPickupDef(index) : null;
        }

        /// <summary>The PickupDef for an equipment, or null.</summary>
        internal static PickupDef DefOf(EquipmentIndex equipment)
        {
            PickupIndex index = PickupCatalog.FindPickupIndex(equipment);
            return index.isValid ? PickupCatalog.GetPickupDef(index) : null;
        }

        /// <summary>
        /// Draw a sprite into a RawImage: its texture, shown through the sprite's region of it.
        /// Returns whether anything was drawn.
        /// </summary>
        internal static bool ApplySprite(RawImage image, Sprite sprite)
        {
            if (!image) return false;

            // Reset first so every path that returns false, or draws the whole texture, does not
            // keep a previous sprite's region.
            image.uvRect = new Rect(0f, 0f, 1f, 1f);
            if (sprite && sprite.texture)
            {
                Texture texture = sprite.texture;
                image.texture = texture;
                try
                {
                    Rect region = sprite.textureRect;
                    // A 64x64 region at (64, 0) in a 256x128 texture gives the rect (0.25, 0,
                    // 0.25, 0.5).
                    image.uvRect = new Rect(region.x / texture.width, region.y / texture.height,
                        region.width / texture.width, region.height / texture.height);
                }
                catch (System.Exception) { }
                return true;
            }

            image.texture = null;
            return false;
        }

        /// <summary>
        /// Draw a pickup into a RawImage with its native picture: its sprite if one resolves,
        /// else the catalog's whole icon texture.
        /// Returns whether anything was drawn, so the caller can fall back to a letter.
        /// </summary>
        internal static bool Apply(RawImage image, PickupDef def)
        {
            if (!image) return false;

            if (ApplySprite(image, SpriteOf(def))) return true;

            // ApplySprite has already reset uvRect by now; it is set again here so this branch
            // shows the whole texture on its own terms.
            if (def != null && def.iconTexture)
            {
                image.uvRect = new Rect(0f, 0f, 1f, 1f);
                image.texture = def.iconTexture;
                return true;
            }

            // Cleared so a reused image does not keep showing an earlier pickup.
            image.texture = null;
            return false;
        }

        // Resolved sprites and misses by pickup index, and the loaded handles kept alive.
        private static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();
        private static readonly HashSet<int> Failed = new HashSet<int>();
        private static readonly List<object> KeepAlive = new List<object>();
    }
}
