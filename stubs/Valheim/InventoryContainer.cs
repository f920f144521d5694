// Stand-in for Valheim's Container (a chest whose inventory lives in its ZDO) and TombStone,
// written for HeimToolz's tests; not the game's code.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    // True while this client has the chest open (Interact / InventoryGui.Show).
    public bool m_opened;
    private bool m_loading;
    // The s_items array last written or read here; a different array in the ZDO means someone else changed the chest.
    private byte[] m_lastItemData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Update()
    {
        CheckForChanges();
    }

    private void OnDestroy()
    {
        if (InventoryGui.instance != null && ReferenceEquals(InventoryGui.instance.m_currentContainer, this)) InventoryGui.instance.Hide();
    }

    private ZNetView GetNView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    // Reloads the inventory when the ZDO's item data was replaced from outside (e.g. by another client or a remote edit).
    public void CheckForChanges()
    {
        ZNetView nview = GetNView();
        if (m_inventory == null || nview == null || !nview.IsValid()) return;
        byte[] data = nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        if (!ReferenceEquals(data, m_lastItemData)) Load();
    }

    public void Load()
    {
        ZNetView nview = GetNView();
        if (m_inventory == null || nview == null || !nview.IsValid()) return;
        byte[] data = nview.GetZDO().GetByteArray(ZDOVars.s_items, null);
        m_lastItemData = data;
        if (data == null || data.Length == 0) return;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(data));
        }
        finally
        {
            m_loading = false;
        }
    }

    private void OnContainerChanged()
    {
        if (m_loading) return;
        Save();
    }

    // Writes the inventory into the ZDO (s_items) as ZPackage bytes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        ZNetView nview = GetNView();
        if (m_inventory == null || nview == null || !nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        byte[] data = pkg.GetArray();
        m_lastItemData = data;
        nview.GetZDO().Set(ZDOVars.s_items, data);
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        Player player = character as Player;
        if (player != null && !CheckAccess(player.GetPlayerID())) return false;
        SetInUse(true);
        if (InventoryGui.instance != null && !ReferenceEquals(InventoryGui.instance.m_currentContainer, this)) InventoryGui.instance.Show(this);
        return true;
    }

    public bool IsInUse()
    {
        if (m_opened) return true;
        ZNetView nview = GetNView();
        return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    public void SetInUse(bool inUse)
    {
        m_opened = inUse;
        ZNetView nview = GetNView();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // A chest without a network record is local and so ours.
    public bool IsOwner()
    {
        ZNetView nview = GetNView();
        return nview == null || !nview.IsValid() || nview.IsOwner();
    }

    public long GetCreator()
    {
        if (m_piece == null) m_piece = GetComponent<Piece>();
        if (m_piece != null) return m_piece.GetCreator();
        ZNetView nview = GetNView();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        long creator = GetCreator();
        return creator == 0L || creator == playerID;
    }

    // The chest was destroyed in the world: its items fall out as drops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed()
    {
        if (m_inventory == null) return;
        Vector3 position = transform.position + Vector3.up * 0.5f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            ItemDrop.DropItem(item, item.m_stack, position, Quaternion.identity);
        }
        m_inventory.RemoveAll();
    }
}

public class TombStone : MonoBehaviour
{
}
