// Stand-in for part of the Unity engine (built-in components: colliders, renderers, Camera, AudioSource, ParticleSystem;
// assets: Material, Shader, Texture2D, Sprite), written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        // World-space axis-aligned bounds of the shape.
        public Bounds bounds => ComputeBounds();

        internal abstract Bounds ComputeBounds();

        // World-space AABB of a local box (center, half extents) under this transform.
        internal Bounds WorldBox(Vector3 localCenter, Vector3 localExtents)
        {
            Transform t = transform;
            Vector3 s = t.lossyScale;
            var e = new Vector3(Math.Abs(localExtents.x * s.x), Math.Abs(localExtents.y * s.y), Math.Abs(localExtents.z * s.z));
            Quaternion r = t.rotation;
            Vector3 ax = r * Vector3.right, ay = r * Vector3.up, az = r * Vector3.forward;
            var worldExtents = new Vector3(
                Math.Abs(ax.x) * e.x + Math.Abs(ay.x) * e.y + Math.Abs(az.x) * e.z,
                Math.Abs(ax.y) * e.x + Math.Abs(ay.y) * e.y + Math.Abs(az.y) * e.z,
                Math.Abs(ax.z) * e.x + Math.Abs(ay.z) * e.y + Math.Abs(az.z) * e.z);
            return new Bounds(t.TransformPoint(localCenter), worldExtents * 2f);
        }

        internal virtual float SqrDistance(Vector3 point) => bounds.SqrDistance(point);

        /// <summary>
        /// Box, capsule and mesh colliders use their world AABB both here and in SqrDistance, so a
        /// rotated box reports hits and nearness where Unity's exact shape test would miss; as in
        /// Unity, a ray starting inside gives no hit.
        /// </summary>
        internal virtual bool IntersectRay(Ray ray, out float distance)
        {
            Bounds b = bounds;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out distance))
            {
                distance = 0f;
                return false;
            }

            return true;
        }
    }

    public class BoxCollider : Collider
    {
        internal Vector3 m_center;
        internal Vector3 m_size = Vector3.one;

        public Vector3 center
        {
            get => m_center;
            set => m_center = value;
        }

        public Vector3 size
        {
            get => m_size;
            set => m_size = value;
        }

        internal override Bounds ComputeBounds() => WorldBox(m_center, m_size * 0.5f);
    }

    public class SphereCollider : Collider
    {
        internal Vector3 m_center;
        internal float m_radius = 0.5f;

        private Vector3 WorldCenter => transform.TransformPoint(m_center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Abs(m_radius) * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override Bounds ComputeBounds()
        {
            float r = WorldRadius;
            return new Bounds(WorldCenter, new Vector3(r, r, r) * 2f);
        }

        internal override float SqrDistance(Vector3 point)
        {
            float d = Math.Max(0f, Vector3.Distance(point, WorldCenter) - WorldRadius);
            return d * d;
        }

        internal override bool IntersectRay(Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 c = WorldCenter, oc = ray.origin - c;
            float r = WorldRadius, b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r;
            if (q <= 0f)
            {
                return false;
            }

            float disc = b * b - q;
            if (disc < 0f)
            {
                return false;
            }

            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f)
            {
                return false;
            }

            distance = t;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        internal Vector3 m_center;
        internal float m_radius = 0.5f;
        internal float m_height = 2f;
        internal int m_direction = 1;

        /// <summary>
        /// Each axis is scaled on its own by WorldBox, so a capsule on a non-uniformly scaled
        /// transform gets flattened bounds; Unity keeps the capsule round and scales its radius by
        /// the larger of the two cross-axis scales.
        /// </summary>
        internal override Bounds ComputeBounds()
        {
            var extents = new Vector3(m_radius, m_radius, m_radius);
            extents[Mathf.Clamp(m_direction, 0, 2)] = Math.Max(m_height * 0.5f, m_radius);
            return WorldBox(m_center, extents);
        }
    }

    // No meshes here: a MeshCollider answers as the unit cube of its transform.
    public class MeshCollider : Collider
    {
        internal override Bounds ComputeBounds() => WorldBox(Vector3.zero, Vector3.one * 0.5f);
    }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        internal Material[] m_materials = new Material[0];

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }

                m_materials[0] = value;
            }
        }

        /// <summary>
        /// Reads and writes the shared material itself; Unity's Renderer.material hands back a copy
        /// that belongs to this renderer, so in Unity changing it leaves other renderers alone,
        /// while here every user of that material sees the change.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        internal bool m_useWorldSpace = true;
        internal bool m_loop;
        internal float m_startWidth = 1f;
        internal float m_endWidth = 1f;
        internal int m_numCornerVertices;
        internal Color m_startColor = Color.white;
        internal Color m_endColor = Color.white;
        internal Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get => m_useWorldSpace; set => m_useWorldSpace = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public int numCornerVertices { get => m_numCornerVertices; set => m_numCornerVertices = value; }
        public Color startColor { get => m_startColor; set => m_startColor = value; }
        public Color endColor { get => m_endColor; set => m_endColor = value; }

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }

            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }

            return m_positions[index];
        }
    }

    public class MeshFilter : Component
    {
    }

    public class ParticleSystem : Component
    {
    }

    public class AudioSource : Behaviour
    {
    }

    // Camera.main is the first enabled Camera on an active scene object (GameObject tags are not modelled).
    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Object o in FindAll(typeof(Camera), false, false))
                {
                    var camera = (Camera)o;
                    if (camera.m_enabled)
                    {
                        return camera;
                    }
                }

                return null;
            }
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        // Never null: every name finds (and keeps) a shader of that name.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a shader it does not know; here any name, null
            // and empty included, gets a shader kept by name, and a destroyed one is replaced by a
            // fresh one.
            name ??= "";
            if (!s_shaders.TryGetValue(name, out Shader shader) || shader.m_destroyed)
            {
                shader = new Shader { name = name };
                s_shaders[name] = shader;
            }

            return shader;
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private Color m_color = Color.white;

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Color color { get => m_color; set => m_color = value; }
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        internal int m_width;
        internal int m_height;
        private Color[] m_pixels;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and only level 0 is stored; Unity allocates the whole mip chain when
        /// it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            format = textureFormat;
            m_pixels = new Color[m_width * m_height];
        }

        public TextureFormat format { get; private set; }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }

        private void CheckReadable()
        {
            if (!m_readable)
            {
                throw new UnityException("Texture '" + name + "' is not readable.");
            }
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            }

            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>
        /// Both arguments are required here, where Unity gives them defaults; nothing is uploaded,
        /// since pixels only live in the array, and the call only checks readability and may switch
        /// it off, after which SetPixels and Apply throw.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                m_readable = false;
            }
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: texture is null.");
                return null;
            }

            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }
}
