// Stand-in for the game (Valheim): holds only what this project uses.
// A building piece: its name and the player who built it.
using UnityEngine;

public class Piece : StaticTarget
{
    public string m_name = "";

    private ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set("creator", uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("creator") : m_creator;

    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
}
