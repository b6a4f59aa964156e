// Stand-in for the game (Valheim): holds only what this project uses.
// A grave: it names its owner, opens its container, and despawns (each second, on its owner's
// side) once the container is empty.
using UnityEngine;

public class TombStone : MonoBehaviour, Interactable
{
    public string m_text = "$piece_tombstone";

    private Container m_container;
    private ZNetView m_nview;
    private string m_ownerName = "";
    private long m_ownerUID;
    private float m_despawnTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    private void Update()
    {
        // The game runs UpdateDespawn once a second (InvokeRepeating).
        m_despawnTimer += Time.deltaTime;
        if (m_despawnTimer < 1f)
            return;
        m_despawnTimer = 0f;
        UpdateDespawn();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerUID = ownerUID;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set("ownerName", ownerName);
            m_nview.GetZDO().Set("owner", ownerUID);
        }
    }

    public string GetOwnerName()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetString("ownerName") : m_ownerName;
    }

    public long GetOwner()
    {
        return m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong("owner") : m_ownerUID;
    }

    private bool IsEmpty() => !m_container || m_container.GetInventory().NrOfItems() == 0;

    public string GetHoverText()
    {
        if ((m_nview && !m_nview.IsValid()) || IsEmpty())
            return "";

        string text = m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || IsEmpty())
            return false;

        return m_container.Interact(character, false, false);
    }

    public void UpdateDespawn()
    {
        if (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))
            return;

        PositionCheck();
        if (!IsEmpty())
            return;

        if (m_nview && ZNetScene.instance)
            ZNetScene.instance.Destroy(gameObject);
        else
            Destroy(gameObject);
    }

    /// <summary>A grave that sank under the ground is lifted back onto it.</summary>
    private void PositionCheck()
    {
        if (ZoneSystem.instance == null)
            return;

        Vector3 position = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(position);
        if (position.y < ground - 1f)
        {
            position.y = ground + 0.5f;
            transform.position = position;
        }
    }
}
