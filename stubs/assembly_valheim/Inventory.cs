// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A grid of width x height slots; each slot holds one stack of an item, up to the item's m_maxStackSize.
// Items are told apart by their shared name (m_shared.m_name) and quality.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    /// <summary>How many of the named item the inventory holds (quality -1: any quality).</summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality))
            {
                count += item.m_stack;
            }
        }

        return count;
    }

    /// <summary>Removes up to amount of the named item, emptied stacks first from the end.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_inventory[i];
            if (!Matches(item, name, itemQuality))
            {
                continue;
            }

            int taken = Mathf.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.RemoveAt(i);
            }
        }
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        return m_inventory.Remove(item);
    }

    /// <summary>Whether stack items of the prefab fit (stack -1: the prefab's own stack).</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }

        return CanAddItem(drop.m_itemData, stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0)
        {
            stack = item.m_stack;
        }

        return FreeSpaceFor(item.m_shared.m_name, item.m_quality, Mathf.Max(1, item.m_shared.m_maxStackSize)) >= stack;
    }

    /// <summary>Adds amount of the prefab's item; false (and nothing added) when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(prefab, amount))
        {
            return false;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Adds an item by prefab name, looked up in ObjectDB; null when unknown or full.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName,
        bool pickedUp = false)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || stack <= 0)
        {
            return null;
        }

        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        if (!CanAddItem(item, stack))
        {
            return null;
        }

        AddItem(item);
        return item;
    }

    /// <summary>Fills stacks of the same item first, then takes free slots.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack))
        {
            return false;
        }

        int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int remaining = item.m_stack;
        foreach (ItemDrop.ItemData existing in m_inventory)
        {
            if (remaining <= 0)
            {
                break;
            }

            if (existing == item || !Matches(existing, item.m_shared.m_name, item.m_quality) || existing.m_stack >= maxStack)
            {
                continue;
            }

            int moved = Mathf.Min(maxStack - existing.m_stack, remaining);
            existing.m_stack += moved;
            remaining -= moved;
        }

        bool first = true;
        while (remaining > 0)
        {
            ItemDrop.ItemData slot = first ? item : item.Clone();
            first = false;
            slot.m_stack = Mathf.Min(maxStack, remaining);
            remaining -= slot.m_stack;
            m_inventory.Add(slot);
        }

        return true;
    }

    private int FreeSpaceFor(string name, int quality, int maxStack)
    {
        int space = GetEmptySlots() * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality))
            {
                space += Mathf.Max(0, maxStack - item.m_stack);
            }
        }

        return space;
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);
    }
}
