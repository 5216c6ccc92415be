using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace TorvoNex.Client {
  // One place that decides whether a key or a button belongs to the game or to a TorvoNex window.
  //
  // A window that read the mouse or the keyboard directly would have to know, at every call site, that a
  // pause screen, the console or the chat box is covering it. So every reader goes through the methods
  // below: `MouseDown/Up/Held`, `Key/KeyDown` and `Scroll` are the same calls with the block turned on
  // while a pause screen or the console is open (and, for keys, while chat is open), and a button handed
  // to `Swallow` stays silent until it is let go. `RawMouse*` and `RawKey*` are the unblocked answers.
  //
  // Synthetic delivery. InjectClick/InjectDrag/InjectMove/InjectTrack/InjectKey/InjectScroll queue scripted
  // events, one step per Refresh, so the whole pipeline runs without a human present. Off until something
  // is injected; `ScriptedOnly` ignores the real mouse and keyboard altogether.
  internal static class ClientInput {
    /// <summary>
    /// These flags change only in Refresh and read false until its first call.
    /// </summary>
    internal static bool KeyboardBlocked { get; private set; }
    internal static bool MouseBlocked    { get; private set; }
    // The position read at the last Refresh - set even while the mouse is blocked.
    internal static Vector2 Mouse        { get; private set; }
    // Whether `Mouse` lies inside the game window while the game has focus (always true while scripted).
    internal static bool PointerInWindow { get; private set; }

    // When set, only scripted readings count; the real devices read as nothing.
    internal static bool ScriptedOnly;

    // Hit tests for the TorvoNex windows drawn over the game; any one of them hitting sets PointerOverUi.
    static readonly List<System.Func<Vector2, bool>> UiHitTests = new List<System.Func<Vector2, bool>>();

    internal static void RegisterUiHitTest(System.Func<Vector2, bool> hitTest) {
      // Null and duplicate delegates are ignored, so each is called once per Refresh however often
      // it is registered.
      if (hitTest != null && !UiHitTests.Contains(hitTest)) UiHitTests.Add(hitTest);
    }

    internal static void UnregisterUiHitTest(System.Func<Vector2, bool> hitTest) {
      UiHitTests.Remove(hitTest);
    }

    /// <summary>
    /// buttonDown and buttonUp use -1 for "no button"; the default 0 would mean button 0, so every
    /// step built here spells out -1. A null mouse keeps the previous scripted position.
    /// </summary>
    struct Step {
      internal Vector2? mouse;
      internal int buttonDown;
      internal int buttonUp;
      internal KeyCode keyDown;
      internal KeyCode keyUp;
      internal bool ctrl;
      internal bool shift;
      internal bool alt;
      internal bool keepModifiers;
    }

    static readonly Queue<Step> Script = new Queue<Step>();
    static int fakeDown = -1;
    static int fakeUp = -1;

    static Vector2? fakeMouse;
    static bool fakeButton0;
    static bool fakeButton1;
    static bool fakeButton2;
    static KeyCode fakeKeyDown;
    static KeyCode fakeKeyHeld;
    static bool fakeCtrl;
    static bool fakeShift;
    static bool fakeAlt;
    static float fakeScroll;

    /// <summary>
    /// Only pointer steps set fakeMouse, so InjectKey alone never makes the mouse scripted. Once
    /// set, it stays set after the queue runs dry, until EndSynthetic.
    /// </summary>
    internal static bool Synthetic => fakeMouse != null;

    static void SetFakeButton(int button, bool value) {
      if (button == 0) fakeButton0 = value; else if (button == 1) fakeButton1 = value; else if (button == 2) fakeButton2 = value;
    }

    static void AdvanceScript() {
      // Edges and scroll last exactly one step, so they are cleared before the next step is
      // applied.
      fakeDown = fakeUp = -1;
      fakeKeyDown = KeyCode.None;
      fakeScroll = 0f;
      if (Script.Count == 0) return;
      var s = Script.Dequeue();
      if (s.mouse != null) fakeMouse = s.mouse;
      if (s.buttonDown >= 0) { fakeDown = s.buttonDown; SetFakeButton(s.buttonDown, true); }
      if (s.buttonUp >= 0) { fakeUp = s.buttonUp; SetFakeButton(s.buttonUp, false); }
      if (s.keyDown != KeyCode.None) { fakeKeyDown = s.keyDown; fakeKeyHeld = s.keyDown; }
      // Only one scripted key is held at a time. A new keyDown replaces it, and a keyUp for any
      // other key leaves it held.
      if (s.keyUp != KeyCode.None && fakeKeyHeld == s.keyUp) fakeKeyHeld = KeyCode.None;
      // Modifiers persist between steps unless a step says otherwise - a chord is usually one step, but a
      // script-driven shift-movement test should not lose shift between the press and each move.
      if (s.keepModifiers || s.ctrl || s.shift || s.alt) { fakeCtrl = s.ctrl; fakeShift = s.shift; fakeAlt = s.alt; }
      else fakeCtrl = fakeShift = fakeAlt = false;
    }

    // Press, then release a step later, in one call. Releases at the same spot, so no synthetic drag starts
    // by accident and the release lands where the pointer is.
    internal static void InjectClick(Vector2 at, int button = 0, bool shift = false, bool ctrl = false) {
      // Tracking only acts once the queue is empty, so it is cleared here; otherwise it would pull
      // the pointer away once the click's steps finish.
      track = null;
      // The pointer arrives first and gets a frame to settle, so hover reacts before the press does.
      Script.Enqueue(new Step { mouse = at, buttonDown = -1, buttonUp = -1 });
      Script.Enqueue(new Step { mouse = at, buttonDown = button, buttonUp = -1, shift = shift, ctrl = ctrl, keepModifiers = true });
      Script.Enqueue(new Step { mouse = at, buttonDown = -1, buttonUp = button, shift = shift, ctrl = ctrl, keepModifiers = true });
      Script.Enqueue(new Step { mouse = at, buttonDown = -1, buttonUp = -1 });
    }

    // Press at `from`, glide to `to` over `interFrames` steps, release at `to` (or keep holding when
    // release is false). The button stays down on every intermediate step.
    internal static void InjectDrag(Vector2 from, Vector2 to, int button = 0, bool shift = false, bool release = true) {
      track = null;
      Script.Enqueue(new Step { mouse = from, buttonDown = -1, buttonUp = -1 });
      Script.Enqueue(new Step { mouse = from, buttonDown = button, buttonUp = -1, shift = shift, keepModifiers = true });
      // A few intermediate frames are what makes this a drag and not a teleport to the drop point.
      const int interFrames = 4;
      // With from (0,0) and to (100,0), the steps land at x = 25, 50, 75 and 100. The last one
      // already sits on `to`, so the release does not move the pointer.
      for (int i = 1; i <= interFrames; i++)
        Script.Enqueue(new Step { mouse = Vector2.Lerp(from, to, (float)i / interFrames), buttonDown = -1, buttonUp = -1, shift = shift, keepModifiers = true });
      // Without a release, the button stays held until a later step releases it or EndSynthetic
      // runs.
      if (!release) return;
      Script.Enqueue(new Step { mouse = to, buttonDown = -1, buttonUp = button, shift = shift, keepModifiers = true });
      Script.Enqueue(new Step { mouse = to, buttonDown = -1, buttonUp = -1 });
    }

    // Just move the pointer - one step at that spot.
    internal static void InjectMove(Vector2 at, bool shift = false) {
      track = null;
      Script.Enqueue(new Step { mouse = at, buttonDown = -1, buttonUp = -1, shift = shift, keepModifiers = true });
    }

    static System.Func<Vector2?> track;
    // Move the pointer to `where()` now, and again on every Refresh once the queue has run dry. Any other
    // pointer injection or EndSynthetic ends the tracking; a null answer leaves the pointer where it is,
    // and an answer that throws ends the tracking too.
    internal static void InjectTrack(System.Func<Vector2?> where, bool shift = false) {
      // An exception from `where` here reaches the caller; only Refresh catches them. A null
      // answer queues the current Mouse.
      var p = where();
      Script.Enqueue(new Step { mouse = p ?? Mouse, buttonDown = -1, buttonUp = -1, shift = shift, keepModifiers = true });
      track = where;
    }

    internal static void InjectKey(KeyCode key, bool ctrl = false, bool shift = false, bool alt = false) {
      // Held for one step, released on the next.
      Script.Enqueue(new Step { keyDown = key, buttonDown = -1, buttonUp = -1, ctrl = ctrl, shift = shift, alt = alt, keepModifiers = true });
      Script.Enqueue(new Step { keyUp = key, buttonDown = -1, buttonUp = -1 });
    }

    /// <summary>
    /// Several injections before the next reading add up.
    /// </summary>
    internal static void InjectScroll(float amount) => fakeScroll += amount;

    // Stop scripting: drop the queue, the tracked target and every held button, key and modifier.
    internal static void EndSynthetic() {
      Script.Clear();
      track = null;
      // Clearing the pointer returns every raw mouse reading to the real device, unless
      // ScriptedOnly is set.
      fakeMouse = null;
      fakeButton0 = fakeButton1 = fakeButton2 = false;
      fakeKeyHeld = KeyCode.None;
      fakeCtrl = fakeShift = fakeAlt = false;
    }

    internal static void Refresh() {
      // One queued step per call; held buttons and keys persist until a step releases them.
      AdvanceScript();
      // With the queue empty, a tracked target moves the scripted pointer.
      if (track != null && Script.Count == 0 && fakeMouse != null) { try { var p = track(); if (p != null) fakeMouse = p; } catch (System.Exception) { track = null; } }
      // The swallow returns once the mouse is free again, so one wake-up click cannot
      // leave the screens below it permanently deaf.
      if (swallowed >= 0 && !RawMouseHeld(swallowed) && !RawMouseUp(swallowed)) swallowed = -1;
      // With ScriptedOnly and no scripted pointer, the pointer reads as Nowhere, so it is outside
      // the window and every hit test misses.
      Mouse = fakeMouse ?? (ScriptedOnly ? Nowhere : (Vector2)Input.mousePosition);
      // Pixel coordinates start at 0, so a 1920-wide screen accepts x from 0 to 1919.
      PointerInWindow = fakeMouse != null || (!ScriptedOnly && Application.isFocused && Mouse.x >= 0f && Mouse.y >= 0f && Mouse.x <= Screen.width - 1 && Mouse.y <= Screen.height - 1);
      var paused = PauseManager.isPaused || ConsoleWindow.instance != null;
      var user = LocalUserManager.GetFirstLocalUser();
      // The first local user's pause screen blocks input as well.
      if (user != null && user.pauseScreenController != null) paused = true;
      MouseBlocked = paused;
      // Chat blocks only the keyboard, so clicks still reach windows while chat is open.
      KeyboardBlocked = paused || Util.IsChatWindowOpen();
      // Whether any registered TorvoNex window lies under the pointer.
      var over = false;
      for (var i = 0; i < UiHitTests.Count && !over; i++) {
        // A hit test that throws counts as a miss, and the loop moves on to the next one. The loop
        // stops at the first hit.
        try { over = UiHitTests[i](Mouse); } catch (System.Exception) { over = false; }
      }
      PointerOverUi = over;
    }

    // The pointer is over a TorvoNex window, as reported by the registered hit tests.
    internal static bool PointerOverUi { get; private set; }

    // ---- mouse ----

    internal static bool MouseDown(int button) => !MouseBlocked && button != swallowed && RawMouseDown(button);
    internal static bool MouseUp(int button) => !MouseBlocked && button != swallowed && RawMouseUp(button);
    internal static bool MouseHeld(int button) => !MouseBlocked && button != swallowed && RawMouseHeld(button);

    /// <summary>
    /// -1 means nothing is swallowed. Only one button can be swallowed at a time; a later Swallow
    /// replaces it. Refresh clears it only after a frame where the button is neither held nor
    /// released, so the release frame stays silent too.
    /// </summary>
    static int swallowed = -1;

    // What the buttons read with the block off; while the pointer is scripted, the script's readings
    // replace the real ones.
    static bool RawMouseDown(int button) => fakeMouse != null ? fakeDown == button : !ScriptedOnly && Input.GetMouseButtonDown(button);
    static bool RawMouseUp(int button) => fakeMouse != null ? fakeUp == button : !ScriptedOnly && Input.GetMouseButtonUp(button);
    static bool RawMouseHeld(int button) => fakeMouse != null ? (button == 1 ? fakeButton1 : button == 0 ? fakeButton0 : fakeButton2) : !ScriptedOnly && Input.GetMouseButton(button);

    // Stop delivering this button's readings - down, up and held - until the mouse is free again.
    internal static void Swallow(int button) => swallowed = button;

    // ---- keyboard ----

    internal static bool Key(KeyCode key) => !KeyboardBlocked && RawKey(key);
    internal static bool KeyDown(KeyCode key) => !KeyboardBlocked && RawKeyDown(key);
    /// <summary>
    /// The modifiers ignore KeyboardBlocked; callers that need the block must check it themselves.
    /// </summary>
    internal static bool Ctrl => fakeCtrl || (!ScriptedOnly && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)));
    internal static bool Shift => fakeShift || (!ScriptedOnly && (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)));
    internal static bool Alt => fakeAlt || (!ScriptedOnly && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)));

    // ---- scroll ----

    // The wheel, zeroed while the mouse is blocked - a scroll bar scrolling its list while a pause screen
    // sits over it is the same bug as a click going through one.
    internal static float Scroll => MouseBlocked ? 0f : fakeMouse != null || ScriptedOnly ? fakeScroll : Input.mouseScrollDelta.y;

    static readonly Vector2 Nowhere = new Vector2(-10000f, -10000f);

    // ---- raw ----

    // Raw key readings with the block off.
    internal static bool RawKey(KeyCode key) => (fakeKeyHeld == key && key != KeyCode.None) || (!ScriptedOnly && Input.GetKey(key));
    /// <summary>
    /// Scripted and real keys are combined here, unless ScriptedOnly is set. The mouse works
    /// differently: a scripted pointer replaces the real buttons outright.
    /// </summary>
    internal static bool RawKeyDown(KeyCode key) => (fakeKeyDown == key && key != KeyCode.None) || (!ScriptedOnly && Input.GetKeyDown(key));

    // A key press the script supplied for exactly this step.
    internal static bool InjectedKeyDown(KeyCode key) => key != KeyCode.None && fakeKeyDown == key;
  }
}
