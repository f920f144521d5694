// Stand-in for part of the Unity engine (Physics queries over collider bounds, RaycastHit), written for HeimToolz's tests;
// not Unity's code. Shapes are tested by their world bounds (spheres exactly); nothing is simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also defines UseGlobal = 0, which this stub lacks.
    /// </summary>
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        private Collider m_Collider;
        private Vector3 m_Point;
        private float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public float distance => m_Distance;
    }

    // Colliders have no trigger flag and cannot be disabled here, so the QueryTriggerInteraction argument changes nothing.
    public static class Physics
    {
        private static List<Collider> Candidates(int layerMask)
        {
            List<Collider> result = Object.LiveOfType<Collider>();
            result.RemoveAll(c => c.m_gameObject is null || !c.m_gameObject.IsLive || (layerMask & (1 << c.m_gameObject.m_layer)) == 0);
            return result;
        }

        /// <summary>
        /// Unity gives layerMask and queryTriggerInteraction default values. Here both arguments
        /// must always be passed.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var result = new List<Collider>();
            foreach (Collider c in Candidates(layerMask))
            {
                if (c.SqrDistance(position) <= radius * radius)
                {
                    result.Add(c);
                }
            }

            return result.ToArray();
        }

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask))
            {
                if (c.IntersectRay(ray, out float distance) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit(c, ray.GetPoint(distance), distance));
                }
            }

            return hits.ToArray();
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n);
            return n;
        }
    }
}
