// Stand-in for Valheim's InventoryGui (open chest, drag item, crafting panel and requirement rows),
// written for HeimToolz's tests; not the game's code. It builds the few UI objects the mod reads; nothing is drawn.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_stackAllButton;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public Recipe m_selectedRecipe;
    public int m_craftAmount = 1;
    public bool m_visible;

    private void Awake()
    {
        instance = this;
        if (m_container == null)
        {
            GameObject panel = new GameObject("Container", typeof(RectTransform));
            panel.transform.SetParent(transform, false);
            m_container = panel.transform as RectTransform;
        }
        if (m_containerName == null)
        {
            GameObject nameObject = new GameObject("container_name", typeof(RectTransform));
            nameObject.transform.SetParent(m_container, false);
            m_containerName = nameObject.AddComponent<TextMeshProUGUI>();
        }
        if (m_stackAllButton == null)
        {
            GameObject buttonObject = new GameObject("StackAll", typeof(RectTransform));
            buttonObject.transform.SetParent(m_container, false);
            m_stackAllButton = buttonObject.AddComponent<Button>();
            GameObject label = new GameObject("Text", typeof(RectTransform));
            label.transform.SetParent(buttonObject.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = "Stack All";
        }
        if (m_recipeRequirementList == null || m_recipeRequirementList.Length == 0)
        {
            m_recipeRequirementList = new GameObject[4];
            for (int i = 0; i < m_recipeRequirementList.Length; i++) m_recipeRequirementList[i] = CreateRequirementElement("req" + i, transform);
        }
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A requirement row: children "res_name" and "res_amount", each with a text component.
    public static GameObject CreateRequirementElement(string name, Transform parent)
    {
        GameObject row = new GameObject(name, typeof(RectTransform));
        if (parent != null) row.transform.SetParent(parent, false);
        foreach (string childName in new[] { "res_name", "res_amount" })
        {
            GameObject child = new GameObject(childName, typeof(RectTransform));
            child.transform.SetParent(row.transform, false);
            child.AddComponent<TextMeshProUGUI>();
        }
        return row;
    }

    public bool IsContainerOpen()
    {
        return m_currentContainer != null;
    }

    public void Show(Container container)
    {
        if (m_currentContainer != null && !ReferenceEquals(m_currentContainer, container)) m_currentContainer.SetInUse(false);
        m_visible = true;
        m_currentContainer = container;
        if (container == null) return;
        container.SetInUse(true);
        if (m_containerName != null) m_containerName.text = container.m_name;
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_dragItem = null;
        m_dragInventory = null;
        m_visible = false;
    }

    // Crafts the selected recipe m_craftAmount times when the player has what it needs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Unlike the game, no crafting station, upgrade, quality, variant or crafter name is
        // handled and no crafting time passes; the items are added at once.
        Recipe recipe = m_selectedRecipe;
        if (player == null || recipe == null || recipe.m_item == null) return;
        int amount = Math.Max(1, m_craftAmount);
        if (!player.HaveRequirements(recipe, false, 1, amount)) return;
        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData probe = recipe.m_item.m_itemData.Clone();
        probe.m_worldLevel = Game.m_worldLevel;
        int total = Math.Max(1, recipe.m_amount) * amount;
        if (inventory.GetFreeSpaceFor(probe) < total) return;
        player.ConsumeResources(recipe.m_resources, 1, -1, amount);
        inventory.AddItem(recipe.m_item.gameObject, total);
    }

    // Fills one requirement row: "res_name" gets the item name, "res_amount" "<have>/<need>".
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (elementRoot == null) return false;
        int need = req != null && req.m_resItem != null ? req.GetAmount(quality) * Math.Max(1, craftMultiplier) : 0;
        if (need <= 0)
        {
            elementRoot.gameObject.SetActive(false);
            return false;
        }
        elementRoot.gameObject.SetActive(true);
        string itemName = req.m_resItem.m_itemData.m_shared.m_name;
        int have = player != null && player.GetInventory() != null ? player.GetInventory().CountItems(itemName) : 0;
        SetChildText(elementRoot, "res_name", itemName);
        SetChildText(elementRoot, "res_amount", have + "/" + need);
        return true;
    }

    private static void SetChildText(Transform root, string childName, string value)
    {
        Transform child = root.Find(childName);
        TMP_Text text = child != null ? child.GetComponent<TMP_Text>() : null;
        if (text != null) text.text = value;
    }

    // Fills m_recipeRequirementList from the selected recipe.
    public void UpdateRecipeRequirements(Player player)
    {
        Piece.Requirement[] resources = m_selectedRecipe != null ? m_selectedRecipe.m_resources : null;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            if (m_recipeRequirementList[i] == null) continue;
            Piece.Requirement req = resources != null && i < resources.Length ? resources[i] : null;
            SetupRequirement(m_recipeRequirementList[i].transform, req, player, true, 1, m_craftAmount);
        }
    }
}
