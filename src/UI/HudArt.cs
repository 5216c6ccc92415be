/*
 * Supplies the overlay's sprites, textures, a material and a health-bar style, and builds the
 * cameras and canvases the overlay is drawn on. HudArt loads game assets by Addressables key:
 * Exists checks the key first, Load or LoadTexture fetches and caches it, and a key that fails is
 * recorded in Missing so it is not asked for again. When a key cannot be loaded, the fallback
 * delegate draws a white sprite in code (Solid, Frame, FadedStrip or Glyph), and that result is
 * cached under the same key. HudLayers makes two cameras that see only the UI layer, with a canvas
 * for each, plus a top canvas. Its Tick has to be called as the screen changes size.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using RoR2.HudOverlay;
using RoR2.Skills;
using RoR2.UI;
using TorvoNex.Army;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace TorvoNex.UI
{
    /// <summary>
    /// The game's own UI art, pulled by Addressables key. Where a key is gone
    /// a drawn stand-in is used.
    /// </summary>
    internal static class HudArt
    {
        /// <summary>
        /// Loaded or drawn sprites, keyed by asset key or, for sheet cells, by "key#cell". A
        /// destroyed sprite tests false in Unity, so the lookups reload it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Loaded textures by key; a failed load is not stored here but is recorded in Missing.
        /// </summary>
        private static readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();
        /// <summary>
        /// Keys already known to fail. Load adds the bare key and LoadTexture adds key + "#tex", so
        /// a failed sprite lookup does not block the texture lookup of the same key.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>
        /// The Vector4 is the nine-slice border. It is used only when the key loads as a plain
        /// texture; a key that loads directly as a Sprite keeps that sprite's own border.
        /// </summary>
        internal static Sprite ClusterFrame => Load("RoR2/Base/UI/texUIHighlightHeader.png", new Vector4(18, 18, 18, 18),
            () => Frame(64, 3, 18));

        internal static Sprite Plate => Load("RoR2/Base/UI/texUIMainHealthbar.png",
            new Vector4(21, 20, 19, 19), () => Solid(32, 8));

        internal static Sprite PlateCut => Load("RoR2/Base/UI/texUICutOffCorner.png",
            new Vector4(24, 24, 24, 24), () => UiKit.Shape(UiKit.PanelCut));

        internal static Sprite SkillPlate => Load("RoR2/Base/UI/texUICombatHealthbar.png",
            new Vector4(19, 18, 18, 18), () => Solid(32, 8));

        internal static Sprite Outline => Load("RoR2/Base/UI/texUIOutlineOnly.png",
            new Vector4(4, 4, 4, 4), () => Frame(16, 1, 4));

        internal static Sprite HighlightThin => Load("RoR2/Base/UI/texUIHighlightBoxOutline.png",
            new Vector4(4, 4, 4, 4), () => Frame(16, 2, 4));

        internal static Sprite HighlightThick => Load("RoR2/Base/UI/texUIHighlightBoxOutlineThick.png",
            new Vector4(6, 12, 12, 6), () => Frame(32, 3, 8));

        internal static Sprite HighlightIcon => Load("RoR2/Base/UI/texUIHighlightBoxOutlineThickIcon.png",
            new Vector4(6, 6, 6, 6), () => Frame(32, 3, 8));

        internal static Sprite CleanButton => Load("RoR2/Base/UI/texUICleanButton.png",
            new Vector4(8, 8, 8, 8), () => Solid(32, 8));

        internal static Sprite CleanPanel => Load("RoR2/Base/UI/texUICleanPanel.png",
            new Vector4(8, 8, 8, 8), () => Solid(32, 8));

        /// <summary>
        /// FadedStrip is passed as a method group, and it builds a 64×4 strip whose border differs
        /// between the two axes.
        /// </summary>
        internal static Sprite BackdropFaded => Load("RoR2/Base/UI/texUIBackdropFadedEnds.png", new Vector4(32, 2, 32, 2), FadedStrip);

        internal static Sprite HeaderDouble => Load("RoR2/Base/UI/texUIHeaderDouble.png",
            new Vector4(9, 9, 9, 9), () => Frame(32, 1, 9));

        /// <summary>
        /// A zero border keeps this from being nine-sliced; the fallback is UiKit's glow sprite
        /// rather than a drawn one.
        /// </summary>
        internal static Sprite FlashSquare => Load("RoR2/Base/UI/texUIFlashSquare1.png",
            Vector4.zero, () => UiKit.Glow);

        /// <summary>
        /// The game's own hollow and ticked boxes, one per half of the sheet.
        /// </summary>
        internal static Sprite CheckboxOff => Cut("RoR2/Base/UI/texUICheckboxes.png", 0, 2,
            () => Frame(16, 2, 4));

        /// <summary>
        /// Cell 1 of 2 is the right half of the sheet; CheckboxOff takes cell 0, the left half.
        /// </summary>
        internal static Sprite CheckboxOn => Cut("RoR2/Base/UI/texUICheckboxes.png", 1, 2, () => Solid(16, 4));

        /// <summary>
        /// The game's own icons, each with a drawn glyph as its stand-in.
        /// </summary>
        internal static Sprite Coins => Load("RoR2/Base/UI/texCoinsIcon.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.Coin));

        internal static Sprite Inventory => Load("RoR2/Base/Common/MiscIcons/texInventoryIcon.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.Chest));

        internal static Sprite Attack => Load("RoR2/Base/Common/MiscIcons/texAttackIcon.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.AttackMove));

        internal static Sprite Sprint => Load("RoR2/Base/Common/MiscIcons/texSprintIcon.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.Move));

        internal static Sprite Teleporter => Load("RoR2/Base/Common/MiscIcons/texTeleporterIcon.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.Teleporter));

        internal static Sprite Loot => Load("RoR2/Base/Common/MiscIcons/texLootIconOutlined.png", Vector4.zero,
            () => Glyph(TorvoNex.UI.Glyph.SeekChests));

        internal static Sprite DeadChevron => Load("RoR2/Base/UI/texChevronDead.png", Vector4.zero, () => Glyph(TorvoNex.UI.Glyph.Cancel));

        /// <summary>
        /// One lazily drawn sprite per Glyph value, filled by the Glyph method.
        /// </summary>
        private static readonly Sprite[] glyphs = new Sprite[(int)TorvoNex.UI.Glyph.Count];

        /// <summary>
        /// Textures have no drawn fallback; this returns null when the key fails.
        /// </summary>
        internal static Texture SurvivorBackground => LoadTexture("RoR2/Base/Common/texSurvivorBGIcon.png");

        internal static Texture MoneyRamp => LoadTexture("RoR2/Base/Common/ColorRamps/texRampWhiteAlphaOnly.png");

        private static Material cooldownMaterial;
        private static bool cooldownSearched;
        /// <summary>
        /// Loaded at most once. Both the missing-key path and the failed-load path leave the cached
        /// value null, and later calls return that null.
        /// </summary>
        internal static Material CooldownMaterial
        {
            get
            {
                if (cooldownSearched)
                {
                    return cooldownMaterial;
                }
                // The flag is set before the attempt, so a failing key logs a single warning
                // instead of one per frame.
                cooldownSearched = true;
                if (!Exists<Material>("RoR2/Base/UI/matUISkillCD.mat"))
                {
                    Note("RoR2/Base/UI/matUISkillCD.mat", null);
                    return null;
                }
                try
                {
                    cooldownMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/UI/matUISkillCD.mat").WaitForCompletion();
                }
                catch (Exception e)
                {
                    Note("RoR2/Base/UI/matUISkillCD.mat", e);
                }
                return cooldownMaterial;
            }
        }

        internal static Texture CooldownRemap => LoadTexture("RoR2/Base/UI/texCooldownRemap.png");

        private static HealthBarStyle allyBarStyle;
        private static bool allyBarSearched;
        /// <summary>
        /// Follows the same load-once pattern as CooldownMaterial: a missing or failing asset
        /// yields null on every later call.
        /// </summary>
        internal static HealthBarStyle AllyBarStyle
        {
            get
            {
                if (allyBarSearched)
                {
                    return allyBarStyle;
                }
                allyBarSearched = true;
                if (!Exists<HealthBarStyle>("RoR2/Base/Common/CombatHealthBarAlly.asset"))
                {
                    Note("RoR2/Base/Common/CombatHealthBarAlly.asset", null);
                    return null;
                }
                try
                {
                    allyBarStyle = Addressables.LoadAssetAsync<HealthBarStyle>("RoR2/Base/Common/CombatHealthBarAlly.asset").WaitForCompletion();
                }
                catch (Exception e)
                {
                    Note("RoR2/Base/Common/CombatHealthBarAlly.asset", e);
                }
                return allyBarStyle;
            }
        }

        /// <summary>
        /// One entry per commander ability slot, indexed by the CommanderAbilities constants.
        /// </summary>
        private static readonly Sprite[] abilityIcons = new Sprite[CommanderAbilities.Count];

        /// <summary>
        /// The art for each ability slot: the airstrike skill's icon for the
        /// first, item icons for the rest, a drawn glyph where none loads.
        /// </summary>
        internal static Sprite AbilityIcon(int index)
        {
            // Out-of-range slots get UiKit's plain white sprite and are not cached.
            if (index < 0 || index >= abilityIcons.Length)
            {
                return UiKit.White;
            }
            if (abilityIcons[index])
            {
                return abilityIcons[index];
            }

            Sprite icon = null;
            switch (index)
            {
                case CommanderAbilities.Strike:
                    // The skill definition is checked for and loaded only to read its icon field;
                    // a skill with no icon leaves icon null and falls through to the glyph.
                    if (!Exists<SkillDef>("RoR2/Base/Captain/CallAirstrike.asset"))
                    {
                        Note("RoR2/Base/Captain/CallAirstrike.asset", null);
                    }
                    else
                    {
                        try
                        {
                            SkillDef skill = Addressables.LoadAssetAsync<SkillDef>("RoR2/Base/Captain/CallAirstrike.asset").WaitForCompletion();
                            if (skill)
                            {
                                icon = skill.icon;
                            }
                        }
                        catch (Exception e)
                        {
                            Note("RoR2/Base/Captain/CallAirstrike.asset", e);
                        }
                    }
                    break;

                // These loads pass no fallback, so a failure returns null here and the glyph below
                // is used instead.
                case CommanderAbilities.Medic: icon = Load("RoR2/Base/Medkit/texMedkitIcon.png", Vector4.zero); break;
                case CommanderAbilities.WarCry: icon = Load("RoR2/Base/WardOnLevel/texWarbannerIcon.png", Vector4.zero); break;
                case CommanderAbilities.Mark: icon = Load("RoR2/Base/DeathMark/texDeathMarkIcon.png", Vector4.zero); break;
            }

            // The chosen sprite is stored even when it is the glyph, so a failed asset is not
            // retried for that slot.
            return abilityIcons[index] = icon ? icon : Glyph(CommanderLook.GlyphOf(index));
        }

    /// <summary>
    /// One glyph as the UI draws it: GlyphArt's mark in white over a
    /// near-black drop shadow.
    /// </summary>
    private const int GlyphSize = 128;
    /// <summary>
    /// The mark is rendered at 112 pixels inside a 128-pixel texture, which leaves room for the
    /// offsets. Ink covers x 6–117 and y 10–121, and the shadow covers x 11–122 and y 5–116, so
    /// both stay inside 0–127.
    /// </summary>
    private const int GlyphInner = 112;
    private const int GlyphShadow = 5;

    /// <summary>
    /// Builds one texture per glyph on first use and caches the sprite. Invalid glyph values return
    /// UiKit.White.
    /// </summary>
    internal static Sprite Glyph(Glyph glyph)
    {
        int index = (int)glyph;
        if (index < 0 || index >= glyphs.Length)
        {
            return UiKit.White;
        }
        if (glyphs[index])
        {
            return glyphs[index];
        }

        float[] art = GlyphArt.Render(glyph, GlyphInner);
        var pixels = new Color32[GlyphSize * GlyphSize];

        for (int y = 0; y < GlyphSize; y++)
        {
            for (int x = 0; x < GlyphSize; x++)
            {
                // The mark sits 6 in and 10 up; the shadow 5 further right
                // and 5 lower.
                float ink = Sample(art, x - 6, y - 10);
                float shadow = Sample(art, x - 6 - GlyphShadow, y - 10 + GlyphShadow) * 0.9f;

                // Standard "over" compositing of the white ink on the shadow. For ink 0.5 and
                // shadow 1×0.9, alpha = 0.5 + 0.9×0.5 = 0.95.
                float alpha = ink + shadow * (1f - ink);
                // The fraction of the colour that comes from ink: 0.5 / 0.95 ≈ 0.526 in that
                // example. Fully transparent pixels are given 1, which makes them white, so
                // filtering toward them blends toward white rather than black.
                float value = alpha > 0f ? ink / alpha : 1f;
                // Maps the fraction from near-black (14) to white (255). The example gives 14 +
                // 241 × 0.526 ≈ 141, with alpha byte 242.
                byte grey = (byte)Mathf.RoundToInt(Mathf.Lerp(14f, 255f, value));
                pixels[y * GlyphSize + x] = new Color32(grey, grey, grey, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        // Mipmapped and trilinear, unlike the drawn frames in Make, so glyphs shrink smoothly to
        // small sizes.
        var texture = new Texture2D(GlyphSize, GlyphSize, TextureFormat.RGBA32, true)
        {
            hideFlags = HideFlags.HideAndDontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
        };
        texture.SetPixels32(pixels);
        // Generates the mip chain and then drops the CPU-side pixel copy; after this the texture
        // can no longer be read or changed from script.
        texture.Apply(true, true);

        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, GlyphSize, GlyphSize), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return glyphs[index] = sprite;
    }

    /// <summary>
    /// Reads the 112-pixel rendered mark, treating anything outside it as empty and clamping values
    /// to 0–1.
    /// </summary>
    private static float Sample(float[] art, int x, int y)
    {
        if (x < 0 || y < 0 || x >= GlyphInner || y >= GlyphInner)
        {
            return 0f;
        }
        return Mathf.Clamp01(art[y * GlyphInner + x]);
    }

        /// <summary>
        /// Each discard only evaluates a property to trigger its load and caching. Properties left
        /// out here, such as Attack, Sprint, Loot and AllyBarStyle, still load on first use.
        /// </summary>
        internal static void Preload()
        {
            // Everything a panel reaches, loaded once up front rather than the
            // first time each is asked for.
            _ = ClusterFrame;
            _ = Plate;
            _ = PlateCut;
            _ = SkillPlate;
            _ = Outline;
            _ = HighlightThin;
            _ = HighlightThick;
            _ = HighlightIcon;
            _ = CleanButton;
            _ = CleanPanel;
            _ = BackdropFaded;
            _ = HeaderDouble;
            _ = FlashSquare;
            _ = CheckboxOff;
            _ = CheckboxOn;
            _ = Coins;
            _ = Inventory;
            _ = Teleporter;
            _ = CooldownMaterial;
            _ = CooldownRemap;
            // Fills every ability slot, including the glyph fallbacks.
            for (int i = 0; i < abilityIcons.Length; i++)
            {
                AbilityIcon(i);
            }
        }

        /// <summary>
        /// Tries the key as a Sprite, then as a Texture2D made into a sprite with the given border,
        /// and last calls the fallback. Whatever is found is cached under the key, fallback
        /// included, so later calls return it without touching Addressables.
        /// </summary>
        private static Sprite Load(string key, Vector4 border, Func<Sprite> fallback = null)
        {
            if (Sprites.TryGetValue(key, out Sprite cached) && cached)
            {
                return cached;
            }

            Sprite sprite = null;
            // A key in Missing skips both asset lookups and goes straight to the fallback.
            if (!Missing.Contains(key))
            {
                // Exists<T> checks first: asking for a key as the wrong type
                // logs an error every time.
                if (Exists<Sprite>(key))
                {
                    try
                    {
                        sprite = Addressables.LoadAssetAsync<Sprite>(key).WaitForCompletion();
                    }
                    catch (Exception e)
                    {
                        Note(key, e);
                    }
                }
                if (!sprite)
                {
                    // Most of these are whole Textures, made into a sprite
                    // here with the given border.
                    if (LoadTexture(key) is Texture2D texture)
                    {
                        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height),
                            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
                        sprite.hideFlags = HideFlags.HideAndDontSave;
                    }
                }
                // Marked only after both the sprite and texture attempts fail.
                if (!sprite)
                {
                    Missing.Add(key);
                }
            }

            if (!sprite && fallback != null)
            {
                sprite = fallback();
            }
            // A null result, which can only happen when no fallback is given, is not cached; the
            // Missing entry still stops the key being looked up again.
            if (sprite)
            {
                Sprites[key] = sprite;
            }
            return sprite;
        }

        /// <summary>
        /// Loads a key as Texture2D, caching successes and recording failures under key + "#tex".
        /// Unlike Load, it warns through Note when the key has no texture location.
        /// </summary>
        private static Texture LoadTexture(string key)
        {
            if (Textures.TryGetValue(key, out Texture cached) && cached)
            {
                return cached;
            }
            // A texture lookup that has already failed returns null at once, with no second
            // warning.
            if (Missing.Contains(key + "#tex"))
            {
                return null;
            }

            Texture texture = null;
            if (Exists<Texture2D>(key))
            {
                try
                {
                    texture = Addressables.LoadAssetAsync<Texture2D>(key).WaitForCompletion();
                }
                catch (Exception e)
                {
                    Note(key, e);
                }
            }
            else
            {
                Note(key, null);
            }
            if (texture)
            {
                Textures[key] = texture;
            }
            else
            {
                Missing.Add(key + "#tex");
            }
            return texture;
        }

        /// <summary>
        /// Whether the key has a location for the given asset type.
        /// </summary>
        private static bool Exists<T>(string key)
        {
            try
            {
                // Asks only for locations of the given type, so a key that exists under another
                // type counts as absent.
                var op = Addressables.LoadResourceLocationsAsync(key, typeof(T));
                var locations = op.WaitForCompletion();
                bool any = locations != null && locations.Count > 0;
                // Releases the operation handle whether or not any location was found.
                Addressables.Release(op);
                return any;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One cell of a sheet cut into equal columns.
        /// </summary>
        private static Sprite Cut(string key, int cell, int cells, Func<Sprite> fallback)
        {
            // Each cell is cached under its own id, separate from the whole sheet's key.
            string id = key + "#" + cell;
            if (Sprites.TryGetValue(id, out Sprite cached) && cached)
            {
                return cached;
            }

            Sprite sprite = null;
            if (LoadTexture(key) is Texture2D sheet)
            {
                // Splits the width evenly: a 64-pixel sheet cut into 2 gives a 32-pixel cell, so
                // cell 1 starts at x = 32. The full height is kept, and no border is set.
                float width = (float)sheet.width / cells;
                sprite = Sprite.Create(sheet, new Rect(width * cell, 0f, width, sheet.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.hideFlags = HideFlags.HideAndDontSave;
            }
            if (!sprite)
            {
                sprite = fallback();
            }
            // Cached even when the fallback is used, so a missing sheet is not asked for again for
            // this cell.
            Sprites[id] = sprite;
            return sprite;
        }

        /// <summary>
        /// Writes one warning through the plugin log, naming the exception type or, when there is
        /// none, reporting that the key does not exist.
        /// </summary>
        private static void Note(string key, Exception e)
        {
            Plugin.Log.LogWarning("HudArt: " + key + " is not available (" + (e != null ? e.GetType().Name : "no such key") + "); a drawn stand-in is used.");
        }

        /// <summary>
        /// An opaque white square; only the border is set, for nine-slicing.
        /// </summary>
        private static Sprite Solid(int size, int border)
        {
            return Make(size, border, (x, y) => 1f);
        }

        /// <summary>A ring; transparent inside.</summary>
        private static Sprite Frame(int size, int edge, int border)
        {
            return Make(size, border, (x, y) =>
            {
                // d is the distance to the nearest edge. With size 16 and edge 2, pixel (1, 8) has
                // d = 1 and is opaque, while (2, 8) has d = 2 and is clear.
                int d = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - 1 - x, size - 1 - y));
                return d < edge ? 1f : 0f;
            });
        }

        /// <summary>A strip that fades out toward both ends.</summary>
        private static Sprite FadedStrip()
        {
            const int Width = 64;
            const int Ramp = 16;
            // Alpha rises over 16 pixels from each end: x = 0 gives 0, x = 8 gives 0.5, x 16–47
            // gives 1, and x = 63 gives 0. The 16-pixel horizontal border keeps the ramps fixed
            // when the strip is stretched.
            return Make(Width, 4, Ramp, 1, (x, y) => Mathf.Clamp01(Mathf.Min(x, Width - 1 - x) / (float)Ramp));
        }

        private static Sprite Make(int size, int border, Func<int, int, float> alpha)
        {
            return Make(size, size, border, border, alpha);
        }

        /// <summary>
        /// Creates a white RGBA texture whose alpha comes from the callback, then wraps it in a
        /// full-rect nine-slice sprite. The border is given as left/right = borderX and bottom/top
        /// = borderY.
        /// </summary>
        private static Sprite Make(int w, int h, int borderX, int borderY, Func<int, int, float> alpha)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Callback values outside 0–1 are clamped before being converted to a byte.
                    byte a = (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha(x, y)) * 255f);
                    pixels[y * w + x] = new Color32(255, 255, 255, a);
                }
            }
            texture.SetPixels32(pixels);
            // No mipmaps, and the pixel data is made non-readable after upload.
            texture.Apply(false, true);

            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                SpriteMeshType.FullRect, new Vector4(borderX, borderY, borderX, borderY));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }

    /// <summary>
    /// The canvases the overlay is drawn on: a screen-sized orthographic world
    /// layer, a perspective HUD layer with a tilted cluster in each corner, and
    /// a top canvas above both. The two cameras render only the UI layer.
    /// </summary>
    internal sealed class HudLayers
    {
        /// <summary>
        /// The HUD camera has a higher depth than the world camera, so it renders later and draws
        /// over it.
        /// </summary>
        private const float WorldDepth = 50f;
        private const float HudDepth = WorldDepth + 1f;
        /// <summary>
        /// The world canvas sits 10 units in front of its camera, and the near and far clip planes
        /// are set 1 unit either side, at 9 and 11.
        /// </summary>
        private const float WorldPlane = 10f;
        private const float ClipMargin = 1f;
        /// <summary>
        /// Places the HUD camera at a far x offset; its far plane of 49.4 limits how deep it sees
        /// from there.
        /// </summary>
        private static readonly Vector3 HudCameraAt = new Vector3(-5000f, 0f, 0f);

        internal readonly Canvas World;
        internal readonly Canvas Hud;
        /// <summary>
        /// The topmost canvas, drawn over the other two.
        /// </summary>
        internal readonly Canvas Top;
        /// <summary>
        /// Four full-size rects under Hud, each pivoted at its corner and turned about the vertical
        /// axis.
        /// </summary>
        internal readonly RectTransform UpperLeft, LowerLeft, UpperRight, LowerRight;

        private readonly Camera worldCamera;
        private readonly Camera hudCamera;
        private readonly Canvas[] canvases;
        /// <summary>
        /// One CanvasGroup per canvas, in the same order as canvases, used by SetAlpha.
        /// </summary>
        private readonly CanvasGroup[] groups;
        /// <summary>
        /// The screen size last applied; starting at -1 forces the first Tick to apply it.
        /// </summary>
        private int shownWidth = -1;
        private int shownHeight = -1;

        /// <summary>
        /// Builds both cameras and the three canvases, parents the canvases to owner, and applies
        /// the current screen size through Tick.
        /// </summary>
        internal HudLayers(Transform owner, int topSortingOrder)
        {
            int layer = LayerIndex.ui.intVal;

            // World: one unit per screen pixel.
            worldCamera = NewCamera("TorvoNex.WorldCamera", WorldDepth, layer);
            worldCamera.orthographic = true;
            worldCamera.nearClipPlane = WorldPlane - ClipMargin;
            worldCamera.farClipPlane = WorldPlane + ClipMargin;
            World = NewCameraCanvas("TorvoNex.World", owner, worldCamera, WorldPlane, layer);

            // HUD: a perspective camera placed well away from everything else.
            hudCamera = NewCamera("TorvoNex.HudCamera", HudDepth, layer);
            // The camera's position is fixed here; the HUD canvas follows it at
            // Theme.HudPlaneDistance.
            hudCamera.transform.position = HudCameraAt;
            hudCamera.fieldOfView = Theme.HudCameraFov;
            hudCamera.nearClipPlane = 0.1f;
            hudCamera.farClipPlane = 49.4f;
            Hud = NewCameraCanvas("TorvoNex.HUD", owner, hudCamera, Theme.HudPlaneDistance, layer);
            // Destroy makes the same call with nulls.
            UiKit.UsePerspectiveCanvas(Hud, hudCamera);

            // Top: a canvas above the rest
            Top = UiKit.CreateCanvas("TorvoNex.UI", topSortingOrder);
            Top.transform.SetParent(owner, false);

            // Anchored into corners, each tilted toward the middle.
            UpperLeft = Cluster("UpperLeftCluster", new Vector2(0f, 1f), -Theme.ClusterTilt);
            LowerLeft = Cluster("BottomLeftCluster", new Vector2(0f, 0f), -Theme.ClusterTilt);
            UpperRight = Cluster("UpperRightCluster", new Vector2(1f, 1f), Theme.ClusterTilt);
            LowerRight = Cluster("BottomRightCluster", new Vector2(1f, 0f), Theme.ClusterTilt);

            // Holds all three canvases so the setters and Destroy can loop over them.
            canvases = new[] { World, Hud, Top };
            groups = new CanvasGroup[canvases.Length];
            for (int i = 0; i < canvases.Length; i++)
            {
                groups[i] = canvases[i].gameObject.AddComponent<CanvasGroup>();
            }

            Tick();
        }

        /// <summary>
        /// Each camera is its own root object kept across scene loads, not a child of owner, so it
        /// has to be destroyed explicitly.
        /// </summary>
        private static Camera NewCamera(string name, float depth, int layer)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var cam = go.AddComponent<Camera>();
            // Clears only depth, so the scene already drawn stays visible beneath the UI.
            cam.clearFlags = CameraClearFlags.Depth;
            // Sees only the UI layer.
            cam.cullingMask = 1 << layer;
            cam.depth = depth;
            cam.allowHDR = false;
            cam.allowMSAA = false;
            cam.useOcclusionCulling = false;
            return cam;
        }

        /// <summary>
        /// Sets the canvas to the given layer, matching the cameras' culling mask, and fixes it at
        /// the plane distance from that camera.
        /// </summary>
        private static Canvas NewCameraCanvas(string name, Transform owner, Camera camera, float plane, int layer)
        {
            var canvas = UiKit.CreateCanvas(name, 0);
            canvas.gameObject.layer = layer;
            canvas.transform.SetParent(owner, false);
            // Rendered by the given camera at the given distance.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = camera;
            canvas.planeDistance = plane;
            return canvas;
        }

        /// <summary>A corner of the Hud canvas, tilted about the vertical axis.</summary>
        private RectTransform Cluster(string name, Vector2 corner, float tilt)
        {
            var rect = UiKit.NewRect(name, Hud.transform);
            UiKit.Stretch(rect, 0f, 0f, 0f, 0f);
            // The pivot is the point the rotation below turns about, so each cluster hinges on its
            // own screen corner.
            rect.pivot = corner;
            rect.localRotation = Quaternion.Euler(0f, tilt, 0f);
            return rect;
        }

        /// <summary>
        /// Follows the screen size; does nothing while it is unchanged.
        /// </summary>
        internal void Tick()
        {
            // Compares against the last applied size, so calling this every frame costs only the
            // check.
            if (Screen.width == shownWidth && Screen.height == shownHeight)
            {
                return;
            }
            shownWidth = Screen.width;
            shownHeight = Screen.height;
            // Half the height in world units makes one unit equal one pixel: 1080 high gives an
            // orthographic size of 540.
            worldCamera.orthographicSize = shownHeight * 0.5f;
            // Centres the camera on the screen rectangle, 10 units back. For 1920×1080 this is
            // (960, 540, -10).
            worldCamera.transform.position = new Vector3(shownWidth * 0.5f, shownHeight * 0.5f, -WorldPlane);
        }

        /// <summary>
        /// Sets the reference resolution on every canvas's scaler.
        /// </summary>
        internal void SetReferenceResolution(Vector2 reference)
        {
            for (int i = 0; i < canvases.Length; i++)
            {
                // Canvases without a CanvasScaler are skipped.
                var scaler = canvases[i] ? canvases[i].GetComponent<CanvasScaler>() : null;
                if (scaler)
                {
                    scaler.referenceResolution = reference;
                }
            }
        }

        internal void SetAlpha(float alpha)
        {
            for (int i = 0; i < groups.Length; i++)
            {
                // Writes only when the value actually changes.
                if (groups[i] && !Mathf.Approximately(groups[i].alpha, alpha))
                {
                    groups[i].alpha = alpha;
                }
            }
        }

        /// <summary>
        /// Deactivates the canvas objects, and their children with them. The cameras stay active.
        /// </summary>
        internal void SetHidden(bool hidden)
        {
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i])
                {
                    canvases[i].gameObject.SetActive(!hidden);
                }
            }
        }

        internal void Destroy()
        {
            // Mirrors the constructor's perspective-canvas call with nulls before the canvases are
            // destroyed.
            UiKit.UsePerspectiveCanvas(null, null);
            for (int i = 0; i < canvases.Length; i++)
            {
                if (canvases[i])
                {
                    UnityEngine.Object.Destroy(canvases[i].gameObject);
                }
            }
            // The cameras are not under owner, so destroying owner would not remove them; they are
            // removed here.
            if (worldCamera)
            {
                UnityEngine.Object.Destroy(worldCamera.gameObject);
            }
            if (hudCamera)
            {
                UnityEngine.Object.Destroy(hudCamera.gameObject);
            }
        }
    }
}
