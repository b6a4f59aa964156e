// Stand-in for the game (Valheim): holds only what this project uses.
// A trader: its stock, its store window on interaction, and what it says to a player nearby or
// after a trade.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Trader : MonoBehaviour, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey;
        public string m_tooltip;
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "Haldor";
    public float m_standRange = 15f;
    public float m_greetRange = 5f;
    public float m_byeRange = 5f;
    public List<TradeItem> m_items = new List<TradeItem>();
    public float m_randomTalkInterval = 30f;
    public List<string> m_randomTalk = new List<string>();
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomGoodbye = new List<string>();
    public List<string> m_randomStartTrade = new List<string>();
    public List<string> m_randomBuy = new List<string>();
    public List<string> m_randomSell = new List<string>();

    private bool m_didGreet;
    private bool m_didGoodbye;
    private float m_randomTalkTimer;

    /// <summary>The last line this trader said (the game shows it above its head).</summary>
    private string m_lastText;

    public void Update()
    {
        Player player = Player.m_localPlayer;
        float distance = player
            ? Vector3.Distance(player.transform.position, transform.position)
            : float.PositiveInfinity;
        if (distance < Mathf.Max(m_byeRange + 3f, m_standRange))
        {
            if (!m_didGreet && distance < m_greetRange)
            {
                m_didGreet = true;
                Say(m_randomGreets);
            }

            if (m_didGreet && !m_didGoodbye && distance > m_byeRange)
            {
                m_didGoodbye = true;
                Say(m_randomGoodbye);
            }
        }

        m_randomTalkTimer += Time.deltaTime;
        if (m_randomTalkTimer >= m_randomTalkInterval)
        {
            m_randomTalkTimer = 0f;
            if (distance < m_standRange)
                Say(m_randomTalk);
        }
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
            return false;

        StoreGui.instance.Show(this);
        Say(m_randomStartTrade);
        return false;
    }

    public void OnBought(TradeItem item)
    {
        Say(m_randomBuy);
    }

    public void OnSold()
    {
        Say(m_randomSell);
    }

    public List<TradeItem> GetAvailableItems()
    {
        List<TradeItem> available = new List<TradeItem>();
        foreach (TradeItem item in m_items)
        {
            if (string.IsNullOrEmpty(item.m_requiredGlobalKey) ||
                (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(item.m_requiredGlobalKey)))
                available.Add(item);
        }

        return available;
    }

    /// <summary>
    /// Only the chosen line is stored. Unlike the game's trader, nothing appears in chat and no
    /// talk animation is triggered.
    /// </summary>
    private void Say(List<string> texts)
    {
        if (texts.Count == 0)
            return;
        m_lastText = texts[UnityEngine.Random.Range(0, texts.Count)];
    }
}
