// Stand-in for Valheim's CraftingStation and WearNTear (game classes), written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public float m_rangeBuild = 20f;
    public GameObject m_areaMarker;
    public bool m_upgrader;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
    }

    public void OnDestroy()
    {
        m_allStations.Remove(this);
    }
}

public class WearNTear : MonoBehaviour
{
    // Maximum health; the current health is kept in the ZDO (or in m_currentHealth without one).
    public float m_health = 1000f;
    public float m_currentHealth = -1f;
    // True while rain falls on the piece (no roof).
    public bool m_wet;
    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public float GetHealth()
    {
        ZDO zdo = StationStore.Zdo(NView());
        if (zdo != null) return zdo.GetFloat(ZDOVars.s_health, m_health);
        return m_currentHealth < 0f ? m_health : m_currentHealth;
    }

    public void SetHealth(float health)
    {
        ZDO zdo = StationStore.Zdo(NView());
        if (zdo != null) zdo.Set(ZDOVars.s_health, health);
        else m_currentHealth = health;
    }

    public float GetHealthPercentage()
    {
        return m_health <= 0f ? 0f : Mathf.Clamp01(GetHealth() / m_health);
    }

    public bool IsWet()
    {
        return m_wet;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData)
    {
        if (damage <= 0f) return false;
        float health = GetHealth();
        if (health <= 0f) return false;
        SetHealth(Mathf.Max(0f, health - damage));
        return true;
    }
}
