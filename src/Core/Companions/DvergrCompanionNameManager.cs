/*
 * Manages a companion's display name, which is stored in its ZDO, with a local and a remote path
 * for renaming. GetCompanionName returns the stored name or falls back to the localized creature
 * name. RequestRename sends a rename RPC to the companion's own network view, and Rename handles
 * it on the owner after re-checking the hire, the range and the name. RequestRemoteRename names
 * the hired companion by ID in a routed RPC to the server, where RPC_RemoteRename handles it.
 * Every path applies the same name rules.
 */
namespace HexDvergrAllies.Core.Companions;

internal static partial class DvergrCompanionNameManager
{
    /// <summary>
    /// Names longer than this after trimming are rejected.
    /// </summary>
    private const int MaxNameLength = 24;

    internal static string GetCompanionName(
        Character character)
    {
        ZNetView view =
            character.GetComponent<ZNetView>();

        // Without a valid network view there is no ZDO to read, so the localized base name is
        // used.
        if (!view ||
            !view.IsValid())
        {
            return
                Localization.instance.Localize(
                    character.m_name);
        }

        string customName =
            view.GetZDO().GetString(
                "HexDvergr_Name",
                "");

        if (!string.IsNullOrEmpty(customName))
        {
            return
                customName;
        }

        return
            Localization.instance.Localize(
                character.m_name);
    }

    internal static void RequestRename(
    Player player,
    Character character,
    string name)
    {
        // Only the player who hired the companion can start a rename.
        if (!player ||
            !character ||
            !DvergrCompanionManager.IsHiredByPlayer(
                character,
                player))
        {
            return;
        }

        name = name.Trim();

        // Rules shared by every rename path: after trimming, 1 to 24 characters and no angle
        // brackets. "  Brokk  " becomes "Brokk", while "<b>Brokk</b>" is refused.
        if (name.Length == 0 ||
            name.Length > MaxNameLength ||
            name.Contains("<") ||
            name.Contains(">"))
        {
            // An invalid name only shows a message to the local player, and nothing is sent.
            player.Message(
                MessageHud.MessageType.Center,
                HexDvergrAllies.Core.HexLocalization
                    .HexLocalizationManager.Localize(
                        "$hex_dvergr_invalid_name"),
                0,
                null);

            return;
        }

        ZNetView view =
            character.GetComponent<ZNetView>();

        if (!view ||
            !view.IsValid())
        {
            return;
        }

        // The player's ZDOID is sent along so the receiving owner can resolve who asked.
        view.InvokeRPC(
            "HexDvergrRename",
            player.GetZDOID(),
            name);
    }

    internal static void Rename(
        Character character,
        long sender,
        ZDOID playerId,
        string name)
    {
        ZNetView view =
            character.GetComponent<ZNetView>();

        // Only the owner of the companion's network object writes the name.
        if (!view ||
            !view.IsValid() ||
            !view.IsOwner())
        {
            return;
        }

        Player player =
            DvergrCompanionManager.ResolvePlayer(
                playerId);

        // The checks are repeated here because the arguments arrive over the network. The
        // requester must still have hired the companion and be within interaction range.
        if (!player ||
            !DvergrCompanionManager.IsHiredByPlayer(
                character,
                player) ||
            !HexDvergrAllies.Core.UI.DvergrInteractionHelper.IsWithinRange(
                player,
                character))
        {
            return;
        }

        name = name.Trim();

        if (name.Length == 0 ||
            name.Length > MaxNameLength ||
            name.Contains("<") ||
            name.Contains(">"))
        {
            return;
        }

        // Once written to the ZDO, the new name is what GetCompanionName returns wherever this ZDO
        // is read.
        view.GetZDO().Set(
            "HexDvergr_Name",
            name);

        HexLog.LogInfo(
            $"[Dvergr Companion] Renamed: Dvergr={character.name}, Name={name}, " +
            $"Player={player.GetPlayerName()}");
    }

    /// <summary>
    /// This path needs no range check or network view; the companion is found through the ZDOID of
    /// the one the player has hired.
    /// </summary>
    internal static void RequestRemoteRename(
        Player player,
        string name)
    {
        if (!player ||
            !DvergrCompanionManager.TryGetHiredCompanionId(
                player,
                out ZDOID companionId))
        {
            return;
        }

        name = name.Trim();

        if (name.Length == 0 ||
            name.Length > MaxNameLength ||
            name.Contains("<") ||
            name.Contains(">"))
        {
            player.Message(
                MessageHud.MessageType.Center,
                HexDvergrAllies.Core.HexLocalization
                    .HexLocalizationManager.Localize(
                        "$hex_dvergr_invalid_name"),
                0,
                null);

            return;
        }

        // Sent to the server peer, whose handler checks the sender and the hire before writing.
        ZRoutedRpc.instance.InvokeRoutedRPC(
            DvergrCompanionManager.GetServerPeerID.Invoke(
                ZRoutedRpc.instance),
            "HexDvergrRemoteRename",
            player.GetZDOID(),
            companionId,
            name);
    }

    internal static void RPC_RemoteRename(
        long sender,
        ZDOID playerId,
        ZDOID companionId,
        string name)
    {
        // Only the server applies remote renames.
        if (!ZNet.instance.IsServer())
        {
            return;
        }

        ZDO playerZdo = ZDOMan.instance.GetZDO(playerId);
        ZDO companionZdo = ZDOMan.instance.GetZDO(companionId);

        // The sender must own the player ZDO named in the request, which ties the request to the
        // player object that peer controls.
        if (playerZdo == null ||
            companionZdo == null ||
            playerZdo.GetOwner() != sender)
        {
            return;
        }

        long ownerPlayerId = playerZdo.GetLong(
            ZDOVars.s_playerID,
            0L);

        // The player ID is read from the player ZDO; it must be non-zero and match the companion's
        // hirer.
        if (ownerPlayerId == 0L ||
            !companionZdo.GetBool("HexDvergr_IsHired", false) ||
            companionZdo.GetLong("HexDvergr_HiredBy", 0L) !=
            ownerPlayerId)
        {
            return;
        }

        name = name.Trim();

        if (name.Length == 0 ||
            name.Length > MaxNameLength ||
            name.Contains("<") ||
            name.Contains(">"))
        {
            return;
        }

        // No range check applies on this path; the name is written once the hire and name rules
        // pass.
        companionZdo.Set(
            "HexDvergr_Name",
            name);
    }
}
