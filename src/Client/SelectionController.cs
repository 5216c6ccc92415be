using System.Collections.Generic;
using TorvoNex.Army;
using TorvoNex.UI;
using RoR2;
using UnityEngine;

namespace TorvoNex.Client
{
    /// <summary>
    /// Mouse-driven selection layer:
    ///   left click hero          select one hero
    ///   left drag                rubber-band select
    ///   shift + click / drag     add to selection
    ///   double click hero        select every hero of that body type on the field
    ///   Ctrl + select-all key    select all living heroes
    ///   cycle key (Shift back)   select the next living hero on its own
    ///   Ctrl + 1..0              assign the selection to control group
    ///   Shift + 1..0             add the selection to a control group
    ///   1..0                     recall (and centre on) a control group
    /// A left press is left alone while a pending order wants the left click.
    /// </summary>
    internal sealed class SelectionController
    {
        /// <summary>
        /// Compared squared against the press point: 6 gives 36, so a move of (4,5), 41, starts a
        /// drag and (3,4), 25, does not.
        /// </summary>
        private const float DragThreshold = 6f;
        /// <summary>
        /// Seconds of unscaled time between two clicks on the same hero.
        /// </summary>
        private const float DoubleClickTime = 0.32f;

        private readonly Selection selection;
        private readonly WorldOverlay overlay;

        private bool pressed;
        private bool dragging;
        private Vector2 pressPoint;
        private Hero lastClickHero;
        private float lastClickTime = -10f;

        /// <summary>
        /// Reused for every pick; Selection.Set and Add copy its heroes out, so clearing it later
        /// leaves the selection unchanged.
        /// </summary>
        private readonly List<Hero> scratch = new List<Hero>(32);

        internal SelectionController(Selection selection, WorldOverlay overlay)
        {
            this.selection = selection;
            this.overlay = overlay;
        }

        internal bool IsDragging => dragging;

        internal void Tick(IReadOnlyList<Hero> heroes, RtsCamera camera, bool inputAllowed)
        {
            Vector2 mouse = ClientInput.Mouse;
            bool overUi = ClientInput.PointerOverUi;

            // Hover is cleared every tick, so it never lingers while input is blocked, the pointer
            // is over UI or a drag is running.
            overlay.HoveredHero = null;
            overlay.HoveredEnemy = null;
            if (inputAllowed && !overUi && ClientInput.PointerInWindow && !dragging)
            {
                overlay.HoveredHero = WorldPicker.PickHero(mouse, heroes);

                // Enemies are hovered too, so a target under the cursor is visible.
                if (overlay.HoveredHero == null)
                    overlay.HoveredEnemy = WorldPicker.PickEnemy(mouse);
            }

            if (inputAllowed) HandleMouse(heroes, mouse, overUi);
            else CancelDrag();

            if (inputAllowed && !ClientInput.KeyboardBlocked) HandleKeys(heroes, camera);
        }

        private void HandleMouse(IReadOnlyList<Hero> heroes, Vector2 mouse, bool overUi)
        {
            // Press. While an order is waiting for a left click the press belongs
            // to that order, not to selection.
            if (ClientInput.MouseDown(0) && !overUi && ClientInput.PointerInWindow
                && !OrderState.WantsLeftClick)
            {
                pressed = true;
                dragging = false;
                pressPoint = mouse;
            }

            if (pressed && ClientInput.MouseHeld(0))
            {
                // Once dragging it stays a drag until release, even if the cursor comes back
                // within the threshold.
                if (!dragging && (mouse - pressPoint).sqrMagnitude > DragThreshold * DragThreshold)
                    dragging = true;

                if (dragging)
                    overlay.DragRect = MakeRect(pressPoint, mouse);
            }

            if (pressed && ClientInput.MouseUp(0))
            {
                if (dragging) FinishBox(heroes, MakeRect(pressPoint, mouse));
                else FinishClick(heroes, mouse);
                CancelDrag();
            }

            // Focus might leave the window mid-press; never leave a stuck press.
            if (pressed && !ClientInput.MouseHeld(0) && !ClientInput.MouseUp(0))
                CancelDrag();
        }

        private void CancelDrag()
        {
            pressed = false;
            dragging = false;
            overlay.DragRect = null;
        }

        private static Rect MakeRect(Vector2 a, Vector2 b)
        {
            // Orders the corners so dragging up or left still gives a positive size: (100,50) to
            // (40,80) becomes x 40 to 100, y 50 to 80.
            return Rect.MinMaxRect(
                Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y),
                Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        private void FinishBox(IReadOnlyList<Hero> heroes, Rect rect)
        {
            scratch.Clear();
            WorldPicker.HeroesInRect(rect, heroes, scratch);
            if (ClientInput.Shift) selection.Add(scratch);
            else selection.Set(scratch);
        }

        private void FinishClick(IReadOnlyList<Hero> heroes, Vector2 mouse)
        {
            Hero hit = WorldPicker.PickHero(mouse, heroes);
            float now = Time.unscaledTime;

            if (hit == null)
            {
                if (!ClientInput.Shift) selection.Clear();
                // Forgets the last hero so the next hero click cannot pair with one from before
                // this miss.
                lastClickHero = null;
                return;
            }

            bool doubleClick = hit == lastClickHero && now - lastClickTime < DoubleClickTime;
            lastClickHero = hit;
            // The time is stored even on a double click, so a third quick click counts as another
            // double click.
            lastClickTime = now;

            if (doubleClick)
            {
                scratch.Clear();
                for (int i = 0; i < heroes.Count; i++)
                {
                    // Only living heroes match; the clicked hero is itself left out if it is dead.
                    if (heroes[i].IsAlive && heroes[i].BodyIndex == hit.BodyIndex)
                        scratch.Add(heroes[i]);
                }
                if (ClientInput.Shift) selection.Add(scratch);
                else selection.Set(scratch);
                return;
            }

            if (ClientInput.Shift) selection.Toggle(hit);
            else selection.SetSingle(hit);
        }

        private void HandleKeys(IReadOnlyList<Hero> heroes, RtsCamera camera)
        {
            if (ClientInput.Ctrl && ClientInput.RawKeyDown(Settings.KeySelectAll.Value))
            {
                scratch.Clear();
                for (int i = 0; i < heroes.Count; i++)
                    if (heroes[i].IsAlive) scratch.Add(heroes[i]);
                selection.Set(scratch);
            }

            if (ClientInput.RawKeyDown(Settings.KeyCycleSelection.Value))
                CycleSelection(heroes, ClientInput.Shift ? -1 : 1);

            for (int i = 0; i < GroupKeys.Length; i++)
            {
                if (!ClientInput.RawKeyDown(GroupKeys[i])) continue;

                // Ctrl is tested before Shift, so Ctrl+Shift with a group key assigns rather than
                // adds.
                if (ClientInput.Ctrl)
                {
                    selection.AssignGroup(i);
                }
                else if (ClientInput.Shift)
                {
                    selection.AddToGroup(i);
                }
                else if (selection.RecallGroup(i, Time.unscaledTime) && camera)
                {
                    Vector3? center = selection.Center();
                    if (center.HasValue) camera.FocusOn(center.Value, false);
                }
            }
        }

        /// <summary>Select the next (or previous) living hero on its own.</summary>
        private void CycleSelection(IReadOnlyList<Hero> heroes, int direction)
        {
            scratch.Clear();
            for (int i = 0; i < heroes.Count; i++)
                if (heroes[i].IsAlive) scratch.Add(heroes[i]);
            if (scratch.Count == 0) return;

            int index = -1;
            if (selection.Count > 0) index = scratch.IndexOf(selection.Heroes[0]);
            // With 4 living heroes and none current, forward gives (-1+1+4)%4 = 0 and backward
            // (0-1+4)%4 = 3; adding Count keeps the left side of % from going negative.
            if (index < 0 && direction < 0) index = 0;   // none current: backward starts at the last
            index = (index + direction + scratch.Count) % scratch.Count;
            selection.SetSingle(scratch[index]);
        }

        /// <summary>
        /// Index i here is group i, so Alpha0 is group 9.
        /// </summary>
        internal static readonly KeyCode[] GroupKeys =
        {
            KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
            KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9, KeyCode.Alpha0
        };
    }
}
