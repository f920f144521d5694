// Stand-in for Valheim's Inventory (a grid of item stacks), written for HeimToolz's tests; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory
{
    public const int SaveVersion = 1;
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    public float m_totalWeight;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public int NrOfItems() { return m_inventory.Count; }
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    private static bool NameMatches(ItemDrop.ItemData item, string name)
    {
        return item != null && item.m_shared != null && string.Equals(item.m_shared.m_name, name, StringComparison.Ordinal);
    }

    private static bool WorldLevelMatches(ItemDrop.ItemData item, bool matchWorldLevel)
    {
        return !matchWorldLevel || item.m_worldLevel >= Game.m_worldLevel;
    }

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a != null && b != null && a.m_shared != null && b.m_shared != null
            && string.Equals(a.m_shared.m_name, b.m_shared.m_name, StringComparison.Ordinal)
            && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (!NameMatches(item, name) || (quality >= 0 && item.m_quality != quality) || !WorldLevelMatches(item, matchWorldLevel)) continue;
            count += item.m_stack;
        }
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveItem(string name, bool matchWorldLevel = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (NameMatches(item, name) && WorldLevelMatches(item, matchWorldLevel) && item.m_stack > 0) return true;
        }
        return false;
    }

    // isPrefabName: `name` is compared with the item's drop prefab name instead of the shared name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item == null) continue;
            bool matches = isPrefabName
                ? item.m_dropPrefab != null && ItemDrop.GetPrefabName(item.m_dropPrefab.name) == name
                : NameMatches(item, name);
            if (matches && (quality < 0 || item.m_quality == quality)) return item;
        }
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item != null && item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = 0; i < m_inventory.Count && amount > 0; i++)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (!NameMatches(item, name) || (itemQuality >= 0 && item.m_quality != itemQuality) || !WorldLevelMatches(item, worldLevelBased)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
                i--;
            }
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(item.m_stack, amount);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(int index)
    {
        if (index < 0 || index >= m_inventory.Count) return;
        m_inventory.RemoveAt(index);
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
        {
            for (int x = 0; x < m_width; x++)
            {
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
            }
        }
        return new Vector2i(-1, -1);
    }

    // How many units of this kind still fit: room on matching stacks plus empty slots.
    public int GetFreeSpaceFor(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return 0;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int free = GetEmptySlots() * max;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (!ReferenceEquals(other, item) && SameKind(other, item) && other.m_stack < max) free += max - other.m_stack;
            }
        }
        return free;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (item == null) return false;
        return GetFreeSpaceFor(item) >= (stack < 0 ? item.m_stack : stack);
    }

    // Tops up matching stacks (up to m_maxStackSize), then puts the rest, as this object, into the first free slot.
    // Returns false and changes nothing when the whole stack does not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || item.m_stack <= 0 || m_inventory.Contains(item) || !CanAddItem(item)) return false;
        int max = Math.Max(1, item.m_shared.m_maxStackSize);
        int remaining = item.m_stack;
        if (max > 1)
        {
            foreach (ItemDrop.ItemData other in m_inventory)
            {
                if (remaining <= 0) break;
                if (!SameKind(other, item) || other.m_stack >= max) continue;
                int move = Math.Min(max - other.m_stack, remaining);
                other.m_stack += move;
                remaining -= move;
            }
        }
        if (remaining > 0)
        {
            item.m_stack = remaining;
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    // Adds as many of `amount` units of the prefab's item as fit; returns the last stack added (null if none).
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return null;
        ItemDrop.ItemData last = null;
        while (amount > 0)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            item.m_worldLevel = Game.m_worldLevel;
            int chunk = Math.Min(Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize)), GetFreeSpaceFor(item));
            if (chunk <= 0) break;
            item.m_stack = chunk;
            if (!AddItem(item)) break;
            amount -= chunk;
            last = item;
        }
        return last;
    }

    // Puts a copy of `item` with `amount` units at grid slot (x, y), or tops up a matching stack there.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (item == null || item.m_shared == null || amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData existing = GetItemAt(x, y);
        if (existing != null)
        {
            if (!SameKind(existing, item) || existing.m_stack + amount > Math.Max(1, existing.m_shared.m_maxStackSize)) return false;
            existing.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed();
        return true;
    }

    public void Changed()
    {
        Changed(true, true);
    }

    public void Changed(bool updateWeight, bool removeEmptyStacks)
    {
        if (removeEmptyStacks) m_inventory.RemoveAll(item => item == null || item.m_stack <= 0);
        if (updateWeight)
        {
            float weight = 0f;
            foreach (ItemDrop.ItemData item in m_inventory)
            {
                if (item != null && item.m_shared != null) weight += item.GetWeight();
            }
            m_totalWeight = weight;
        }
        if (m_onChanged != null) m_onChanged();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(SaveVersion);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? ItemDrop.GetPrefabName(item.m_dropPrefab.name) : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            Dictionary<string, string> custom = item.m_customData ?? new Dictionary<string, string>();
            pkg.Write(custom.Count);
            foreach (KeyValuePair<string, string> pair in custom)
            {
                pkg.Write(pair.Key ?? "");
                pkg.Write(pair.Value ?? "");
            }
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_pickedUp);
        }
    }

    // Replaces the contents with the saved items; item prefabs are resolved through ObjectDB (unknown names are dropped).
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            long crafterID = pkg.ReadLong();
            string crafterName = pkg.ReadString();
            int customCount = pkg.ReadInt();
            Dictionary<string, string> custom = new Dictionary<string, string>();
            for (int c = 0; c < customCount; c++)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            int worldLevel = pkg.ReadInt();
            bool pickedUp = pkg.ReadBool();

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                Debug.LogWarning("Inventory.Load: unknown item prefab '" + name + "' skipped");
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_equipped = equipped;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName;
            item.m_customData = custom;
            item.m_worldLevel = worldLevel;
            item.m_pickedUp = pickedUp;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) pos = FindEmptySlot();
            if (pos.x < 0) continue;
            item.m_gridPos = pos;
            m_inventory.Add(item);
        }
        Changed();
    }
}
