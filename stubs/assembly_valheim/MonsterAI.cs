// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A monster's brain. Each step: every 2 s it looks for the nearest enemy; with a target it walks into its
// weapon's reach and attacks once per attack interval; without one it follows its follow target, else idles.
using System;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public float m_circleTargetInterval;
    public float m_minAttackInterval;
    public bool m_sleeping;

    [NonSerialized] public Character m_targetCreature;
    [NonSerialized] public StaticTarget m_targetStatic;
    [NonSerialized] public Vector3 m_lastKnownTargetPos;
    [NonSerialized] public bool m_beenAtLastPos;
    [NonSerialized] public float m_pauseTimer;
    [NonSerialized] public float m_updateTargetTimer;
    [NonSerialized] public GameObject m_follow;
    [NonSerialized] public float m_timeSinceAttacking;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }

        Humanoid humanoid = m_character as Humanoid;
        // Unlike the game's MonsterAI, this one does not flee, circle its target
        // (m_circleTargetInterval is never read) or search the last known target position.
        // canHearTarget and canSeeTarget are filled in but steer nothing.
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        m_timeSinceAttacking += dt;

        bool haveTarget = m_targetCreature != null || m_targetStatic != null;
        if (!haveTarget)
        {
            if (m_follow)
            {
                Follow(m_follow, dt);
            }
            else
            {
                IdleMovement(dt);
            }

            return true;
        }

        Vector3 targetPoint = m_targetCreature != null ? m_targetCreature.transform.position : m_targetStatic.GetCenter();
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (weapon == null)
        {
            MoveTo(dt, targetPoint, 0f, true);
            return true;
        }

        float distance = Vector3.Distance(targetPoint, transform.position);
        if (distance > weapon.m_shared.m_aiAttackRange)
        {
            MoveTo(dt, targetPoint, weapon.m_shared.m_aiAttackRange, true);
            return true;
        }

        StopMoving();
        float attackInterval = Mathf.Max(weapon.m_shared.m_aiAttackInterval, m_minAttackInterval);
        if (m_timeSinceAttacking >= attackInterval && !humanoid.InAttack() &&
            humanoid.StartAttack(m_targetCreature, false))
        {
            m_timeSinceAttacking = 0f;
        }

        return true;
    }

    /// <summary>Every 2 s looks for the nearest enemy; drops a target that died or is no longer an enemy.</summary>
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = false;
        canSeeTarget = false;
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f)
        {
            m_updateTargetTimer = 2f;
            Character enemy = FindEnemy();
            if (enemy)
            {
                m_targetCreature = enemy;
                m_targetStatic = null;
            }
        }

        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_character, m_targetCreature)))
        {
            m_targetCreature = null;
        }

        if (m_targetCreature != null)
        {
            canSeeTarget = CanSeeTarget(m_targetCreature);
            canHearTarget = CanSenseTarget(m_targetCreature);
            if (canSeeTarget || canHearTarget)
            {
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                m_beenAtLastPos = false;
            }
        }
    }

    public void SetTarget(Character attacker)
    {
        if (attacker == null)
        {
            return;
        }

        m_targetCreature = attacker;
        m_targetStatic = null;
        m_lastKnownTargetPos = attacker.transform.position;
        m_beenAtLastPos = false;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public StaticTarget GetStaticTarget()
    {
        return m_targetStatic;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public override bool IsSleeping()
    {
        return m_sleeping;
    }
}
