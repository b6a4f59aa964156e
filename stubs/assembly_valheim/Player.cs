// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A player character. The local one (m_localPlayer) takes input, shows messages and teleports: TeleportTo
// records the destination and the next Update moves there and ends the teleport. Building: the placement ghost
// is valid only where PrivateArea grants access, and a hovered piece is removed only there.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class Player : Humanoid
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        PrivateZone
    }

    public static Player m_localPlayer;

    private static readonly List<Player> s_players = new List<Player>();

    [NonSerialized] public PieceTable m_buildPieces;
    [NonSerialized] public GameObject m_placementGhost;
    [NonSerialized] public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    [NonSerialized] public GameObject m_hovering;

    [NonSerialized] private Skills m_skills;
    [NonSerialized] private string m_playerName = string.Empty;
    [NonSerialized] private bool m_teleporting;
    [NonSerialized] private Vector3 m_teleportTargetPos;
    [NonSerialized] private Quaternion m_teleportTargetRot;

    public Player()
    {
        m_faction = Faction.Players;
    }

    public static List<Player> GetAllPlayers()
    {
        return s_players;
    }

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        if (m_skills == null)
        {
            m_skills = gameObject.AddComponent<Skills>();
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }

        UpdateTeleport(Time.deltaTime);
        if (m_placementGhost != null)
        {
            UpdatePlacementGhost(false);
        }
    }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public override bool IsPlayer()
    {
        return true;
    }

    /// <summary>Whether the player may act: no console, text input, store, inventory, menu or map in front.</summary>
    public bool TakeInput()
    {
        return !Console.IsVisible() && !TextInput.IsVisible() && !StoreGui.IsVisible() && !InventoryGui.IsVisible() &&
               !Menu.IsVisible() && !Minimap.IsOpen();
    }

    public long GetPlayerID()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        }

        m_playerName = name;
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    /// <summary>Hands the object to the Interactable it belongs to.</summary>
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead())
        {
            return;
        }

        Interactable interactable = go.GetComponentInParent<Interactable>();
        interactable?.Interact(this, hold, alt);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
        }
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount);
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        m_skills.RaiseSkill(skill, value);
    }

    public float GetSkillLevel(Skills.SkillType skill)
    {
        return m_skills.GetSkillLevel(skill);
    }

    // ---- Teleport -------------------------------------------------------------------------------------------

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }

        // distantTeleport is ignored here, and the next Update moves the player without waiting.
        // The game keeps the player teleporting until the destination area has loaded.
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }

        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
    }

    public override bool IsTeleporting()
    {
        return m_teleporting;
    }

    // ---- Building -------------------------------------------------------------------------------------------

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
        {
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }

        // Only the ward check is made here. The game also tests the ghost's ground, overlaps and
        // build requirements before it calls a spot valid.
        m_placementStatus = PlacementStatus.Valid;
        if (!PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone, false))
        {
            m_placementStatus = PlacementStatus.PrivateZone;
        }
    }

    /// <summary>Removes the hovered piece if the player has access there.</summary>
    public bool RemovePiece()
    {
        // The stub takes the piece from m_hovering and drops nothing. The game finds the piece
        // with a ray from the camera and drops the piece's build resources when it is removed.
        GameObject hovering = m_hovering;
        Piece piece = hovering ? hovering.GetComponentInParent<Piece>() : null;
        if (piece == null)
        {
            return false;
        }

        if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false))
        {
            return false;
        }

        if (piece.GetComponent<ZNetView>() && ZNetScene.instance)
        {
            ZNetScene.instance.Destroy(piece.gameObject);
        }
        else
        {
            Object.Destroy(piece.gameObject);
        }

        return true;
    }
}
