// Stand-in for the game (Valheim): holds only what this project uses.
// The item prefabs (by name or name hash) and the status effects. Items may be added to m_items at any time;
// lookups see them.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;

    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item) return item;
        UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out item) && item ? item : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect && effect.NameHash() == nameHash) return effect;
        return null;
    }
}
