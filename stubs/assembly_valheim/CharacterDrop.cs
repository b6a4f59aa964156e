// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A character's loot: on death, unless drops are disabled, each listed prefab is dropped (amount between the
// minimum and maximum) where the character stood.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    [NonSerialized] private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled)
    {
        m_dropsEnabled = enabled;
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var dropList = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || Random.value > drop.m_chance)
            {
                continue;
            }

            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0)
            {
                dropList.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }

        return dropList;
    }

    /// <summary>Called by the dying character.</summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }

        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            for (int i = 0; i < drop.Value; i++)
            {
                Instantiate(drop.Key, transform.position, Quaternion.identity);
            }
        }
    }
}
