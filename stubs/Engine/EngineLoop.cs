// Stand-in for Unity's player loop, Time, Input, KeyCode, Screen and Debug (engine not available here).
// Host API: EngineLoop.Frame() runs one frame of 1/30 s;
// Input.SetKey(key, held) / Input.Tap(key) / Input.mouseScrollDelta simulate the keyboard and mouse.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        const float FrameSeconds = 1f / 30f;
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_pendingDestroy = new List<Object>();

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);

        static bool Alive(MonoBehaviour b) => !b.m_destroyed && b.isActiveAndEnabled;

        public static void Frame()
        {
            Canvas.DriveRootCanvases();
            var snapshot = s_behaviours.ToArray();
            foreach (var b in snapshot) if (Alive(b)) Messages.Send(b, "Update");
            foreach (var c in s_coroutines.ToArray())
                if (!c.m_done && c.m_lastFrame != Time.frameCount && c.m_owner.gameObject.activeInHierarchy) c.Step();
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (var b in snapshot) if (Alive(b)) Messages.Send(b, "LateUpdate");
            while (s_pendingDestroy.Count > 0)
            {
                var pending = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var o in pending) o.DestroyNow();
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
            Time.Advance(FrameSeconds);
            Input.EndFrame();
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; } = 1f / 30f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        /// <summary>
        /// All four clocks move by the same fixed step here, with no timeScale, while Unity scales
        /// time and reads realtimeSinceStartup from the wall clock.
        /// </summary>
        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds; unscaledTime += seconds; realtimeSinceStartup += seconds; frameCount++;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_tap = new HashSet<KeyCode>();
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        // Host: press (down during the next frame) or release a key.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) { if (s_held.Add(key)) s_down.Add(key); }
            else s_held.Remove(key);
        }
        // Host: down for one frame, released automatically at the end of that frame.
        public static void Tap(KeyCode key) { SetKey(key, true); s_tap.Add(key); }
        internal static void EndFrame()
        {
            s_down.Clear(); mouseScrollDelta = Vector2.zero;
            foreach (var k in s_tap) SetKey(k, false);
            s_tap.Clear();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 in this stub, while Unity reports the current
        /// resolution.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    // Writes to the .NET console's error stream.
    public static class Debug
    {
        public static void LogError(object message) => System.Console.Error.WriteLine($"[Unity Error] {message}");
        public static void LogException(Exception exception) => System.Console.Error.WriteLine($"[Unity Exception] {exception}");
    }

    /// <summary>
    /// Holds only some of Unity's KeyCode members, so parsing a name outside them, such as F13,
    /// throws here.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2,
    }
}
