// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// One swing or shot of a weapon. At its hit time it fires its projectiles, or hits every object within reach
// (melee) or within the radius around the point in front of the attacker (area); each object hit takes the
// weapon's damage. The attack ends after its duration.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Projectile,
        Area
    }

    public class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 point;
    }

    public AttackType m_attackType;
    public float m_attackHitTime;
    public float m_attackDuration = 1f;
    public float m_attackRange = 1.5f;
    public float m_attackRadius = 2f;
    public float m_attackHeight = 1f;
    public float m_damageMultiplier = 1f;
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;

    [NonSerialized] public Humanoid m_character;
    [NonSerialized] public ItemDrop.ItemData m_weapon;
    [NonSerialized] private float m_time;
    [NonSerialized] private bool m_attackTriggered;
    [NonSerialized] private readonly List<HitPoint> m_hitPoints = new List<HitPoint>();

    public Attack Clone()
    {
        Attack copy = (Attack)MemberwiseClone();
        copy.m_time = 0f;
        copy.m_attackTriggered = false;
        return copy;
    }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (character == null || weapon == null)
        {
            return false;
        }

        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_attackTriggered = false;
        return true;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_attackTriggered && m_time >= m_attackHitTime)
        {
            m_attackTriggered = true;
            OnAttackTrigger();
        }
    }

    public bool IsDone()
    {
        return m_attackTriggered && m_time >= m_attackDuration;
    }

    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Projectile:
                FireProjectileBurst();
                break;
            case AttackType.Area:
                DoAreaAttack();
                break;
            default:
                DoMeleeAttack();
                break;
        }
    }

    /// <summary>Fires m_projectiles copies of the projectile prefab forward from the attacker.</summary>
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null)
        {
            return;
        }

        Transform attacker = m_character.transform;
        for (int i = 0; i < m_projectiles; i++)
        {
            GameObject instance = Object.Instantiate(m_attackProjectile, GetAttackOrigin(), attacker.rotation);
            Projectile projectile = instance.GetComponent<Projectile>();
            if (projectile)
            {
                projectile.Setup(m_character, CreateHitData(instance.transform.position));
            }
        }
    }

    /// <summary>Hits every object within reach of the attacker.</summary>
    public void DoMeleeAttack()
    {
        m_hitPoints.Clear();
        foreach (Collider collider in Projectile.OverlapSphere(GetAttackOrigin(), m_attackRange))
        {
            GameObject go = Projectile.FindHitObject(collider);
            if (go != null && go != m_character.gameObject)
            {
                AddHitPoint(m_hitPoints, go, collider, collider.transform.position);
            }
        }

        DamageHitPoints();
    }

    public void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point)
    {
        foreach (HitPoint hitPoint in list)
        {
            if (hitPoint.go == go)
            {
                return;
            }
        }

        list.Add(new HitPoint { go = go, collider = collider, point = point });
    }

    /// <summary>Where shots leave and reach is measured from: the attacker's position at attack height.</summary>
    public Vector3 GetAttackOrigin()
    {
        return m_character.transform.position + Vector3.up * m_attackHeight;
    }

    private void DamageHitPoints()
    {
        foreach (HitPoint hitPoint in m_hitPoints)
        {
            IDestructible destructible = hitPoint.go.GetComponent<IDestructible>();
            destructible?.Damage(CreateHitData(hitPoint.point));
        }

        m_hitPoints.Clear();
    }

    private HitData CreateHitData(Vector3 point)
    {
        var hit = new HitData
        {
            m_damage = m_weapon.GetDamage(),
            m_point = point,
            m_dir = m_character.transform.forward,
            m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
        };
        hit.ApplyModifier(m_damageMultiplier);
        hit.SetAttacker(m_character);
        return hit;
    }

    /// <summary>Hits every object within the radius around the point in front of the attacker; each is damaged
    /// as it is found, not through the hit-point list.</summary>
    public void DoAreaAttack()
    {
        Transform attacker = m_character.transform;
        Vector3 center = GetAttackOrigin() + attacker.forward * m_attackRange;
        checkHits(Projectile.OverlapSphere(center, m_attackRadius));

        void checkHits(Collider[] hits)
        {
            int index;
            Collider collider;
            GameObject hitObject;
            for (index = 0; index < hits.Length; index++)
            {
                collider = hits[index];
                hitObject = Projectile.FindHitObject(collider);
                if (hitObject == null || hitObject == m_character.gameObject)
                {
                    continue;
                }

                hitObject.GetComponent<IDestructible>()?.Damage(CreateHitData(collider.transform.position));
            }
        }
    }
}
