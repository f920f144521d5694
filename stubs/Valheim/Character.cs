// Stand-in for Valheim's Character and Humanoid (game classes), written for HeimToolz's tests; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public int m_level = 1;
    public bool m_tamed;
    public bool m_swimming;
    public bool m_inDodge;
    public Vector3 m_lookDir = Vector3.forward;
    public Transform m_eye;
    public SEMan m_seman;
    public Skills m_skills;
    // Last hit received by Damage (after any prefix changed it) and the total it took off.
    public HitData m_lastHit;
    public float m_lastDamageTaken;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        if (m_skills == null) m_skills = GetComponent<Skills>();
    }

    /// <summary>
    /// Only reads the m_swimming flag the tests set, where the game works swimming out from the
    /// water around the character.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool IsSwimming()
    {
        return m_swimming;
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public bool InDodge()
    {
        return m_inDodge;
    }

    public Vector3 GetLookDir()
    {
        return m_lookDir;
    }

    public SEMan GetSEMan()
    {
        if (m_seman == null) m_seman = new SEMan(this);
        return m_seman;
    }

    public Skills GetSkills()
    {
        if (m_skills == null) m_skills = GetComponent<Skills>();
        return m_skills;
    }

    /// <summary>
    /// Takes the hit's total straight off health, with none of the game's resistances, armor,
    /// blocking or network step.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null) return;
        m_lastHit = hit;
        m_lastDamageTaken = hit.GetTotalDamage();
        SetHealth(m_health - m_lastDamageTaken);
    }

    /// <summary>
    /// showText is ignored here, so no heal number is shown, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(m_health + hp, GetMaxHealth()));
    }

    public float GetHealth()
    {
        return m_health;
    }

    public void SetHealth(float health)
    {
        m_health = Mathf.Max(0f, health);
    }

    public float GetMaxHealth()
    {
        return m_maxHealth;
    }

    public void SetLevel(int level)
    {
        m_level = Mathf.Max(1, level);
    }

    public int GetLevel()
    {
        return m_level;
    }

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
    }

    public bool IsTamed()
    {
        return m_tamed;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    public ItemDrop.ItemData m_helmetItem;
    public ItemDrop.ItemData m_shoulderItem;
    public ItemDrop.ItemData m_utilityItem;
    // Hand items put away while swimming (UpdateEquipment).
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public bool m_blocking;

    protected override void Awake()
    {
        base.Awake();
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory("Inventory", null, 8, 4);
        return m_inventory;
    }

    public ItemDrop.ItemData GetRightItem()
    {
        return m_rightItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem);
    }

    // Refused while swimming (the equipment-in-water transpiler replaces the IsSwimming call).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (IsSwimming()) return false;
        string type = item.m_shared.m_itemType.ToString();
        if (type.Contains("Helmet")) { Unequip(ref m_helmetItem); m_helmetItem = item; }
        else if (type.Contains("Chest")) { Unequip(ref m_chestItem); m_chestItem = item; }
        else if (type.Contains("Legs")) { Unequip(ref m_legItem); m_legItem = item; }
        else if (type.Contains("Shoulder")) { Unequip(ref m_shoulderItem); m_shoulderItem = item; }
        else if (type.Contains("Utility")) { Unequip(ref m_utilityItem); m_utilityItem = item; }
        else if (type.Contains("Shield")) { Unequip(ref m_leftItem); m_leftItem = item; }
        else { Unequip(ref m_rightItem); m_rightItem = item; }
        item.m_equipped = true;
        OnEquipmentChanged();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        if (item == m_hiddenLeftItem) m_hiddenLeftItem = null;
        item.m_equipped = false;
        OnEquipmentChanged();
    }

    private void Unequip(ref ItemDrop.ItemData slot)
    {
        if (slot != null) slot.m_equipped = false;
        slot = null;
    }

    protected virtual void OnEquipmentChanged()
    {
    }

    // Puts the hand items away while swimming and takes them out again on land (the equipment-in-water
    // transpiler replaces the IsSwimming call).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEquipment(float dt)
    {
        if (IsSwimming())
        {
            if (m_rightItem == null && m_leftItem == null) return;
            if (m_rightItem != null) { m_hiddenRightItem = m_rightItem; m_rightItem = null; }
            if (m_leftItem != null) { m_hiddenLeftItem = m_leftItem; m_leftItem = null; }
            OnEquipmentChanged();
        }
        else if (m_hiddenRightItem != null || m_hiddenLeftItem != null)
        {
            if (m_rightItem == null) m_rightItem = m_hiddenRightItem;
            if (m_leftItem == null) m_leftItem = m_hiddenLeftItem;
            m_hiddenRightItem = null;
            m_hiddenLeftItem = null;
            OnEquipmentChanged();
        }
    }

    // A hit is blocked while the character holds block.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        // Any non-null hit counts as blocked while m_blocking is set; the game also weighs
        // direction, block power and stamina.
        if (hit == null || !m_blocking) return false;
        return true;
    }
}
