// Stand-in for the game (Valheim): holds only what this project uses.
// Shares a character's animator state over the network; here it sets the animator and records the speed in
// the object's ZDO.
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private static readonly int s_animSpeedID = "anim_speed".GetStableHashCode();

    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public void SetSpeed(float speed)
    {
        if (!m_animator) m_animator = GetComponentInChildren<Animator>();
        if (m_animator) m_animator.speed = speed;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(s_animSpeedID, speed);
    }
}
