// Stand-in for the game (Valheim): holds only what this project uses.
// A build tool's pieces and the one selected for placing.
using System.Collections.Generic;
using UnityEngine;

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();

    private int m_selectedPiece;

    public void SetSelected(int index)
    {
        m_selectedPiece = index;
    }

    public GameObject GetSelectedPrefab()
    {
        return m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
    }
}
