// Stand-in for the game (Valheim): holds only what this project uses.
// A ward: while enabled it keeps anyone without access from building, using or damaging things
// inside its radius. Player wards give access to their builder and permitted players; wards of
// another faction (Dvergr camps) give it to no player.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public string m_name = "Guard stone";
    public float m_radius = 10f;
    public bool m_enabledByDefault;
    public Character.Faction m_ownerFaction;

    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    private ZNetView m_nview;
    private Piece m_piece;
    private readonly List<long> m_permitted = new List<long>();
    private float m_flashTime = -1f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    private bool IsEnabled()
    {
        // Wards of another faction stand enabled; a player ward is switched on by its owner.
        bool byDefault = m_enabledByDefault || m_ownerFaction != Character.Faction.Players;
        if (m_nview && m_nview.IsValid())
            return m_nview.GetZDO().GetBool("enabled", byDefault);
        return byDefault;
    }

    public void SetEnabled(bool enabled)
    {
        m_enabledByDefault = enabled;
        if (m_nview && m_nview.IsValid())
            m_nview.GetZDO().Set("enabled", enabled);
    }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 center = transform.position;
        float dx = center.x - point.x;
        float dz = center.z - point.z;
        return Mathf.Sqrt(dx * dx + dz * dz) < m_radius + radius;
    }

    /// <summary>
    /// The playerName argument is ignored, and the id goes into a local list only. The game's ward
    /// stores each permitted player's id and name in its ZDO, so other peers see the list.
    /// </summary>
    public void AddPermitted(long playerID, string playerName)
    {
        if (!m_permitted.Contains(playerID))
            m_permitted.Add(playerID);
    }

    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    private bool HaveLocalAccess()
    {
        if (m_ownerFaction != Character.Faction.Players || !Player.m_localPlayer)
            return false;
        if (m_piece && m_piece.IsCreator())
            return true;
        return IsPermitted(Player.m_localPlayer.GetPlayerID());
    }

    /// <summary>
    /// Only the time is recorded and flashAll is ignored, so nothing is shown. The game's ward
    /// plays its shield flash effect here.
    /// </summary>
    private void FlashShield(bool flashAll)
    {
        m_flashTime = Time.time;
    }

    public static bool InsideFactionArea(Vector3 point, Character.Faction faction)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.m_ownerFaction == faction && area.IsInside(point, 0f))
                return true;
        }

        return false;
    }

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        List<PrivateArea> denied = new List<PrivateArea>();
        bool access;
        if (wardCheck)
        {
            access = true;
            foreach (PrivateArea area in m_allAreas)
            {
                if (area.IsEnabled() && area.IsInside(point, radius) && !area.HaveLocalAccess())
                {
                    access = false;
                    denied.Add(area);
                }
            }
        }
        else
        {
            access = false;
            foreach (PrivateArea area in m_allAreas)
            {
                if (!area.IsEnabled() || !area.IsInside(point, radius))
                    continue;
                if (area.HaveLocalAccess())
                    access = true;
                else
                    denied.Add(area);
            }
        }

        if (access || denied.Count == 0)
            return true;

        if (flash)
        {
            foreach (PrivateArea area in denied)
                area.FlashShield(false);
        }

        return false;
    }

    /// <summary>An object inside was damaged (or destroyed) by <paramref name="attacker"/>.</summary>
    public static void OnObjectDamaged(Vector3 point, Character attacker, bool destroyed)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsEnabled() && area.IsInside(point, 0f))
                area.OnObjectDamaged(attacker, destroyed);
        }
    }

    private void OnObjectDamaged(Character attacker, bool destroyed)
    {
        if (!(attacker is Player) || HaveLocalAccess())
            return;

        FlashShield(false);
        // The ward's faction around it is alerted.
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character.GetFaction() == m_ownerFaction && character.GetBaseAI() &&
                Vector3.Distance(character.transform.position, transform.position) <= m_radius * 2f)
                character.GetBaseAI().SetAlerted(true);
        }
    }
}
