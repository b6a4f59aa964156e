// Stand-in for the game (Valheim): holds only what this project uses.
// The on-screen messages; it keeps the last ones it showed.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public class MsgData
    {
        public MessageType m_type;
        public Sprite m_icon;
        public string m_text;
        public int m_amount;
    }

    private const int MaxKeptMessages = 50;

    private static MessageHud m_instance;

    /// <summary>The messages shown, oldest first (at most the last 50).</summary>
    public readonly List<MsgData> m_messages = new List<MsgData>();

    public static MessageHud instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (Localization.instance != null)
            text = Localization.instance.Localize(text);
        m_messages.Add(new MsgData { m_type = type, m_text = text, m_amount = amount, m_icon = icon });
        if (m_messages.Count > MaxKeptMessages)
            m_messages.RemoveAt(0);
    }
}
