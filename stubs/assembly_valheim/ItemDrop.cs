// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// An item prefab's component, holding the item's data; ItemData is what an inventory keeps.
using System;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            Bow,
            TwoHandedWeapon,
            Utility
        }

        public enum AiTarget
        {
            Enemy,
            Friend
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_value;
            public HitData.DamageTypes m_damages;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public Attack m_attack = new Attack();
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();

        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A copy of this item; the shared data stays shared, as between items of one prefab.</summary>
        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages;
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon ||
                   m_shared.m_itemType == ItemType.TwoHandedWeapon ||
                   m_shared.m_itemType == ItemType.Bow;
        }
    }

    public ItemData m_itemData = new ItemData();
}
