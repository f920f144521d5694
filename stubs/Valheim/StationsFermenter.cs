// Stand-in for Valheim's Fermenter (game class), written for HeimToolz's tests; not the game's code.
// The ZDO holds the fermenting input's prefab name, the Time.time it started and its cheated flag.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public enum Status
    {
        Empty,
        Fermenting,
        Exposed,
        Ready
    }

    public static readonly int s_cheatedKey = "ContentCheated".GetStableHashCode();

    public string m_name = "Fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    // True while the fermenter has no roof over it.
    public bool m_exposed;
    public int m_delayedTapItem = -1;
    public bool m_delayedTapItemCheated;
    public ZNetView m_nview;
    private readonly Dictionary<int, object> m_local = new Dictionary<int, object>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private ZNetView NView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    public string GetContent()
    {
        return StationStore.GetString(NView(), m_local, ZDOVars.s_content, "");
    }

    // Puts an input (by m_from prefab name) in the fermenter as if it had started elapsedSeconds ago.
    public void SetContent(string itemName, float elapsedSeconds = 0f, bool cheated = false)
    {
        StationStore.SetString(NView(), m_local, ZDOVars.s_content, itemName);
        StationStore.SetFloat(NView(), m_local, ZDOVars.s_startTime, Time.time - elapsedSeconds);
        StationStore.SetBool(NView(), m_local, s_cheatedKey, cheated);
    }

    public float GetFermentationTime()
    {
        if (string.IsNullOrEmpty(GetContent())) return 0f;
        return Mathf.Max(0f, Time.time - StationStore.GetFloat(NView(), m_local, ZDOVars.s_startTime, Time.time));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Status GetStatus()
    {
        if (string.IsNullOrEmpty(GetContent())) return Status.Empty;
        if (GetFermentationTime() >= m_fermentationDuration) return Status.Ready;
        return m_exposed ? Status.Exposed : Status.Fermenting;
    }

    // While exposed, the fermenting time starts again.
    public void Update()
    {
        if (GetStatus() == Status.Exposed) StationStore.SetFloat(NView(), m_local, ZDOVars.s_startTime, Time.time);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        Status status = GetStatus();
        string text = m_name + "\n( " + status + " )";
        if (status == Status.Empty && Player.m_localPlayer != null)
        {
            ItemDrop.ItemData item = FindCookableItem(Player.m_localPlayer.GetInventory());
            if (item != null) text += "\n[E] Add " + item.m_shared.m_name;
        }
        return text;
    }

    public ItemConversion GetItemConversion(int index)
    {
        return index >= 0 && index < m_conversion.Count ? m_conversion[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData FindCookableItem(Inventory inventory)
    {
        return StationStore.FirstHeld(inventory, m_conversion.ConvertAll(c => c != null ? c.m_from : null));
    }

    // Starts fermenting one input taken from the user's inventory (the given item, or the first found).
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (user == null || user.GetInventory() == null || GetStatus() != Status.Empty) return false;
        Inventory inventory = user.GetInventory();
        if (item == null) item = FindCookableItem(inventory);
        if (item == null) return false;
        ItemConversion conversion = m_conversion.Find(c => c != null && c.m_from != null && StationStore.SharedName(c.m_from) == StationStore.SharedName(item));
        if (conversion == null) return false;
        bool cheated = item.m_cheated;
        if (!inventory.RemoveItem(item, 1)) return false;
        // The content is written here directly, while the game's Fermenter sends the added input
        // as an RPC to the owner.
        SetContent(StationStore.PrefabName(conversion.m_from), 0f, cheated);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DelayedTap()
    {
        ItemConversion conversion = GetItemConversion(m_delayedTapItem);
        if (conversion == null || conversion.m_to == null) return;
        Transform point = m_outputPoint != null ? m_outputPoint : transform;
        for (int i = 0; i < conversion.m_producedItems; i++)
        {
            StationStore.SpawnDrop(conversion.m_to, point.position + Vector3.up * (0.3f * i), 1, m_delayedTapItemCheated);
        }
    }
}
