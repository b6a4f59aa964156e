using BepInEx.Configuration;
using HexDvergrAllies.Core.UI;

namespace HexDvergrAllies.Core.Companions;

/// <summary>
/// Custom names live in the companion's ZDO under "HexDvergr_Name", so every peer reads the same
/// value.
/// </summary>
internal static class DvergrCompanionNameManager
{
    private const int MaxNameLength = 24;

    internal static string GetCompanionName(Character character)
    {
        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid())
            return Localization.instance.Localize(character.m_name);

        var zdo = netView.GetZDO();
        var customName = zdo.GetString("HexDvergr_Name", "");

        // An empty or missing custom name falls back to the localized creature name.
        return !string.IsNullOrEmpty(customName) ? customName : Localization.instance.Localize(character.m_name);
    }

    internal static void RequestRename(Player player, Character character, string name)
    {
        if (!player || !character || !DvergrCompanionManager.IsHiredByPlayer(character, player))
            return;

        name = name.Trim();

        // Names are trimmed and must be 1 to 24 characters with no angle brackets, which keeps
        // rich-text tags out of displayed names.
        if (name.Length == 0 || name.Length > MaxNameLength || name.Contains("<") || name.Contains(">"))
        {
            player.Message(MessageHud.MessageType.Center, "Invalid companion name.");
            return;
        }

        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid())
            return;

        netView.InvokeRPC("HexDvergrRename", player.GetZDOID(), name);
    }

    /// <summary>
    /// Runs on the peer that owns the companion's ZDO, the only one allowed to write it. Ownership,
    /// range and the name rules are all checked again here.
    /// </summary>
    internal static void Rename(Character character, long sender, ZDOID playerId, string name)
    {
        var netView = character.GetComponent<ZNetView>();

        if (!netView || !netView.IsValid() || !netView.IsOwner())
            return;

        var player = DvergrCompanionManager.ResolvePlayer(playerId);

        if (!player || !DvergrCompanionManager.IsHiredByPlayer(character, player) ||
            !DvergrInteractionHelper.IsWithinRange(player, character))
            return;

        name = name.Trim();

        if (name.Length == 0 || name.Length > MaxNameLength || name.Contains("<") || name.Contains(">"))
            return;

        netView.GetZDO().Set("HexDvergr_Name", name);

        Plugin.Log.LogInfo("[Dvergr Companion] Renamed: Dvergr=" + character.name + ", Name=" + name + ", Player=" +
                           player.GetPlayerName());
    }

    internal static void RequestRemoteRename(Player player, string name)
    {
        if (!player || !DvergrCompanionManager.TryGetHiredCompanionId(player, out var companionId))
            return;

        name = name.Trim();

        if (name.Length == 0 || name.Length > MaxNameLength || name.Contains("<") || name.Contains(">"))
        {
            player.Message(MessageHud.MessageType.Center, "Invalid companion name.");
            return;
        }

        ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
            "HexDvergrRemoteRename",
            player.GetZDOID(),
            companionId,
            name
        );
    }

    /// <summary>
    /// Server-side remote rename. The sender must own the player's ZDO, and the companion must be
    /// hired by that player's numeric ID. Unlike Rename, there is no range check.
    /// </summary>
    internal static void RPC_RemoteRename(long sender, ZDOID playerId, ZDOID companionId, string name)
    {
        if (!ZNet.instance.IsServer())
            return;

        var playerZdo = ZDOMan.instance.GetZDO(playerId);
        var companionZdo = ZDOMan.instance.GetZDO(companionId);

        if (playerZdo == null || companionZdo == null || playerZdo.GetOwner() != sender)
            return;

        var playerNumericId = playerZdo.GetLong(ZDOVars.s_playerID);

        // A numeric ID of 0 means none is set, and 0 is also the value HiredBy holds when unhired,
        // so it is refused outright.
        if (playerNumericId == 0L ||
            !companionZdo.GetBool("HexDvergr_IsHired") ||
            companionZdo.GetLong("HexDvergr_HiredBy") != playerNumericId)
            return;

        name = name.Trim();

        if (name.Length == 0 ||
            name.Length > MaxNameLength ||
            name.Contains("<") ||
            name.Contains(">"))
            return;

        // The server writes its ZDO copy directly, so no loaded instance is needed.
        companionZdo.Set("HexDvergr_Name", name);
    }
}
