using UnityEngine;
using UnityEngine.AddressableAssets;

namespace TorvoNex.UI
{
    /// <summary>
    /// Base-game sprites used where the game actually has one (UI direction is
    /// geometric-first, but a real game glyph beats a drawn approximation).
    /// Each loads lazily and caches; a missing asset falls back to a drawn
    /// UiKit sprite instead of leaving the slot blank.
    /// </summary>
    internal static class GameArt
    {
        private static Sprite chevron, sprint, attack, chest, shockwave, glow;

        internal static Sprite Chevron
        {
            get { return Get(ref chevron, "RoR2/Base/UI/texChevronPlayer.png", UiKit.Marker); }
        }
        internal static Sprite Sprint
        {
            get { return Get(ref sprint, "RoR2/Base/Common/MiscIcons/texSprintIcon.png", UiKit.GlyphSprite(Glyph.Move)); }
        }
        internal static Sprite Attack
        {
            get { return Get(ref attack, "RoR2/Base/Common/MiscIcons/texAttackIcon.png", UiKit.GlyphSprite(Glyph.Attack)); }
        }
        internal static Sprite Chest
        {
            get { return Get(ref chest, "RoR2/Base/Common/MiscIcons/texInventoryIconOutlined.png", UiKit.GlyphSprite(Glyph.Interact)); }
        }
        internal static Sprite Shockwave
        {
            get { return Get(ref shockwave, "RoR2/Base/Common/VFX/ParticleMasks/texShockwaveRing1MaskCentered.png", UiKit.Ring); }
        }
        internal static Sprite Glow
        {
            get { return Get(ref glow, "RoR2/Base/Common/VFX/ParticleMasks/texParticleDust2Mask.png", UiKit.Glow); }
        }

        /// <summary>Loads every sprite up front so the first use does not wait
        /// on an asset load.</summary>
        internal static void Preload()
        {
            // Reading each property is enough to run its load. The value is thrown away.
            Sprite unused;
            unused = Chevron; unused = Sprint; unused = Attack; unused = Chest;
            unused = Shockwave; unused = Glow;
        }

        private static Sprite Get(ref Sprite slot, string key, Sprite fallback)
        {
            // Unity's bool test on a Sprite is false for a destroyed one as well as for null, so a
            // destroyed cached sprite gets loaded again. A cached fallback is returned here every
            // time and is never retried.
            if (slot) return slot;
            Texture2D texture = null;
            // WaitForCompletion blocks the calling thread until the load ends, which is why
            // Preload exists.
            try { texture = Addressables.LoadAssetAsync<Texture2D>(key).WaitForCompletion(); }
            catch (System.Exception e)
            {
                // A fallback stays cached, so say so.
                Plugin.Log.LogWarning("GameArt: could not load " + key + ": " + e.Message);
            }
            if (texture)
            {
                // The sprite covers the whole texture, has a centred pivot and uses 100 pixels per
                // unit.
                slot = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), 100f);
                // HideAndDontSave keeps the created sprite out of the hierarchy and out of scene
                // saving and unloading.
                slot.hideFlags = HideFlags.HideAndDontSave;
            }
            else slot = fallback;
            return slot;
        }
    }
}
