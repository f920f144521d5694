// Stand-in for part of the Unity engine (built-in components: colliders, Rigidbody, renderers, Camera, Light, Animator,
// AudioSource, ParticleSystem; assets: Material, Shader, Texture2D, Sprite), written for HeimToolz's tests; not Unity's code.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        internal bool m_enabled = true;
        internal bool m_isTrigger;

        public bool enabled
        {
            get => m_enabled;
            set => m_enabled = value;
        }

        public bool isTrigger
        {
            get => m_isTrigger;
            set => m_isTrigger = value;
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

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

        internal virtual bool IntersectRay(Ray ray, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            Bounds b = bounds;
            if (b.Contains(ray.origin) || !b.IntersectRay(ray, out distance))
            {
                distance = 0f;
                return false;
            }

            Vector3 p = ray.GetPoint(distance), min = b.min, max = b.max;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float dMin = Math.Abs(p[i] - min[i]), dMax = Math.Abs(p[i] - max[i]);
                if (dMin < best)
                {
                    best = dMin;
                    normal = Vector3.zero;
                    normal[i] = -1f;
                }

                if (dMax < best)
                {
                    best = dMax;
                    normal = Vector3.zero;
                    normal[i] = 1f;
                }
            }

            return true;
        }

        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IntersectRay(ray, out float distance, out Vector3 normal) || distance > maxDistance)
            {
                return false;
            }

            hitInfo = new RaycastHit(this, ray.GetPoint(distance), normal, distance);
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

        public Vector3 center
        {
            get => m_center;
            set => m_center = value;
        }

        public float radius
        {
            get => m_radius;
            set => m_radius = value;
        }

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

        internal override bool IntersectRay(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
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
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        internal Vector3 m_center;
        internal float m_radius = 0.5f;
        internal float m_height = 2f;
        internal int m_direction = 1;

        public Vector3 center
        {
            get => m_center;
            set => m_center = value;
        }

        public float radius
        {
            get => m_radius;
            set => m_radius = value;
        }

        public float height
        {
            get => m_height;
            set => m_height = value;
        }

        public int direction
        {
            get => m_direction;
            set => m_direction = value;
        }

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
        internal bool m_convex;

        public bool convex
        {
            get => m_convex;
            set => m_convex = value;
        }

        internal override Bounds ComputeBounds() => WorldBox(Vector3.zero, Vector3.one * 0.5f);
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    // Fields only: no simulation runs.
    public class Rigidbody : Component
    {
        internal Vector3 m_velocity;
        internal Vector3 m_angularVelocity;
        internal bool m_isKinematic;
        internal bool m_useGravity = true;
        internal float m_mass = 1f;
        internal float m_drag;
        internal float m_angularDrag = 0.05f;

        public Vector3 velocity { get => m_velocity; set => m_velocity = value; }
        public Vector3 angularVelocity { get => m_angularVelocity; set => m_angularVelocity = value; }
        public bool isKinematic { get => m_isKinematic; set => m_isKinematic = value; }
        public bool useGravity { get => m_useGravity; set => m_useGravity = value; }
        public float mass { get => m_mass; set => m_mass = value; }
        public float drag { get => m_drag; set => m_drag = value; }
        public float angularDrag { get => m_angularDrag; set => m_angularDrag = value; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) => transform.position = position;

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (m_isKinematic)
            {
                return;
            }

            switch (mode)
            {
                case ForceMode.Force:
                    m_velocity += force * (Time.fixedDeltaTime / Math.Max(m_mass, 1E-07f));
                    break;
                case ForceMode.Acceleration:
                    m_velocity += force * Time.fixedDeltaTime;
                    break;
                case ForceMode.Impulse:
                    m_velocity += force / Math.Max(m_mass, 1E-07f);
                    break;
                default:
                    m_velocity += force;
                    break;
            }
        }
    }

    public class Renderer : Component
    {
        internal bool m_enabled = true;
        internal Material[] m_materials = new Material[0];
        internal ShadowCastingMode m_shadowCastingMode = ShadowCastingMode.On;
        internal bool m_receiveShadows = true;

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

        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        public Material[] materials
        {
            get => sharedMaterials;
            set => sharedMaterials = value;
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_shadowCastingMode;
            set => m_shadowCastingMode = value;
        }

        public bool receiveShadows
        {
            get => m_receiveShadows;
            set => m_receiveShadows = value;
        }

        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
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
        internal float m_widthMultiplier = 1f;
        internal int m_numCornerVertices;
        internal int m_numCapVertices;
        internal Color m_startColor = Color.white;
        internal Color m_endColor = Color.white;
        internal Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get => m_useWorldSpace; set => m_useWorldSpace = value; }
        public bool loop { get => m_loop; set => m_loop = value; }
        public float startWidth { get => m_startWidth; set => m_startWidth = value; }
        public float endWidth { get => m_endWidth; set => m_endWidth = value; }
        public float widthMultiplier { get => m_widthMultiplier; set => m_widthMultiplier = value; }
        public int numCornerVertices { get => m_numCornerVertices; set => m_numCornerVertices = value; }
        public int numCapVertices { get => m_numCapVertices; set => m_numCapVertices = value; }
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

        public void SetPositions(Vector3[] positions) => m_positions = positions == null ? new Vector3[0] : (Vector3[])positions.Clone();

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
    }

    public class MeshFilter : Component
    {
    }

    public class ParticleSystem : Component
    {
        internal bool m_isPlaying;

        public bool isPlaying => m_isPlaying;
        public bool isStopped => !m_isPlaying;

        public void Play() => m_isPlaying = true;

        public void Stop() => m_isPlaying = false;

        public void Clear()
        {
        }
    }

    public class AudioSource : Behaviour
    {
        internal bool m_isPlaying;
        internal float m_volume = 1f;
        internal float m_pitch = 1f;
        internal bool m_loop;

        public bool isPlaying => m_isPlaying;
        public float volume { get => m_volume; set => m_volume = Mathf.Clamp01(value); }
        public float pitch { get => m_pitch; set => m_pitch = value; }
        public bool loop { get => m_loop; set => m_loop = value; }

        public void Play() => m_isPlaying = true;

        public void Stop() => m_isPlaying = false;
    }

    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2
    }

    public class Light : Behaviour
    {
        internal Color m_color = Color.white;
        internal float m_intensity = 1f;
        internal float m_range = 10f;
        internal LightType m_type = LightType.Point;

        public Color color { get => m_color; set => m_color = value; }
        public float intensity { get => m_intensity; set => m_intensity = value; }
        public float range { get => m_range; set => m_range = value; }
        public LightType type { get => m_type; set => m_type = value; }
    }

    public class Animator : Behaviour
    {
        internal float m_speed = 1f;
        private readonly Dictionary<string, object> m_parameters = new Dictionary<string, object>();

        public float speed { get => m_speed; set => m_speed = value; }

        public void SetBool(string name, bool value) => m_parameters[name] = value;
        public bool GetBool(string name) => m_parameters.TryGetValue(name, out object v) && v is bool b && b;
        public void SetFloat(string name, float value) => m_parameters[name] = value;
        public float GetFloat(string name) => m_parameters.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void SetInteger(string name, int value) => m_parameters[name] = value;
        public int GetInteger(string name) => m_parameters.TryGetValue(name, out object v) && v is int i ? i : 0;
        public void SetTrigger(string name) => m_parameters[name] = true;
        public void ResetTrigger(string name) => m_parameters.Remove(name);
    }

    // Camera.main is the first enabled Camera on an active scene object tagged "MainCamera", else the first enabled one.
    public class Camera : Behaviour
    {
        internal float m_fieldOfView = 60f;
        internal float m_nearClipPlane = 0.3f;
        internal float m_farClipPlane = 1000f;

        public float fieldOfView { get => m_fieldOfView; set => m_fieldOfView = value; }
        public float nearClipPlane { get => m_nearClipPlane; set => m_nearClipPlane = value; }
        public float farClipPlane { get => m_farClipPlane; set => m_farClipPlane = value; }

        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Object o in FindAll(typeof(Camera), false, false))
                {
                    var camera = (Camera)o;
                    if (!camera.m_enabled)
                    {
                        continue;
                    }

                    if (camera.m_gameObject.m_tag == "MainCamera")
                    {
                        return camera;
                    }

                    first ??= camera;
                }

                return first;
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
        private Texture m_mainTexture;
        private Dictionary<string, object> m_properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            if (source is not null)
            {
                m_shader = source.m_shader;
                m_color = source.m_color;
                m_mainTexture = source.m_mainTexture;
                m_properties = new Dictionary<string, object>(source.m_properties);
                name = source.name;
            }
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.m_properties = new Dictionary<string, object>(m_properties);
            return copy;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public Color color { get => m_color; set => m_color = value; }
        public Texture mainTexture { get => m_mainTexture; set => m_mainTexture = value; }

        public void SetColor(string name, Color value)
        {
            if (name == "_Color")
            {
                m_color = value;
            }
            else
            {
                m_properties[name] = value;
            }
        }

        public Color GetColor(string name) => name == "_Color" ? m_color : m_properties.TryGetValue(name, out object v) && v is Color c ? c : default;

        public void SetFloat(string name, float value) => m_properties[name] = value;

        public float GetFloat(string name) => m_properties.TryGetValue(name, out object v) && v is float f ? f : 0f;

        public bool HasProperty(string name) => name == "_Color" || m_properties.ContainsKey(name);
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20
    }

    public class Texture : Object
    {
        internal int m_width;
        internal int m_height;

        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = Math.Max(1, width);
            m_height = Math.Max(1, height);
            format = textureFormat;
            m_pixels = new Color[m_width * m_height];
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain)
        {
        }

        public TextureFormat format { get; private set; }

        public bool isReadable => m_readable;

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

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != blockWidth * blockHeight)
            {
                throw new ArgumentException("SetPixels called with invalid number of pixels in the array");
            }

            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++)
                {
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
                }
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < m_width && y < m_height)
            {
                m_pixels[y * m_width + x] = color;
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])m_pixels.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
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
