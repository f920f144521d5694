// Stand-in for Valheim's build pieces (Piece with Requirement and PieceCategory), PieceTable and Recipe,
// written for HeimToolz's tests; not the game's code.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc
    }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }

    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public PieceCategory m_category = PieceCategory.Misc;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;
    public long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private ZNetView GetNView()
    {
        if (m_nview == null) m_nview = GetComponent<ZNetView>();
        return m_nview;
    }

    // Records the player who built the piece (ZDO s_creator).
    public void SetCreator(long uid)
    {
        m_creator = uid;
        ZNetView nview = GetNView();
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        ZNetView nview = GetNView();
        return nview != null && nview.IsValid() ? nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
    }
}

// The build menu of a tool (hammer, hoe, cultivator); sits on the tool's item prefab.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selectedPiece;

    /// <summary>
    /// One flat index into m_pieces is used here, where the game's table keeps a separate selection
    /// for each category.
    /// </summary>
    public Piece GetSelectedPiece()
    {
        if (m_selectedPiece < 0 || m_selectedPiece >= m_pieces.Count || m_pieces[m_selectedPiece] == null) return null;
        return m_pieces[m_selectedPiece].GetComponent<Piece>();
    }

    public bool SetSelected(Piece piece)
    {
        for (int i = 0; i < m_pieces.Count; i++)
        {
            if (m_pieces[i] != null && piece != null && m_pieces[i] == piece.gameObject)
            {
                m_selectedPiece = i;
                return true;
            }
        }
        return false;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}
