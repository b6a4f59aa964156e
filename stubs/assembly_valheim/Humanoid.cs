// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A character with an inventory and a weapon. It starts with its default items (the first weapon among them
// in hand) and attacks with the weapon's Attack.
using System;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];

    [NonSerialized] protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [NonSerialized] protected ItemDrop.ItemData m_rightItem;
    [NonSerialized] protected Attack m_currentAttack;
    [NonSerialized] private bool m_defaultItemsGiven;

    private void Start()
    {
        GiveDefaultItems();
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    /// <summary>Puts the default items into the inventory (once) and takes the first weapon among them.</summary>
    public void GiveDefaultItems()
    {
        if (m_defaultItemsGiven)
        {
            return;
        }

        m_defaultItemsGiven = true;
        foreach (GameObject prefab in m_defaultItems)
        {
            if (prefab == null || !m_inventory.AddItem(prefab, 1))
            {
                continue;
            }

            ItemDrop.ItemData item = m_inventory.GetAllItems()[m_inventory.GetAllItems().Count - 1];
            if (m_rightItem == null && item.IsWeapon())
            {
                EquipItem(item);
            }
        }
    }

    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null)
        {
            m_rightItem.m_equipped = false;
        }

        m_rightItem = item;
        if (item != null)
        {
            item.m_equipped = true;
        }
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        return m_rightItem;
    }

    /// <summary>Starts an attack with the current weapon; false while attacking or without a weapon.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead())
        {
            return false;
        }

        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon))
        {
            return false;
        }

        m_currentAttack = attack;
        return true;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    public override void CustomFixedUpdate(float fixedDeltaTime)
    {
        base.CustomFixedUpdate(fixedDeltaTime);
        if (m_currentAttack == null)
        {
            return;
        }

        m_currentAttack.Update(fixedDeltaTime);
        if (m_currentAttack.IsDone())
        {
            m_currentAttack = null;
        }
    }
}
