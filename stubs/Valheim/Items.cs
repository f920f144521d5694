// Stand-in for Valheim's item classes (ItemDrop with ItemData and its shared data, Vector2i, ObjectDB),
// written for HeimToolz's tests; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Utility,
            Tool
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public bool m_pickedUp;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        // Independent copy: own custom data, same shared data.
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return copy;
        }

        /// <summary>
        /// Quality and world level are ignored here, so the shared damages come back unchanged for
        /// every item. The game's GetDamage adds per-level damage for quality above 1.
        /// </summary>
        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack != null ? m_shared.m_attack.m_reloadTime : 0f;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }
    }

    // Test/host helper: an asset-like item prefab (ZNetView + ItemDrop) whose drop prefab is itself.
    public static ItemDrop CreatePrefab(string prefabName, string sharedName, int maxStack = 50)
    {
        GameObject prefab = GameObject.CreatePrefab(prefabName);
        prefab.AddComponent<ZNetView>();
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_stack = 1;
        return drop;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy's self reference points at the copy; the item belongs to the ObjectDB prefab of the same name.
        string prefabName = GetPrefabName(gameObject.name);
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
            ItemDrop source = prefab.GetComponent<ItemDrop>();
            if (source != null && source.m_itemData != null && source.m_itemData.m_shared != null) m_itemData.m_shared = source.m_itemData.m_shared;
        }
        Load();
    }

    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).Trim();
    }

    /// <summary>
    /// Only stack, quality, variant, world level and the cheat flag reach the ZDO here, and Load
    /// reads back only those. The game's ItemDrop also stores durability and the crafter's ID and
    /// name, so in this stub those fields keep their prefab values on a reloaded drop.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        zdo.Set(ZDOVars.s_variant, m_itemData.m_variant);
        zdo.Set(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_cheated, m_itemData.m_cheated);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        m_itemData.m_variant = zdo.GetInt(ZDOVars.s_variant, m_itemData.m_variant);
        m_itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, m_itemData.m_worldLevel);
        m_itemData.m_cheated = zdo.GetBool(ZDOVars.s_cheated, m_itemData.m_cheated);
    }

    // Called on a freshly spawned drop: stamps the world level and the cheat flag and stores them.
    public static void OnCreateNew(ItemDrop item, bool cheated)
    {
        if (item == null) return;
        item.m_itemData.m_worldLevel = Game.m_worldLevel;
        item.m_itemData.m_cheated = cheated;
        item.Save();
    }

    // Spawns `amount` of the item (its whole stack when amount <= 0) as a drop in the world.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null) return null;
        GameObject prefab = item.m_dropPrefab;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        drop.m_itemData.m_stack = amount > 0 ? amount : item.m_stack;
        drop.Save();
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Rebuilds the name index of m_items.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        return string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());
    }

    /// <summary>
    /// The fallback scan of m_items below goes beyond the game's ObjectDB, which looks only in
    /// m_itemByHash and gives null for an item not yet registered.
    /// </summary>
    public GameObject GetItemPrefab(int hash)
    {
        GameObject item;
        if (m_itemByHash.TryGetValue(hash, out item) && item != null) return item;
        // Items added to m_items since the last UpdateRegisters are found too.
        foreach (GameObject candidate in m_items)
        {
            if (candidate != null && candidate.name.GetStableHashCode() == hash) return candidate;
        }
        return null;
    }
}
