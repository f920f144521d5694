// Stand-in for Valheim's Game, ZoneSystem, EnvMan (+EnvSetup) and FejdStartup (game classes), written for HeimToolz's tests; not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    // Ground height where no terrain collider lies under the point.
    public float m_groundHeight;
    public HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static readonly RaycastHit[] s_groundHits = new RaycastHit[64];

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name);
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name);
    }

    public bool GetGlobalKey(string name)
    {
        return name != null && m_globalKeys.Contains(name);
    }

    // Top of the highest terrain under the point (a Heightmap's surface, or a collider on the "terrain" layer),
    // found by a ray cast straight down; m_groundHeight where there is none.
    public float GetGroundHeight(Vector3 p)
    {
        Ray ray = new Ray(new Vector3(p.x, p.y + 10000f, p.z), Vector3.down);
        int count = Physics.RaycastNonAlloc(ray, s_groundHits, 20000f, -1, QueryTriggerInteraction.Ignore);
        int terrainLayer = LayerMask.NameToLayer("terrain");
        bool found = false;
        float best = 0f;
        for (int i = 0; i < count; i++)
        {
            Collider collider = s_groundHits[i].collider;
            if (collider == null) continue;
            Heightmap heightmap = collider.GetComponentInParent<Heightmap>();
            bool terrain = collider.gameObject.layer == terrainLayer || heightmap != null;
            if (!terrain) continue;
            float y = s_groundHits[i].point.y;
            // A heightmap's collider is a box around its surface: the ground is the surface under the point.
            if (heightmap != null && heightmap.GetWorldHeight(p, out float surface)) y = surface;
            if (!found || y > best)
            {
                best = y;
                found = true;
            }
        }
        return found ? best : m_groundHeight;
    }
}

public class EnvSetup
{
    public string m_name = "";
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 1f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public Vector3 GetWindDir()
    {
        return m_windDir;
    }

    public float GetWindIntensity()
    {
        return m_windIntensity;
    }
}

public class FejdStartup : MonoBehaviour
{
    // Steps of the intro cinematic that ran; m_introDone once it finished.
    public int steps;
    public bool m_introDone;

    private void Start()
    {
        StartCoroutine(PlayIntroCinematic());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator PlayIntroCinematic()
    {
        steps++;
        yield return null;
        m_introDone = true;
    }
}
