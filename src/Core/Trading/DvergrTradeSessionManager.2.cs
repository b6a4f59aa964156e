using UnityEngine;
using System.Collections.Generic;
using HarmonyLib;

namespace HexDvergrAllies.Core.Trading
{
    /// <summary>
    /// Server side: at most one peer per trader. Client side: the session this player asked for and
    /// its heartbeat.
    /// </summary>
    internal static class DvergrTradeSessionManager
    {
        private sealed class TradeSession
        {
            internal long Peer;
            internal float LastActivity;
        }

        /// <summary>
        /// Keyed by trader, so a second player is refused until the owner closes the session or it
        /// expires.
        /// </summary>
        private static readonly Dictionary<ZDOID, TradeSession> _sessions = new Dictionary<ZDOID, TradeSession>();

        private static readonly System.Func<ZRoutedRpc, long> GetServerPeerID = AccessTools.MethodDelegate<System.Func<ZRoutedRpc, long>>(
            AccessTools.Method(typeof(ZRoutedRpc), nameof(GetServerPeerID))
        );

        private const string OpenRequestRpc = "HexDvergrTradeOpen";
        private const string OpenResponseRpc = "HexDvergrTradeOpenResponse";
        private const string CloseRequestRpc = "HexDvergrTradeClose";
        private const float SessionTimeout = 30f;

        private const string HeartbeatRpc = "HexDvergrTradeHeartbeat";
        /// <summary>
        /// At 5 s per heartbeat, a session survives about six missed beats before the 30 s timeout
        /// drops it.
        /// </summary>
        private const float HeartbeatInterval = 5f;
        private static float _lastHeartbeatTime;

        private static ZDOID _currentTrader;
        private static bool _waitingForApproval;
        private static bool _sessionApproved;

        /// <summary>
        /// Clears all sessions and client state each time the handlers are registered.
        /// </summary>
        internal static void Register()
        {
            ZRoutedRpc.instance.Register<ZDOID>(
                OpenRequestRpc,
                OnOpenRequest
            );

            ZRoutedRpc.instance.Register<ZDOID, bool, string>(
                OpenResponseRpc,
                OnOpenResponse
            );

            ZRoutedRpc.instance.Register<ZDOID>(
                CloseRequestRpc,
                OnCloseRequest
            );

            ZRoutedRpc.instance.Register<ZDOID>(
                HeartbeatRpc,
                OnHeartbeat
            );

            _sessions.Clear();

            _waitingForApproval = false;
            _sessionApproved = false;
            _lastHeartbeatTime = 0f;
        }

        /// <summary>
        /// Ignored while a request is pending or a session is already open.
        /// </summary>
        internal static void RequestOpen(Trader trader)
        {
            if (_waitingForApproval || _sessionApproved)
            {
                return;
            }

            _currentTrader =
                trader.GetComponent<ZNetView>()
                    .GetZDO()
                    .m_uid;

            _waitingForApproval = true;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                OpenRequestRpc,
                _currentTrader
            );
        }

        /// <summary>
        /// Local state is cleared without waiting for the server to confirm.
        /// </summary>
        internal static void Close()
        {
            if (!_waitingForApproval && !_sessionApproved)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                CloseRequestRpc,
                _currentTrader
            );

            _waitingForApproval = false;
            _sessionApproved = false;
        }

        /// <summary>
        /// A successful check also counts as activity and delays expiry.
        /// </summary>
        internal static bool HasAccess(
            long peer,
            ZDOID traderZdoId)
        {
            if (!_sessions.TryGetValue(
                    traderZdoId,
                    out TradeSession session))
            {
                return false;
            }

            if (session.Peer != peer)
            {
                return false;
            }

            session.LastActivity =
                Time.time;

            return true;
        }

        internal static bool IsTrading(ZDOID traderZdoId)
        {
            return _sessions.ContainsKey(
                traderZdoId
            );
        }

        /// <summary>
        /// Every instance sends heartbeats for its own open session. Only the server expires
        /// sessions.
        /// </summary>
        internal static void Update()
        {
            if (_sessionApproved &&
                Time.time - _lastHeartbeatTime >= HeartbeatInterval)
            {
                _lastHeartbeatTime = Time.time;

                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GetServerPeerID(ZRoutedRpc.instance),
                    HeartbeatRpc,
                    _currentTrader
                );
            }

            if (!ZNet.instance.IsServer())
            {
                return;
            }

            List<ZDOID> expired =
                new List<ZDOID>();

            foreach (
                KeyValuePair<
                    ZDOID,
                    TradeSession
                > entry in _sessions)
            {
                // && binds tighter than ||. A session expires when a non-host owner has
                // disconnected, or after 30 s idle.
                if (entry.Value.Peer != ZNet.GetUID() &&
                    ZNet.instance.GetPeer(entry.Value.Peer) == null ||
                    Time.time - entry.Value.LastActivity >= SessionTimeout
                )
                {
                    expired.Add(entry.Key);
                }
            }

            // Removed after enumeration, since a Dictionary cannot change while it is enumerated.
            foreach (
                ZDOID traderZdoId in expired)
            {
                _sessions.Remove(
                    traderZdoId
                );
            }
        }

        /// <summary>
        /// Grants a new session, renews the sender's own session, or refuses. The reply always
        /// carries the reason.
        /// </summary>
        private static void OnOpenRequest(
            long sender,
            ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            bool approved = false;
            string reason =
                "Unable to open Dvergr store."
            ;

            ZDO traderZdo =
                ZDOMan.instance.GetZDO(
                    traderZdoId
                );

            ZNetPeer peer =
                ZNet.instance.GetPeer(
                    sender
                );

            if (traderZdo == null)
            {
                reason =
                    "Trader ZDO not found.";
            }
            else if (sender != ZNet.GetUID() &&
                     peer == null
            )
            {
                reason =
                    "Player peer not found.";
            }
            else
            {
                GameObject traderPrefab =
                    ZNetScene.instance.GetPrefab(
                        traderZdo.GetPrefab()
                    );

                Humanoid humanoid =
                    traderPrefab
                        ? traderPrefab.GetComponent<Humanoid>()
                        : null;

                // The host has no peer entry, so its character id comes from ZNet. The peer null
                // case was already refused above.
                ZDOID playerZdoId =
                    sender == ZNet.GetUID()
                        ? ZNet.instance.LocalPlayerCharacterID
                        : peer.m_characterID;

                ZDO playerZdo =
                    ZDOMan.instance.GetZDO(
                        playerZdoId
                    );

                if (
                    !humanoid ||
                    humanoid.GetFaction()
                        != Character.Faction.Dverger
                )
                {
                    reason =
                        "Invalid Dvergr trader.";
                }
                else if (playerZdo == null)
                {
                    reason =
                        "Player character ZDO not found.";
                }
                else
                {
                    float distance =
                        Vector3.Distance(
                            playerZdo.GetPosition(),
                            traderZdo.GetPosition()
                        );

                    // Purchases use the same 4 m limit.
                    float maxDistance = 4f;

                    if (distance > maxDistance)
                    {
                        reason =
                            $"Too far away from Dvergr ({distance:F2}m)."
                        ;
                    }
                    else if (
                        !_sessions.TryGetValue(
                            traderZdoId,
                            out TradeSession session
                        )
                    )
                    {
                        _sessions[traderZdoId] =
                            new TradeSession
                            {
                                Peer = sender,
                                LastActivity =
                                    Time.time
                            };

                        approved = true;

                        reason =
                            "New session created.";
                    }
                    else if (session.Peer == sender)
                    {
                        // Re-opening by the same peer renews the existing session.
                        session.LastActivity =
                            Time.time;

                        approved = true;

                        reason =
                            "Existing session reused.";
                    }
                    else
                    {
                        reason =
                            "This Dvergr is currently trading with another player."
                        ;
                    }
                }
            }

            Plugin.Log.LogInfo(
                $"[Dvergr Trade Session] Open: Peer={sender}, " +
                $"Trader={traderZdoId}, Approved={approved}, Reason={reason}"
            );

            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                OpenResponseRpc,
                traderZdoId,
                approved,
                reason
            );
        }

        /// <summary>
        /// Client side. Ignores replies that are not from the server or not for the trader
        /// requested.
        /// </summary>
        private static void OnOpenResponse(
            long sender,
            ZDOID traderZdoId,
            bool approved,
            string reason)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            if (!_waitingForApproval ||
                traderZdoId != _currentTrader)
            {
                return;
            }

            _waitingForApproval = false;

            if (!approved)
            {
                Player.m_localPlayer.Message(
                    MessageHud.MessageType.Center,
                    reason
                );

                return;
            }

            GameObject traderObject =
                ZNetScene.instance.FindInstance(
                    traderZdoId
                );

            Trader trader =
                traderObject
                    ? traderObject.GetComponent<Trader>()
                    : null;

            // A tighter 2 m check runs locally. On failure the server session is released, and
            // _sessionApproved stays false.
            if (
                !trader ||
                Vector3.Distance(
                    Player.m_localPlayer.transform.position,
                    trader.transform.position
                ) > 2f ||
                trader.m_items.Count == 0
            )
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(
                    GetServerPeerID(ZRoutedRpc.instance),
                    CloseRequestRpc,
                    traderZdoId
                );

                return;
            }

            _sessionApproved = true;

            _lastHeartbeatTime = Time.time;

            // The price is requested before the store is shown, so HasCurrentPrice is false until
            // the reply arrives.
            DvergrTradeRpcManager.RequestPrice(traderZdoId);

            StoreGui.instance.Show(trader);
        }

        private static void OnCloseRequest(
            long sender,
            ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (
                !_sessions.TryGetValue(
                    traderZdoId,
                    out TradeSession session
                )
            )
            {
                Plugin.Log.LogInfo(
                    $"[Dvergr Trade Session] Close: Peer={sender}, " +
                    $"Trader={traderZdoId}, Reason=No active session"
                );
                return;
            }

            // Only the owning peer can close a session.
            if (session.Peer != sender)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade Session] Close rejected: Peer={sender}, " +
                    $"Trader={traderZdoId}, Owner={session.Peer}"
                );
                return;
            }

            _sessions.Remove(
                traderZdoId
            );

            Plugin.Log.LogInfo(
                $"[Dvergr Trade Session] Close: Peer={sender}, " +
                $"Trader={traderZdoId}, Session removed"
            );
        }

        /// <summary>
        /// Refreshes only the sender's own session, and only while the trader exists and the peer
        /// is still connected.
        /// </summary>
        private static void OnHeartbeat(
            long sender,
            ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (
                !_sessions.TryGetValue(
                    traderZdoId,
                    out TradeSession session
                ) || session.Peer != sender
            )
            {
                return;
            }

            ZDO traderZdo =
                ZDOMan.instance.GetZDO(
                    traderZdoId
                );

            ZNetPeer peer =
                ZNet.instance.GetPeer(
                    sender
                );

            if (
                traderZdo == null ||
                sender != ZNet.GetUID() &&
                peer == null
            )
            {
                return;
            }

            session.LastActivity =
                Time.time;
        }
    }
}
