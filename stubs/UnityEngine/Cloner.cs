// Stand-in for part of the Unity engine (the copy that Object.Instantiate makes, following Unity's serialization rules),
// written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const int MaxDepth = 10;
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            if (original is GameObject || original is Component)
            {
                return InstantiateHierarchy(original, parent, worldPositionStays, hasPose, position, rotation);
            }

            Object copy;
            if (original is ScriptableObject)
            {
                copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>(), 0);
            }
            else
            {
                copy = original.CloneAsset();
            }

            copy.hideFlags = original.hideFlags;
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject)
            {
                // Only Awake is sent here; Unity also calls OnEnable on a newly instantiated
                // ScriptableObject.
                Messages.Send(copy, "Awake");
            }

            return copy;
        }

        private static Object InstantiateHierarchy(Object original, Transform parent, bool worldPositionStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            GameObject source = original as GameObject ?? ((Component)original).m_gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject clone = CloneTree(source, map, pairs);
            foreach ((Component from, Component to) in pairs)
            {
                CopyFields(from, to, map, 0);
            }

            clone.m_name = source.m_name + "(Clone)";
            Transform st = source.m_transform, ct = clone.m_transform;
            if (parent is not null && !parent.m_destroyed)
            {
                ct.SetParentCore(parent, false);
            }

            if (hasPose)
            {
                ct.position = position;
                ct.rotation = rotation;
            }
            else if (parent is null || worldPositionStays)
            {
                ct.position = st.position;
                ct.rotation = st.rotation;
            }

            clone.RefreshActivation();
            if (original is GameObject)
            {
                return clone;
            }

            return map.TryGetValue(original, out Object mapped) ? mapped : null;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.m_name, source.m_transform is RectTransform, false);
            go.m_activeSelf = source.m_activeSelf;
            go.m_layer = source.m_layer;
            go.hideFlags = source.hideFlags;
            map[source] = go;
            map[source.m_transform] = go.m_transform;
            pairs.Add((source.m_transform, go.m_transform));
            for (int i = 1; i < source.m_components.Count; i++)
            {
                Component from = source.m_components[i];
                Component to = Component.Create(from.GetType(), go);
                if (to is null)
                {
                    continue;
                }

                go.m_components.Add(to);
                map[from] = to;
                pairs.Add((from, to));
            }

            foreach (Transform child in source.m_transform.m_children)
            {
                GameObject childClone = CloneTree(child.m_gameObject, map, pairs);
                childClone.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(childClone.m_transform);
            }

            return go;
        }

        // Copies what Unity would serialize from one object (or boxed struct / plain class) into another.
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            if (from is Behaviour fb && to is Behaviour tb)
            {
                tb.m_enabled = fb.m_enabled;
            }

            if (from is Object fo && to is Object toObj && from is Component)
            {
                toObj.hideFlags = fo.hideFlags;
            }

            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject))
                {
                    continue;
                }

                foreach (FieldInfo field in SerializedFields(t))
                {
                    object value = field.GetValue(from);
                    if (TryCopyValue(value, field.FieldType, map, depth, out object copy))
                    {
                        field.SetValue(to, copy);
                    }
                }
            }
        }

        private static FieldInfo[] SerializedFields(Type t)
        {
            if (s_fields.TryGetValue(t, out FieldInfo[] cached))
            {
                return cached;
            }

            var list = new List<FieldInfo>();
            bool engine = t.Assembly == EngineAssembly;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsLiteral)
                {
                    continue;
                }

                // A private field of user code is always skipped, even with [SerializeField],
                // which Unity does copy; so such a field keeps the clone's constructor value here.
                if (!engine && (!f.IsPublic || f.IsInitOnly))
                {
                    continue;
                }

                if (IsSerializable(f.FieldType))
                {
                    list.Add(f);
                }
            }

            cached = list.ToArray();
            s_fields[t] = cached;
            return cached;
        }

        private static bool IsListType(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        private static bool IsSerializable(Type t)
        {
            // Every value type passes, including System structs such as DateTime or Guid and user
            // structs without [Serializable], all of which Unity's serializer leaves out.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t.IsValueType)
            {
                return true;
            }

            if (typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }

            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            }

            // A list of lists, or a list or array of arrays, passes here by recursion; Unity does
            // not serialize such nested collections.
            if (IsListType(t))
            {
                return IsSerializable(t.GetGenericArguments()[0]);
            }

            if (t == typeof(object) || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || t.ContainsGenericParameters)
            {
                return false;
            }

            string ns = t.Namespace ?? "";
            // A user class passes here without [Serializable]; Unity skips a field whose class
            // type lacks that attribute.
            return !(ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) || ns == "Microsoft" || ns.StartsWith("Microsoft.", StringComparison.Ordinal));
        }

        private static bool TryCopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            // A null stays null here; in Unity a field of a serializable plain class comes back
            // from Instantiate as a new default instance, never null.
            if (value is null)
            {
                return true;
            }

            if (value is Object unityObject)
            {
                result = map.TryGetValue(unityObject, out Object mapped) ? mapped : unityObject;
                return true;
            }

            Type vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string || value is decimal)
            {
                result = value;
                return true;
            }

            if (vt.IsValueType)
            {
                // The boxed value is already a copy; remap what it holds when it is a user struct.
                string ns = vt.Namespace ?? "";
                if (vt.Assembly != EngineAssembly && !ns.StartsWith("System", StringComparison.Ordinal) && depth < MaxDepth)
                {
                    CopyFields(value, value, map, depth + 1);
                }

                result = value;
                return true;
            }

            if (depth >= MaxDepth)
            {
                return true;
            }

            if (vt.IsArray)
            {
                var array = (Array)value;
                Type elementType = vt.GetElementType();
                Array copy = Array.CreateInstance(elementType, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    TryCopyValue(array.GetValue(i), elementType, map, depth + 1, out object element);
                    copy.SetValue(element, i);
                }

                result = copy;
                return true;
            }

            if (IsListType(vt))
            {
                Type elementType = vt.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)value)
                {
                    TryCopyValue(item, elementType, map, depth + 1, out object element);
                    copy.Add(element);
                }

                result = copy;
                return true;
            }

            if (!IsSerializable(vt))
            {
                return false;
            }

            object instance;
            try
            {
                // The copy is made as the runtime type of the value; Unity, without
                // [SerializeReference], stores the declared field type, so a derived instance
                // comes back as the base class there.
                instance = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(vt, true)
                    : RuntimeHelpers.GetUninitializedObject(vt);
            }
            catch (Exception)
            {
                return false;
            }

            CopyFields(value, instance, map, depth + 1);
            result = instance;
            return true;
        }
    }
}
