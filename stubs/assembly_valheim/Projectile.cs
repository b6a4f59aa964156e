// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A fired projectile: it carries its owner and its hit. Its area hit (DoAOE) damages every valid target within
// m_aoe of the hit point. The engine stand-in has no physics world, so "within a radius" is measured from the
// colliders' positions.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_aoe;
    public HitData.DamageTypes m_damage;

    [NonSerialized] public Character m_owner;

    public void Setup(Character owner, HitData hitData)
    {
        m_owner = owner;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
        }
    }

    /// <summary>The object that takes the hit: the destructible the collider belongs to, else the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible is Component component)
        {
            return component.gameObject;
        }

        return collider.gameObject;
    }

    /// <summary>Live colliders whose position is within the radius of the point.</summary>
    internal static Collider[] OverlapSphere(Vector3 point, float radius)
    {
        var found = new List<Collider>();
        foreach (Collider collider in FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID))
        {
            if (collider.enabled && Vector3.Distance(collider.transform.position, point) <= radius)
            {
                found.Add(collider);
            }
        }

        return found.ToArray();
    }

    /// <summary>Nothing hits its own owner, and characters of the owner's faction are spared.</summary>
    public bool IsValidTarget(IDestructible destr)
    {
        if (destr == null)
        {
            return false;
        }

        Character character = destr as Character;
        if (character != null)
        {
            if (character == m_owner)
            {
                return false;
            }

            if (m_owner != null && !BaseAI.IsEnemy(m_owner, character) && !m_owner.IsPlayer())
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Damages every valid target within m_aoe of the hit point.</summary>
    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        Collider[] hits = OverlapSphere(hitPoint, m_aoe);
        var damaged = new List<GameObject>();
        for (int index = 0; index < hits.Length; index++)
        {
            GameObject hitObject = FindHitObject(hits[index]);
            if (hitObject == null || damaged.Contains(hitObject))
            {
                continue;
            }

            IDestructible destructible = hitObject.GetComponent<IDestructible>();
            if (destructible == null || !IsValidTarget(destructible))
            {
                continue;
            }

            damaged.Add(hitObject);
            var hit = new HitData
            {
                m_damage = m_damage,
                m_point = hitPoint,
                m_dir = (hitObject.transform.position - hitPoint).normalized,
                m_hitType = m_owner != null && m_owner.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit
            };
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
            didDamage = true;
            if (destructible is Character)
            {
                hitCharacter = true;
            }
        }
    }
}
