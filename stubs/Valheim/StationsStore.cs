// Stand-in helper for Valheim's station classes (Smelter, CookingStation, Fermenter, Fireplace, Beehive,
// ShieldGenerator, Turret), written for HeimToolz's tests; not the game's code.
// Station state lives in the object's ZDO when its ZNetView is valid; without one it lives in a local table.
using System.Collections.Generic;
using UnityEngine;

internal static class StationStore
{
    /// <summary>
    /// Without a valid ZNetView, the getters and setters below fall back to the caller's local
    /// table and CanWrite allows writing, so a station built without networking still keeps state;
    /// the game's stations keep theirs only in the ZDO.
    /// </summary>
    public static ZDO Zdo(ZNetView nview)
    {
        return nview != null && nview.IsValid() ? nview.GetZDO() : null;
    }

    public static bool CanWrite(ZNetView nview)
    {
        return nview == null || !nview.IsValid() || nview.IsOwner();
    }

    public static float GetFloat(ZNetView nview, Dictionary<int, object> local, int key, float def)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) return zdo.GetFloat(key, def);
        object v;
        return local.TryGetValue(key, out v) && v is float ? (float)v : def;
    }

    public static int GetInt(ZNetView nview, Dictionary<int, object> local, int key, int def)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) return zdo.GetInt(key, def);
        object v;
        return local.TryGetValue(key, out v) && v is int ? (int)v : def;
    }

    public static bool GetBool(ZNetView nview, Dictionary<int, object> local, int key, bool def)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) return zdo.GetBool(key, def);
        object v;
        return local.TryGetValue(key, out v) && v is bool ? (bool)v : def;
    }

    public static string GetString(ZNetView nview, Dictionary<int, object> local, int key, string def)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) return zdo.GetString(key, def);
        object v;
        return local.TryGetValue(key, out v) && v is string ? (string)v : def;
    }

    public static void SetFloat(ZNetView nview, Dictionary<int, object> local, int key, float value)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) zdo.Set(key, value);
        else local[key] = value;
    }

    public static void SetInt(ZNetView nview, Dictionary<int, object> local, int key, int value)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) zdo.Set(key, value);
        else local[key] = value;
    }

    public static void SetBool(ZNetView nview, Dictionary<int, object> local, int key, bool value)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) zdo.Set(key, value);
        else local[key] = value;
    }

    public static void SetString(ZNetView nview, Dictionary<int, object> local, int key, string value)
    {
        ZDO zdo = Zdo(nview);
        if (zdo != null) zdo.Set(key, value ?? "");
        else local[key] = value ?? "";
    }

    public static string PrefabName(ItemDrop drop)
    {
        if (drop == null) return "";
        string name = drop.gameObject.name ?? "";
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }

    public static string SharedName(ItemDrop drop)
    {
        return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;
    }

    public static string SharedName(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null ? item.m_shared.m_name : null;
    }

    // Takes one unit of the wanted item from the user's inventory; an offered item of another kind is refused.
    public static bool TakeOne(Humanoid user, ItemDrop wanted, ItemDrop.ItemData offered)
    {
        string name = SharedName(wanted);
        if (user == null || string.IsNullOrEmpty(name)) return false;
        if (offered != null && SharedName(offered) != name) return false;
        Inventory inventory = user.GetInventory();
        if (inventory == null || inventory.GetItem(name, -1, false) == null) return false;
        inventory.RemoveItem(name, 1, -1, true);
        return true;
    }

    // The inventory's first item that is one of the given inputs, in their order.
    public static ItemDrop.ItemData FirstHeld(Inventory inventory, List<ItemDrop> inputs)
    {
        if (inventory == null) return null;
        foreach (ItemDrop input in inputs)
        {
            string name = SharedName(input);
            ItemDrop.ItemData item = string.IsNullOrEmpty(name) ? null : inventory.GetItem(name, -1, false);
            if (item != null) return item;
        }
        return null;
    }

    public static ItemDrop SpawnDrop(ItemDrop prefab, Vector3 position, int stack, bool cheated)
    {
        if (prefab == null) return null;
        ItemDrop drop = UnityEngine.Object.Instantiate<ItemDrop>(prefab, position, Quaternion.identity);
        if (drop == null) return null;
        if (drop.m_itemData != null) drop.m_itemData.m_stack = stack;
        ItemDrop.OnCreateNew(drop, cheated);
        return drop;
    }
}
