/*
 * Keeps server-side trade sessions that give one peer exclusive use of a trader, and runs the
 * client half that keeps a session alive. The server checks trader faction, player presence and
 * distance, then creates or reuses the session keyed by trader and replies. On approval the client
 * shows the store, asks for a price and sends periodic heartbeats. The server refreshes a session
 * on each heartbeat and each successful HasAccess check. It drops the session when idle past the
 * timeout, when the peer leaves, or when the player is dead, too far away or no longer the owner
 * of its character ZDO. DvergrTradeRpcManager gates price and purchase handling on HasAccess.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading
{
    internal static partial class DvergrTradeSessionManager
    {
        /// <summary>
        /// A reused scratch list lets Update collect expired keys without allocating each frame and
        /// without changing the dictionary while enumerating it.
        /// </summary>
        private static readonly List<ZDOID> ExpiredSessions = new List<ZDOID>();
        private const string OpenRequestRpc = "HexDvergrTradeOpen";
        private const string OpenResponseRpc = "HexDvergrTradeOpenResponse";
        private const string CloseRequestRpc = "HexDvergrTradeClose";
        private const string HeartbeatRpc = "HexDvergrTradeHeartbeat";

        /// <summary>
        /// Keyed by trader, so each trader has at most one session and one owning peer.
        /// </summary>
        private static readonly Dictionary<ZDOID, TradeSession> _sessions =
            new Dictionary<ZDOID, TradeSession>();

        private sealed class TradeSession
        {
            internal long Peer;
            internal float LastActivity;
        }

        /// <summary>
        /// Seconds of inactivity, measured with Time.time against LastActivity.
        /// </summary>
        private const float SessionTimeout = 30f;

        private static float _lastHeartbeatTime;

        /// <summary>
        /// The _currentTrader, _waitingForApproval and _sessionApproved fields hold the client's
        /// state: which trader it asked for, whether a response is awaited, and whether the store
        /// is open under an approved session.
        /// </summary>
        private static ZDOID _currentTrader;
        private static bool _waitingForApproval;
        private static bool _sessionApproved;

        /// <summary>
        /// Registers the four handlers on every machine; each handler checks its own role, either
        /// server or server-as-sender. It also clears any previous sessions and client state.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZDOID>(
                OpenRequestRpc,
                OnOpenRequest);

            ZRoutedRpc.instance.Register<ZDOID, bool, string>(
                OpenResponseRpc,
                OnOpenResponse);

            ZRoutedRpc.instance.Register<ZDOID>(
                CloseRequestRpc,
                OnCloseRequest);

            ZRoutedRpc.instance.Register<ZDOID>(
                HeartbeatRpc,
                OnHeartbeat);

            _sessions.Clear();
            _waitingForApproval = false;
            _sessionApproved = false;
            _lastHeartbeatTime = 0f;
        }

        private static readonly System.Func<ZRoutedRpc, long> GetServerPeerID =
            AccessTools.MethodDelegate<System.Func<ZRoutedRpc, long>>(
                AccessTools.Method(
                    typeof(ZRoutedRpc),
                    "GetServerPeerID"));

        /// <summary>
        /// Client side: does nothing unless a request or session is active. Clearing both flags
        /// stops heartbeats and makes a late open response be ignored.
        /// </summary>
        internal static void Close()
        {
            if (!_waitingForApproval &&
                !_sessionApproved)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                CloseRequestRpc,
                _currentTrader);

            _waitingForApproval = false;
            _sessionApproved = false;
        }

        /// <summary>
        /// Server side: true only when the trader has a session owned by this peer, it is not idle
        /// past the timeout, and the player is still near. A timeout or proximity failure removes
        /// the session; a success counts as activity. A check by a different peer leaves the
        /// owner's session alone.
        /// </summary>
        internal static bool HasAccess(
            long peer,
            ZDOID traderZdoId)
        {
            if (!_sessions.TryGetValue(traderZdoId, out TradeSession session))
            {
                return false;
            }

            if (session.Peer != peer)
                return false;

            if (Time.time - session.LastActivity >= SessionTimeout ||
                !IsPlayerNearTrader(peer, traderZdoId))
            {
                _sessions.Remove(traderZdoId);
                return false;
            }

            session.LastActivity = Time.time;
            return true;
        }

        /// <summary>
        /// The heartbeat half runs wherever a session is approved, including on the host. The
        /// pruning half runs only on the server.
        /// </summary>
        internal static void Update()
        {
            if (_sessionApproved &&
                Time.time - _lastHeartbeatTime >= HeartbeatInterval)
            {
                _lastHeartbeatTime = Time.time;

                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GetServerPeerID(
                        ZRoutedRpc.instance),
                    HeartbeatRpc,
                    _currentTrader);
            }

            if (!ZNet.instance.IsServer())
                return;

            var expired = ExpiredSessions;
            expired.Clear();

            foreach (var kvp in _sessions)
            {
                // The host's own uid never counts as disconnected.
                bool peerInvalid =
                    kvp.Value.Peer != ZNet.GetUID() &&
                    ZNet.instance.GetPeer(kvp.Value.Peer) == null;

                if (peerInvalid ||
                    Time.time - kvp.Value.LastActivity >= SessionTimeout)
                {
                    expired.Add(kvp.Key);
                }
            }

            foreach (ZDOID traderId in expired)
            {
                _sessions.Remove(traderId);
            }
        }

        /// <summary>
        /// Server handler. The first failing check decides the localized reason. Approval requires
        /// a Dverger-faction trader, a known player within 4 units, and a trader that is either
        /// free or already held by this sender. A reply is sent to the sender in every case.
        /// </summary>
        private static void OnOpenRequest(long sender, ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
                return;

            bool approved = false;
            string reason = "$hex_dvergr_store_unavailable";

            var traderZdo = ZDOMan.instance.GetZDO(traderZdoId);
            var peer = ZNet.instance.GetPeer(sender);

            if (traderZdo == null)
            {
                reason = "$hex_dvergr_store_unavailable";
            }
            else if (sender != ZNet.GetUID() && peer == null)
            {
                reason = "$hex_dvergr_store_unavailable";
            }
            else
            {
                var traderPrefab = ZNetScene.instance.GetPrefab(traderZdo.GetPrefab());
                var humanoid = traderPrefab ? traderPrefab.GetComponent<Humanoid>() : null;

                // For a non-host sender, peer is non-null here because the branch above caught a
                // null peer.
                var playerZdoId = sender == ZNet.GetUID()
                    ? ZNet.instance.LocalPlayerCharacterID
                    : peer.m_characterID;

                var playerZdo = ZDOMan.instance.GetZDO(playerZdoId);

                if (!humanoid || humanoid.GetFaction() != Character.Faction.Dverger)
                {
                    reason = "$hex_dvergr_store_unavailable";
                }
                else if (playerZdo == null)
                {
                    reason = "$hex_dvergr_store_unavailable";
                }
                else
                {
                    float distance = Vector3.Distance(playerZdo.GetPosition(), traderZdo.GetPosition());
                    float maxDistance = 4.0f;

                    if (distance > maxDistance)
                    {
                        reason = "$hex_dvergr_store_too_far";
                    }
                    else if (!_sessions.TryGetValue(traderZdoId, out TradeSession session))
                    {
                        _sessions[traderZdoId] = new TradeSession
                        {
                            Peer = sender,
                            LastActivity = Time.time
                        };
                        approved = true;
                        reason = "New session created.";
                    }
                    else if (session.Peer == sender)
                    {
                        session.LastActivity = Time.time;
                        approved = true;
                        reason = "Existing session reused.";
                    }
                    else
                    {
                        // Another peer holds this trader, so the request is refused without
                        // touching that session.
                        reason = "$hex_dvergr_store_busy";
                    }
                }
            }

            HexLog.LogInfo(
                $"[Dvergr Trade Session] Open: " +
                $"Peer={sender}, Trader={traderZdoId}, " +
                $"Approved={approved}, Reason={reason}");

            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                OpenResponseRpc,
                traderZdoId,
                approved,
                reason);
        }

        /// <summary>
        /// Client handler. It ignores replies not from the server, not awaited, or for another
        /// trader. On approval it still closes the new session if the player is gone or dead, the
        /// store UI is missing, or the trader is unloaded, beyond InteractionDistance or has no
        /// items. Otherwise it opens the store and fetches the price.
        /// </summary>
        private static void OnOpenResponse(long sender, ZDOID traderZdoId, bool approved, string reason)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
                return;

            if (!_waitingForApproval || traderZdoId != _currentTrader)
                return;

            _waitingForApproval = false;

            // The close is sent whether or not approval came; the server ignores a close for a
            // session this sender does not own.
            if (!Player.m_localPlayer ||
                Player.m_localPlayer.IsDead() ||
                !StoreGui.instance)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GetServerPeerID(ZRoutedRpc.instance),
                    CloseRequestRpc,
                    traderZdoId);

                return;
            }

            // A refused open creates no server session, so only the localized reason is shown.
            if (!approved)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    HexLocalizationManager
                        .Localize(reason));

                return;
            }

            var traderGo = ZNetScene.instance.FindInstance(traderZdoId);
            var trader = traderGo ? traderGo.GetComponent<Trader>() : null;

            if (!trader ||
                Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    trader.transform.position) > DvergrTraderManager.InteractionDistance ||
                trader.m_items.Count == 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GetServerPeerID(ZRoutedRpc.instance),
                    CloseRequestRpc,
                    traderZdoId);

                return;
            }

            // Setting the heartbeat time now delays the first heartbeat by one interval.
            _sessionApproved = true;
            _lastHeartbeatTime = Time.time;

            DvergrTradeRpcManager.RequestPrice(traderZdoId);
            StoreGui.instance.Show(trader);
        }

        /// <summary>
        /// Server handler. Only the owning peer can remove a session; attempts by other peers are
        /// logged and ignored.
        /// </summary>
        private static void OnCloseRequest(long sender, ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
                return;

            if (!_sessions.TryGetValue(traderZdoId, out TradeSession session))
            {
                HexLog.LogInfo(
                    $"[Dvergr Trade Session] Close: Peer={sender}, " +
                    $"Trader={traderZdoId}, Reason=No active session");

                return;
            }

            if (session.Peer != sender)
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade Session] Close rejected: Peer={sender}, " +
                    $"Trader={traderZdoId}, Owner={session.Peer}");

                return;
            }

            _sessions.Remove(traderZdoId);

            HexLog.LogInfo(
                $"[Dvergr Trade Session] Close: Peer={sender}, " +
                $"Trader={traderZdoId}, Session removed");
        }

        /// <summary>
        /// Proximity test shared by HasAccess and OnHeartbeat. A non-host sender must be a ready
        /// peer. Its character ZDO must exist, be owned by that sender and have health above 0. It
        /// must also lie within 4 units of the trader: 4.0 passes, 4.01 fails.
        /// </summary>
        private static bool IsPlayerNearTrader(long sender, ZDOID traderZdoId)
        {
            var peer = ZNet.instance.GetPeer(sender);

            if (sender != ZNet.GetUID())
            {
                if (peer == null || !peer.IsReady())
                    return false;
            }

            var playerZdoId = sender == ZNet.GetUID()
                ? ZNet.instance.LocalPlayerCharacterID
                : peer.m_characterID;

            var playerZdo = ZDOMan.instance.GetZDO(playerZdoId);
            var traderZdo = ZDOMan.instance.GetZDO(traderZdoId);

            return playerZdo != null &&
                   traderZdo != null &&
                   playerZdo.GetOwner() == sender &&
                   playerZdo.GetFloat(ZDOVars.s_health, 0) > 0 &&
                   Vector3.Distance(
                       playerZdo.GetPosition(),
                       traderZdo.GetPosition()) <= 4f;
        }

        /// <summary>
        /// Server handler. A heartbeat from anyone other than the owner is ignored. The timeout is
        /// tested before refreshing, so a heartbeat arriving after 30 idle seconds ends the session
        /// instead of reviving it.
        /// </summary>
        private static void OnHeartbeat(long sender, ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
                return;

            if (!_sessions.TryGetValue(traderZdoId, out TradeSession session) ||
                session.Peer != sender)
            {
                return;
            }

            var traderZdo = ZDOMan.instance.GetZDO(traderZdoId);
            var peer = ZNet.instance.GetPeer(sender);

            if (traderZdo == null ||
                (sender != ZNet.GetUID() && peer == null) ||
                Time.time - session.LastActivity >= SessionTimeout ||
                !IsPlayerNearTrader(sender, traderZdoId))
            {
                _sessions.Remove(traderZdoId);
                return;
            }

            session.LastActivity = Time.time;
        }
    }
}
