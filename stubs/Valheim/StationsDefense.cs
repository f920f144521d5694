// Stand-in for Valheim's ShieldGenerator and Turret (game classes), written for HeimToolz's tests; not the game's code.
// Shield fuel is the ZDO float ZDOVars.s_fuel; turret ammo count and ammo type live in the ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public string m_name = "Shield generator";
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public Switch m_addFuelSwitch;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch != null)
        {
            m_addFuelSwitch.m_onUse = OnAddFuel;
            m_addFuelSwitch.m_onHover = OnHoverAddFuel;
        }
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public float GetFuel()
    {
        return StationStore.GetFloat(NView(), m_local, ZDOVars.s_fuel, 0f);
    }

    public void SetFuel(float fuel)
    {
        StationStore.SetFloat(NView(), m_local, ZDOVars.s_fuel, fuel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        return m_name + " (" + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    }

    // Takes one of the accepted fuel items (the given one, or the first the user carries).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || user.GetInventory() == null || GetFuel() >= m_maxFuel) return false;
        Inventory inventory = user.GetInventory();
        foreach (ItemDrop fuel in m_fuelItems)
        {
            string name = StationStore.SharedName(fuel);
            if (string.IsNullOrEmpty(name)) continue;
            if (item != null && StationStore.SharedName(item) != name) continue;
            if (inventory.GetItem(name, -1, false) == null) continue;
            inventory.RemoveItem(name, 1, -1, true);
            // Fuel is written here directly, while the game's ShieldGenerator sends the added fuel
            // as an RPC to the owner.
            SetFuel(GetFuel() + 1f);
            return true;
        }
        return false;
    }
}

public class Turret : MonoBehaviour
{
    public string m_name = "Turret";
    public List<ItemDrop> m_allowedAmmo = new List<ItemDrop>();
    public int m_maxAmmo = 40;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public int GetAmmo()
    {
        return StationStore.GetInt(NView(), m_local, ZDOVars.s_ammo, 0);
    }

    public string GetAmmoType()
    {
        return StationStore.GetString(NView(), m_local, ZDOVars.s_ammoType, "");
    }

    // Loads one unit of an allowed ammo (the given item, or the first the user carries); a turret holds
    // one ammo type at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || user.GetInventory() == null || GetAmmo() >= m_maxAmmo) return false;
        Inventory inventory = user.GetInventory();
        foreach (ItemDrop ammo in m_allowedAmmo)
        {
            string name = StationStore.SharedName(ammo);
            string prefab = StationStore.PrefabName(ammo);
            if (string.IsNullOrEmpty(name)) continue;
            if (item != null && StationStore.SharedName(item) != name) continue;
            if (GetAmmo() > 0 && GetAmmoType() != prefab) continue;
            if (inventory.GetItem(name, -1, false) == null) continue;
            inventory.RemoveItem(name, 1, -1, true);
            StationStore.SetString(NView(), m_local, ZDOVars.s_ammoType, prefab);
            // Ammo is loaded straight into the store, while the game's Turret sends an RPC to the
            // owner to add it.
            StationStore.SetInt(NView(), m_local, ZDOVars.s_ammo, GetAmmo() + 1);
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return m_name + "\n( " + GetAmmo() + "/" + m_maxAmmo + " " + GetAmmoType() + " )";
    }
}
