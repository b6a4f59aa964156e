/*
 * Tracks each character's one-time starter Dvergr encounter. On every peer, Update re-sends a
 * registration RPC to the server every 5 seconds and keeps a minimap pin at the character's
 * starter camp. On the server, Update waits for a registration and for generated locations. It
 * then scans legacy "Dverger" ZDOs in batches for earlier completions and turns each registered
 * character into a done global key or a pending encounter. It also schedules recovery of a missing
 * unhired starter and ticks one encounter per frame. The RPC handlers feed registrations, deaths
 * and accepted pacts into the same dictionaries, and all of them are cleared whenever the
 * ZoneSystem instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HexDvergrAllies.Assets;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;

namespace HexDvergrAllies.Core.Features.Progression;

internal sealed class DvergrStarterEncounterManager : MonoBehaviour
{
    /// <summary>
    /// Routed RPC names; the register and death calls here are always sent to the server peer.
    /// </summary>
    internal const string RegisterRpc = "HexDvergrStarterRegister";
    internal const string DeathRpc = "HexDvergrStarterDeath";
    internal const string AcceptedRpc = "HexDvergrStarterAccepted";
    private static DvergrStarterEncounterManager? _instance;
    /// <summary>
    /// Character id to completion flag as known on the server; once true it stays true for the
    /// session, because OnRegister ORs the new value with the old one.
    /// </summary>
    private readonly Dictionary<long, bool> _registered = new();
    private readonly Dictionary<long, DvergrStarterEncounter> _encounters = new();
    private readonly List<ZDO> _legacyDvergr = new();
    /// <summary>
    /// Filled once by the legacy scan: owners of hired flagged Dvergr and characters whose flagged
    /// Dvergr was consumed count as already completed.
    /// </summary>
    private readonly HashSet<long> _legacyCompleted = new();
    /// <summary>
    /// Characters already checked once this session for a built camp with no living starter;
    /// HashSet.Add returns true only on the first check.
    /// </summary>
    private readonly HashSet<long> _reconciled = new();
    /// <summary>
    /// Character id to the Time.time at which recovery of its starter runs.
    /// </summary>
    private readonly Dictionary<long, float> _recoverAt = new();
    /// <summary>
    /// Reused list for due recoveries, so _recoverAt is not changed while it is being enumerated.
    /// </summary>
    private readonly List<long> _recoveryBuffer = new();
    private int _legacyIndex;
    private bool _legacyScanComplete;
    private ZoneSystem? _world;
    private Minimap? _map;
    private Minimap.PinData? _pin;
    private long _pinCharacter;
    private float _nextRegistration;
    /// <summary>
    /// Pending test request: 0 none, 1 kill, 2 reset.
    /// </summary>
    private int _testAction;


    internal static bool IsStarter(Character character)
    {
        return DvergrStarterCharacterState.IsStarter(character);
    }
    internal static bool HasFreePact(Character character)
    {
        return DvergrStarterCharacterState.HasFreePact(Player.m_localPlayer, character);
    }
    internal static int PactCost(Character character)
    {
        // Starters cost nothing; any other Dvergr uses the configured forge pact cost.
        return IsStarter(character) ? 0 : DvergrPricingConfig.ForgePactCost;
    }
    internal static string PactPrice(Character character)
    {
        return IsStarter(character)
            ? HexLocalizationManager.Localize("$hex_dvergr_starter_free")
            : DvergrPricingConfig.ForgePactCostDisplay;
    }
    private void Awake() => _instance = this;
    private void Update()
    {
        var world = ZoneSystem.instance;
        // A different ZoneSystem instance, including null, means a new or closed world, so every
        // cache, the pin and the pact session state are dropped before any old data can be applied
        // to it.
        if (_world != world)
        {
            RemovePin();
            DvergrForgePactManager.ResetSessionState();
            _world = world;
            _registered.Clear();
            _encounters.Clear();
            _legacyDvergr.Clear();
            _legacyCompleted.Clear();
            _reconciled.Clear();
            _recoverAt.Clear();
            _legacyIndex = 0;
            _legacyScanComplete = false;
            _nextRegistration = 0f;
            _testAction = 0;
        }
        if (!world || !ZNet.instance || !ZNetScene.instance || !Game.instance
            || ZDOMan.instance == null || ZRoutedRpc.instance == null
            || WorldGenerator.instance == null)
            return;
        UpdateTestControls();
        DvergrPactAuthority.Update();
        var player = Player.m_localPlayer;
        // A player id of 0 means the character id is not assigned yet; registration is throttled
        // to once per 5 seconds.
        if (player && player.GetPlayerID() != 0L && Time.time >= _nextRegistration)
        {
            _nextRegistration = Time.time + 5f;
            bool completed = DvergrStarterCharacterState.HasCompleted(player)
                || DvergrStarterCharacterState.HasAcceptedStarter(player);
            ZNetView playerView = player.GetComponent<ZNetView>();
            // Only the owner of the player ZDO sends, because OnRegister rejects senders that do
            // not own it.
            if (playerView && playerView.IsValid() && playerView.IsOwner())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance),
                    RegisterRpc, player.GetZDOID(), completed);
                DvergrStarterProgressionService.Report(player);
            }
        }
        UpdatePin(player);

        // Everything below runs only on the server, and only after locations exist and at least
        // one character has registered.
        if (!ZNet.instance.IsServer() || !world.LocationsGenerated || _registered.Count == 0)
            return;
        if (!_legacyScanComplete)
        {
            // At most 16 iterative scan calls per frame; server processing returns early until the
            // scan reports completion, and the scan runs once per world.
            for (int i = 0; i < 16 && !_legacyScanComplete; i++)
                _legacyScanComplete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(
                    "Dverger", _legacyDvergr, ref _legacyIndex);
            if (!_legacyScanComplete)
                return;
            foreach (ZDO zdo in _legacyDvergr)
            {
                if (!zdo.GetBool("hex_starter_dvergr")) continue;
                if (DvergrCompanionState.IsHired(zdo)) _legacyCompleted.Add(
                    DvergrCompanionState.GetOwnerPlayerId(zdo));
                long legacyCharacter = zdo.GetLong("hex_starter_character");
                if (zdo.GetBool("hex_starter_consumed")) _legacyCompleted.Add(legacyCharacter);
            }
        }
        // A completed character gets its done key set; a character that is not done and has no
        // encounter gets a new one.
        foreach (var record in _registered)
        {
            string doneKey = DvergrStarterCharacterState.DoneKey(record.Key);
            if (record.Value || _legacyCompleted.Contains(record.Key))
            {
                if (!world.GetGlobalKey(doneKey)) world.SetGlobalKey(doneKey);
            }
            else if (!world.GetGlobalKey(doneKey) && !_encounters.ContainsKey(record.Key))
                _encounters.Add(record.Key, new(record.Key));
            // Once per character per session: if it is not done, its camp is marked built and no
            // living starter exists, a recovery is scheduled 5 seconds later.
            if (_reconciled.Add(record.Key) && !world.GetGlobalKey(doneKey)
                && world.GetGlobalKey(
                    DvergrStarterCharacterState.WorldPrefix(record.Key) + "built")
                && !DvergrPersistentOwnership.HasLivingStarter(record.Key))
                _recoverAt[record.Key] = Time.time + 5f;
        }
        var recoveries = _recoveryBuffer;
        recoveries.Clear();
        foreach (var pending in _recoverAt)
            if (Time.time >= pending.Value) recoveries.Add(pending.Key);
        // Both conditions are checked again when the recovery falls due. Clearing the built and
        // slot keys and replacing the encounter makes it run again from the start.
        foreach (long characterId in recoveries)
        {
            _recoverAt.Remove(characterId);
            if (world.GetGlobalKey(DvergrStarterCharacterState.DoneKey(characterId))
                || DvergrPersistentOwnership.HasLivingStarter(characterId)) continue;
            string worldPrefix = DvergrStarterCharacterState.WorldPrefix(characterId);
            world.RemoveGlobalKey(worldPrefix + "built");
            world.RemoveGlobalKey(worldPrefix + "slot_dvergr");
            _encounters[characterId] = new(characterId);
            HexLog.LogInfo($"[Starter Encounter] Recovering missing unhired starter for character {characterId}; existing camp pieces are retained.");
        }
        // Only the first unfinished encounter in enumeration order ticks each frame, so encounters
        // advance one at a time.
        foreach (var encounter in _encounters.Values)
            if (!encounter.IsFinished) { encounter.Tick(); break; }
    }

    /// <summary>
    /// Only takes effect on a server with a local player; the request is carried out on the next
    /// Update.
    /// </summary>
    internal static void RequestTestControl(bool reset)
    {
        if (_instance && ZNet.instance && ZNet.instance.IsServer()
            && Player.m_localPlayer)
            _instance._testAction = reset ? 2 : 1;
    }

    private void UpdateTestControls()
    {
        // The request is read and cleared at once, so each request runs a single time even when
        // the guard below rejects it.
        int action = _testAction;
        _testAction = 0;
        Player player = Player.m_localPlayer;
        if (action == 0 || !ZNet.instance.IsServer() || !player
            || player.IsDead() || player.GetPlayerID() == 0L
            || DvergrForgePactManager.IsHirePending)
            return;

        bool destroy = action == 2;
        long characterId = player.GetPlayerID();
        foreach (ZDO starter in DvergrPersistentOwnership.GetStarters(characterId))
        {
            var instance = ZNetScene.instance.FindInstance(starter.m_uid);
            Character? character = instance
                ? instance.GetComponent<Character>() : null;
            // Kill mode: only loaded starters are affected; ownership is claimed before the health
            // is set to zero.
            if (!destroy)
            {
                if (character)
                {
                    character.GetComponent<ZNetView>().ClaimOwnership();
                    character.SetHealth(0f);
                }
                continue;
            }
            // Reset mode: loaded starters go through the companion death handling and are then
            // destroyed. Unloaded ones have their ZDO handed to the server and destroyed directly.
            if (character)
            {
                character.GetComponent<ZNetView>().ClaimOwnership();
                DvergrCompanionManager.OnCompanionDeath(character);
                ZNetScene.instance.Destroy(instance);
            }
            else
            {
                starter.SetOwner(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance));
                ZDOMan.instance.DestroyZDO(starter);
            }
        }
        if (!destroy)
        {
            HexLog.LogInfo($"[Starter Test] Kill requested for loaded starters belonging to character {characterId}");
            return;
        }
        // Reset also removes tombstones and the done, built and slot keys. It marks the character
        // as not completed and drops its legacy entries so the legacy data cannot mark it done
        // again, then starts a fresh encounter at the existing camp.
        foreach (ZDO tombstone in DvergrPersistentOwnership.GetStarterTombstones(characterId))
        {
            tombstone.SetOwner(DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance));
            ZDOMan.instance.DestroyZDO(tombstone);
        }
        DvergrForgePactManager.ResetSessionState();
        string worldPrefix = DvergrStarterCharacterState.WorldPrefix(characterId);
        _world!.RemoveGlobalKey(DvergrStarterCharacterState.DoneKey(characterId));
        _world.RemoveGlobalKey(worldPrefix + "built");
        _world.RemoveGlobalKey(worldPrefix + "slot_dvergr");
        _registered[characterId] = false;
        _legacyCompleted.Remove(characterId);
        _legacyDvergr.RemoveAll(zdo => zdo.GetLong("hex_starter_character") == characterId);
        _recoverAt.Remove(characterId);
        _encounters[characterId] = new(characterId);
        RemovePin();
        HexLog.LogInfo($"[Starter Test] Introduction reset at existing camp for character {characterId}");
    }
    /// <summary>
    /// The sender must own the player ZDO, and that ZDO must belong to a connected character. The
    /// stored flag becomes true if it was already true or the done global key is set.
    /// </summary>
    internal static void OnRegister(long sender, ZDOID playerId, bool completed)
    {
        if (!_instance || !ZNet.instance || !ZNet.instance.IsServer())
            return;
        ZDO source = ZDOMan.instance.GetZDO(playerId);
        long characterId = ConnectedCharacterId(playerId);
        if (source == null || source.GetOwner() != sender || characterId == 0L)
            return;
        _instance._registered.TryGetValue(characterId, out bool alreadyCompleted);
        _instance._registered[characterId] = alreadyCompleted
            || ZoneSystem.instance.GetGlobalKey(
                DvergrStarterCharacterState.DoneKey(characterId));
    }

    /// <summary>
    /// Completion counts only if the companion is owned by the sender, flagged as a starter and
    /// hired by this character. Its recorded starter character must also be unset (0) or match.
    /// </summary>
    internal static void OnAccepted(long sender, ZDOID playerId, ZDOID companionId)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
            return;
        long characterId = ConnectedCharacterId(playerId);
        ZDO companion = ZDOMan.instance.GetZDO(companionId);
        if (characterId == 0L || companion == null || companion.GetOwner() != sender
            || !companion.GetBool("hex_starter_dvergr")
            || !DvergrCompanionState.IsHired(companion)) return;
        long starterCharacter = companion.GetLong("hex_starter_character");
        if (DvergrCompanionState.GetOwnerPlayerId(companion) != characterId
            || (starterCharacter != 0L && starterCharacter != characterId)) return;
        RecordCompletion(characterId);
    }

    /// <summary>
    /// Idempotent: the done key is set and logged only the first time.
    /// </summary>
    internal static void RecordCompletion(long characterId)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !ZoneSystem.instance
            || characterId == 0L)
            return;
        string key = DvergrStarterCharacterState.DoneKey(characterId);
        if (ZoneSystem.instance.GetGlobalKey(key)) return;
        ZoneSystem.instance.SetGlobalKey(key);
        HexLog.LogInfo($"[Starter Encounter] Introduction completed for character {characterId} after accepted pact.");
    }

    /// <summary>
    /// Runs wherever the starter dies; only the owner reports, and only for a starter that is
    /// neither hired nor consumed.
    /// </summary>
    internal static void OnCharacterDeath(Character character)
    {
        if (!DvergrStarterCharacterState.IsStarter(character)) return;
        ZNetView view = character.GetComponent<ZNetView>();
        ZDO starter = view.GetZDO();
        if (!view.IsOwner() || DvergrCompanionState.IsHired(starter)
            || starter.GetBool("hex_starter_consumed")) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(
            DvergrCompanionManager.GetServerPeerID.Invoke(ZRoutedRpc.instance),
            DeathRpc, starter.m_uid, starter.GetLong("hex_starter_character"));
    }

    /// <summary>
    /// The character must be registered. If the ZDO still exists it has to match the sender, the
    /// flag and the character, and must be unhired and unconsumed; a ZDO already gone is accepted.
    /// </summary>
    internal static void OnDeathReported(long sender, ZDOID companionId, long characterId)
    {
        if (!_instance || !ZNet.instance || !ZNet.instance.IsServer()
            || !_instance._registered.ContainsKey(characterId) || characterId == 0L)
            return;
        ZDO companion = ZDOMan.instance.GetZDO(companionId);
        if (companion != null && (companion.GetOwner() != sender
            || !companion.GetBool("hex_starter_dvergr")
            || companion.GetLong("hex_starter_character") != characterId
            || DvergrCompanionState.IsHired(companion)
            || companion.GetBool("hex_starter_consumed")))
            return;
        // An existing recovery time is kept, so repeated reports do not push it back.
        if (!_instance._recoverAt.ContainsKey(characterId))
            _instance._recoverAt.Add(characterId, Time.time + 5f);
    }

    /// <summary>
    /// Returns the ZDO's player id only when the ZDOID is the local player's or a ready peer's
    /// character, and 0 otherwise.
    /// </summary>
    private static long ConnectedCharacterId(ZDOID playerId)
    {
        bool connected = Player.m_localPlayer
            && Player.m_localPlayer.GetZDOID() == playerId;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            connected |= peer.IsReady() && peer.m_characterID == playerId;
        ZDO source = ZDOMan.instance.GetZDO(playerId);
        return connected && source != null
            ? source.GetLong(ZDOVars.s_playerID, 0L) : 0L;
    }

    private void UpdatePin(Player? player)
    {
        // A new minimap instance or a switch to another character invalidates the current pin.
        if (_map != Minimap.instance
            || (player && _pinCharacter != player.GetPlayerID()))
        {
            RemovePin();
            _map = Minimap.instance;
        }
        // No pin is shown once the character has completed the introduction.
        if (!_map || !player || DvergrStarterCharacterState.HasCompleted(player))
        {
            RemovePin();
            return;
        }
        if (_pin != null) return;
        long characterId = player.GetPlayerID();
        string prefix = DvergrStarterCharacterState.WorldPrefix(characterId);
        if (!_world!.GetGlobalKey(prefix + "built"))
            return;
        // Camp keys have the form prefix + "pos_" followed by five underscore-separated parts. The
        // first four are read as x, y, z and sector, parsed with the invariant culture.
        foreach (string key in _world.GetGlobalKeys())
        {
            if (!key.StartsWith(prefix + "pos_", StringComparison.Ordinal))
                continue;
            string[] values = key[(prefix + "pos_").Length..].Split('_');
            if (values.Length == 5
                && float.TryParse(values[0], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float x)
                && float.TryParse(values[1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float y)
                && float.TryParse(values[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float z)
                && int.TryParse(values[3], out int sector))
            {
                // The pin sits 14 units from the camp position in the sector direction, 45 degrees
                // per sector; sector 2 gives cos 0 and sin 1, so the offset is +14 on z.
                Vector3 position = new Vector3(x, y, z)
                    + new Vector3(Mathf.Cos(sector * Mathf.PI / 4f), 0f,
                        Mathf.Sin(sector * Mathf.PI / 4f)) * 14f;
                _pin = _map.AddPin(position, Minimap.PinType.Icon3,
                    HexLocalizationManager.Localize("$hex_dvergr_starter_camp"),
                    save: false, isChecked: false);
                _pinCharacter = characterId;
                if (AssetHelper.DvergrPortrait)
                    _pin.m_icon = AssetHelper.DvergrPortrait;
                return;
            }
        }
    }

    /// <summary>
    /// The map reference is cleared too, so the next UpdatePin reads Minimap.instance again.
    /// </summary>
    private void RemovePin()
    {
        if (_map && _pin != null) _map.RemovePin(_pin);
        _pin = null;
        _map = null;
        _pinCharacter = 0L;
    }
    /// <summary>
    /// The pin is removed and the static instance cleared, so the static handlers stop acting once
    /// this component is destroyed.
    /// </summary>
    private void OnDestroy() { RemovePin(); _instance = null; }
}
