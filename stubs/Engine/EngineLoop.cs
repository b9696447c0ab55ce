// Stand-in for Unity's player loop, Time, Input, KeyCode, Screen and Debug (engine not available here).
// Host API: EngineLoop.Frame() runs one frame; EngineLoop.FrameSeconds (default 1/30 s) is the simulated frame time;
// Input.SetKey(key, held) / Input.Tap(key) / Input.mousePosition simulate the keyboard and mouse; Screen.width/height are settable.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public static float FrameSeconds { get; set; } = 1f / 30f;
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> s_pendingDestroy = new List<(Object, float)>();

        internal static void Register(MonoBehaviour b) => s_behaviours.Add(b);

        static bool Alive(MonoBehaviour b) => !b.m_destroyed && b.isActiveAndEnabled;
        static void EnsureStarted(MonoBehaviour b) { if (!b.m_started) { b.m_started = true; Messages.Send(b, "Start"); } }

        public static void Frame()
        {
            Canvas.DriveRootCanvases();
            var snapshot = s_behaviours.ToArray();
            foreach (var b in snapshot) if (Alive(b)) EnsureStarted(b);
            foreach (var b in snapshot) if (Alive(b)) { EnsureStarted(b); if (Alive(b)) Messages.Send(b, "Update"); }
            foreach (var c in s_coroutines.ToArray())
                if (!c.m_done && c.m_lastFrame != Time.frameCount && c.m_owner.gameObject.activeInHierarchy) c.Step();
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (var b in snapshot) if (Alive(b) && b.m_started) Messages.Send(b, "LateUpdate");
            for (bool any = true; any;)
            {
                any = false;
                foreach (var p in s_pendingDestroy.ToArray())
                    if (p.at <= Time.time) { s_pendingDestroy.Remove(p); p.obj.DestroyNow(); any = true; }
            }
            s_behaviours.RemoveAll(b => b.m_destroyed);
            Time.Advance(FrameSeconds);
            Input.EndFrame();
        }
    }

    public static class Time
    {
        static float s_delta = 1f / 30f;
        public static float deltaTime => s_delta * timeScale;
        public static float unscaledDeltaTime => s_delta;
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static double timeAsDouble => time;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            s_delta = seconds;
            time += seconds * timeScale; unscaledTime += seconds; realtimeSinceStartup += seconds; frameCount++;
        }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>(), s_tap = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;

        // Host: press (down during the next frame) or release a key.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held) { if (s_held.Add(key)) s_down.Add(key); }
            else if (s_held.Remove(key)) s_up.Add(key);
        }
        // Host: down for one frame, released automatically at the end of that frame.
        public static void Tap(KeyCode key) { SetKey(key, true); s_tap.Add(key); }
        internal static void EndFrame()
        {
            s_down.Clear(); s_up.Clear(); mouseScrollDelta = Vector2.zero;
            foreach (var k in s_tap) SetKey(k, false);
            s_tap.Clear();
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Host may replace the sink; default writes to the .NET console.
        public static Action<LogType, string> Sink = (t, m) => (t == LogType.Log ? System.Console.Out : System.Console.Error).WriteLine($"[Unity {t}] {m}");
        public static void Log(object message) => Sink(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Sink(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Sink(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => Sink(LogType.Exception, exception?.ToString());
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print, SysReq, Break, Menu,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
