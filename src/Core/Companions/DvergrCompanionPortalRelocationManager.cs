/*
 * Moves the local player's hired companions to the player's side after a teleport. BeginTeleport
 * takes a snapshot of the companions whose owner key matches the player and stores it in a shared
 * static dictionary keyed by player. CompleteTeleport uses that snapshot once teleporting ends and
 * calls RequestRelocation for each captured companion. A client that already owns a companion's
 * network view moves it directly; otherwise it routes RelocateRpc to the server. The server checks
 * the sender and the hiring data, then moves the companion itself, forwards ApplyRpc to the view's
 * network owner, or rewrites the persistent record. Register must run before any request so that
 * both RPC handlers exist.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Relocates hired companions instantly when the player teleports. Walking is not affected.
    /// </summary>
    internal static partial class DvergrCompanionPortalRelocationManager
    {
        private const string RelocateRpc = "HexDvergrRelocate";
        private const string ApplyRpc = "HexDvergrPortalArrival";
        private const string HiredKey = "HexDvergr_IsHired";
        private const string OwnerKey = "HexDvergr_HiredBy";
        private const string ModeKey = "HexDvergr_Mode";
        /// <summary>
        /// RPC_Relocate only logs a destination farther than this from the server's copy of the
        /// player position as unsynchronized; the move still goes ahead.
        /// </summary>
        private const float MaximumDestinationDistance = 10f;
        /// <summary>
        /// CompleteTeleport treats travel shorter than this as no teleport and leaves the
        /// companions where they are.
        /// </summary>
        private const float MinimumTravelDistance = 1f;

        /// <summary>
        /// Snapshot of one companion: its ZDO id and where it stood when the teleport began.
        /// </summary>
        private sealed class CompanionState
        {
            internal ZDOID ZdoId;
            internal Vector3 SourcePosition;
        }

        /// <summary>
        /// Capture for one player, kept between BeginTeleport and CompleteTeleport.
        /// </summary>
        private sealed class TeleportState
        {
            internal Vector3 DeparturePosition;
            internal readonly List<CompanionState> Companions = new List<CompanionState>();
        }

        /// <summary>
        /// Field refs into MonsterAI's private target fields, so ApplyArrival can clear any combat
        /// or static target the companion still holds.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> CombatTarget =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, StaticTarget> StaticTarget =
            AccessTools.FieldRefAccess<MonsterAI, StaticTarget>("m_targetStatic");
        /// <summary>
        /// Delegate to ZRoutedRpc's non-public GetServerPeerID. It is used both to address the
        /// server and to check who sent an arrival RPC.
        /// </summary>
        private static readonly Func<ZRoutedRpc, long> GetServerPeerID =
            AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));
        /// <summary>
        /// A new BeginTeleport for the same player overwrites the earlier snapshot, and
        /// CompleteTeleport removes the entry before acting on it, so each capture is used at most
        /// once.
        /// </summary>
        private static readonly Dictionary<Player, TeleportState> States = new Dictionary<Player, TeleportState>();

        internal static void BeginTeleport(Player player, bool success)
        {
            // Failed teleports and remote players are ignored, so only the local client's own
            // teleports are captured.
            if (!success || player != Player.m_localPlayer)
            {
                return;
            }

            var state = new TeleportState { DeparturePosition = player.transform.position };
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || !DvergrCompanionState.IsHired(character))
                {
                    continue;
                }

                var view = character.GetComponent<ZNetView>();
                if (!view || !view.IsValid())
                {
                    continue;
                }

                var zdo = view.GetZDO();
                // Skips companions hired by other players; an entry with no owner reads as 0 and
                // never matches.
                if (zdo.GetLong(OwnerKey, 0L) != player.GetPlayerID())
                {
                    continue;
                }

                var sourcePosition = character.transform.position;
                state.Companions.Add(new CompanionState { ZdoId = zdo.m_uid, SourcePosition = sourcePosition });
                HexLog.LogInfo(
                    "[Dvergr Portal] Captured: Dvergr=" + character.name +
                    ", ZDO=" + zdo.m_uid +
                    ", Source=" + sourcePosition +
                    ", NetworkOwner=" + view.IsOwner());
            }

            // Include the cached companion if it was not found among the loaded characters.
            if (DvergrCompanionManager.TryGetHiredCompanionId(player, out var cachedId) &&
                !state.Companions.Exists(companion => companion.ZdoId == cachedId))
            {
                // If this client does not know the ZDO, the departure position is used as the
                // source.
                var cachedZdo = ZDOMan.instance.GetZDO(cachedId);
                state.Companions.Add(
                    new CompanionState
                    {
                        ZdoId = cachedId,
                        SourcePosition = cachedZdo != null ? cachedZdo.GetPosition() : state.DeparturePosition
                    });
            }

            States[player] = state;
            HexLog.LogInfo(
                "[Dvergr Portal] Teleport started: Companions=" + state.Companions.Count +
                ", From=" + state.DeparturePosition);
        }

        /// <summary>
        /// wasTeleporting is the earlier teleport flag, so the method only proceeds on the step
        /// where teleporting has just ended.
        /// </summary>
        internal static void CompleteTeleport(Player player, bool wasTeleporting)
        {
            if (!wasTeleporting || player.IsTeleporting())
            {
                return;
            }

            if (!States.TryGetValue(player, out var state))
            {
                return;
            }

            // The entry is removed before the distance check, so a short hop also discards the
            // snapshot.
            States.Remove(player);
            var arrivalPosition = player.transform.position;
            // Example: departure (0,0,0) and arrival (0,0,0.5) are 0.5 apart, which is under 1, so
            // no companion moves.
            if (Vector3.Distance(state.DeparturePosition, arrivalPosition) < MinimumTravelDistance)
            {
                HexLog.LogInfo("[Dvergr Portal] Teleport completed without significant movement. Skipping companions.");
                return;
            }

            if (state.Companions.Count == 0)
            {
                // Without a known companion, the server looks up the companion hired by this player.
                RequestRelocation(player, ZDOID.None, state.DeparturePosition);
                return;
            }

            foreach (var companion in state.Companions)
            {
                RequestRelocation(player, companion.ZdoId, companion.SourcePosition);
            }
        }

        /// <summary>
        /// Clears leftover snapshots, then registers the server-side request handler and the
        /// owner-side arrival handler.
        /// </summary>
        internal static void Register()
        {
            States.Clear();
            ZRoutedRpc.instance.Register<ZDOID, ZDOID, Vector3, Vector3>(
                RelocateRpc,
                new RoutedMethod<ZDOID, ZDOID, Vector3, Vector3>.Method(RPC_Relocate));
            ZRoutedRpc.instance.Register<ZDOID, long, Vector3>(ApplyRpc, RPC_ApplyArrival);
            HexLog.LogInfo("[Dvergr Portal] Relocation RPC registered.");
        }

        /// <summary>
        /// companionId may be ZDOID.None, in which case the server chooses the companion. Only the
        /// client that owns the player's view may send a request.
        /// </summary>
        internal static void RequestRelocation(Player player, ZDOID companionId, Vector3 sourcePosition)
        {
            if (!player || !player.IsOwner())
            {
                return;
            }

            // The destination is two units to the player's right. Example: a player at (10,0,5)
            // facing +z gives (12,0,5).
            var destination = player.transform.position + player.transform.right * 2f;
            var instance = ZNetScene.instance.FindInstance(companionId);
            var character = instance ? instance.GetComponent<Character>() : null;
            // If this client owns the companion's view, it moves the companion at once without a
            // server round trip.
            if (character && character.GetComponent<ZNetView>().IsOwner())
            {
                ApplyArrival(character, player.GetPlayerID(), destination);
                return;
            }

            var peer = GetServerPeerID(ZRoutedRpc.instance);
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peer,
                RelocateRpc,
                player.GetZDOID(),
                companionId,
                sourcePosition,
                destination);
            HexLog.LogInfo(
                "[Dvergr Portal] Relocation requested: Companion=" + companionId +
                ", Destination=" + destination);
        }

        /// <summary>
        /// Server handler for RelocateRpc. It rejects requests unless the sender owns the player
        /// ZDO and the companion is hired by that player's ID.
        /// </summary>
        private static void RPC_Relocate(
            long sender,
            ZDOID playerId,
            ZDOID companionId,
            Vector3 sourcePosition,
            Vector3 destination)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            var playerZdo = ZDOMan.instance.GetZDO(playerId);
            // Only the peer that owns the player's ZDO may ask to move that player's companions.
            if (playerZdo == null || playerZdo.GetOwner() != sender)
            {
                HexLog.LogWarning(
                    "[Dvergr Portal] Relocation rejected: Companion=" + companionId +
                    ", Reason=Invalid player or sender");
                return;
            }

            if (companionId == ZDOID.None)
            {
                var ownerPlayerId = playerZdo.GetLong(ZDOVars.s_playerID, 0L);
                if (ownerPlayerId == 0L)
                {
                    return;
                }

                // Fall back to the first companion hired by this player.
                var hiredCompanions = DvergrPersistentOwnership.GetHiredCompanions(ownerPlayerId);
                if (hiredCompanions.Count == 0)
                {
                    return;
                }

                // When several companions are hired, only the first one in the returned list is
                // relocated.
                companionId = hiredCompanions[0].m_uid;
            }

            var companionZdo = ZDOMan.instance.GetZDO(companionId);
            if (companionZdo == null)
            {
                HexLog.LogWarning(
                    "[Dvergr Portal] Relocation rejected: Companion=" + companionId +
                    ", Reason=ZDO not found");
                return;
            }

            if (!companionZdo.GetBool(HiredKey, false))
            {
                HexLog.LogWarning(
                    "[Dvergr Portal] Relocation rejected: Companion=" + companionId +
                    ", Reason=Not hired");
                return;
            }

            var hiredBy = companionZdo.GetLong(OwnerKey, 0L);
            // The companion's hiring ID must equal the player ID stored in the requesting player's
            // ZDO.
            if (hiredBy == 0L || hiredBy != playerZdo.GetLong(ZDOVars.s_playerID, 0L))
            {
                HexLog.LogWarning(
                    "[Dvergr Portal] Relocation rejected: Companion=" + companionId +
                    ", Reason=Missing hiring player");
                return;
            }

            var serverPlayerPosition = playerZdo.GetPosition();
            var destinationDistance = Vector3.Distance(serverPlayerPosition, destination);
            if (destinationDistance > MaximumDestinationDistance)
            {
                HexLog.LogWarning(
                    "[Dvergr Portal] Player position not synchronized: Companion=" + companionId +
                    ", ServerPosition=" + serverPlayerPosition +
                    ", RequestedDestination=" + destination +
                    ", Distance=" + destinationDistance.ToString("F2"));
            }

            Relocate(companionZdo, hiredBy, destination);
        }

        /// <summary>
        /// Checks all conditions again because it is callable outside the RPC path. A companion at
        /// zero health or below is not moved.
        /// </summary>
        internal static void Relocate(ZDO companionZdo, long hiredBy, Vector3 destination)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || companionZdo == null ||
                hiredBy == 0L || !DvergrCompanionState.IsHired(companionZdo) ||
                DvergrCompanionState.GetOwnerPlayerId(companionZdo) != hiredBy ||
                companionZdo.GetFloat(ZDOVars.s_health, 1f) <= 0f)
            {
                return;
            }

            var companionId = companionZdo.m_uid;
            var instance = ZNetScene.instance.FindInstance(companionId);
            if (instance)
            {
                var character = instance.GetComponent<Character>();
                var view = instance.GetComponent<ZNetView>();
                if (character && view && view.IsValid())
                {
                    // An ownerless loaded instance is claimed for the server's session so that the
                    // owner check below can pass.
                    if (!companionZdo.HasOwner())
                    {
                        companionZdo.SetOwner(ZDOMan.GetSessionID());
                        HexLog.LogInfo("[Dvergr Portal] Claimed ownerless instance: Companion=" + companionId);
                    }

                    if (view.IsOwner())
                    {
                        ApplyArrival(character, hiredBy, destination);
                        return;
                    }

                    // The position is sent to whichever peer owns the companion, since only that
                    // peer moves its transform in ApplyArrival.
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        companionZdo.GetOwner(),
                        ApplyRpc,
                        companionId,
                        hiredBy,
                        destination);
                    HexLog.LogInfo(
                        "[Dvergr Portal] Arrival forwarded: Companion=" + companionId +
                        ", NetworkOwner=" + companionZdo.GetOwner() +
                        ", Destination=" + destination);
                    return;
                }

                HexLog.LogWarning(
                    "[Dvergr Portal] Loaded instance unavailable for arrival: Companion=" + companionId +
                    "; relocating persistent record");
            }

            // With no usable loaded instance, the server takes ownership and edits the record
            // directly. ForceSendZDO pushes the new mode, anchor and position to the clients.
            var oldPosition = companionZdo.GetPosition();
            companionZdo.SetOwner(ZDOMan.GetSessionID());
            companionZdo.Set(ModeKey, (int)DvergrCompanionMode.Companion);
            companionZdo.Set("HexDvergr_PendingModeTeleport", false);
            companionZdo.Set("HexDvergr_SentryPosition", destination);
            companionZdo.SetPosition(destination);
            ZDOMan.instance.ForceSendZDO(companionId);
            HexLog.LogInfo(
                "[Dvergr Portal] Relocated: Companion=" + companionId +
                ", From=" + oldPosition +
                ", To=" + destination +
                ", HiredBy=" + hiredBy);
        }

        /// <summary>
        /// Only calls whose sender is the server peer are accepted. characterId carries the hiring
        /// player's ID.
        /// </summary>
        private static void RPC_ApplyArrival(long sender, ZDOID companionId, long characterId, Vector3 destination)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            var instance = ZNetScene.instance.FindInstance(companionId);
            var character = instance ? instance.GetComponent<Character>() : null;
            if (character)
            {
                ApplyArrival(character, characterId, destination);
                return;
            }

            // The companion is not loaded on this peer, so the record is updated only if this peer
            // still owns it and the hiring ID still matches.
            var zdo = ZDOMan.instance.GetZDO(companionId);
            if (zdo != null && zdo.IsOwner() && DvergrCompanionState.IsHired(zdo) &&
                characterId != 0L && DvergrCompanionState.GetOwnerPlayerId(zdo) == characterId)
            {
                zdo.Set(ModeKey, (int)DvergrCompanionMode.Companion);
                zdo.Set("HexDvergr_PendingModeTeleport", false);
                zdo.Set("HexDvergr_SentryPosition", destination);
                zdo.SetPosition(destination);
                ZDOMan.instance.ForceSendZDO(companionId);
            }
        }

        /// <summary>
        /// The final step, which runs on the owner of the companion's view. It switches the
        /// companion to Companion mode at the destination and clears what it was doing.
        /// </summary>
        internal static void ApplyArrival(Character character, long characterId, Vector3 destination)
        {
            var view = character.GetComponent<ZNetView>();
            var monsterAI = character.GetComponent<MonsterAI>();
            if (!view || !view.IsValid() || !view.IsOwner() || !monsterAI || character.IsDead())
            {
                return;
            }

            var zdo = view.GetZDO();
            if (characterId == 0L || !DvergrCompanionState.IsHired(zdo) ||
                DvergrCompanionState.GetOwnerPlayerId(zdo) != characterId)
            {
                return;
            }

            zdo.Set(ModeKey, (int)DvergrCompanionMode.Companion);
            zdo.Set("HexDvergr_PendingModeTeleport", false);
            zdo.Set("HexDvergr_SentryPosition", destination);
            // Both the transform and the ZDO are set, so the local object and the replicated
            // position agree.
            character.transform.position = destination;
            zdo.SetPosition(destination);
            // Clears the combat target, static target, patrol point and follow target, then leaves
            // the follow decision to DvergrCompanionFollowManager.UpdateFollow.
            CombatTarget(monsterAI) = null;
            StaticTarget(monsterAI) = null;
            monsterAI.ResetPatrolPoint();
            monsterAI.SetFollowTarget(null);
            DvergrCompanionFollowManager.UpdateFollow(monsterAI);
            HexLog.LogInfo(
                "[Dvergr Portal] Arrived in Companion mode: Companion=" + zdo.m_uid +
                ", Character=" + characterId +
                ", Destination=" + destination);
        }
    }
}
