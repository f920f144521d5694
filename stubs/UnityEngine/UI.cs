// Stand-in for part of the Unity engine (UnityEngine.Events, UnityEngine.UI, UnityEngine.SceneManagement,
// UnityEngine.Rendering), written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        [NonSerialized]
        internal List<Delegate> m_calls = new List<Delegate>();

        internal void Add(Delegate call)
        {
            if (call != null)
            {
                m_calls.Add(call);
            }
        }

        internal void Remove(Delegate call)
        {
            int index = m_calls.LastIndexOf(call);
            if (index >= 0)
            {
                m_calls.RemoveAt(index);
            }
        }

        public void RemoveAllListeners() => m_calls.Clear();

        // Listeners added at run time; Unity's serialized (persistent) listeners are not modelled.
        public int GetPersistentEventCount() => 0;
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void RemoveListener(UnityAction call) => Remove(call);

        public void Invoke()
        {
            foreach (Delegate call in m_calls.ToArray())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in m_calls.ToArray())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : MonoBehaviour
    {
        internal Color m_Color = Color.white;
        internal bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        internal Sprite m_Sprite;
        internal float m_FillAmount = 1f;
        internal bool m_PreserveAspect;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }
    }

    public class Text : Graphic
    {
        internal string m_Text = "";
        internal int m_FontSize = 14;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public int fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }
    }

    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        internal ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        internal bool m_Interactable = true;

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        internal bool m_IgnoreLayout;
        internal float m_MinWidth = -1f;
        internal float m_MinHeight = -1f;
        internal float m_PreferredWidth = -1f;
        internal float m_PreferredHeight = -1f;
        internal float m_FlexibleWidth = -1f;
        internal float m_FlexibleHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
    }
}

namespace UnityEngine.SceneManagement
{
    using UnityEngine.Events;

    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        private readonly string m_Name;

        internal Scene(int handle, string name)
        {
            m_Handle = handle;
            m_Name = name;
        }

        public int handle => m_Handle;
        public string name => m_Name;
        public bool isLoaded => m_Handle != 0;
        public int rootCount => GetRootGameObjects().Length;

        public bool IsValid() => m_Handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            var result = new List<GameObject>();
            if (m_Handle == 0)
            {
                return result.ToArray();
            }

            foreach (Object o in Object.FindAll(typeof(GameObject), true, false))
            {
                var go = (GameObject)o;
                if (go.m_transform.m_parent is null && go.scene.m_Handle == m_Handle)
                {
                    result.Add(go);
                }
            }

            return result.ToArray();
        }

        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // The active scene starts as "main" (Valheim's game scene). LoadScene acts at once: it destroys the root objects of
    // the active scene (not those kept with DontDestroyOnLoad, not prefabs), then makes the named scene active.
    public static class SceneManager
    {
        private static int s_nextHandle = 3;
        private static Scene s_active = new Scene(1, "main");

        internal static Scene DontDestroyOnLoadScene { get; } = new Scene(2, "DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => 1;

        public static Scene GetActiveScene() => s_active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject root in s_active.GetRootGameObjects())
                {
                    Object.Destroy(root);
                }
            }

            s_active = new Scene(s_nextHandle++, sceneName ?? "");
            sceneLoaded?.Invoke(s_active, mode);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }
}
