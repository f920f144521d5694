// Stand-in for part of the Unity engine (the frame loop, coroutines, Time, Input, KeyCode, Debug, Application, LayerMask),
// written for HeimToolz's tests; not Unity's code. EngineLoop, Input.SetKey/SetMouseButton/ReleaseAll are not Unity API.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    // Not Unity API: the host or a test drives the engine one frame at a time.
    public static class EngineLoop
    {
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        // Advances the clocks, runs pending Start then Update on every enabled behaviour of active scene objects, steps
        // coroutines once, and clears Input's per-frame flags.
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

            // Only Start and Update are sent each frame in this stub, with no FixedUpdate or
            // LateUpdate, unlike Unity's player loop.
            SendToStarted(components, "Update");
            StepCoroutines();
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

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine, Time.frameCount);
            s_coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (ReferenceEquals(c.m_owner, owner))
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

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal readonly int m_startFrame;
        internal bool m_done;
        private object m_wait;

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
                case Coroutine inner:
                    return !inner.m_done;
                default:
                    // Any other yielded value, including a YieldInstruction such as
                    // WaitForSeconds, resumes on the next frame in this stub, unlike Unity, which
                    // waits such instructions out.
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
                case Coroutine inner:
                    m_wait = inner;
                    break;
                case IEnumerator nested:
                    m_wait = m_owner.StartCoroutine(nested);
                    break;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            if (dt < 0f)
            {
                dt = 0f;
            }

            deltaTime = dt;
            // time and unscaledTime always advance by the same step because this stub has no
            // timeScale, while in Unity only time is scaled.
            time += deltaTime;
            unscaledTime += dt;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        // Not Unity API: press (held = true) or release a key; a press makes GetKeyDown true until the end of the next
        // EngineLoop.RunFrame.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && s_held.Add(key))
            {
                s_down.Add(key);
            }
            else if (!held)
            {
                s_held.Remove(key);
            }
        }

        // Not Unity API: mouse button n (0..6) is KeyCode.Mouse0 + n.
        public static void SetMouseButton(int button, bool held) => SetKey(MouseKey(button), held);

        // Not Unity API: releases every key and clears the per-frame flags.
        public static void ReleaseAll()
        {
            s_held.Clear();
            s_down.Clear();
        }

        internal static void EndFrame()
        {
            s_down.Clear();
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
        public static bool GetMouseButton(int button) => GetKey(MouseKey(button));
        public static bool GetMouseButtonDown(int button) => GetKeyDown(MouseKey(button));
    }

    public enum KeyCode
    {
        None = 0,
        S = 115,
        PageUp = 280,
        PageDown = 281,
        F6 = 287,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324
    }

    public enum LogType
    {
        Error = 0,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => LogException(exception, null);
        /// <summary>
        /// The context argument is ignored in this stub, whereas Unity uses it to highlight the
        /// object in the Editor console.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception?.GetType().FullName + ": " + exception?.Message, exception?.StackTrace);

        private static void Write(LogType type, object message, string stackTrace)
        {
            string text = message?.ToString() ?? "Null";
            string prefix = type == LogType.Log ? "[Unity] " : "[Unity] " + type + ": ";
            Console.Out.WriteLine(prefix + text + (string.IsNullOrEmpty(stackTrace) ? "" : Environment.NewLine + stackTrace));
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
    }

    public static class Application
    {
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
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];

        static LayerMask()
        {
            // Layer names come from this fixed table in the stub, while Unity reads them from the
            // project's layer settings.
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

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(s_names, layerName);
    }
}
