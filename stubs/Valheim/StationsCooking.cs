// Stand-in for Valheim's CookingStation (game class), written for HeimToolz's tests; not the game's code.
// Fuel (ZDOVars.s_fuel) and each slot's item name, cooked time, status and cheated flag live in the ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public ItemDrop m_overCookedItem;
    public ItemDrop m_fuelItem;
    public int m_maxFuel;
    public Switch m_addFuelSwitch;
    public Transform[] m_slots = new Transform[0];
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = OnAddFuelSwitch;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_addFuelSwitch != null) m_addFuelSwitch.m_onUse = null;
    }

    public void Update()
    {
        if (StationStore.CanWrite(NView())) UpdateCooking();
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    private static int Key(int slot, string part)
    {
        return ("slot" + slot + part).GetStableHashCode();
    }

    public int SlotCount()
    {
        return m_slots != null ? m_slots.Length : 0;
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status)
    {
        itemName = StationStore.GetString(NView(), m_local, Key(slot, ""), "");
        cookedTime = StationStore.GetFloat(NView(), m_local, Key(slot, "_time"), 0f);
        status = (Status)StationStore.GetInt(NView(), m_local, Key(slot, "_status"), 0);
    }

    public void SetSlot(int slot, string itemName, float cookedTime, Status status)
    {
        StationStore.SetString(NView(), m_local, Key(slot, ""), itemName);
        StationStore.SetFloat(NView(), m_local, Key(slot, "_time"), cookedTime);
        StationStore.SetInt(NView(), m_local, Key(slot, "_status"), (int)status);
    }

    public bool GetSlotCheated(int slot)
    {
        return StationStore.GetBool(NView(), m_local, Key(slot, "_cheated"), false);
    }

    public float GetFuel()
    {
        return StationStore.GetFloat(NView(), m_local, ZDOVars.s_fuel, 0f);
    }

    public void SetFuel(float fuel)
    {
        StationStore.SetFloat(NView(), m_local, ZDOVars.s_fuel, fuel);
    }

    private bool UsesFuel()
    {
        return m_fuelItem != null && m_maxFuel > 0;
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < SlotCount(); i++)
        {
            string name; float time; Status status;
            GetSlot(i, out name, out time, out status);
            if (string.IsNullOrEmpty(name)) return i;
        }
        return -1;
    }

    public ItemConversion GetItemConversion(string itemName)
    {
        foreach (ItemConversion c in m_conversion)
        {
            if (c != null && c.m_from != null && StationStore.PrefabName(c.m_from) == itemName) return c;
        }
        return null;
    }

    public bool IsItemAllowed(string itemName)
    {
        return GetItemConversion(itemName) != null;
    }

    // Items on the slots cook while there is fuel (or always, when the station needs none): an input
    // turns into its m_to after m_cookTime; a done item burns into m_overCookedItem after as long again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        // Cooking runs with no fire check and never uses fuel up, unlike the game's
        // CookingStation, which needs a lit fire and burns fuel as it cooks.
        if (UsesFuel() && GetFuel() <= 0f) return;
        float dt = Time.deltaTime;
        for (int i = 0; i < SlotCount(); i++)
        {
            string name; float time; Status status;
            GetSlot(i, out name, out time, out status);
            if (string.IsNullOrEmpty(name) || status == Status.Burnt) continue;
            time += dt;
            if (status == Status.NotDone)
            {
                ItemConversion c = GetItemConversion(name);
                if (c == null || c.m_to == null) continue;
                if (time >= c.m_cookTime) SetSlot(i, StationStore.PrefabName(c.m_to), 0f, Status.Done);
                else SetSlot(i, name, time, status);
            }
            else
            {
                ItemConversion c = m_conversion.Find(x => x != null && x.m_to != null && StationStore.PrefabName(x.m_to) == name);
                if (m_overCookedItem != null && c != null && time >= c.m_cookTime) SetSlot(i, StationStore.PrefabName(m_overCookedItem), 0f, Status.Burnt);
                else SetSlot(i, name, time, status);
            }
        }
    }

    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!IsItemAllowed(itemName)) return;
        int slot = GetFreeSlot();
        if (slot < 0) return;
        SetSlot(slot, itemName, 0f, Status.NotDone);
        StationStore.SetBool(NView(), m_local, Key(slot, "_cheated"), cheated);
    }

    // Takes one done (or burnt) item off its slot and spawns it.
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint)
    {
        for (int i = 0; i < SlotCount(); i++)
        {
            string name; float time; Status status;
            GetSlot(i, out name, out time, out status);
            if (string.IsNullOrEmpty(name) || status == Status.NotDone) continue;
            bool cheated = GetSlotCheated(i);
            SetSlot(i, "", 0f, Status.NotDone);
            StationStore.SetBool(NView(), m_local, Key(i, "_cheated"), false);
            SpawnItem(name, i, userPoint, cheated);
            return;
        }
    }

    public void RPC_AddFuel(long sender)
    {
        float fuel = GetFuel();
        if (fuel < m_maxFuel) SetFuel(fuel + 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() >= m_maxFuel || !StationStore.TakeOne(user, m_fuelItem, item)) return false;
        RPC_AddFuel(ZNet.GetUID());
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationStore.FirstHeld(inventory, m_conversion.ConvertAll(c => c != null ? c.m_from : null));
    }

    // Puts one cookable item from the user's inventory (the given one, or the first found) on a free slot.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || user.GetInventory() == null) return false;
        Inventory inventory = user.GetInventory();
        if (item == null) item = FindCookableItem(inventory);
        if (item == null || GetFreeSlot() < 0) return false;
        ItemConversion conversion = m_conversion.Find(c => c != null && c.m_from != null && StationStore.SharedName(c.m_from) == StationStore.SharedName(item));
        if (conversion == null) return false;
        bool cheated = item.m_cheated;
        if (!inventory.RemoveItem(item, 1)) return false;
        // RPC_AddItem is called directly here, while the game's station sends it through its
        // ZNetView so the owner writes the slot.
        RPC_AddItem(ZNet.GetUID(), StationStore.PrefabName(conversion.m_from), cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string name, int slot, Vector3 userPoint, bool cheated)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return;
        StationStore.SpawnDrop(drop, userPoint, 1, cheated);
    }
}
