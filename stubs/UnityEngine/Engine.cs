// Stand-in for part of the Unity engine (the frame loop, coroutines, Time, Input, KeyCode, Debug, Application, LayerMask),
// written for HeimToolz's tests; not Unity's code. EngineLoop, Input.SetKey/SetMouseButton/ReleaseAll are not Unity API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    // Not Unity API: the host or a test drives the engine one frame at a time.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object target, float due)> s_delayedDestroys = new List<(Object, float)>();

        // Advances the clocks, runs pending Start then FixedUpdate, Update on every enabled behaviour of active scene
        // objects, steps coroutines once, runs LateUpdate, performs due delayed Destroys, and clears Input's per-frame flags.
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.Advance(deltaTime);
            List<Component> components = Object.LiveOfType<Component>();
            components.RemoveAll(c => c is Transform);
            foreach (Component c in components)
            {
                if (!c.m_started && Runnable(c))
                {
                    c.m_started = true;
                    Messages.Send(c, "Start");
                }
            }

            SendToStarted(components, "FixedUpdate");
            SendToStarted(components, "Update");
            StepCoroutines();
            SendToStarted(components, "LateUpdate");
            RunDelayedDestroys();
            Input.EndFrame();
        }

        public static void RunFrames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++)
            {
                RunFrame(deltaTime);
            }
        }

        private static bool Runnable(Component c) => !c.m_destroyed && c.m_awoken && c.IsEnabledForMessages && c.m_gameObject is not null && c.m_gameObject.IsLive;

        private static void SendToStarted(List<Component> components, string message)
        {
            foreach (Component c in components)
            {
                if (c.m_started && Runnable(c) && Messages.Has(c, message))
                {
                    Messages.Send(c, message);
                }
            }
        }

        internal static void ScheduleDestroy(Object target, float due) => s_delayedDestroys.Add((target, due));

        private static void RunDelayedDestroys()
        {
            var due = new List<Object>();
            for (int i = s_delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (s_delayedDestroys[i].due <= Time.time)
                {
                    due.Insert(0, s_delayedDestroys[i].target);
                    s_delayedDestroys.RemoveAt(i);
                }
            }

            foreach (Object target in due)
            {
                Object.DestroyNow(target);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine, Time.frameCount);
            s_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (ReferenceEquals(c.m_owner, owner) && (routine == null || ReferenceEquals(c.m_routine, routine)))
                {
                    c.Stop();
                }
            }
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done || c.m_startFrame == Time.frameCount)
                {
                    continue;
                }

                if (c.m_owner.m_destroyed || c.m_owner.m_gameObject is null || !c.m_owner.m_gameObject.IsLive)
                {
                    c.Stop();
                    continue;
                }

                c.Step();
            }

            s_coroutines.RemoveAll(c => c.m_done);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal readonly int m_startFrame;
        internal bool m_done;
        private object m_wait;
        private float m_resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, int startFrame)
        {
            m_owner = owner;
            m_routine = routine;
            m_startFrame = startFrame;
        }

        internal void Stop() => m_done = true;

        private bool Waiting()
        {
            switch (m_wait)
            {
                case WaitForSeconds _:
                    return Time.time < m_resumeAt;
                case CustomYieldInstruction custom:
                    return custom.keepWaiting;
                case Coroutine inner:
                    return !inner.m_done;
                default:
                    return false;
            }
        }

        internal void Step()
        {
            if (m_done || Waiting())
            {
                return;
            }

            m_wait = null;
            bool more;
            try
            {
                more = m_routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, m_owner);
                m_done = true;
                return;
            }

            if (!more || m_done)
            {
                m_done = true;
                return;
            }

            object current = m_routine.Current;
            switch (current)
            {
                case WaitForSeconds seconds:
                    m_wait = seconds;
                    m_resumeAt = Time.time + seconds.m_Seconds;
                    break;
                case CustomYieldInstruction custom:
                    m_wait = custom;
                    break;
                case Coroutine inner:
                    m_wait = inner;
                    break;
                case IEnumerator nested:
                    m_wait = m_owner.StartCoroutine(nested);
                    break;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_predicate = predicate;
        }

        public override bool keepWaiting => !m_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_predicate = predicate;
        }

        public override bool keepWaiting => m_predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_waitUntil = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_waitUntil < 0f)
                {
                    m_waitUntil = Time.realtimeSinceStartup + waitTime;
                }

                bool wait = Time.realtimeSinceStartup < m_waitUntil;
                if (!wait)
                {
                    m_waitUntil = -1f;
                }

                return wait;
            }
        }
    }

    public static class Time
    {
        private static float s_timeScale = 1f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => time;
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get => s_timeScale;
            set => s_timeScale = value < 0f ? 0f : value;
        }

        internal static void Advance(float dt)
        {
            if (dt < 0f)
            {
                dt = 0f;
            }

            unscaledDeltaTime = dt;
            deltaTime = dt * s_timeScale;
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();

        // Not Unity API: press (held = true) or release a key; a press makes GetKeyDown true until the end of the next
        // EngineLoop.RunFrame, a release makes GetKeyUp true likewise.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key))
            {
                s_down.Add(key);
            }
            else if (!held && s_held.Remove(key))
            {
                s_up.Add(key);
            }
        }

        // Not Unity API: mouse button 0..6 is KeyCode.Mouse0..Mouse6.
        public static void SetMouseButton(int button, bool held) => SetKey(MouseKey(button), held);

        // Not Unity API: releases every key and clears the per-frame flags.
        public static void ReleaseAll()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
        }

        private static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6)
            {
                throw new ArgumentException("Invalid mouse button index.");
            }

            return KeyCode.Mouse0 + button;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
        public static bool GetMouseButtonUp(int button) => GetKeyUp(MouseKey(button));
        public static bool anyKey => s_held.Count > 0;
        public static bool anyKeyDown => s_down.Count > 0;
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
        Quote = 39,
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
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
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
        F13 = 294,
        F14 = 295,
        F15 = 296,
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
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void Log(object message, Object context) => Write(LogType.Log, message, null);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, null);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Write(LogType.Error, message, null);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception?.GetType().FullName + ": " + exception?.Message, exception?.StackTrace);

        public static void Assert(bool condition)
        {
            if (!condition)
            {
                Write(LogType.Assert, "Assertion failed", null);
            }
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition)
            {
                Write(LogType.Assert, message, null);
            }
        }

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "[Unity] " : "[Unity] " + type + ": ";
            Console.Out.WriteLine(prefix + text + (string.IsNullOrEmpty(stackTrace) ? "" : Environment.NewLine + stackTrace));
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public static class Application
    {
        private static string s_persistentDataPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            try
            {
                logMessageReceived?.Invoke(condition, stackTrace, type);
            }
            catch (Exception)
            {
            }
        }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static string productName => "Valheim";
        public static string companyName => "IronGate";
        public static string version => "0.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    s_persistentDataPath = Path.Combine(Path.GetTempPath(), "heimtoolz-unity-" + Environment.ProcessId, "persistent");
                    Directory.CreateDirectory(s_persistentDataPath);
                }

                return s_persistentDataPath;
            }
        }

        public static string temporaryCachePath
        {
            get
            {
                string path = Path.Combine(Path.GetDirectoryName(persistentDataPath), "cache");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => AppContext.BaseDirectory;

        public static void Quit()
        {
        }
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        private int m_Mask;

        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[1] = "TransparentFX";
            s_names[2] = "Ignore Raycast";
            s_names[4] = "Water";
            s_names[5] = "UI";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames ?? new string[0])
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }
    }
}
