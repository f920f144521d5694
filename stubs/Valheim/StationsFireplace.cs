// Stand-in for Valheim's Fireplace and Beehive (game classes), written for HeimToolz's tests; not the game's code.
// Fireplace fuel is the ZDO float ZDOVars.s_fuel; beehive progress is ZDOVars.s_product (seconds) and
// ZDOVars.s_level (honey units), advanced against a Time.time stamp kept in the ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (StationStore.CanWrite(m_nview) && StationStore.GetFloat(m_nview, m_local, ZDOVars.s_fuel, -1f) < 0f)
        {
            SetFuel(m_startFuel);
        }
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public float GetFuel()
    {
        return Mathf.Max(0f, StationStore.GetFloat(NView(), m_local, ZDOVars.s_fuel, 0f));
    }

    public void SetFuel(float fuel)
    {
        StationStore.SetFloat(NView(), m_local, ZDOVars.s_fuel, fuel);
    }

    // One unit of fuel goes in while the fire is below its maximum (so 9.3 of 10 becomes 10.3).
    public void RPC_AddFuel(long sender)
    {
        float fuel = GetFuel();
        if (fuel < m_maxFuel) SetFuel(fuel + 1f);
    }

    // Takes one m_fuelItem from the user and adds it as fuel.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        string fuelName = StationStore.SharedName(m_fuelItem);
        Inventory inventory = user.GetInventory();
        if (string.IsNullOrEmpty(fuelName) || inventory == null) return false;
        if (GetFuel() >= m_maxFuel) return false;
        if (!inventory.HaveItem(fuelName, true)) return false;
        inventory.RemoveItem(fuelName, 1, -1, true);
        RPC_AddFuel(ZNet.GetUID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + "\n( " + StationStore.SharedName(m_fuelItem) + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + " )";
    }
}

public class Beehive : MonoBehaviour
{
    public string m_name = "Beehive";
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Update()
    {
        if (StationStore.CanWrite(NView())) UpdateBees();
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public int GetHoneyLevel()
    {
        return StationStore.GetInt(NView(), m_local, ZDOVars.s_level, 0);
    }

    public float GetProduct()
    {
        return StationStore.GetFloat(NView(), m_local, ZDOVars.s_product, 0f);
    }

    // Adds the Time.time seconds since the last call (none on the first call) to s_product and turns
    // each full m_secPerUnit into one honey, up to m_maxHoney.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        ZNetView nview = NView();
        float now = Time.time;
        float last = StationStore.GetFloat(nview, m_local, ZDOVars.s_lastTime, -1f);
        float dt = last < 0f ? 0f : Mathf.Max(0f, now - last);
        StationStore.SetFloat(nview, m_local, ZDOVars.s_lastTime, now);
        int level = GetHoneyLevel();
        float product = GetProduct();
        if (level >= m_maxHoney)
        {
            if (product != 0f) StationStore.SetFloat(nview, m_local, ZDOVars.s_product, 0f);
            return;
        }
        if (dt <= 0f) return;
        product += dt;
        float perUnit = Mathf.Max(0.001f, m_secPerUnit);
        while (product >= perUnit && level < m_maxHoney)
        {
            product -= perUnit;
            level++;
        }
        if (level >= m_maxHoney) product = 0f;
        StationStore.SetFloat(nview, m_local, ZDOVars.s_product, product);
        StationStore.SetInt(nview, m_local, ZDOVars.s_level, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        int level = GetHoneyLevel();
        return m_name + "\n" + (level > 0 ? "Honey x " + level : "Empty");
    }
}
