// Stand-in for Valheim's Smelter and Switch (game classes), written for HeimToolz's tests; not the game's code.
// Fuel (ZDOVars.s_fuel), queued ores and smelting progress live in the smelter's ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Switch : MonoBehaviour
{
    // Set up by the owning station (Smelter.Awake wires its two switches).
    [NonSerialized] public Func<Switch, Humanoid, ItemDrop.ItemData, bool> m_onUse;
    [NonSerialized] public Func<string> m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_onUse == null) return false;
        return m_onUse(this, character, null);
    }
}

public class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemConversion m_noSourceConversion;
    public Switch m_addWoodSwitch;
    public Switch m_addOreSwitch;
    public Transform m_outputPoint;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        SetupSwitches();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = null; m_addOreSwitch.m_onHover = null; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = null; m_addWoodSwitch.m_onHover = null; }
    }

    // Awake calls this; call it again after assigning switches to a smelter built in code.
    public void SetupSwitches()
    {
        if (m_addOreSwitch != null) { m_addOreSwitch.m_onUse = OnAddOre; m_addOreSwitch.m_onHover = OnHoverAddOre; }
        if (m_addWoodSwitch != null) { m_addWoodSwitch.m_onUse = OnAddFuel; m_addWoodSwitch.m_onHover = OnHoverAddFuel; }
    }

    public void Update()
    {
        UpdateSmelter();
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

    public int GetQueueSize()
    {
        return StationStore.GetInt(NView(), m_local, ZDOVars.s_queued, 0);
    }

    private static int ItemKey(int index)
    {
        return ("item" + index).GetStableHashCode();
    }

    // Queued ore prefab names, oldest first.
    public string GetQueuedOre(int index)
    {
        return index < 0 || index >= GetQueueSize() ? "" : StationStore.GetString(NView(), m_local, ItemKey(index), "");
    }

    public void QueueOre(string ore)
    {
        int count = GetQueueSize();
        StationStore.SetString(NView(), m_local, ItemKey(count), ore);
        StationStore.SetInt(NView(), m_local, ZDOVars.s_queued, count + 1);
    }

    private string RemoveOneOre()
    {
        int count = GetQueueSize();
        if (count <= 0) return "";
        string first = GetQueuedOre(0);
        for (int i = 1; i < count; i++) StationStore.SetString(NView(), m_local, ItemKey(i - 1), GetQueuedOre(i));
        StationStore.SetString(NView(), m_local, ItemKey(count - 1), "");
        StationStore.SetInt(NView(), m_local, ZDOVars.s_queued, count - 1);
        return first;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        if (string.IsNullOrEmpty(itemName)) return null;
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && StationStore.PrefabName(c.m_from) == itemName) return c;
        }
        return null;
    }

    private ItemConversion GetConversionBySharedName(string sharedName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && StationStore.SharedName(c.m_from) == sharedName) return c;
        }
        return null;
    }

    // First convertible ore the inventory holds, in m_conversion order.
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationStore.FirstHeld(inventory, m_conversion.ConvertAll(c => c != null ? c.m_from : null));
    }

    private bool UsesFuel()
    {
        return m_fuelItem != null && m_maxFuel > 0;
    }

    /// <summary>
    /// Queues the ore straight into this smelter's state and shows the user nothing; the game's
    /// Smelter sends an add-ore RPC here and lets the owner queue it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null) return false;
        if (item == null) item = FindCookableItem(inventory);
        if (item == null) return false;
        ItemConversion conversion = GetConversionBySharedName(StationStore.SharedName(item));
        if (conversion == null) return false;
        if (GetQueueSize() >= m_maxOre) return false;
        if (!inventory.RemoveItem(item, 1)) return false;
        QueueOre(StationStore.PrefabName(conversion.m_from));
        return true;
    }

    /// <summary>
    /// Likewise adds fuel directly, where the game goes through an RPC to the owner.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() >= m_maxFuel || !StationStore.TakeOne(user, m_fuelItem, item)) return false;
        SetFuel(GetFuel() + 1f);
        return true;
    }

    /// <summary>
    /// Returns plain counts; the game's hover text is localized and carries key hints.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
    {
        return m_name + " (" + GetQueueSize() + "/" + m_maxOre + ")";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        return m_name + " (" + StationStore.SharedName(m_fuelItem) + " " + Mathf.CeilToInt(GetFuel()) + "/" + m_maxFuel + ")";
    }

    // With ore queued (and fuel, when the smelter uses fuel), every m_secPerProduct seconds one ore and
    // m_fuelPerProduct fuel are used up and Spawn makes the product.
    public void UpdateSmelter()
    {
        // Progress comes from Time.deltaTime each frame, unlike the game, which measures network
        // time elapsed since its last update and so catches up after the area was unloaded.
        if (!StationStore.CanWrite(NView())) return;
        if (GetQueueSize() <= 0 || (UsesFuel() && GetFuel() < m_fuelPerProduct))
        {
            if (StationStore.GetFloat(NView(), m_local, ZDOVars.s_accTime, 0f) != 0f) StationStore.SetFloat(NView(), m_local, ZDOVars.s_accTime, 0f);
            return;
        }
        float acc = StationStore.GetFloat(NView(), m_local, ZDOVars.s_accTime, 0f) + Time.deltaTime;
        while (acc >= m_secPerProduct && GetQueueSize() > 0 && (!UsesFuel() || GetFuel() >= m_fuelPerProduct))
        {
            acc -= Mathf.Max(0.0001f, m_secPerProduct);
            string ore = RemoveOneOre();
            if (UsesFuel()) SetFuel(GetFuel() - m_fuelPerProduct);
            Spawn(ore, 1);
        }
        StationStore.SetFloat(NView(), m_local, ZDOVars.s_accTime, acc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        if (stack <= 0) return;
        ItemConversion conversion = GetItemConversion(ore) ?? m_noSourceConversion;
        if (conversion == null || conversion.m_to == null) return;
        Vector3 position = m_outputPoint != null ? m_outputPoint.position : transform.position;
        StationStore.SpawnDrop(conversion.m_to, position, stack, false);
    }
}
