// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A creature's brain: each physics step on the owner runs UpdateAI. Moving means setting the character's move
// direction; there is no navigation mesh, so every point counts as reachable and paths are straight lines.
// Characters of different factions are enemies, except that a boss fights only players and what players spawn.
using System;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    /// <summary>Layers that block the view; set by the first AI that wakes.</summary>
    public static int m_viewBlockMask;

    public float m_viewRange = 50f;
    public float m_hearRange = 20f;

    /// <summary>How far an idle creature strays from its spawn (or patrol) point.</summary>
    public float m_randomMoveRange = 4f;

    [NonSerialized] protected Character m_character;
    [NonSerialized] protected ZNetView m_nview;
    [NonSerialized] protected bool m_alerted;
    [NonSerialized] protected Vector3 m_spawnPoint;
    [NonSerialized] protected Vector3 m_patrolPoint;
    [NonSerialized] protected bool m_patrol;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        if (m_viewBlockMask == 0)
        {
            m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock");
        }
    }

    private void FixedUpdate()
    {
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>One AI step; false when this peer does not run the creature (not its owner, or it is dead).</summary>
    public virtual bool UpdateAI(float dt)
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return false;
        }

        if (m_character == null)
        {
            m_character = GetComponent<Character>();
        }

        return m_character != null && !m_character.IsDead();
    }

    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }

        if (a.GetFaction() == Character.Faction.Boss || b.GetFaction() == Character.Faction.Boss)
        {
            Character.Faction other = a.GetFaction() == Character.Faction.Boss ? b.GetFaction() : a.GetFaction();
            return other == Character.Faction.Players || other == Character.Faction.PlayerSpawned;
        }

        return a.GetFaction() != b.GetFaction();
    }

    /// <summary>The nearest living enemy that this creature can see or hear.</summary>
    public Character FindEnemy()
    {
        Character closest = null;
        float closestDistance = float.MaxValue;
        foreach (Character candidate in Character.GetAllCharacters())
        {
            if (candidate == m_character || candidate.IsDead() || candidate.m_aiSkipTarget ||
                !IsEnemy(m_character, candidate) || !CanSenseTarget(candidate))
            {
                continue;
            }

            float distance = Vector3.Distance(candidate.transform.position, transform.position);
            if (distance < closestDistance)
            {
                closest = candidate;
                closestDistance = distance;
            }
        }

        return closest;
    }

    public bool CanSeeTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }

        Vector3 eye = m_character.GetCenterPoint();
        Vector3 center = target.GetCenterPoint();
        return Vector3.Distance(eye, center) <= m_viewRange && !Physics.Linecast(eye, center, m_viewBlockMask);
    }

    public bool CanSenseTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }

        return Vector3.Distance(target.transform.position, transform.position) <= m_hearRange || CanSeeTarget(target);
    }

    public bool HavePath(Vector3 target)
    {
        return true;
    }

    /// <summary>Walks after the object, running when far behind, and stops within the follow distance.</summary>
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        bool run = distance > 10f;
        if (distance < 3f)
        {
            StopMoving();
            return;
        }

        MoveTo(dt, go.transform.position, 0f, run);
    }

    /// <summary>Heads for the point; true once within dist (at least half a metre) of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }

        MoveTowards(delta.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    /// <summary>Idle: returns to the patrol (else spawn) point when it strayed too far, else stands.</summary>
    public void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        if (Vector3.Distance(transform.position, center) > m_randomMoveRange)
        {
            MoveTo(dt, center, 0f, false);
        }
        else
        {
            StopMoving();
        }
    }

    /// <summary>Runs straight away from the point.</summary>
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        MoveTowards(away.normalized, true);
        return true;
    }

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public virtual bool IsSleeping()
    {
        return false;
    }

    public void SetPatrolPoint()
    {
        m_patrolPoint = transform.position;
        m_patrol = true;
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
    }
}
