// Stand-in for the game (Valheim): holds only what this project uses.
// The journal: a list of topics with their texts, rebuilt when it opens.
using System.Collections.Generic;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();

    public void Setup(Player player)
    {
        gameObject.SetActive(true);
        UpdateTextsList();
    }

    public void UpdateTextsList()
    {
        m_texts.Clear();
    }
}
