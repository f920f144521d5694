// Stand-in for part of the Unity engine (GameObject, Component, Behaviour, MonoBehaviour: components, activation and the
// Awake/OnDestroy messages), written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal int m_layer;
        internal bool m_isAsset;
        internal bool m_dontDestroyOnLoad;

        public GameObject(string name) : this(name, false, false)
        {
        }

        public GameObject(string name, params Type[] components) : this(name, components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0, false)
        {
            if (components == null)
            {
                return;
            }

            foreach (Type type in components)
            {
                if (type != null && !typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        internal GameObject(string name, bool rectTransform, bool asset)
        {
            m_name = name ?? "";
            m_isAsset = asset;
            m_transform = (Transform)Component.Create(rectTransform ? typeof(RectTransform) : typeof(Transform), this);
            m_components.Add(m_transform);
        }

        // Not Unity API: an asset-like GameObject (a prefab). Not in the scene, never awakened or updated, found only by
        // Resources.FindObjectsOfTypeAll; Object.Instantiate makes scene copies of it.
        public static GameObject CreatePrefab(string name) => new GameObject(name, false, true);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>();
                    break;
            }

            return go;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject go in LiveOfType<GameObject>())
            {
                // The name is compared whole, so a '/' is not read as a hierarchy path here,
                // unlike Unity's GameObject.Find.
                if (go.m_name == name && go.IsInScene && go.activeInHierarchy)
                {
                    return go;
                }
            }

            return null;
        }

        public Transform transform => m_transform;

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t is not null; t = t.m_parent)
                {
                    if (t.m_gameObject is null || !t.m_gameObject.m_activeSelf)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31)
                {
                    Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                    return;
                }

                m_layer = value;
            }
        }

        public Scene scene
        {
            get
            {
                GameObject root = RootObject;
                if (root.m_isAsset)
                {
                    return default;
                }

                return root.m_dontDestroyOnLoad ? SceneManager.DontDestroyOnLoadScene : SceneManager.GetActiveScene();
            }
        }

        internal GameObject RootObject
        {
            get
            {
                Transform t = m_transform;
                while (t.m_parent is not null)
                {
                    t = t.m_parent;
                }

                return t.m_gameObject ?? this;
            }
        }

        internal bool IsInScene => !RootObject.m_isAsset;

        internal bool IsLive => !m_destroyed && IsInScene && activeInHierarchy;

        public void SetActive(bool value)
        {
            if (m_destroyed || m_activeSelf == value)
            {
                return;
            }

            m_activeSelf = value;
            RefreshActivation();
        }

        // Sends Awake to components that have become live and stops the coroutines of those that no longer are,
        // parents before children, components in order.
        internal void RefreshActivation()
        {
            if (m_destroyed)
            {
                return;
            }

            foreach (Component c in m_components.ToArray())
            {
                if (m_destroyed)
                {
                    return;
                }

                if (c.m_destroyed)
                {
                    continue;
                }

                if (IsLive)
                {
                    // Only Awake is sent on activation, and deactivation only stops coroutines,
                    // whereas Unity also sends OnEnable and OnDisable.
                    c.Activate();
                }
                else
                {
                    c.Deactivate();
                }
            }

            foreach (Transform child in m_transform.m_children.ToArray())
            {
                child.m_gameObject?.RefreshActivation();
            }
        }

        private void CollectSubtree(List<GameObject> list)
        {
            list.Add(this);
            foreach (Transform child in m_transform.m_children)
            {
                child.m_gameObject?.CollectSubtree(list);
            }
        }

        internal void DestroyHierarchy()
        {
            var objects = new List<GameObject>();
            CollectSubtree(objects);
            foreach (GameObject go in objects)
            {
                go.m_destroying = true;
                foreach (Component c in go.m_components)
                {
                    c.m_destroying = true;
                }
            }

            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour behaviour)
                    {
                        EngineLoop.StopCoroutines(behaviour);
                    }
                }
            }

            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.m_awoken)
                    {
                        Messages.Send(c, "OnDestroy");
                    }
                }
            }

            Transform parent = m_transform.m_parent;
            if (parent is not null)
            {
                parent.m_children.Remove(m_transform);
            }

            foreach (GameObject go in objects)
            {
                foreach (Component c in go.m_components)
                {
                    Unregister(c);
                }

                go.m_components.Clear();
                Unregister(go);
            }
        }

        internal Component FindComponent(Type type)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    return c;
                }
            }

            return null;
        }

        internal void CollectComponents(Type type, IList results)
        {
            foreach (Component c in m_components)
            {
                if (!c.m_destroyed && type.IsInstanceOfType(c))
                {
                    results.Add(c);
                }
            }
        }

        internal void CollectInChildren(Type type, bool includeInactive, IList results)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            CollectComponents(type, results);
            foreach (Transform child in m_transform.m_children)
            {
                child.m_gameObject?.CollectInChildren(type, includeInactive, results);
            }
        }

        internal Component FindInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(type, includeInactive, list);
            return list.Count > 0 ? list[0] : null;
        }

        internal Component FindInParents(Type type, bool includeInactive)
        {
            for (Transform t = m_transform; t is not null; t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (go is not null && (includeInactive || go.activeInHierarchy))
                {
                    Component c = go.FindComponent(type);
                    if (c is not null)
                    {
                        return c;
                    }
                }
            }

            return null;
        }

        internal static T[] Cast<T>(List<Component> list)
        {
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)(object)list[i];
            }

            return result;
        }

        public T GetComponent<T>() => (T)(object)FindComponent(typeof(T));

        public T[] GetComponents<T>()
        {
            var list = new List<Component>();
            CollectComponents(typeof(T), list);
            return Cast<T>(list);
        }

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)FindInChildren(typeof(T), includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<Component>();
            CollectInChildren(typeof(T), includeInactive, list);
            return Cast<T>(list);
        }

        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)FindInParents(typeof(T), includeInactive);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (m_destroyed)
            {
                throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            }

            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent: cannot add component of type '" + componentType + "' to '" + m_name + "' (not a concrete Component type).");
                return null;
            }

            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform))
                {
                    ConvertToRectTransform();
                    return m_transform;
                }

                if (componentType.IsInstanceOfType(m_transform))
                {
                    return m_transform;
                }

                Debug.LogError("AddComponent: a GameObject has exactly one Transform.");
                return null;
            }

            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type of each RequireComponent is added in this stub, while Unity
                // also adds the second and third types it names.
                Type required = require.m_Type0;
                if (required != null && !required.IsAbstract && FindComponent(required) is null)
                {
                    AddComponent(required);
                }
            }

            Component component = Component.Create(componentType, this);
            if (component is null || m_destroyed)
            {
                return component;
            }

            m_components.Add(component);
            if (IsLive)
            {
                component.Activate();
            }

            return component;
        }

        private void ConvertToRectTransform()
        {
            Transform old = m_transform;
            var rect = (RectTransform)Component.Create(typeof(RectTransform), this);
            rect.m_localPosition = old.m_localPosition;
            rect.m_localRotation = old.m_localRotation;
            rect.m_localScale = old.m_localScale;
            rect.m_parent = old.m_parent;
            if (old.m_parent is not null)
            {
                int index = old.m_parent.m_children.IndexOf(old);
                old.m_parent.m_children[index] = rect;
            }

            foreach (Transform child in old.m_children)
            {
                child.m_parent = rect;
                rect.m_children.Add(child);
            }

            old.m_children.Clear();
            old.m_parent = null;
            m_components[0] = rect;
            m_transform = rect;
            Unregister(old);
        }
    }

    public class Component : Object
    {
        [ThreadStatic]
        private static GameObject s_ctorOwner;

        internal GameObject m_gameObject;
        internal bool m_awoken;
        internal bool m_started;

        public Component()
        {
            m_gameObject = s_ctorOwner;
        }

        // Creates a component instance for a GameObject (any constructor access level); the owner is known during the ctor.
        internal static Component Create(Type type, GameObject owner)
        {
            GameObject previous = s_ctorOwner;
            s_ctorOwner = owner;
            try
            {
                var component = (Component)Activator.CreateInstance(type, true);
                component.m_gameObject = owner;
                return component;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
            catch (MissingMethodException e)
            {
                Debug.LogException(e);
                return null;
            }
            finally
            {
                s_ctorOwner = previous;
            }
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject?.m_transform;

        internal bool IsEnabledForMessages => !(this is Behaviour b) || b.m_enabled;

        internal void Activate()
        {
            if (!m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
            }
        }

        internal void Deactivate()
        {
            if (this is MonoBehaviour behaviour)
            {
                EngineLoop.StopCoroutines(behaviour);
            }
        }

        internal void DestroyComponent()
        {
            m_destroying = true;
            if (this is MonoBehaviour behaviour)
            {
                EngineLoop.StopCoroutines(behaviour);
            }

            if (m_awoken)
            {
                Messages.Send(this, "OnDestroy");
            }

            m_gameObject?.m_components.Remove(this);
            Unregister(this);
        }

        public T GetComponent<T>() => m_gameObject is null ? default : m_gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => m_gameObject is null ? new T[0] : m_gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject is null ? default : m_gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject is null ? new T[0] : m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject is null ? default : m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            // Setting enabled only flips the flag in this stub, whereas Unity also sends OnEnable
            // or OnDisable when the object is active.
            set => m_enabled = value;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour()
        {
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (m_destroyed || m_gameObject is null || !m_gameObject.IsLive)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }

            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine is not null && ReferenceEquals(routine.m_owner, this))
            {
                routine.Stop();
            }
        }
    }
}
