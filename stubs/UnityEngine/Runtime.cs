// Stand-in for Unity (UnityEngine): Time, Debug, Application, Screen, Input (no device), KeyCode, Cursor, LayerMask.
using System;
using System.IO;

namespace UnityEngine {
    public static partial class Time {
        internal static float s_Time, s_DeltaTime, s_UnscaledTime, s_UnscaledDeltaTime, s_RealtimeSinceStartup, s_FixedTime, s_FrameStartTime;
        internal static float s_FixedDeltaTime = 0.02f, s_TimeScale = 1f;
        internal static int s_FrameCount;
        internal static bool s_InFixedTimeStep;

        public static float time => s_InFixedTimeStep ? s_FixedTime : s_Time;
        public static float deltaTime => s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float realtimeSinceStartup => s_RealtimeSinceStartup;
        public static float fixedTime => s_FixedTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = value; }
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Math.Max(0f, value); }
        public static int frameCount => s_FrameCount;
    }

    public static partial class Debug {
        /// <summary>
        /// Every message goes to standard output with a level prefix and is flushed at once, while
        /// Unity writes it to its own log and console.
        /// </summary>
        internal static void Write(string level, object message) {
            string text = message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
            Console.Out.WriteLine(level == null ? text : level + text);
            Console.Out.Flush();
        }
        public static void Log(object message) { Write(null, message); }
        public static void LogWarning(object message) { Write("Warning: ", message); }
        public static void LogError(object message) { Write("Error: ", message); }
        public static void LogException(Exception exception) { Write("Exception: ", exception); }
        /// <summary>
        /// The context object is ignored here, while Unity links the log entry to it.
        /// </summary>
        public static void LogException(Exception exception, Object context) { Write("Exception: ", exception); }
    }

    public static partial class Application {
        // Batch mode: no window, so nothing has focus (the device-less mouse is not over the game).
        public static bool isFocused { get; set; } = false;
        public static event Action quitting;
        public static void Quit() { Quit(0); }
        /// <summary>
        /// This stub raises quitting only once and sets a flag, and it ignores the exit code. The
        /// process keeps running, while a Unity player closes.
        /// </summary>
        public static void Quit(int exitCode) {
            if (StandIn.Engine.QuitRequested) return;
            StandIn.Engine.QuitRequested = true;
            quitting?.Invoke();
        }
    }

    public static partial class Screen {
        /// <summary>
        /// These are fixed defaults that can be set here, while Unity's Screen.width and height are
        /// read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    // No device is attached: nothing is held, the mouse stays at the origin.
    public static partial class Input {
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool GetKey(KeyCode key) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static float GetAxisRaw(string name) => 0f;
    }

    public enum KeyCode {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260,
        Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289,
        F9 = 290, F10 = 291, F11 = 292, F12 = 293, F13 = 294, F14 = 295, F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }

    public partial struct LayerMask {
        private static readonly string[] names = new string[32];
        static LayerMask() {
            // Only the built-in layers are named here, while Unity also returns the names set in
            // the project settings.
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
        }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? names[layer] ?? "" : "";
    }
}
