// Stand-in for the Unity engine's time, input, screen, cursor and console. The host sets the
// frame's input; nothing here reads a real keyboard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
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
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        LeftShift = 304,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> PendingKeys = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> FrameKeys = new HashSet<KeyCode>();
        private static float _pendingScroll;

        public static Vector2 mouseScrollDelta { get; private set; }

        public static bool GetKeyDown(KeyCode key) => FrameKeys.Contains(key);

        /// <summary>
        /// Host side: the key goes down in the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key) => PendingKeys.Add(key);

        /// <summary>
        /// Host side: the mouse wheel turns by delta notches in the next frame only.
        /// </summary>
        public static void Scroll(float delta) => _pendingScroll += delta;

        internal static void BeginFrame()
        {
            FrameKeys.Clear();
            FrameKeys.UnionWith(PendingKeys);
            PendingKeys.Clear();
            mouseScrollDelta = new Vector2(0f, _pendingScroll);
            _pendingScroll = 0f;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    /// <summary>
    /// The engine's console: each message on its own line of standard output.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogWarning(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.WriteLine(message);
    }
}
