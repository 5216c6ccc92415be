/*
 * Builds UI pieces in code: white alpha-mask sprites drawn pixel by pixel and cached in static
 * fields, a TextMeshPro font found once, and factory helpers that create RectTransform children
 * carrying images, text and panels. Each sprite is made on first access and kept, and Unity's
 * destroyed-object check lets a lost one be rebuilt. Panels pair a chamfered outline from Shape
 * with an inset fill whose cut InnerCut shrinks so the two diagonals stay parallel. Contains
 * hit-tests through the camera CameraFor picks, which depends on the one canvas
 * UsePerspectiveCanvas last registered. KeyText turns key codes into short labels.
 */
using TorvoNex.Client;



using RoR2.UI;



using System;

using System.Collections.Generic;



using TMPro;



using UnityEngine;

using UnityEngine.UI;



namespace TorvoNex.UI {

	/// <summary>

	/// Widget-building helpers: generated raster sprites, colour scheme and RectTransform utilities.

	/// </summary>

	internal static class UiKit

	{

		/// <summary>
		/// Default fill of NewPanel when no colour is passed.
		/// </summary>
		internal static readonly Color PanelColor = new Color(0.07f, 0.09f, 0.12f, 0.82f);



		internal static readonly Color PanelDark = new Color(0.04f, 0.05f, 0.07f, 0.92f);



		/// <summary>
		/// Tint of the chamfered outline in NewPanel.
		/// </summary>
		internal static readonly Color Border = new Color(0.50f, 0.60f, 0.72f, 0.70f);



		/// <summary>
		/// Colour of NewPanel's corner ticks.
		/// </summary>
		internal static readonly Color Accent = new Color(1f, 0.64f, 0.18f, 1f);



		internal static readonly Color Text = new Color(0.90f, 0.93f, 0.97f, 1f);



		internal static readonly Color TextDim = new Color(0.65f, 0.70f, 0.78f, 1f);



		internal static readonly Color Good = new Color(0.40f, 0.90f, 0.45f, 1f);



		internal static readonly Color Bad = new Color(0.95f, 0.30f, 0.28f, 1f);



		internal static readonly Color Gold = new Color(1f, 0.85f, 0.25f, 1f);



		private static TMP_FontAsset font;



		/// <summary>
		/// Set before the search, so the search runs at most once even when it finds nothing; a
		/// font loaded later is never picked up.
		/// </summary>
		private static bool fontSearched;



		internal static TMP_FontAsset Font

		{

			get

			{

				// Returns the cached font, or null on every call after a failed search.
				if (font || fontSearched)

					return font;

				fontSearched = true;

				// Also returns loaded assets that sit in no scene, so fonts held by the game's UI
				// are found.
				TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();

				// Prefer a font the game's own UI uses so glyph coverage is guaranteed.

				string[] preferred = { "tmpBombDropshadow", "tmpBombDropShadow", "Bombardier", "tmpRiskOfRainBombardier", "Noto" };

				// The needle loop is outer, so an earlier needle wins over array order; within a
				// needle the first name containing it, case-insensitively, is taken.
				foreach (string needle in preferred)

				{

					foreach (TMP_FontAsset candidate in all)

					{

						if (candidate && candidate.name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)

						{

							font = candidate;

							// Leaves only the inner loop; the check below stops the outer one.
							break;

						}

					}



					if (font)

						break;

				}



				// With no name match, any font beats none.
				if (!font && all.Length > 0)

					font = all[0];

				if (font)

					Plugin.Log.LogInfo(

						$"UiKit: font '{font.name}' (of {all.Length} available).");

				else

					Plugin.Log.LogWarning("UiKit: no TextMeshPro font found; text will not render.");

				return font;

			}

		}



		/// <summary>
		/// Lazily built sprite caches; each getter rebuilds when Unity reports its sprite
		/// destroyed.
		/// </summary>
		private static Sprite white, circle, ring, glow, square, arc, marker;



		/// <summary>
		/// Chamfer size in pixels for NewPanel's outline and fill.
		/// </summary>
		internal const float PanelCut = 10f;



		private static Sprite softLine, dot;



		// ----------------------------------------------------------------- sprites



		internal static Sprite White

		{

			// 4x4 fully opaque sprite, also the fallback in NewImage and GlyphSprite.
			get => white ? white : white = MakeSprite(4, (x, y, s) => 1f);

		}



		internal static Sprite Circle

		{

			// (1 - r) is the distance to the rim in units of the radius and s/2 is the radius in
			// pixels, so alpha ramps over about one pixel; with s=64 alpha reaches 1 at r = 1 -
			// 1/32.
			get => circle ? circle : circle = MakeSprite(64, (x, y, s) =>

				Mathf.Clamp01((1f - Mathf.Sqrt(x * x + y * y)) * (s * 0.5f)));

		}



		internal static Sprite Ring

		{

			get

			{

				return ring ? ring : ring = MakeSprite(96, (x, y, s) =>

				{

					float r = Mathf.Sqrt(x * x + y * y);

					float fill = Mathf.Clamp01((1f - r) * (s * 0.5f));

					// Band ramps in from r=0.78; multiplied by the outer ramp it leaves an annulus
					// from about 0.78 to 1 with soft pixel edges on both sides.
					float band = Mathf.Clamp01((r - 0.78f) * (s * 0.5f));

					return fill * band;

				});

			}

		}



		internal static Sprite Glow

		{

			get => glow ? glow : glow = MakeSprite(64, (x, y, s) =>

			{

				// Squared falloff: r=0.5 gives 0.25, the centre 1, the rim 0.
				float a = Mathf.Clamp01(1f - Mathf.Sqrt(x * x + y * y));

				return a * a;

			});

		}



		internal static Sprite Square

		{

			get => square ? square : square = MakeSprite(32, (x, y, s) =>

			{

				// Chebyshev distance makes the same band construction trace a square outline
				// between 0.88 and 1.
				float d = Mathf.Max(Mathf.Abs(x), Mathf.Abs(y));

				float fill = Mathf.Clamp01((1f - d) * (s * 0.5f));

				float band = Mathf.Clamp01((d - 0.88f) * (s * 0.5f));

				return fill * band;

			});

		}



		/// <summary>

		/// A thin ring band kept to its lower part.

		/// </summary>

		internal static Sprite Arc

		{

			get

			{

				return arc ? arc : arc = MakeSprite(128, (x, y, s) =>

				{

					float r = Mathf.Sqrt(x * x + y * y);

					float fill = Mathf.Clamp01((1f - r) * (s * 0.5f));

					float band = Mathf.Clamp01((r - 0.84f) * (s * 0.5f));

					// -y/r is the sine of the angle below the centre; it is zero across the upper
					// half and up to 0.12, fades in to full at 0.62, and r>0.001 keeps the centre
					// pixel from dividing by zero.
					float gap = r > 0.001f ? Mathf.Clamp01((-y / r - 0.12f) / 0.5f) : 0f;

					return fill * band * gap;

				});

			}

		}



		/// <summary>

		/// A downward-pointing triangle.

		/// </summary>

		internal static Sprite Marker

		{

			get

			{

				return marker ? marker : marker = MakeSprite(48, (x, y, s) =>

				{

					// Allowed half-width grows with y: 0 at y=-0.85 and 0.95 at y=0.65, so the
					// wide side is up and the point down; point and tail trim above 0.65 and below
					// -0.90.
					float centre = Mathf.Clamp01((Mathf.Clamp01((y + 0.85f) / 1.5f) * 0.95f - Mathf.Abs(x)) * (s * 0.5f));

					float point = Mathf.Clamp01((0.65f - y) * (s * 0.5f));

					float tail = Mathf.Clamp01((y + 0.90f) * (s * 0.5f));

					return centre * point * tail;

				});

			}

		}





		/// <summary>

		/// A sprite cut by <paramref name="cut"/> pixels at two opposite corners, for use as an image border.

		/// It is 9-sliced, so the result stays crisp at any size.

		/// </summary>

		internal static Sprite Shape(float cut)

		{

			// Cuts are cached by tenths of a pixel: cut 10 keys 100, and cuts closer than 0.05
			// share one sprite.
			int key = Mathf.RoundToInt(cut * 10f);

			// Checks both that an entry exists and that Unity has not destroyed it.
			if (shapes.TryGetValue(key, out Sprite cached) && cached)

				return cached;

			float c = Mathf.Max(0f, cut);

			// Cut 10 gives border 12 and size 26: two 12-pixel corners and a two-pixel centre that
			// slicing stretches.
			int border = Mathf.CeilToInt(c) + 2;

			int size = border * 2 + 2;

			Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)

			{

				hideFlags = HideFlags.HideAndDontSave,

				wrapMode = TextureWrapMode.Clamp,

				filterMode = FilterMode.Bilinear

			};

			Color32[] pixels = new Color32[size * size];

			for (int y = 0; y < size; y++)

			{

				for (int x = 0; x < size; x++)

				{

					float px = x + 0.5f;

					float py = y + 0.5f;

					// Sum of the pixel's distances from the left and top edges (SetPixels32 rows
					// start at the bottom), minus the cut, over √2: the signed perpendicular
					// distance from the top-left diagonal.
					float a = (px + (size - py) - c) / Mathf.Sqrt(2f);

					// Same for the bottom-right corner, so exactly those two opposite corners are
					// cut.
					float b = (size - px + py - c) / Mathf.Sqrt(2f);

					// The nearer diagonal decides; adding 0.5 gives a one-pixel antialiased edge
					// centred on the line.
					float alpha = Mathf.Clamp01(Mathf.Min(a, b) + 0.5f);

					pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));

				}

			}

			texture.SetPixels32(pixels);

			// No mipmaps, and the CPU copy is released since the pixels are never read again.
			texture.Apply(false, true);

			// The border vector marks the 9-slice margins; FullRect mesh keeps the slices intact.
			Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),

				100f, 0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));

			sprite.hideFlags = HideFlags.HideAndDontSave;

			shapes[key] = sprite;

			return sprite;

		}



		/// <summary>The chamfer cut of the same shape inset by <paramref name="inset"/>, for fills behind a border.</summary>

		internal static float InnerCut(float cut, float inset)

		{

			// Insetting a 45° chamfer by d shortens its cut by d·(2-√2); cut 10 with inset 2 gives
			// about 8.83.
			return Mathf.Max(0f, cut - inset * 0.58578646f);

		}



		internal static void StyleOutline(Image image, float cut)

		{

			image.sprite = Shape(cut);

			image.type = Image.Type.Sliced;

		}



		internal static Image NewFill(string name, Transform parent, Color color, float cut, float inset = 2f)

		{

			// The fill takes the reduced cut and is stretched in by the same inset, so its
			// diagonals sit parallel to the outline's.
			Image fill = NewImage(name, parent, Shape(InnerCut(cut, inset)), color);

			fill.type = Image.Type.Sliced;

			Stretch(fill.rectTransform, inset, inset, inset, inset);

			return fill;

		}



		/// <summary>

		/// Profile across a thin element: opaque at the middle, falling off linearly towards both edges.

		/// </summary>

		private static float LineProfile(float across01)

		{

			// d is 0 at the middle and 1 at either end; alpha is full while d ≤ 0.45, then falls
			// linearly to 0.
			float d = Mathf.Abs(across01 * 2f - 1f);

			return Mathf.Clamp01((1f - d) / 0.55f);

		}



		/// <summary>

		/// A 4x16 strip, opaque at the middle and fading towards both ends. Bilinear-filtered, without mipmaps.

		/// </summary>

		internal static Sprite SoftLine

		{

			get

			{

				if (softLine)

					return softLine;

				Texture2D texture = new Texture2D(4, 16, TextureFormat.RGBA32, false)

				{

					hideFlags = HideFlags.HideAndDontSave,

					wrapMode = TextureWrapMode.Clamp,

					filterMode = FilterMode.Bilinear

				};

				Color32[] pixels = new Color32[64];

				for (int y = 0; y < 16; y++)

				{

					// Rows are sampled at their centres: row 0 gives 0.03125, d=0.9375, alpha
					// about 0.11, byte 29.
					byte alpha = (byte)Mathf.RoundToInt(LineProfile((y + 0.5f) / 16f) * 255f);

					for (int x = 0; x < 4; x++)

						pixels[y * 4 + x] = new Color32(255, 255, 255, alpha);

				}

				texture.SetPixels32(pixels);

				texture.Apply(false, true);

				// No slice border, unlike Shape.
				softLine = Sprite.Create(texture, new Rect(0, 0, 4, 16), new Vector2(0.5f, 0.5f), 100f);

				softLine.hideFlags = HideFlags.HideAndDontSave;

				return softLine;

			}

		}



		/// <summary>A small disc: bright to about half its radius, then darkening steeply to a dim rim.</summary>

		internal static Sprite Dot

		{

			get

			{

				if (dot)

					return dot;

				const int size = 48;

				Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)

				{

					hideFlags = HideFlags.HideAndDontSave,

					wrapMode = TextureWrapMode.Clamp,

					filterMode = FilterMode.Bilinear

				};

				Color32[] pixels = new Color32[size * size];

				for (int y = 0; y < size; y++)

				{

					for (int x = 0; x < size; x++)

					{

						float fx = (x + 0.5f) / size * 2f - 1f;

						float fy = (y + 0.5f) / size * 2f - 1f;

						float r = Mathf.Sqrt(fx * fx + fy * fy);

						float alpha = Mathf.Clamp01((1f - r) * size * 0.5f);

						// Brightness, not alpha, carries the falloff: full to r=0.52, then
						// dropping to 0.06 by r=0.66, so a tint darkens toward the rim while the
						// disc stays opaque.
						float body = Mathf.Lerp(1f, 0.06f, Mathf.Clamp01((r - 0.52f) / 0.14f));

						byte brightness = (byte)Mathf.RoundToInt(body * 255f);

						pixels[y * size + x] = new Color32(brightness, brightness, brightness,

							(byte)Mathf.RoundToInt(alpha * 255f));

					}

				}

				texture.SetPixels32(pixels);

				// Unlike the other generated sprites this one gets mipmaps.
				texture.Apply(true, true);

				dot = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);

				dot.hideFlags = HideFlags.HideAndDontSave;

				return dot;

			}

		}



		/// <summary>
		/// Shape sprites keyed by cut times ten.
		/// </summary>
		private static readonly Dictionary<int, Sprite> shapes = new Dictionary<int, Sprite>();



		/// <summary>
		/// One slot per glyph value below Glyph.Count.
		/// </summary>
		private static readonly Sprite[] glyphs = new Sprite[(int)Glyph.Count];



		/// <summary>

		/// The glyph's emblem, rendered once and kept as a white mask to be tinted.

		/// </summary>

		internal static Sprite GlyphSprite(Glyph glyph)

		{

			int index = (int)glyph;

			// An out-of-range glyph gets the plain white sprite instead of throwing.
			if (index < 0 || index >= glyphs.Length)

				return White;

			if (glyphs[index])

				return glyphs[index];

			// One value per pixel is read below, so the result must hold at least 64*64 entries;
			// each is clamped to 0..1.
			float[] alpha = GlyphArt.Render(glyph, 64);

			Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true)

			{

				hideFlags = HideFlags.HideAndDontSave,

				wrapMode = TextureWrapMode.Clamp,

				filterMode = FilterMode.Trilinear

			};

			Color32[] pixels = new Color32[64 * 64];

			for (int i = 0; i < pixels.Length; i++)

				pixels[i] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha[i]) * 255f));

			texture.SetPixels32(pixels);

			texture.Apply(true, true);

			Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64),

				new Vector2(0.5f, 0.5f), 100f);

			sprite.hideFlags = HideFlags.HideAndDontSave;

			glyphs[index] = sprite;

			return sprite;

		}



		/// <summary>
		/// Pixel centres are mapped to -1..1 on both axes, with fy=-1 at the bottom row; s is
		/// passed so shapes can scale their edge ramps to pixels, and the returned alpha is
		/// clamped.
		/// </summary>
		private static Sprite MakeSprite(int size, Func<float, float, int, float> alpha)

		{

			Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)

			{

				hideFlags = HideFlags.HideAndDontSave,

				wrapMode = TextureWrapMode.Clamp,

				filterMode = FilterMode.Bilinear

			};

			Color32[] pixels = new Color32[size * size];

			for (int y = 0; y < size; y++)

			{

				for (int x = 0; x < size; x++)

				{

					float fx = (x + 0.5f) / size * 2f - 1f;

					float fy = (y + 0.5f) / size * 2f - 1f;

					float a = Mathf.Clamp01(alpha(fx, fy, size));

					byte b = (byte)Mathf.RoundToInt(a * 255f);

					pixels[y * size + x] = new Color32(255, 255, 255, b);

				}

			}

			texture.SetPixels32(pixels);

			texture.Apply(false, true);

			Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);

			sprite.hideFlags = HideFlags.HideAndDontSave;

			return sprite;

		}



		// ----------------------------------------------------------------- canvas & widgets



		/// <summary>

		/// A screen-space overlay canvas scaled from a 1920x1080 reference, kept across scene loads.

		/// </summary>

		internal static Canvas CreateCanvas(string name, int sortingOrder)

		{

			GameObject go = new GameObject(name, typeof(RectTransform));

			// The canvas survives scene loads, so its owner must destroy it.
			UnityEngine.Object.DontDestroyOnLoad(go);

			Canvas canvas = go.AddComponent<Canvas>();

			canvas.renderMode = RenderMode.ScreenSpaceOverlay;

			canvas.sortingOrder = sortingOrder;

			CanvasScaler scaler = go.AddComponent<CanvasScaler>();

			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;

			scaler.referenceResolution = new Vector2(1920f, 1080f);

			scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

			// 0.5 blends width and height matching for aspect ratios other than 16:9.
			scaler.matchWidthOrHeight = 0.5f;

			return canvas;

		}



		internal static RectTransform NewRect(string name, Transform parent)

		{

			GameObject go = new GameObject(name, typeof(RectTransform));

			// Copies the parent's layer so cameras and raycasts that filter by layer treat the
			// child the same.
			if (parent)

				go.layer = parent.gameObject.layer;

			RectTransform rt = (RectTransform)go.transform;

			// false keeps local position and scale as given rather than preserving the world
			// transform.
			rt.SetParent(parent, false);

			return rt;

		}



		/// <summary>An image that takes no raycast unless asked, plain white when given no sprite.</summary>

		internal static Image NewImage(string name, Transform parent, Sprite sprite, Color color,

			bool raycast = false)

		{

			Image image = NewRect(name, parent).gameObject.AddComponent<Image>();

			image.sprite = sprite ? sprite : White;

			image.color = color;

			image.raycastTarget = raycast;

			return image;

		}



		/// <summary>

		/// An image drawn 9-sliced.

		/// </summary>

		internal static Image Sliced(string name, Transform parent, Sprite sprite, Color color)

		{

			Image image = NewImage(name, parent, sprite, color);

			image.type = Image.Type.Sliced;

			return image;

		}



		/// <summary>A native HG text with the game's font.</summary>

		internal static TextMeshProUGUI NewText(string name, Transform parent, string text, float size,

			Color color, TextAlignmentOptions alignment = TextAlignmentOptions.Left)

		{

			// The game's own text component; wrapping is off here, so callers that need it, like
			// the tooltip, turn it back on.
			HGTextMeshProUGUI tmp = NewRect(name, parent).gameObject.AddComponent<HGTextMeshProUGUI>();

			// With a language font override the component picks its own.

			if (!HGTextMeshProUGUI.defaultLanguageFont && Font)

				tmp.font = Font;

			tmp.text = text;

			tmp.fontSize = size;

			tmp.color = color;

			tmp.alignment = alignment;

			tmp.raycastTarget = false;

			tmp.enableWordWrapping = false;

			tmp.overflowMode = TextOverflowModes.Overflow;

			return tmp;

		}



		internal static void SetText(TMP_Text text, string value)

		{

			// Skips the assignment when the string is unchanged or the text is gone, so per-frame
			// updates do not mark the text for a rebuild.
			if (text && !string.Equals(text.text, value, StringComparison.Ordinal))

				text.text = value;

		}



		/// <summary>
		/// Offsets are measured inward from each edge: Stretch(rt, 2, 2, 2, 2) insets by two on
		/// every side, and negative values grow past the parent, as the tooltip outline does with
		/// -2.
		/// </summary>
		internal static void Stretch(RectTransform rt, float left = 0f, float bottom = 0f, float right = 0f,

			float top = 0f)

		{

			rt.anchorMin = Vector2.zero;

			rt.anchorMax = Vector2.one;

			rt.offsetMin = new Vector2(left, bottom);

			rt.offsetMax = new Vector2(-right, -top);

		}



		internal static void Place(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)

		{

			rt.anchorMin = rt.anchorMax = anchor;

			rt.pivot = pivot;

			rt.anchoredPosition = position;

			rt.sizeDelta = size;

		}



		/// <summary>Standard two-layer panel: an outline tinted with the border colour, a fill inset from it.</summary>

		internal static RectTransform NewPanel(string name, Transform parent, Color? fill = null,

			bool ticks = true)

		{

			RectTransform root = NewRect(name, parent);

			// The outline image sits on the panel root itself, and the fill is its first child.
			Image border = root.gameObject.AddComponent<Image>();

			StyleOutline(border, PanelCut);

			border.color = Border;

			border.raycastTarget = false;

			NewFill("Fill", root, fill ?? PanelColor, PanelCut);

			// Detail ticks at two corners.

			if (ticks)

			{

				Image tickTop = NewImage("TickTop", root, White, Accent);

				// The ticks sit on the two corners Shape cuts, starting 16 pixels along from each
				// corner, 34 long and 2 thick.
				Place(tickTop.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f),

					new Vector2(16f, 0f), new Vector2(34f, 2f));

				Image tickBottom = NewImage("TickBottom", root, White, Accent);

				Place(tickBottom.rectTransform, new Vector2(1f, 0f), new Vector2(1f, 0f),

					new Vector2(-16f, 0f), new Vector2(34f, 2f));

			}

			return root;

		}



		// ----------------------------------------------------------------- input



		internal static bool Contains(RectTransform rt, Vector2 screenPoint)

		{

			// Inactive rects never contain a point; for overlay canvases CameraFor returns null,
			// which the utility treats as screen space.
			return rt && rt.gameObject.activeInHierarchy &&

				RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, CameraFor(rt));

		}



		/// <summary>Registers a canvas whose children are hit-tested through <paramref name="camera"/>.</summary>

		internal static void UsePerspectiveCanvas(Canvas canvas, Camera camera)

		{

			// Only one canvas is kept; a later call replaces it, and a null canvas clears it.
			perspectiveCanvas = canvas ? canvas.transform : null;

			perspectiveCamera = camera;

		}



		/// <summary>The registered camera for children of the registered canvas, else none.</summary>

		internal static Camera CameraFor(Transform t)

		{

			// IsChildOf is also true for the canvas itself.
			return perspectiveCanvas && t && t.IsChildOf(perspectiveCanvas) ? perspectiveCamera : null;

		}



		private static Transform perspectiveCanvas;



		private static Camera perspectiveCamera;



		/// <summary>

		/// Short readable names for bindable keys: "None" shows as empty, digit keys drop their "Alpha" prefix.

		/// </summary>

		internal static string KeyText(KeyCode key)

		{

			switch (key)

			{

				case KeyCode.None:

					return "";

				case KeyCode.LeftBracket:

					return "[";

				case KeyCode.RightBracket:

					return "]";

				case KeyCode.PageUp:

					return "PgUp";

				case KeyCode.PageDown:

					return "PgDn";

				case KeyCode.LeftAlt:

					return "LAlt";

				case KeyCode.RightAlt:

					return "RAlt";

				case KeyCode.LeftShift:

					return "LShift";

				case KeyCode.LeftControl:

					return "LCtrl";

				case KeyCode.Backspace:

					return "Bksp";

				case KeyCode.Escape:

					return "Esc";

				default:

					string name = key.ToString();

					// Digit keys lose their prefix, so Alpha1 shows as "1"; other names are kept
					// whole.
					return name.StartsWith("Alpha") ? name.Substring(5) : name;

			}

		}



		/// <summary>

		/// An image drawing a texture as it is, without a sprite.

		/// </summary>

		internal static RawImage NewRawImage(string name, Transform parent, Texture texture, Color color)

		{

			RawImage image = NewRect(name, parent).gameObject.AddComponent<RawImage>();

			image.texture = texture;

			image.color = color;

			// Never a raycast target, so it cannot block clicks on widgets beneath.
			image.raycastTarget = false;

			return image;

		}

	}

}
