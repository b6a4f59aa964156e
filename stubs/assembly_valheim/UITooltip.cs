// Stand-in for the game (Valheim): holds only what this project uses.
// A tooltip on a UI element: a topic and a text.
using UnityEngine;

public class UITooltip : MonoBehaviour
{
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
    }
}
