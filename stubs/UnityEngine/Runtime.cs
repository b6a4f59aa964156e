// Stand-in for Unity (UnityEngine): time, keyboard input, the cursor, logging, the animator, key codes and the frame
// loop.
// It holds only what this project uses. GameLoop is not Unity's: it is the stand-in's host API, with which a host
// (the example, the tests) runs frames, holds keys and clicks GUILayout buttons.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static float s_time;
        internal static float s_deltaTime;
        internal static float s_fixedTime;
        internal static bool s_inFixedStep;

        /// <summary>Seconds since start; inside FixedUpdate, the time of the fixed step.</summary>
        public static float time => s_inFixedStep ? s_fixedTime : s_time;

        /// <summary>The last frame's length; inside FixedUpdate, fixedDeltaTime.</summary>
        public static float deltaTime => s_inFixedStep ? fixedDeltaTime : s_deltaTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);

        internal static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                if (s_held.Add(key)) s_down.Add(key);
            }
            else if (s_held.Remove(key))
            {
                s_up.Add(key);
            }
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }

        public static bool visible { get; set; } = true;
    }

    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);

        public static void LogWarning(object message) => Write("Warning", message);

        public static void LogError(object message) => Write("Error", message);

        public static void LogException(Exception exception) => Write("Exception", exception);

        private static void Write(string level, object message) =>
            System.Console.Error.WriteLine($"[Unity {level}] {message}");
    }

    /// <summary>Speed as data; nothing is animated.</summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }

    /// <summary>
    /// Not Unity: the stand-in's host API. A frame runs, on the live enabled MonoBehaviours of active GameObjects
    /// in creation order, Start once (before a component's first update), then FixedUpdate as many times as fixed
    /// steps fit into the time advanced, Update and LateUpdate; then the frame's key presses and releases expire.
    /// A key set held reads as pressed (GetKeyDown) from then until the end of the next frame, and a key released
    /// as released (GetKeyUp) likewise; GUILayout.Button returns true once for each queued click on its label.
    /// </summary>
    public static class GameLoop
    {
        private const float DefaultFrameTime = 0.02f;

        public static void RunFrame() => RunFrame(DefaultFrameTime);

        public static void RunFrame(float deltaTime)
        {
            if (deltaTime < 0f) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            Time.frameCount++;
            Time.s_deltaTime = deltaTime;
            Time.s_time += deltaTime;

            RunStarts();
            float step = Time.fixedDeltaTime;
            if (step > 0f)
            {
                while (Time.s_fixedTime + step <= Time.s_time + 1E-06f)
                {
                    Time.s_fixedTime += step;
                    Time.s_inFixedStep = true;
                    try
                    {
                        Broadcast("FixedUpdate");
                    }
                    finally
                    {
                        Time.s_inFixedStep = false;
                    }
                }
            }

            RunStarts();
            Broadcast("Update");
            Broadcast("LateUpdate");
            Input.EndFrame();
        }

        public static void RunFrames(int count) => RunFrames(count, DefaultFrameTime);

        public static void RunFrames(int count, float deltaTime)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }

        /// <summary>Holds (true) or releases (false) a key.</summary>
        public static void SetKey(KeyCode key, bool held) => Input.SetKey(key, held);

        /// <summary>Queues a click on the GUILayout button with this label.</summary>
        public static void ClickGuiButton(string label) => GUILayout.QueueClick(label);

        private static IEnumerable<MonoBehaviour> LiveBehaviours()
        {
            foreach (GameObject go in Scene.Snapshot())
            {
                if (go.m_destroyed || !go.activeInHierarchy) continue;
                foreach (Component component in go.ComponentsInternal.ToArray())
                {
                    if (component is MonoBehaviour behaviour && !behaviour.m_destroyed && behaviour.m_awoken &&
                        behaviour.enabled && !go.m_destroyed && go.activeInHierarchy)
                        yield return behaviour;
                }
            }
        }

        private static void RunStarts()
        {
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour.m_started) continue;
                behaviour.m_started = true;
                Lifecycle.Call(behaviour, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour behaviour in LiveBehaviours())
                if (behaviour.m_started) Lifecycle.Call(behaviour, message);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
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
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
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
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }
}
