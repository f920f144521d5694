// Stand-in for Valheim's Minimap, Hud and MessageHud (game classes), written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public float m_exploreRadius = 100f;
    public float m_exploreTimer;
    // What Explore received on its last call, and how many calls it had.
    public Vector3 m_lastExplorePosition;
    public float m_lastExploreRadius;
    public int m_exploreCount;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Clears the fog around the player over m_exploreRadius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExplore(float dt, Player player)
    {
        m_exploreTimer += dt;
        float radius = m_exploreRadius;
        if (player == null) return;
        Explore(player.transform.position, radius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        // Only records the call, so no fog is cleared on any map; the game's Minimap.Explore marks
        // the area around p as explored.
        m_lastExplorePosition = p;
        m_lastExploreRadius = radius;
        m_exploreCount++;
    }
}

public class Hud : MonoBehaviour
{
    // Status-effect icon slots, one active per shown effect; new slots are cloned from the template.
    public List<RectTransform> m_statusEffects = new List<RectTransform>();
    public RectTransform m_statusEffectTemplate;
    public RectTransform m_statusEffectListRoot;
    public float m_statusEffectSpacing = 55f;
    // Requirement rows of the build HUD; each has a "res_amount" child with a TMP_Text.
    public GameObject[] m_requirementItems = new GameObject[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        int count = statusEffects != null ? statusEffects.Count : 0;
        while (m_statusEffectTemplate != null && m_statusEffects.Count < count)
        {
            GameObject slot = UnityEngine.Object.Instantiate(m_statusEffectTemplate.gameObject);
            if (m_statusEffectListRoot != null) slot.transform.SetParent(m_statusEffectListRoot, false);
            m_statusEffects.Add(slot.GetComponent<RectTransform>());
        }
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            RectTransform slot = m_statusEffects[i];
            if (slot == null) continue;
            slot.gameObject.SetActive(i < count);
            if (i < count) slot.localPosition = new Vector3(i * m_statusEffectSpacing, 0f, 0f);
        }
    }

    // Shows "<have>/<need>" for each requirement of the piece; unused rows are hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        Piece.Requirement[] resources = piece != null && piece.m_resources != null ? piece.m_resources : new Piece.Requirement[0];
        Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            GameObject row = m_requirementItems[i];
            if (row == null) continue;
            Piece.Requirement req = i < resources.Length ? resources[i] : null;
            bool used = req != null && req.m_resItem != null;
            row.SetActive(used);
            if (!used) continue;
            int need = req.GetAmount(1);
            int have = inventory != null ? inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) : 0;
            Transform amount = row.transform.Find("res_amount");
            TMPro.TMP_Text text = amount != null ? amount.GetComponent<TMPro.TMP_Text>() : null;
            if (text != null) text.text = have + "/" + need;
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;

    public string m_lastMessage;
    public MessageType m_lastMessageType;
    public List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        // Only stores the text and type, and amount and icon are ignored; the game's MessageHud
        // shows the message on screen.
        m_lastMessage = text;
        m_lastMessageType = type;
        m_messages.Add(text);
    }
}
