using System.Collections.Generic;
using TorvoNex.Client;
using TorvoNex.UI;
using RoR2;
using UnityEngine;

namespace TorvoNex.Dev {
	/// <summary>Where the mode's pieces of interface are on screen, and moving the pointer or a click
	/// onto one of them.</summary>
	internal static class UiFind {
		const ConVarFlags HostOnly = ConVarFlags.None;

		/// <summary>Prints the position (the screen pixel at its centre), the size and the root canvas of a piece of
		/// the interface.</summary>
		[ConCommand(commandName = "hc_ui_where", flags = HostOnly,
			helpText = "hc_ui_where <name> [n]: prints where a piece of the mode's interface is on screen.")]
		static void CcWhere(ConCommandArgs args) {
			RectTransform rect = Find(args, out string what);
			Vector2 screen = ScreenCenter(rect);
			Debug.Log($"TorvoNex ui: {what} at ({screen.x:0},{screen.y:0}) size {rect.rect.width:0}x{rect.rect.height:0} canvas={rect.GetComponentInParent<Canvas>().rootCanvas.name}");
		}

		/// <summary>Moves the pointer onto a piece of the interface.</summary>
		[ConCommand(commandName = "hc_mouse_ui", flags = HostOnly,
			helpText = "hc_mouse_ui <name> [n] [shift]: moves the pointer onto a piece of the mode's interface.")]
		static void CcMouse(ConCommandArgs args) {
			Vector2 screen = ScreenCenter(Find(args, out string what));
			ClientInput.InjectMove(screen, HasArg(args, "shift"));
			Debug.Log($"TorvoNex: pointer on {what} at ({screen.x:0},{screen.y:0})");
		}

		/// <summary>Moves the pointer onto a piece of the interface and clicks there.</summary>
		[ConCommand(commandName = "hc_click_ui", flags = HostOnly,
			helpText = "hc_click_ui <name> [n] [rmb] [shift]: clicks a piece of the mode's interface (the left button unless rmb).")]
		static void CcClick(ConCommandArgs args) {
			Vector2 screen = ScreenCenter(Find(args, out string what));
			// Button 1 is the right button and 0 is the left.
			int button = HasArg(args, "rmb") ? 1 : 0;
			ClientInput.InjectClick(screen, button, HasArg(args, "shift"), false);
			Debug.Log($"TorvoNex: click {button} on {what} at ({screen.x:0},{screen.y:0})");
		}

		/// <summary>Whether the command line had a flag in any position after the name.</summary>
		static bool HasArg(ConCommandArgs args, string flag) {
			// Flags are matched anywhere after the name, including where n would go. They are
			// matched without regard to case.
			for (int i = 1; i < args.Count; i++) if (string.Equals(args.GetArgString(i), flag, System.StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>The screen pixel at the centre of a rectangle.</summary>
		static Vector2 ScreenCenter(RectTransform rt) {
			// rect.center is local to the rectangle, so it is taken to world space before being
			// projected to the screen.
			Vector3 world = rt.TransformPoint(rt.rect.center);
			return RectTransformUtility.WorldToScreenPoint(TorvoNex.UI.UiKit.CameraFor(rt), world);
		}

		/// <summary>Finds by name a piece of the mode's interface on screen (the shown ones, first is 1);
		/// give n for the ambiguous ones, or name the canvas as "top:", "hud:", "world:".</summary>
		static RectTransform Find(ConCommandArgs args, out string what) {
			ClientRoot client = ClientRoot.Instance;
			if (!client || client.Layers == null) throw new ConCommandException("Not in a TorvoNex run.");
			if (args.Count < 1) throw new ConCommandException("Give the name of a piece of the interface.");
			string name = args.GetArgString(0);
			Canvas only = null;
			int colon = name.IndexOf(':');
			// A colon at the very start is not a canvas prefix. Only the text before the first
			// colon names a canvas.
			if (colon > 0) {
				string which = name.Substring(0, colon).ToLowerInvariant();
				only = which == "top" ? client.Layers.Top : which == "hud" ? client.Layers.Hud : which == "world" ? client.Layers.World : null;
				if (!only) throw new ConCommandException("The canvas is top:, hud: or world:.");
				name = name.Substring(colon + 1);
			}
			// A second argument that is not a positive whole number leaves n at 1, so "hc_click_ui
			// Close rmb" clicks the first Close.
			int n = args.Count > 1 && int.TryParse(args.GetArgString(1), out int number) && number > 0 ? number : 1;
			// The label keeps the name as typed, with any canvas prefix.
			what = $"'{args.GetArgString(0)}' {n}";
			List<RectTransform> hits = new List<RectTransform>();
			// Hits are numbered across canvases in the order hud, top, world, and only active
			// objects count. With two hud hits and one top hit, n=3 is the top one.
			foreach (Canvas canvas in new Canvas[] { client.Layers.Hud, client.Layers.Top, client.Layers.World })
				if (canvas && (!only || canvas == only))
					foreach (RectTransform rt in canvas.GetComponentsInChildren<RectTransform>(false))
						if (rt.name == name) hits.Add(rt);
			if (hits.Count < n) throw new ConCommandException($"No shown piece {what} ({hits.Count} found).");
			return hits[n - 1];
		}
	}
}
