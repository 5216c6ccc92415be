using TorvoNex.Client;

using RoR2;

using System;

using TMPro;

using UnityEngine;

using UnityEngine.UI;



namespace TorvoNex.UI {

	/// <summary>

	/// The shared hover tooltip: a chamfered panel with an accent title strip above a dark body strip.

	/// One instance per HUD scope; it reads the <see cref="Tooltip"/> request its widgets set during their <c>Tick</c>

	/// phase, so it must tick after them. The panel only ever appears where and when a widget asks, so a screen

	/// that sets no request leaves it hidden.

	/// </summary>

	internal sealed class TooltipView

	{

		private const float Offset = 22f;

		

		/// <summary>

		/// The fade-in after the request first appears — a prompt, not an animation to wait on.

		/// </summary>

		private const float FadeIn = 0.08f;



		private readonly Canvas canvas;

		private readonly RectTransform root;

		private readonly CanvasGroup group;

		private readonly Image titleStrip;

		private readonly RectTransform bodyStrip;

		private readonly TextMeshProUGUI title;

		private readonly TextMeshProUGUI body;

		private string shownTitle;

		private string shownBody;

		private Color shownBar;

		private float height;

		private float shownSince;



		internal TooltipView(Transform parent)

		{

			// Null if the parent has no Canvas; Place then uses a scale of 1.
			canvas = parent.GetComponent<Canvas>();

			root = UiKit.NewRect("Tooltip", parent);

			// A bottom-left anchor puts anchoredPosition in canvas units from the bottom-left, the
			// same space Place converts the cursor into.
			root.anchorMin = root.anchorMax = Vector2.zero;

			root.sizeDelta = new Vector2(Theme.TooltipWidth, 80f);



			group = root.gameObject.AddComponent<CanvasGroup>();

			group.blocksRaycasts = false;

			titleStrip = UiKit.NewImage("TitleStrip", root, UiKit.White, Theme.TooltipTitle);

			titleStrip.rectTransform.anchorMin = new Vector2(0f, 1f);

			titleStrip.rectTransform.anchorMax = new Vector2(1f, 1f);

			titleStrip.rectTransform.pivot = new Vector2(0.5f, 1f);

			title = UiKit.NewText("Title", titleStrip.rectTransform, "", Theme.SizeTooltipTitle,

				Theme.Text, TextAlignmentOptions.CaplineLeft);

			UiKit.Stretch(title.rectTransform, Theme.TooltipPad, 0f, Theme.TooltipPad);

			title.enableWordWrapping = true;



			Image back = UiKit.NewImage("BodyStrip", root, UiKit.White, Theme.TooltipBody);

			bodyStrip = back.rectTransform;

			bodyStrip.anchorMin = Vector2.zero;

			bodyStrip.anchorMax = new Vector2(1f, 1f);

			body = UiKit.NewText("Body", bodyStrip, "", Theme.SizeBody, Theme.TextBody,

				TextAlignmentOptions.TopLeft);

			UiKit.Stretch(body.rectTransform, Theme.TooltipPad, Theme.TooltipPad, Theme.TooltipPad, Theme.TooltipPad);

			body.enableWordWrapping = true;

			UiKit.Stretch(UiKit.Sliced("Outline", root, HudArt.Outline, Theme.TooltipOutline).rectTransform,

				-2f, -2f, -2f, -2f);

			root.gameObject.SetActive(false);

		}



		internal void Destroy()

		{

			if (root)

				UnityEngine.Object.Destroy(root.gameObject);

		}



		internal void Tick()

		{

			if (!root)

				return;

			if (!Tooltip.Requested)

			{

				if (root.gameObject.activeSelf)

					root.gameObject.SetActive(false);

				return;

			}



			// The request dies with its source beneath it: a pool player moving on, a frame hidden mid-hover.

			// Nothing waits for the next Tick to clear it, so a screen that stops asking cannot leave a panel.

			Tooltip.Clear();

			if (!root.gameObject.activeSelf)

			{

				root.gameObject.SetActive(true);

				// The fade restarts only when the panel was hidden. Moving straight from one
				// widget to another keeps it fully shown.
				shownSince = Time.unscaledTime;

				group.alpha = 0f;

			}

			// Text is re-measured only when the title or body actually changes.
			if (!string.Equals(shownTitle, Tooltip.Title, StringComparison.Ordinal) ||

				!string.Equals(shownBody, Tooltip.Body, StringComparison.Ordinal))

			{

				shownTitle = Tooltip.Title;

				shownBody = Tooltip.Body;

				Layout();

			}

			if (shownBar != Tooltip.Bar)

			{

				shownBar = Tooltip.Bar;

				titleStrip.color = shownBar;

			}

			float alpha = Mathf.Clamp01((Time.unscaledTime - shownSince) / FadeIn);

			if (group.alpha != alpha)

				group.alpha = alpha;

			Place();

			// Runs on every Tick, so the panel stays drawn above siblings added after it.
			root.SetAsLastSibling();

		}



		private void Layout()

		{

			float innerWidth = 376f;

			title.text = shownTitle;

			body.text = shownBody;

			// The title strip is at least 32 tall, otherwise the text height plus 18: a 20-unit
			// title gives 38.
			float titleHeight = Mathf.Max(32f,

				title.GetPreferredValues(shownTitle, innerWidth, 0f).y + 24f -

				6f);

			bool any = !string.IsNullOrEmpty(shownBody);

			// An empty body takes no height and its strip is hidden, leaving only the title.
			float bodyHeight = any ? body.GetPreferredValues(shownBody, innerWidth, 0f).y + 24f : 0f;

			titleStrip.rectTransform.sizeDelta = new Vector2(0f, titleHeight);

			bodyStrip.gameObject.SetActive(any);

			bodyStrip.offsetMin = Vector2.zero;

			// The body fills the panel below the title strip.
			bodyStrip.offsetMax = new Vector2(0f, -titleHeight);

			height = titleHeight + bodyHeight;

			root.sizeDelta = new Vector2(Theme.TooltipWidth, height);

		}



		/// <summary>Beside the cursor, flipped to the other side near a screen edge, clamped fully on.</summary>

		private void Place()

		{

			// Flooring the scale at 0.01 avoids dividing by zero.
			float scale = canvas ? Mathf.Max(0.01f, canvas.scaleFactor) : 1f;

			Vector2 cursor = ClientInput.Mouse / scale;

			Vector2 screen = new Vector2(Screen.width, Screen.height) / scale;

			// The panel opens toward the roomier side: left of the cursor in the right half of the
			// screen, below it in the upper half.
			bool right = cursor.x > screen.x * 0.5f;

			bool up = cursor.y > screen.y * 0.5f;

			float x = right ? cursor.x - Offset - Theme.TooltipWidth : cursor.x + Offset;

			// The pivot is top-left, so y is the top edge; above the cursor, the top sits Offset
			// plus the full height higher.
			float y = up ? cursor.y - Offset : cursor.y + Offset + height;

			// The Max keeps the upper bound no lower than the lower one, so a screen narrower or
			// shorter than the panel pins it to the left or bottom margin.
			x = Mathf.Clamp(x, 4f, Mathf.Max(4f, screen.x - Theme.TooltipWidth - 4f));

			y = Mathf.Clamp(y, height + 4f, Mathf.Max(height + 4f, screen.y - 4f));

			root.pivot = new Vector2(0f, 1f);

			// Whole units, so sub-unit mouse motion causes no write.
			Vector2 next = new Vector2(Mathf.Round(x), Mathf.Round(y));

			if (root.anchoredPosition != next)

				root.anchoredPosition = next;

		}

	}

}
