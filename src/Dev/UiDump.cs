/*
 * Logs the layout and styling of the game's interface objects and assets. Each console command
 * loads its target with a blocking Addressables load, or finds it in the live scene, then builds
 * one text block in a StringBuilder and logs it once. A load exception is caught and written into
 * that text, so the command still logs. hc_dump_ui walks a transform tree recursively, one line
 * per object plus one line per component, and gathers the textures its images use into a set. With
 * "save", Save then renders each of those textures to a PNG file.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using TorvoNex.UI;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using static TorvoNex.UI.UiKit;

namespace TorvoNex.Dev {
	/// <summary>Console dumpers for the game's own interface: hc_dump_ui prints a hierarchy of objects from the
	/// game's assets or the live scene, hc_dump_skin the styles of a skin (colour, sprite, font, size, material),
	/// hc_dump_hbs the colours and sprites of a health bar style, hc_dump_styles the text style sheet and fonts;
	/// each logs the values, and hc_dump_ui with "save" writes the sprites' textures as PNG pictures under screenshots\ui.</summary>
	internal static class UiDump {
		/// <summary>
		/// Equal to None, so these commands are registered with no flag restriction.
		/// </summary>
		const ConVarFlags HostOnly = ConVarFlags.None;

		[ConCommand(commandName = "hc_dump_ui", flags = HostOnly,
			helpText = "hc_dump_ui <addressable prefab key | live:HUD | live:<object name>> [save] [depth]: prints a UI hierarchy with rects, images, texts; 'save' writes the sprites' textures to screenshots\\ui.")]
		static void CcDumpUi(ConCommandArgs args) {
			if (args.Count < 1) throw new ConCommandException("Usage: hc_dump_ui <key | live:HUD | live:<name>> [save] [depth]");
			string key = args.GetArgString(0);
			// "save" is only recognised as the exact second word. To give a depth without saving,
			// put any other word in that position.
			bool save = args.Count > 1 && args.GetArgString(1) == "save";
			// The default depth is 40. Walk still prints the node at maxDepth, so a depth of 0
			// prints the root and its components only.
			int depth = args.Count > 2 ? args.GetArgInt(2) : 40;

			StringBuilder sb = new StringBuilder("TorvoNex ui '" + key + "':\n");
			// A set, so a texture used by many images is saved only once.
			HashSet<Texture> textures = new HashSet<Texture>();
			if (key.StartsWith("live:")) {
				string what = key.Substring(5);
				if (what == "HUD") {
					// Every HUD instance is walked in turn into the same output.
					foreach (HUD hud in HUD.readOnlyInstanceList)
						if (hud) Walk(sb, hud.transform, 0, depth, textures);
				} else {
					// GameObject.Find only finds active objects, so an inactive root reports "no
					// live object".
					GameObject found = GameObject.Find(what);
					if (found) Walk(sb, found.transform, 0, depth, textures);
					else sb.AppendLine("  (no live object of that name)");
				}
			} else {
				GameObject prefab = null;
				// WaitForCompletion blocks until the load finishes. On an exception prefab stays
				// null, so "(not found)" follows the failure line.
				try { prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion(); }
				catch (System.Exception e) { sb.AppendLine("  load failed: " + e.Message); }
				if (prefab) Walk(sb, prefab.transform, 0, depth, textures);
				else sb.AppendLine("  (not found)");
			}
			if (save) Save(sb, textures);
			Debug.Log(sb.ToString());
		}

		[ConCommand(commandName = "hc_dump_skin", flags = HostOnly,
			helpText = "hc_dump_skin <addressable key of a UISkinData>: prints its panel, text and button styles.")]
		static void CcDumpSkin(ConCommandArgs args) {
			string key = args.GetArgString(0);
			StringBuilder sb = new StringBuilder("TorvoNex skin '" + key + "':\n");
			UISkinData skin = null;
			try { skin = Addressables.LoadAssetAsync<UISkinData>(key).WaitForCompletion(); }
			catch (System.Exception e) { sb.AppendLine("  load failed: " + e.Message); }
			if (skin) {
				Panel(sb, "mainPanel", skin.mainPanelStyle);
				Panel(sb, "headerPanel", skin.headerPanelStyle);
				Text(sb, "headerText", skin.headerTextStyle);
				Panel(sb, "detailPanel", skin.detailPanelStyle);
				Text(sb, "detailText", skin.detailTextStyle);
				Text(sb, "bodyText", skin.bodyTextStyle);
				UISkinData.ButtonStyle button = skin.buttonStyle;
				// The button's colour block is printed inline because it is a struct of several
				// colours rather than a panel or text style.
				sb.AppendLine($"  button sprite={Name(button.sprite)} material={Name(button.material)} normal={button.colors.normalColor} highlighted={button.colors.highlightedColor} pressed={button.colors.pressedColor} selected={button.colors.selectedColor} disabled={button.colors.disabledColor} mult={button.colors.colorMultiplier} fade={button.colors.fadeDuration} w={button.recommendedWidth} h={button.recommendedHeight}");
				Text(sb, "button.interactable", button.interactableTextStyle);
				Text(sb, "button.disabled", button.disabledTextStyle);
				Panel(sb, "scroll.background", skin.scrollRectStyle.backgroundPanelStyle);
			}
			Debug.Log(sb.ToString());
		}

		[ConCommand(commandName = "hc_dump_hbs", flags = HostOnly,
			helpText = "hc_dump_hbs <addressable key of a HealthBarStyle>: prints its bar colours and sprites.")]
		static void CcDumpHealthBarStyle(ConCommandArgs args) {
			string key = args.GetArgString(0);
			StringBuilder sb = new StringBuilder("TorvoNex health bar style '" + key + "':\n");
			HealthBarStyle style = null;
			try { style = Addressables.LoadAssetAsync<HealthBarStyle>(key).WaitForCompletion(); }
			catch (System.Exception e) { sb.AppendLine("  load failed: " + e.Message); }
			if (style) {
				sb.AppendLine($"  barPrefab={Name(style.barPrefab)} flashOnCritical={style.flashOnHealthCritical}");
				// Reflection picks every public instance field of type BarStyle, so all bar slots
				// are printed without naming each one. Field names are padded to 28 characters to
				// line up.
				foreach (FieldInfo field in typeof(HealthBarStyle).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
					if (field.FieldType != typeof(HealthBarStyle.BarStyle)) continue;
					HealthBarStyle.BarStyle bar = (HealthBarStyle.BarStyle)field.GetValue(style);
					sb.AppendLine($"  {field.Name,-28} on={bar.enabled} color={C(bar.baseColor)} sprite={Name(bar.sprite)} type={bar.imageType} size={bar.sizeDelta}");
				}
			}
			Debug.Log(sb.ToString());
		}

		[ConCommand(commandName = "hc_dump_styles", flags = HostOnly,
			helpText = "hc_dump_styles: prints the TextMeshPro style sheet the game's texts use (<style=cIsDamage> ...).")]
		static void CcDumpStyles(ConCommandArgs args) {
			StringBuilder sb = new StringBuilder("TorvoNex TMP styles:\n");
			TMP_StyleSheet sheet = TMP_Settings.defaultStyleSheet;
			if (!sheet) sb.AppendLine("  (no default style sheet)");
			else {
				// The style list is a non-public field read by reflection. If the field is absent
				// or is not a list, the styles are skipped, but the fonts below are still listed.
				List<TMP_Style> list = typeof(TMP_StyleSheet).GetField("m_StyleList", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(sheet) as List<TMP_Style>;
				if (list != null) foreach (TMP_Style style in list) sb.AppendLine($"  {style.name,-24} open='{style.styleOpeningDefinition}' close='{style.styleClosingDefinition}'");
			}
			sb.AppendLine("  fonts loaded: ");
			// FindObjectsOfTypeAll also returns loaded font assets that no scene object
			// references.
			foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>()) sb.AppendLine("    " + font.name + " material=" + Name(font.material));
			Debug.Log(sb.ToString());
		}

		static void Panel(StringBuilder sb, string what, UISkinData.PanelStyle p) {
			sb.AppendLine($"  {what}: sprite={Name(p.sprite)} border={(p.sprite ? p.sprite.border.ToString() : "-")} material={Name(p.material)} color={p.color}");
		}
		static void Text(StringBuilder sb, string what, UISkinData.TextStyle t) {
			sb.AppendLine($"  {what}: font={Name(t.font)} size={t.fontSize} align={t.alignment} color={t.color}");
		}
		/// <summary>
		/// Unity's object truthiness makes both null and destroyed objects print as "null".
		/// </summary>
		static string Name(Object o) { return o ? o.name : "null"; }

		static void Walk(StringBuilder sb, Transform t, int level, int maxDepth, HashSet<Texture> textures) {
			string indent = new string(' ', level * 2);
			RectTransform rect = t as RectTransform;
			sb.Append(indent + t.name + " [" + (t.gameObject.activeSelf ? "on" : "off") + "]");
			if (rect) sb.Append(" anchor=" + V(rect.anchorMin) + "-" + V(rect.anchorMax) + " pivot=" + V(rect.pivot) + " pos=" + V(rect.anchoredPosition) + " size=" + V(rect.sizeDelta));
			// Scale and rotation are only printed when they differ from the default, to keep lines
			// short.
			if (t.localScale != Vector3.one) sb.Append($" scale={t.localScale}");
			if (t.localEulerAngles != Vector3.zero) sb.Append($" rot={t.localEulerAngles}");
			sb.AppendLine();
			foreach (Component c in t.GetComponents<Component>()) {
				// Null entries, which come from components whose script is missing, are skipped
				// along with Transform and CanvasRenderer, which carry nothing worth printing
				// here.
				if (!c || c is Transform || c is CanvasRenderer) continue;
				sb.Append(indent + "  + " + c.GetType().Name);
				// Only the first matching type in this chain prints its details. Outline derives
				// from Shadow, so it is handled by the Shadow branch.
				if (c is Image img) {
					sb.Append($" sprite={Name(img.sprite)} type={img.type} color={C(img.color)} mat={Name(img.material)} ppu={img.pixelsPerUnitMultiplier:0.##} raycast={img.raycastTarget}");
					if (img.sprite) {
						sb.Append($" border={img.sprite.border} rect={img.sprite.rect.size}");
						// Only images that have a sprite add a texture for saving; a RawImage adds
						// its texture directly.
						textures.Add(img.sprite.texture);
					}
					if (img.type == Image.Type.Filled) sb.Append($" fill={img.fillMethod}/{img.fillAmount:0.##}");
				} else if (c is RawImage raw) {
					sb.Append($" tex={Name(raw.texture)} color={C(raw.color)} mat={Name(raw.material)} uv={raw.uvRect}");
					if (raw.texture) textures.Add(raw.texture);
				} else if (c is TMP_Text tmp) {
					sb.Append($" font={Name(tmp.font)} fontMat={Name(tmp.fontSharedMaterial)} size={tmp.fontSize:0.#} auto={tmp.enableAutoSizing}({tmp.fontSizeMin:0.#}-{tmp.fontSizeMax:0.#}) color={C(tmp.color)} align={tmp.alignment} style={tmp.fontStyle} spacing={tmp.characterSpacing:0.#} text='{Short(tmp.text)}'");
				} else if (c is HorizontalOrVerticalLayoutGroup hvlg) {
					sb.Append($" spacing={hvlg.spacing} padding=({hvlg.padding.left},{hvlg.padding.right},{hvlg.padding.top},{hvlg.padding.bottom}) align={hvlg.childAlignment} ctrl={hvlg.childControlWidth}/{hvlg.childControlHeight} expand={hvlg.childForceExpandWidth}/{hvlg.childForceExpandHeight}");
				} else if (c is GridLayoutGroup grid) {
					sb.Append(" cell=" + V(grid.cellSize) + " spacing=" + V(grid.spacing));
				} else if (c is LayoutElement le) {
					sb.Append($" min={le.minWidth}x{le.minHeight} pref={le.preferredWidth}x{le.preferredHeight} flex={le.flexibleWidth}x{le.flexibleHeight}");
				} else if (c is Selectable sel) {
					sb.Append($" transition={sel.transition} normal={C(sel.colors.normalColor)} hl={C(sel.colors.highlightedColor)} pressed={C(sel.colors.pressedColor)} disabled={C(sel.colors.disabledColor)} fade={sel.colors.fadeDuration}");
				} else if (c is CanvasGroup cg) {
					sb.Append($" alpha={cg.alpha}");
				} else if (c is Canvas cv) {
					sb.Append($" mode={cv.renderMode} order={cv.sortingOrder} pixelPerfect={cv.pixelPerfect} plane={cv.planeDistance:0.##}");
					if (cv.worldCamera) {
						Camera cam = cv.worldCamera;
						sb.Append($" camera={cam.name} ortho={cam.orthographic} fov={cam.fieldOfView:0.##} near={cam.nearClipPlane:0.##}" +
							$" far={cam.farClipPlane:0.##} depth={cam.depth} mask={cam.cullingMask:X} layer={cv.gameObject.layer}");
					}
				} else if (c is CanvasScaler cs) {
					sb.Append($" mode={cs.uiScaleMode} ref={V(cs.referenceResolution)} match={cs.matchWidthOrHeight}");
				} else if (c is Shadow sh) {
					sb.Append(" color=" + C(sh.effectColor) + " dist=" + V(sh.effectDistance));
				} else if (c is HealthBar hb) {
					BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
					// The styles are non-public fields read by reflection. A missing field yields
					// null, which prints as "null".
					object style = typeof(HealthBar).GetField("_style", flags)?.GetValue(hb);
					object allyStyle = typeof(HealthBar).GetField("_allyStyle", flags)?.GetValue(hb);
					sb.Append(" style=" + Name(style as Object) + " allyStyle=" + Name(allyStyle as Object));
				}
				sb.AppendLine();
			}
			// The return comes after the components so that the node at maxDepth is still printed;
			// only its children are cut off.
			if (level >= maxDepth) return;
			for (int i = 0; i < t.childCount; i++) Walk(sb, t.GetChild(i), level + 1, maxDepth, textures);
		}

		static string V(Vector2 v) { return $"({v.x:0.#},{v.y:0.#})"; }
		/// <summary>
		/// Hex RGBA with alpha, so opaque white prints as #FFFFFFFF.
		/// </summary>
		static string C(Color c) { return "#" + ColorUtility.ToHtmlStringRGBA(c); }
		/// <summary>
		/// Newlines are escaped to keep each component on one log line. Text longer than 60
		/// characters is cut, so a 100-character text shows its first 60 characters and then "...".
		/// </summary>
		static string Short(string s) { if (s == null) return ""; s = s.Replace("\n", "\\n"); return s.Length > 60 ? s.Substring(0, 60) + "..." : s; }

		/// <summary>Writes every dumped texture as a PNG under screenshots\ui.</summary>
		static void Save(StringBuilder sb, HashSet<Texture> textures) {
			string dir = Path.Combine(Plugin.PluginDirectory, "screenshots", "ui");
			Directory.CreateDirectory(dir);
			int saved = 0;
			foreach (Texture tex in textures) {
				if (!tex) continue;
				try {
					// The texture is blitted into a temporary render target so that its pixels can
					// be read back even if the texture itself is not CPU-readable.
					RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
					Graphics.Blit(tex, rt);
					RenderTexture previous = RenderTexture.active;
					// ReadPixels reads from the active render texture, so the target is made
					// active for the read and the previous one is restored afterwards.
					RenderTexture.active = rt;
					Texture2D copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
					copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
					copy.Apply();
					RenderTexture.active = previous;
					RenderTexture.ReleaseTemporary(rt);
					byte[] png = copy.EncodeToPNG();
					// The readable copy is only needed for encoding and is destroyed once the PNG
					// bytes exist.
					Object.Destroy(copy);
					// The file name comes from the texture name alone.
					File.WriteAllBytes(Path.Combine(dir, tex.name + ".png"), png);
					saved++;
				} catch (System.Exception e) { sb.AppendLine("  save " + tex.name + " failed: " + e.Message); }
			}
			// Counts successful writes only; the failures appear on their own lines above.
			sb.AppendLine($"  saved {saved} textures to {dir}");
		}
	}
}
