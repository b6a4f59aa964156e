// Stand-in for the game (Valheim): holds only what this project uses.
// A portal: using it (with ward access) asks for its tag, which it keeps.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Interactable, TextReceiver
{
    private ZNetView m_nview;
    private string m_tag = "";

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
            return false;

        if (!PrivateArea.CheckAccess(transform.position))
        {
            if (human is Player player)
                player.Message(MessageHud.MessageType.Center, "$piece_noaccess");
            return true;
        }

        if (!TextInput.instance)
            return false;

        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    public string GetText()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("tag") : m_tag;
    }

    public void SetText(string text)
    {
        m_tag = text;
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set("tag", text);
    }
}
