// Stand-in for the game (Valheim): holds only what this project uses.
// A building piece's health: damage lowers it, and the piece is destroyed when none is left.
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    private ZNetView m_nview;
    private float m_damage;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01((m_health - m_damage) / m_health) : 0f;

    /// <summary>A hit; the game routes it to the object's owner as the RPC below.</summary>
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))
            return;
        if (m_damage >= m_health)
            return;

        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
            return;

        m_damage += damage;
        if (m_damage >= m_health)
        {
            if (m_nview && ZNetScene.instance)
                ZNetScene.instance.Destroy(gameObject);
            else
                Destroy(gameObject);
        }
    }
}
