/*
 * Turns a hired starter Dvergr's death into a persistent tombstone that its player can use to
 * bring back the same Dvergr. On death, the owning client spawns a Player_tombstone tagged with an
 * identity, the player id, the name and the tier. It also marks the death as recorded and turns
 * off the Dvergr's drops. Interacting with the tombstone sends RequestRpc to the server, which
 * validates the request, spawns a new Dverger carrying the grave's data and registers it as the
 * player's hired starter. The grave is then destroyed. A result code goes back to the requester: 1
 * means revived, 2 means blocked, and 0 means failed.
 */
using System;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterRevivalManager
{
    internal const string TombstoneKey = "hex_starter_tombstone";
    internal const string IdentityKey = "hex_starter_identity";
    private const string DeathRecordedKey = "hex_starter_death_recorded";
    private const string UsedKey = "hex_starter_revived";
    private const string ConsumedKey = "hex_starter_consumed";
    /// <summary>
    /// Delegate to TombStone's non-public PositionCheck, bound once when the class loads.
    /// </summary>
    private static readonly Action<TombStone> PositionCheck = AccessTools.MethodDelegate<Action<TombStone>>(
        AccessTools.Method(typeof(TombStone), "PositionCheck"));
    internal const string RequestRpc = "HexStarterRevive", ResultRpc = "HexStarterReviveResult";

    /// <summary>
    /// Also returns false for a null component or an invalid network view.
    /// </summary>
    internal static bool IsTombstone(UnityEngine.Component component)
    {
        ZNetView view = component ? component.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetBool(TombstoneKey);
    }

    internal static void OnDeath(Character character)
    {
        if (!DvergrStarterCharacterState.IsStarter(character)) return;
        ZNetView view = character.GetComponent<ZNetView>(); if (!view.IsOwner()) return;
        ZDO zdo = view.GetZDO(); long player = DvergrCompanionState.GetOwnerPlayerId(zdo);
        // DeathRecordedKey stops a second tombstone from being created if this runs again for the
        // same Dvergr.
        if (!DvergrCompanionState.IsHired(zdo) || player == 0 || zdo.GetBool(DeathRecordedKey)) return;
        UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("Player_tombstone"); if (!prefab) { HexLog.LogError("[Starter Revival] Cannot create tombstone: Player_tombstone prefab unavailable."); return; }
        // Reuses the stored identity so it carries across repeated deaths and revivals. Otherwise
        // a new GUID is formatted without dashes.
        string identity = zdo.GetString(IdentityKey); if (string.IsNullOrEmpty(identity)) identity = Guid.NewGuid().ToString("N");
        string dvergrName = DvergrCompanionNameManager.GetCompanionName(character);
        UnityEngine.GameObject grave = UnityEngine.Object.Instantiate(prefab, character.GetCenterPoint(), character.transform.rotation);
        ZDO graveZdo = grave.GetComponent<ZNetView>().GetZDO();
        // Marked persistent so the grave stays in the world. OnRequest later reads each of these
        // keys back.
        graveZdo.Persistent = true; graveZdo.Set(TombstoneKey, true); graveZdo.Set(IdentityKey, identity);
        graveZdo.Set(DvergrStarterCharacterState.CharacterKey, player); graveZdo.Set(DvergrCompanionState.NameKey, dvergrName);
        graveZdo.Set(DvergrStarterBalanceService.TierKey, zdo.GetInt(DvergrStarterBalanceService.TierKey));
        grave.GetComponent<TombStone>().Setup(dvergrName, player);
        zdo.Set(IdentityKey, identity); zdo.Set(DeathRecordedKey, true);
        // With drops disabled and DeathRecordedKey set, SuppressDeathLoot also reports true for
        // this character.
        CharacterDrop drop = character.GetComponent<CharacterDrop>(); if (drop) drop.SetDropsEnabled(false);
        HexLog.LogInfo($"[Starter Revival] Tombstone created: Character={player}, Companion={zdo.m_uid}, Tombstone={graveZdo.m_uid}, Identity={identity}, Tier={graveZdo.GetInt(DvergrStarterBalanceService.TierKey)}");
    }

    /// <summary>
    /// True only for a starter whose death has been recorded.
    /// </summary>
    internal static bool SuppressDeathLoot(UnityEngine.Component component)
    {
        ZNetView view = component ? component.GetComponent<ZNetView>() : null;
        return view && view.IsValid() && view.GetZDO().GetBool(DvergrStarterCharacterState.StarterKey)
            && view.GetZDO().GetBool(DeathRecordedKey);
    }

    /// <summary>
    /// Returns true for ordinary tombstones. For starter graves only the owner runs the position
    /// check, and the method returns false.
    /// </summary>
    internal static bool UpdateTombstone(TombStone tombstone)
    {
        if (!IsTombstone(tombstone)) return true;
        if (tombstone.GetComponent<ZNetView>().IsOwner()) PositionCheck(tombstone);
        return false;
    }

    internal static string HoverText(TombStone tombstone)
    {
        ZDO zdo = tombstone.GetComponent<ZNetView>().GetZDO();
        string name = zdo.GetString(DvergrCompanionState.NameKey);
        // Only picks the prompt text; the server enforces ownership in OnRequest.
        bool owner = Player.m_localPlayer && Player.m_localPlayer.GetPlayerID() == zdo.GetLong(DvergrStarterCharacterState.CharacterKey);
        return name + "\n" + Localization.instance.Localize(HexLocalizationManager.Localize(owner ? "$hex_dvergr_revive_prompt" : "$hex_dvergr_revive_owner_only"));
    }

    internal static void Interact(TombStone tombstone, Humanoid user, bool hold)
    {
        // Ignores hold interactions and anything not done by the local player.
        if (hold || user is not Player player || player != Player.m_localPlayer) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
            RequestRpc, player.GetZDOID(), tombstone.GetComponent<ZNetView>().GetZDO().m_uid);
    }

    internal static void OnRequest(long sender, ZDOID playerId, ZDOID graveId)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !ZNetScene.instance || ZDOMan.instance == null) return;
        ZDO player = ZDOMan.instance.GetZDO(playerId), grave = ZDOMan.instance.GetZDO(graveId);
        bool authenticated = Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == playerId;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) authenticated |= peer.IsReady() && peer.m_characterID == playerId;
        // Reply 0 unless all of these hold: the sender owns the requesting player's ZDO, that
        // player is alive, and the grave exists as a tagged, unused Player_tombstone within 6
        // units.
        if (!authenticated || player == null || player.GetOwner() != sender || player.GetFloat(ZDOVars.s_health) <= 0
            || grave == null || grave.GetPrefab() != "Player_tombstone".GetStableHashCode()
            || !grave.GetBool(TombstoneKey) || grave.GetBool(UsedKey) || UnityEngine.Vector3.Distance(player.GetPosition(), grave.GetPosition()) > 6)
        { Reply(sender, 0); return; }

        long character = player.GetLong(ZDOVars.s_playerID);
        // The grave must belong to the requesting character.
        if (character == 0 || grave.GetLong(DvergrStarterCharacterState.CharacterKey) != character)
        { Reply(sender, 0); return; }
        // Reply 2 when the player already has a companion, a pending pact or a living starter.
        if (DvergrPactAuthority.HasCompanionOrPendingPact(character) || DvergrPersistentOwnership.HasLivingStarter(character))
        { Reply(sender, 2); return; }
        UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab("Dverger"); if (!prefab) { Reply(sender, 0); return; }
        // The server takes ownership so it can write the grave. UsedKey is set before spawning so
        // a repeated request is refused by the check above.
        grave.SetOwner(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance)); grave.Set(UsedKey, true);
        UnityEngine.GameObject revived = null;
        try
        {
            // Spawns 1.5 units along x and 0.5 up from the grave, and saves the same point as the
            // Dvergr's home.
            UnityEngine.Vector3 home = grave.GetPosition() + new UnityEngine.Vector3(1.5f, 0.5f, 0);
            revived = UnityEngine.Object.Instantiate(prefab, home, UnityEngine.Quaternion.identity);
            // Throwing here sends control to the catch block, which cleans up the partial spawn.
            if (!revived.TryGetComponent(out Character characterComponent) || !revived.TryGetComponent(out ZNetView view) || !view.IsValid()) throw new InvalidOperationException("Invalid revived Dvergr network instance.");
            ZDO z = view.GetZDO(); z.Persistent = true;
            z.Set(DvergrStarterCharacterState.StarterKey, true); z.Set(DvergrStarterCharacterState.CharacterKey, character); z.Set(ConsumedKey, true);
            z.Set(IdentityKey, grave.GetString(IdentityKey)); z.Set(DvergrStarterBalanceService.TierKey, grave.GetInt(DvergrStarterBalanceService.TierKey));
            z.Set(DvergrCompanionState.NameKey, grave.GetString(DvergrCompanionState.NameKey)); z.Set(DvergrCompanionState.OwnerKey, character);
            z.Set(DvergrCompanionState.HiredKey, true); z.Set(DvergrCompanionState.HomeKey, home);
            z.Set(DvergrCompanionState.HomeSavedKey, true); z.Set(DvergrCompanionState.ModeKey, (int)DvergrCompanionMode.Companion);
            revived.GetComponent<MonsterAI>().ResetPatrolPoint(); DvergrCompanionManager.InitializeCompanion(characterComponent);
            // The tier is already written, so Update sets maximum health from the tier profile
            // before health is filled.
            DvergrStarterBalanceService.Update(characterComponent); characterComponent.SetHealth(characterComponent.GetMaxHealth());
            DvergrPersistentOwnership.TrackStarter(z); DvergrPersistentOwnership.Track(character, z.m_uid); DvergrCompanionManager.CacheHiredCompanion(character, z.m_uid);
            DvergrStarterEncounterManager.RecordCompletion(character);
            HexLog.LogInfo($"[Starter Revival] Revived: Character={character}, Tombstone={graveId}, Companion={z.m_uid}, Identity={z.GetString(IdentityKey)}, Health={characterComponent.GetHealth()}/{characterComponent.GetMaxHealth()}, Tier={z.GetInt(DvergrStarterBalanceService.TierKey)}");
        }
        catch (Exception ex)
        {
            // Undoes a partial revival: companion death handling runs for the failed Dvergr and
            // its object is destroyed. Clearing UsedKey then lets the grave be tried again.
            if (revived)
            {
                if (revived.TryGetComponent(out Character failed)) DvergrCompanionManager.OnCompanionDeath(failed);
                ZNetScene.instance.Destroy(revived);
            }
            grave.Set(UsedKey, false);
            HexLog.LogError("[Starter Revival] Revival failed; tombstone retained: " + ex);
            Reply(sender, 0); return;
        }
        // The grave is destroyed only after a successful revival.
        ZDOMan.instance.DestroyZDO(grave);
        Reply(sender, 1);
    }

    private static void Reply(long peer, int result) { ZRoutedRpc.instance.InvokeRoutedRPC(peer, ResultRpc, result); }

    /// <summary>
    /// Results are accepted only from the server peer. Any code other than 1 or 2 shows the failure
    /// message.
    /// </summary>
    internal static void OnResult(long sender, int result)
    {
        if (sender != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance) || !Player.m_localPlayer) return;
        string message = result == 1 ? "$hex_dvergr_revived" : result == 2 ? "$hex_dvergr_revive_blocked" : "$hex_dvergr_revive_failed";
        Player.m_localPlayer.Message(MessageHud.MessageType.Center, HexDvergrAllies.Core.HexLocalization.HexLocalizationManager.Localize(message));
    }
}
