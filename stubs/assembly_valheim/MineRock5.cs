// Stand-in for the game (Valheim): holds only what this project uses.
// A large mineable rock: damage lowers its health and, where it is set to, alerts the wards
// around it; it is destroyed when no health is left.
using UnityEngine;

public class MineRock5 : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 2f;
    public bool m_triggerPrivateArea;

    private ZNetView m_nview;
    private float m_damage;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth() => m_health - m_damage;

    /// <summary>A hit; the game routes it to the object's owner as the RPC below.</summary>
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))
            return;
        if (m_damage >= m_health)
            return;

        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
            return;

        m_damage += damage;
        bool destroyed = m_damage >= m_health;
        if (m_triggerPrivateArea)
        {
            Character attacker = hit.GetAttacker();
            if (attacker)
                PrivateArea.OnObjectDamaged(transform.position, attacker, destroyed);
        }

        if (destroyed)
        {
            if (m_nview && ZNetScene.instance)
                ZNetScene.instance.Destroy(gameObject);
            else
                Destroy(gameObject);
        }
    }
}
