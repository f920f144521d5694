// Stand-in for part of the Unity engine (UnityEngine.Events, UnityEngine.UI, UnityEngine.SceneManagement),
// written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        // Listeners added at run time; Unity's serialized (persistent) listeners are not modelled.
        [NonSerialized]
        internal List<Delegate> m_calls = new List<Delegate>();

        internal void Add(Delegate call)
        {
            if (call != null)
            {
                m_calls.Add(call);
            }
        }

        public void RemoveAllListeners() => m_calls.Clear();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            foreach (Delegate call in m_calls.ToArray())
            {
                ((UnityAction)call)();
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        internal ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick => m_OnClick;
    }

    public class LayoutElement : MonoBehaviour
    {
        internal bool m_IgnoreLayout;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public bool IsValid() => m_Handle != 0;
    }

    // The active scene (handle 1) and the scene of objects kept with DontDestroyOnLoad (handle 2); prefabs are in no
    // scene (default, not valid). Scenes are never loaded or unloaded.
    public static class SceneManager
    {
        private static Scene s_active = new Scene(1);

        internal static Scene DontDestroyOnLoadScene { get; } = new Scene(2);

        public static Scene GetActiveScene() => s_active;
    }
}
