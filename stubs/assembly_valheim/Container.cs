// Stand-in for the game (Valheim): holds only what this project uses.
// A container: an inventory that a player opens (the inventory screen shows it) or empties into
// their own.
using System.Collections.Generic;
using UnityEngine;

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;

    private Inventory m_inventory;

    private void Awake()
    {
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !InventoryGui.instance)
            return false;

        InventoryGui.instance.Show(this);
        return true;
    }

    public bool TakeAll(Humanoid character)
    {
        Inventory target = character.GetInventory();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (target.AddItem(item))
                m_inventory.RemoveItem(item);
        }

        return true;
    }
}
