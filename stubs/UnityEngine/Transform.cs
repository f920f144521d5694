// Stand-in for part of the Unity engine (Transform hierarchy and RectTransform), written for HeimToolz's tests;
// not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;

        [NonSerialized]
        internal Transform m_parent;

        [NonSerialized]
        internal readonly List<Transform> m_children = new List<Transform>();

        protected Transform()
        {
        }

        public Vector3 localPosition
        {
            get => m_localPosition;
            set => m_localPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_localRotation;
            set => m_localRotation = Quaternion.Normalize(value);
        }

        public Vector3 localScale
        {
            get => m_localScale;
            set => m_localScale = value;
        }

        public Vector3 position
        {
            get => m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition);
            set => m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = Quaternion.Normalize(m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value);
        }

        /// <summary>
        /// Scales are multiplied axis by axis and rotation is ignored. Unity derives lossyScale
        /// from the full world matrix, so the two differ under rotated parents with non-uniform
        /// scale.
        /// </summary>
        public Vector3 lossyScale => m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 up => rotation * Vector3.up;

        public Transform parent => m_parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent is not null)
                {
                    t = t.m_parent;
                }

                return t;
            }
        }

        public int childCount => m_children.Count;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point) => DivideByScale(Quaternion.Inverse(rotation) * (point - position), lossyScale);

        private static Vector3 DivideByScale(Vector3 v, Vector3 s) => new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (m_destroyed)
            {
                return;
            }

            if (parent is not null && (ReferenceEquals(parent, this) || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot make '" + name + "' a child of itself or of one of its children.");
                return;
            }

            if (parent is not null && parent.m_destroyed)
            {
                return;
            }

            SetParentCore(parent, worldPositionStays);
            m_gameObject?.RefreshActivation();
        }

        internal void SetParentCore(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(m_parent, parent))
            {
                return;
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                m_localScale = parent is null ? worldScale : DivideByScale(worldScale, parent.lossyScale);
            }
        }

        public Transform Find(string n)
        {
            // A null name gives null here; Unity's Transform.Find throws ArgumentNullException
            // instead.
            if (n == null)
            {
                return null;
            }

            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }

                if (next is null)
                {
                    return null;
                }

                current = next;
            }

            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t.m_parent)
            {
                if (ReferenceEquals(t, parent))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Enumeration runs over a copy of the children taken when it starts, so reparenting or
        /// destroying children inside a foreach does not change what is visited. Unity's enumerator
        /// reads children by index as it goes, so there such changes are seen.
        /// </summary>
        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        private RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_anchorMin;
            set => m_anchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_anchorMax;
            set => m_anchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_anchoredPosition;
            set => m_anchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_sizeDelta;
            set => m_sizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_pivot;
            set => m_pivot = value;
        }

        public Rect rect
        {
            get
            {
                float width = m_sizeDelta.x, height = m_sizeDelta.y;
                if (m_parent is RectTransform parentRect)
                {
                    Rect pr = parentRect.rect;
                    width += pr.width * (m_anchorMax.x - m_anchorMin.x);
                    height += pr.height * (m_anchorMax.y - m_anchorMin.y);
                }

                return new Rect(-m_pivot.x * width, -m_pivot.y * height, width, height);
            }
        }
    }
}
