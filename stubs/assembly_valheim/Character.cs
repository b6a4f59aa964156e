// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A living creature or player. Health and maximum health live in the object's ZDO (ZDOVars.s_health,
// s_maxHealth) when it has a valid ZNetView, else on the component. A hit (RPC_Damage) passes the status effects
// and resistances, then ApplyDamage subtracts it; at 0 health the character dies (OnDeath): it drops its loot and
// is destroyed. Movement is plain: each physics step moves the body along the set move direction.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Each physics step here moves the transform straight along the move direction, with no gravity or
/// collisions, while the game's Character drives a Rigidbody.
/// </summary>
public class Character : MonoBehaviour, IDestructible
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Boss,
        Dverger,
        PlayerSpawned
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = string.Empty;
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_aiSkipTarget;

    /// <summary>Maximum health the character starts with.</summary>
    public float m_health = 10f;

    public float m_speed = 4f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 7f;

    public HitData.DamageModifiers m_damageModifiers;

    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Animator m_animator;
    [NonSerialized] public SEMan m_seman;

    [NonSerialized] protected Vector3 m_moveDir;
    [NonSerialized] protected bool m_run;
    [NonSerialized] protected bool m_dead;

    // Health of a character without a network object.
    [NonSerialized] private float m_localMaxHealth = -1f;
    [NonSerialized] private float m_localHealth = -1f;

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (HasNetworkState())
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    public virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    private void FixedUpdate()
    {
        CustomFixedUpdate(Time.fixedDeltaTime);
    }

    /// <summary>One physics step on the owner: status effects, movement, death at 0 health.</summary>
    public virtual void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }

        m_seman.Update(fixedDeltaTime);
        UpdateMotion(fixedDeltaTime);
        if (!m_dead && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    private void UpdateMotion(float dt)
    {
        if (m_dead || m_moveDir == Vector3.zero)
        {
            return;
        }

        transform.position += m_moveDir * (m_run ? m_runSpeed : m_speed) * dt;
        Vector3 facing = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (facing != Vector3.zero)
        {
            transform.rotation = Quaternion.LookRotation(facing);
        }
    }

    public Faction GetFaction()
    {
        return m_faction;
    }

    public virtual bool IsPlayer()
    {
        return false;
    }

    public virtual bool IsDead()
    {
        return m_dead;
    }

    public virtual bool IsTeleporting()
    {
        return false;
    }

    public virtual bool InAttack()
    {
        return false;
    }

    /// <summary>Dungeons and other interiors sit high above the world.</summary>
    public bool InInterior()
    {
        return transform.position.y > 3000f;
    }

    /// <summary>Whether this peer runs the character: it owns the object's ZDO.</summary>
    public bool IsOwner()
    {
        return HasNetworkState() && m_nview.IsOwner();
    }

    public ZDOID GetZDOID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    }

    public SEMan GetSEMan()
    {
        return m_seman;
    }

    public BaseAI GetBaseAI()
    {
        return GetComponent<BaseAI>();
    }

    public float GetRadius()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule ? capsule.radius : 0f;
    }

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        return capsule ? transform.TransformPoint(capsule.center) : transform.position;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir;
    }

    public void SetRun(bool run)
    {
        m_run = run;
    }

    // ---- Health ---------------------------------------------------------------------------------------------

    private bool HasNetworkState()
    {
        return m_nview != null && m_nview.IsValid();
    }

    public float GetMaxHealth()
    {
        if (HasNetworkState())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, m_health);
        }

        return m_localMaxHealth >= 0f ? m_localMaxHealth : m_health;
    }

    public void SetMaxHealth(float health)
    {
        if (HasNetworkState())
        {
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
        }
        else
        {
            m_localMaxHealth = health;
        }

        if (GetHealth() > health)
        {
            SetHealth(health);
        }
    }

    public float GetHealth()
    {
        if (HasNetworkState())
        {
            return m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth());
        }

        return m_localHealth >= 0f ? m_localHealth : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        if (HasNetworkState())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, health);
        }
        else
        {
            m_localHealth = health;
        }
    }

    // ---- Damage ---------------------------------------------------------------------------------------------

    /// <summary>Sends the hit to the owner of the character.</summary>
    public void Damage(HitData hit)
    {
        if (HasNetworkState())
        {
            m_nview.InvokeRPC("RPC_Damage", hit);
        }
        else
        {
            RPC_Damage(0L, hit);
        }
    }

    /// <summary>
    /// Here a hit only passes the status effects and resistances before health is subtracted; the
    /// game's version also handles steps such as blocking and stagger.
    /// </summary>
    public void RPC_Damage(long sender, HitData hit)
    {
        if (HasNetworkState() && !m_nview.IsOwner())
        {
            return;
        }

        if (IsDead())
        {
            return;
        }

        Character attacker = hit.GetAttacker();
        m_seman.OnDamaged(hit, attacker);
        hit.ApplyResistance(GetDamageModifiers());
        ApplyDamage(hit, true, true);
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        return m_damageModifiers;
    }

    /// <summary>
    /// This stub ignores showDamageText, triggerEffects and mod and only subtracts health, while
    /// the game uses them to show the floating damage number and play hit effects.
    /// </summary>
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects,
        HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead())
        {
            return;
        }

        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    /// <summary>Dies once: drops the loot, then the object goes.</summary>
    public virtual void OnDeath()
    {
        if (m_dead)
        {
            return;
        }

        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop)
        {
            drop.OnDeath();
        }

        if (HasNetworkState() && ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Object.Destroy(gameObject);
        }
    }

    // ---- Hover ----------------------------------------------------------------------------------------------

    public virtual string GetHoverText()
    {
        return GetHoverName();
    }

    public virtual string GetHoverName()
    {
        return m_name;
    }
}
