// Stand-in for part of the Unity engine (UnityEngine.Object with its registry of live objects, Destroy, Instantiate,
// Find queries; ScriptableObject, Resources, the RequireComponent attribute and small enums), written for HeimToolz's
// tests; not Unity's code.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private static int s_deadInList;
        private static int s_nextId;

        internal int m_instanceId;
        internal bool m_destroyed;
        internal bool m_destroying;
        internal string m_name = "";
        private HideFlags m_hideFlags;

        public Object()
        {
            Register(this);
        }

        internal static void Register(Object o)
        {
            o.m_instanceId = ++s_nextId;
            o.m_destroyed = false;
            o.m_destroying = false;
            s_live.Add(o);
        }

        internal static void Unregister(Object o)
        {
            if (o.m_destroyed)
            {
                return;
            }

            o.m_destroyed = true;
            s_deadInList++;
            if (s_deadInList > 256 && s_deadInList > s_live.Count / 2)
            {
                s_live.RemoveAll(x => x.m_destroyed);
                s_deadInList = 0;
            }
        }

        internal static List<T> LiveOfType<T>() where T : class
        {
            var result = new List<T>();
            for (int i = 0; i < s_live.Count; i++)
            {
                if (!s_live[i].m_destroyed && s_live[i] is T t)
                {
                    result.Add(t);
                }
            }

            return result;
        }

        public string name
        {
            get => this is Component c && c.m_gameObject is not null ? c.m_gameObject.m_name : m_name;
            set
            {
                if (this is Component c && c.m_gameObject is not null)
                {
                    c.m_gameObject.m_name = value ?? "";
                }
                else
                {
                    m_name = value ?? "";
                }
            }
        }

        public HideFlags hideFlags
        {
            get => m_hideFlags;
            set => m_hideFlags = value;
        }

        public int GetInstanceID() => m_instanceId;

        /// <summary>
        /// Equality here is reference identity alone, so a destroyed object's Equals(null) is
        /// false. Unity's Object.Equals uses the same comparison as ==, under which a destroyed
        /// object equals null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        /// <summary>
        /// Unity's Object.GetHashCode returns the instance ID. This stub returns the runtime
        /// identity hash, so the hash and GetInstanceID() generally differ.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object x, Object y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x is null)
            {
                return y.m_destroyed;
            }

            if (y is null)
            {
                return x.m_destroyed;
            }

            return false;
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        // Memberwise copy used by Instantiate for assets that are neither GameObjects, Components nor ScriptableObjects.
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            Register(copy);
            return copy;
        }

        /// <summary>
        /// Unity's Destroy holds the actual destruction until after the current update loop. This
        /// stub destroys at once, just as DestroyImmediate does, so the object already compares
        /// equal to null on the line after the call.
        /// </summary>
        public static void Destroy(Object obj) => DestroyNow(obj);

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed || obj.m_destroying)
            {
                return;
            }

            switch (obj)
            {
                case GameObject go:
                    go.DestroyHierarchy();
                    break;
                case Transform t when t.m_gameObject is not null && !t.m_gameObject.m_destroyed:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    c.DestroyComponent();
                    break;
                default:
                    obj.m_destroying = true;
                    // Only OnDestroy is sent to a ScriptableObject here; Unity sends OnDisable
                    // before OnDestroy.
                    if (obj is ScriptableObject)
                    {
                        Messages.Send(obj, "OnDestroy");
                    }

                    Unregister(obj);
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_gameObject;
            if (go is null || go.m_destroyed)
            {
                return;
            }

            if (go.m_transform.m_parent is not null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }

            // Unity moves the GameObject into a separate scene that survives scene loads. This
            // stub moves nothing and only sets a flag on the GameObject.
            go.m_dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Instantiate(original, null, false, true, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Instantiate(original, parent, false, false, default, default);

        // Scene queries: live objects; GameObjects and Components only when in the scene (and active unless asked).
        internal static List<Object> FindAll(Type type, bool includeInactive, bool includeAssets)
        {
            var result = new List<Object>();
            if (type == null)
            {
                return result;
            }

            for (int i = 0; i < s_live.Count; i++)
            {
                Object o = s_live[i];
                if (o.m_destroyed || !type.IsInstanceOfType(o))
                {
                    continue;
                }

                GameObject go = o as GameObject ?? (o as Component)?.m_gameObject;
                if (go is not null && !includeAssets)
                {
                    if (!go.IsInScene || (!includeInactive && !go.activeInHierarchy))
                    {
                        continue;
                    }
                }

                result.Add(o);
            }

            return result;
        }

        internal static T[] ToArray<T>(List<Object> list)
        {
            var result = new T[list.Count];
            for (int i = 0; i < list.Count; i++)
            {
                result[i] = (T)(object)list[i];
            }

            return result;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => ToArray<T>(FindAll(typeof(T), false, false));

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => ToArray<T>(FindAll(typeof(T), includeInactive, false));

        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false, false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<Object> all = FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include, false);
            if (sortMode == FindObjectsSortMode.InstanceID)
            {
                all.Sort((a, b) => a.m_instanceId.CompareTo(b.m_instanceId));
            }

            return ToArray<T>(all);
        }
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject()
        {
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created because it is not a concrete ScriptableObject type.");
                return null;
            }

            ScriptableObject so;
            try
            {
                so = (ScriptableObject)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }

            // Only Awake is sent here. Unity also calls OnEnable on a new ScriptableObject right
            // after Awake, so setup placed in OnEnable does not run under this stub.
            Messages.Send(so, "Awake");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.ToArray<T>(Object.FindAll(typeof(T), true, true));
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    // Unity's message dispatch: a parameterless instance method found by name on the runtime type (any access level,
    // walking base types), invoked by reflection; exceptions are logged, never thrown to the caller.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo method))
            {
                return method;
            }

            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && method == null; t = t.BaseType)
            {
                method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (method != null && method.ContainsGenericParameters)
                {
                    method = null;
                }
            }

            s_cache[(type, name)] = method;
            return method;
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        internal static void Send(Object target, string name)
        {
            if (target is null || target.m_destroyed)
            {
                return;
            }

            MethodInfo method = Find(target.GetType(), name);
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target);
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
