// Stand-in for the Unity engine (UnityEngine): simulated time, queued keyboard/mouse input, screen and cursor.
using System.Collections.Generic;

namespace UnityEngine
{
    // Advanced by EngineLoop.RunFrame, never by the wall clock.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            time = deltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
        }

        internal static void Advance(float seconds)
        {
            frameCount++;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            realtimeSinceStartup += seconds;
        }
    }

    /// <summary>
    /// Only a subset of Unity's key codes; joystick keys and many others are absent.
    /// </summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Equals = 61,
        LeftBracket = 91,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        CapsLock = 301,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // Keys and mouse buttons (KeyCode.Mouse0..Mouse6) change only at frame start, from the host's queue.
    public static class Input
    {
        private struct Action
        {
            public KeyCode Key;          // None: a mouse move
            public bool Down;
            public bool AutoRelease;
            public Vector3 Mouse;
        }

        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly List<KeyCode> s_releaseNext = new List<KeyCode>();
        private static readonly List<Action> s_queue = new List<Action>();

        /// <summary>
        /// Changes only by queued moves; Unity tracks the real pointer every frame, and also offers
        /// axes, typed text and touches, all absent here.
        /// </summary>
        public static Vector3 mousePosition { get; private set; }

        public static bool anyKey => s_held.Count > 0;

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        // The host may queue from another thread.
        internal static void Queue(KeyCode key, bool down, bool autoRelease, Vector3 mouse = default)
        {
            lock (s_queue)
            {
                s_queue.Add(new Action { Key = key, Down = down, AutoRelease = autoRelease, Mouse = mouse });
            }
        }

        internal static void Reset()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_releaseNext.Clear();
            lock (s_queue)
            {
                s_queue.Clear();
            }
            mousePosition = Vector3.zero;
        }

        // Auto-releases from last frame first, then queued actions in order; an action on a key
        // (or the mouse position) already changed this frame waits, with all after it, for the next frame.
        internal static void BeginFrame()
        {
            s_down.Clear();
            s_up.Clear();
            var touched = new HashSet<KeyCode>();
            foreach (KeyCode key in s_releaseNext)
            {
                Release(key);
                touched.Add(key);
            }
            s_releaseNext.Clear();
            while (true)
            {
                Action a;
                lock (s_queue)
                {
                    if (s_queue.Count == 0 || touched.Contains(s_queue[0].Key))
                    {
                        break;
                    }
                    a = s_queue[0];
                    s_queue.RemoveAt(0);
                }
                touched.Add(a.Key);
                if (a.Key == KeyCode.None)
                {
                    mousePosition = a.Mouse;
                }
                else if (!a.Down)
                {
                    Release(a.Key);
                }
                else
                {
                    if (s_held.Add(a.Key))
                    {
                        s_down.Add(a.Key);
                    }
                    if (a.AutoRelease)
                    {
                        s_releaseNext.Add(a.Key);
                    }
                }
            }
        }

        private static void Release(KeyCode key)
        {
            if (s_held.Remove(key))
            {
                s_up.Add(key);
            }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the actual screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined,
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored; nothing here locks or hides a pointer, unlike Unity, which applies both to
        /// the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;

        internal static void Reset()
        {
            lockState = CursorLockMode.None;
            visible = true;
        }
    }
}
