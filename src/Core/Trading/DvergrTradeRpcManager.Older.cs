/*
 * Coordinates Dvergr trades between client and server over routed RPCs. The client asks for the
 * extractor price and sends buy requests; the server checks each request, queues it, and
 * authorizes one purchase at a time. The authorized client changes its own inventory and reports
 * back, and the server then finalizes the result, advancing a world-wide extractor counter held in
 * a global key that sets the sap price. On the server, the pending-purchase fields and the queue
 * form a single slot guarded by _hasPendingPurchase and a 15-second timeout checked from Update.
 * On the client, DvergrTradeTransaction holds the one in-flight request id until the server's
 * result arrives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace HexDvergrAllies.Core.Trading
{
    internal static class DvergrTradeRpcManager
    {
        /// <summary>
        /// Name of the world global key; the counter is written as this key, a space and the count,
        /// e.g. "hex_dvergr_purchases 3".
        /// </summary>
        private const string PurchaseCountKey = "hex_dvergr_purchases";
        /// <summary>
        /// Seconds of Time.time an authorized purchase may stay open before the server fails it;
        /// checked both in Update and when the completion report arrives.
        /// </summary>
        private const float PurchaseTimeout = 15f;

        /// <summary>
        /// Source of server transaction ids; Initialize seeds it with the UTC tick count and each
        /// authorized purchase pre-increments it.
        /// </summary>
        private static long _nextTransactionId;
        /// <summary>
        /// This and the following _pending fields describe the single authorized purchase; they
        /// only mean something while _hasPendingPurchase is true, and OnBuyComplete must match
        /// every one of them.
        /// </summary>
        private static long _pendingTransactionId;
        private static long _pendingRequestId;
        private static long _pendingPeer;
        private static ZDOID _pendingTrader;
        private static int _pendingPurchaseNumber;
        private static int _pendingPurchaseType;
        private static float _pendingStartTime;
        private static bool _hasPendingPurchase;
        /// <summary>
        /// Server's cached world extractor count, loaded lazily from the global key by
        /// InitializePurchaseCount and guarded by _initialized.
        /// </summary>
        private static int _purchaseCount;
        private static bool _initialized;
        /// <summary>
        /// Client side: the type sent with the in-flight request, so OnBuyResponse can refuse an
        /// authorization for a different type; reset to 0 when the result arrives.
        /// </summary>
        private static int _requestedPurchaseType;
        /// <summary>
        /// Delegate to a ZRoutedRpc method found by reflection under the same name as this field;
        /// both sides use it to address RPCs to the server peer and to check that responses came
        /// from it.
        /// </summary>
        private static readonly Func<ZRoutedRpc, long> GetServerPeerID = AccessTools.MethodDelegate<Func<ZRoutedRpc, long>>(
            AccessTools.Method(typeof(ZRoutedRpc), nameof(GetServerPeerID)));

        /// <summary>
        /// Client copy of the last price from the server; it is valid only while HasCurrentPrice is
        /// true, and RequestPrice clears that flag until the response arrives.
        /// </summary>
        internal static int CurrentPurchaseNumber { get; private set; }

        internal static int CurrentSapCost { get; private set; }

        internal static bool HasCurrentPrice { get; private set; }

        /// <summary>
        /// Server FIFO of validated buy requests waiting for the single pending slot; OnBuyRequest
        /// allows at most one entry per peer, counting the pending purchase as well.
        /// </summary>
        private static readonly Queue<(long Peer, ZDOID TraderZdoId, int PurchaseType, long RequestId)> _purchaseQueue
            = new Queue<(long Peer, ZDOID TraderZdoId, int PurchaseType, long RequestId)>();

        /// <summary>
        /// Client record of transaction ids already executed, so a repeated HexDvergrBuyResponse
        /// for the same transaction can't give items twice; only Initialize clears it.
        /// </summary>
        private static readonly HashSet<long> _processedTransactionIds = new HashSet<long>();

        /// <summary>
        /// Resets all manager state on both sides: the counter is marked for reload, pending and
        /// queued purchases are dropped, transaction ids are reseeded and the client transaction is
        /// released.
        /// </summary>
        internal static void Initialize()
        {
            // Forces the next InitializePurchaseCount to reload the counter from the world key.
            _initialized = false;
            _hasPendingPurchase = false;
            // Queued requests are dropped here without any result being sent to their peers.
            _purchaseQueue.Clear();
            _processedTransactionIds.Clear();
            _nextTransactionId = DateTime.UtcNow.Ticks;
            _requestedPurchaseType = 0;
            HasCurrentPrice = false;
            DvergrTradeTransaction.Reset();

            Plugin.Log.LogInfo(
                "[Dvergr Trade] RPC handlers registered."
            );
        }

        /// <summary>
        /// Server tick: fails a purchase that has been open for 15 s or more, then starts the next
        /// queued one. Nothing else frees the slot when a completion report never arrives.
        /// </summary>
        internal static void Update()
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (_hasPendingPurchase &&
                Time.time - _pendingStartTime >= PurchaseTimeout)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Purchase timed out: Peer={_pendingPeer}, Request={_pendingRequestId}"
                );

                // FinishPurchase sends a failure result to the timed-out peer and frees the slot,
                // so the check below can start the next request in this same call.
                FinishPurchase(false);
            }

            if (!_hasPendingPurchase &&
                _purchaseQueue.Count > 0)
            {
                ProcessNextPurchase();
            }
        }

        /// <summary>
        /// Client: clears the cached price and asks the server for it; the answer arrives in
        /// OnPriceResponse.
        /// </summary>
        internal static void RequestPrice(ZDOID traderZdoId)
        {
            HasCurrentPrice = false;

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Requesting price: Trader={traderZdoId}"
            );

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrPriceRequest",
                traderZdoId
            );
        }

        /// <summary>
        /// Client: starts a purchase only if no other is in flight; TryBegin supplies the request
        /// id that every later message for this purchase must carry.
        /// </summary>
        internal static void RequestPurchase(
            ZDOID traderZdoId,
            DvergrPurchaseType purchaseType)
        {
            // An invalid type returns silently without taking the transaction slot.
            if (!IsValidPurchaseType((int)purchaseType))
            {
                return;
            }

            long requestId;
            if (!DvergrTradeTransaction.TryBegin(out requestId))
            {
                Plugin.Log.LogInfo(
                    "[Dvergr Trade] Purchase blocked: Transaction already pending."
                );
                return;
            }

            // Remembered so that OnBuyResponse can check the server authorized the same type.
            _requestedPurchaseType = (int)purchaseType;

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Purchase requested: Trader={traderZdoId}, Type={purchaseType}, Request={requestId}"
            );

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrBuyRequest",
                traderZdoId,
                (int)purchaseType,
                requestId
            );
        }

        /// <summary>
        /// Server: sets the world extractor count to 0. The pending purchase and every queued
        /// request are failed first, with a false result sent to each peer, so no client is left
        /// locked.
        /// </summary>
        internal static void ResetPurchaseCount()
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (_hasPendingPurchase)
            {
                FinishPurchase(false);
            }

            while (_purchaseQueue.Count > 0)
            {
                var request = _purchaseQueue.Dequeue();
                SendPurchaseResult(request.Peer, request.RequestId, false);
            }

            ZoneSystem.instance.SetGlobalKey(
                PurchaseCountKey + " 0"
            );

            _purchaseCount = 0;
            // Marks the count as loaded so InitializePurchaseCount doesn't read the key back over
            // the in-memory 0.
            _initialized = true;

            Plugin.Log.LogInfo(
                "[Dvergr Trade] World purchase counter reset to 0."
            );
        }

        /// <summary>
        /// Server: answers a price request only from the local host or a connected peer that holds
        /// a session with that trader.
        /// </summary>
        internal static void OnPriceRequest(
            long sender,
            ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            // The local host is accepted by its UID; any other sender must be a connected peer.
            if (sender != ZNet.GetUID() &&
                ZNet.instance.GetPeer(sender) == null)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Price rejected: Unknown peer={sender}"
                );

                return;
            }

            if (!DvergrTradeSessionManager.HasAccess(
                    sender,
                    traderZdoId))
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Price rejected: No trading session for peer={sender}"
                );

                return;
            }

            InitializePurchaseCount();

            // Example: counts 0 and 1 give purchases 1 and 2 at 0 sap, and a count of 2 gives
            // purchase 3 at 10 sap. ProcessNextPurchase and OnBuyComplete use the same formula.
            int purchaseNumber = _purchaseCount + 1;

            int sapCost =
                _purchaseCount >= 2
                    ? 10
                    : 0;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                "HexDvergrPriceResponse",
                purchaseNumber,
                sapCost
            );
        }

        /// <summary>
        /// Client: stores the price only if it came from the server; this also receives the updated
        /// price the server pushes after a finalized extractor purchase.
        /// </summary>
        internal static void OnPriceResponse(
            long sender,
            int purchaseNumber,
            int sapCost)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            CurrentPurchaseNumber = purchaseNumber;
            CurrentSapCost = sapCost;
            HasCurrentPrice = true;

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Price received: Purchase={purchaseNumber}, Sap={sapCost}"
            );
        }

        /// <summary>
        /// Server: validates a buy request and queues it; each rejection sends a false result
        /// carrying the request's own id, so the client can match it and unlock.
        /// </summary>
        internal static void OnBuyRequest(
            long sender,
            ZDOID traderZdoId,
            int purchaseType,
            long requestId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            if (sender != ZNet.GetUID() &&
                ZNet.instance.GetPeer(sender) == null)
            {
                return;
            }

            // RequestPurchase never sends an id of 0 or below, because client ids count up from
            // the UTC tick count.
            if (!IsValidPurchaseType(purchaseType) || requestId <= 0)
            {
                SendPurchaseResult(sender, requestId, false);
                return;
            }

            if (!DvergrTradeSessionManager.HasAccess(sender, traderZdoId))
            {
                SendPurchaseResult(sender, requestId, false);
                return;
            }

            // A peer may have only one purchase in the system at a time, whether pending or
            // queued.
            if (_hasPendingPurchase && _pendingPeer == sender)
            {
                SendPurchaseResult(sender, requestId, false);
                return;
            }

            foreach (var queuedRequest in _purchaseQueue)
            {
                if (queuedRequest.Peer == sender)
                {
                    SendPurchaseResult(sender, requestId, false);
                    return;
                }
            }

            _purchaseQueue.Enqueue((
                sender,
                traderZdoId,
                purchaseType,
                requestId
            ));

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Purchase queued: Peer={sender}, Type={(DvergrPurchaseType)purchaseType}, Request={requestId}, Position={_purchaseQueue.Count}"
            );

            // Starts the request at once if the slot is free; otherwise Update or the current
            // purchase's completion picks it up later.
            if (!_hasPendingPurchase)
            {
                ProcessNextPurchase();
            }
        }

        /// <summary>
        /// Client: runs when the server authorizes the purchase. It applies the trade to the local
        /// inventory and reports success or failure back with HexDvergrBuyComplete.
        /// </summary>
        internal static void OnBuyResponse(
            long sender,
            ZDOID traderZdoId,
            int purchaseType,
            int purchaseNumber,
            int sapCost,
            long transactionId,
            long requestId)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            // These rejections return without telling the server, so the server slot stays open
            // until its timeout fails it.
            if (!DvergrTradeTransaction.IsPending ||
                DvergrTradeTransaction.RequestId != requestId ||
                purchaseType != _requestedPurchaseType)
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Authorization rejected: Request={requestId}, Type={purchaseType}"
                );

                return;
            }

            // Add returns false for a transaction id already seen, so a duplicate authorization is
            // dropped before any items change.
            if (!IsValidPurchaseType(purchaseType) ||
                !_processedTransactionIds.Add(transactionId))
            {
                return;
            }

            // sapCost is the server's value and is used as received.
            bool success =
                ExecutePurchase(traderZdoId, (DvergrPurchaseType)purchaseType, sapCost);

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Client transaction result: Type={(DvergrPurchaseType)purchaseType}, Request={requestId}, Success={success}"
            );

            // Echoes every field of the authorization so the server can match it against its
            // pending slot.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrBuyComplete",
                traderZdoId,
                purchaseType,
                purchaseNumber,
                success,
                transactionId,
                requestId
            );
        }

        /// <summary>
        /// Server: finalizes the pending purchase when the authorized peer reports back, then
        /// starts the next queued request.
        /// </summary>
        internal static void OnBuyComplete(
            long sender,
            ZDOID traderZdoId,
            int purchaseType,
            int purchaseNumber,
            bool success,
            long transactionId,
            long requestId)
        {
            if (!ZNet.instance.IsServer())
            {
                return;
            }

            // Every field must equal the authorization. An unmatched report changes nothing, and
            // the slot keeps waiting for a matching report or the timeout.
            if (!_hasPendingPurchase ||
                sender != _pendingPeer ||
                traderZdoId != _pendingTrader ||
                purchaseType != _pendingPurchaseType ||
                purchaseNumber != _pendingPurchaseNumber ||
                transactionId != _pendingTransactionId ||
                requestId != _pendingRequestId)
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Completion rejected: No matching pending transaction."
                );

                return;
            }

            // A report at or after 15 s counts as a failure even if the client reports success,
            // and the counter is not advanced.
            if (Time.time - _pendingStartTime >= PurchaseTimeout)
            {
                FinishPurchase(false);
                ProcessNextPurchase();
                return;
            }

            if (success)
            {
                // Only extractor purchases advance the world count; flametal leaves both the count
                // and the price unchanged.
                if (purchaseType
                    == (int)DvergrPurchaseType.Extractor)
                {
                    _purchaseCount++;

                    // Persists the new count to the world key at once.
                    ZoneSystem.instance.SetGlobalKey(
                        $"{PurchaseCountKey} {_purchaseCount}"
                    );

                    // Pushes the next price to the buyer; e.g. when the count goes from 1 to 2,
                    // the buyer sees purchase 3 at 10 sap.
                    int next =
                        _purchaseCount + 1;

                    int sap =
                        _purchaseCount >= 2
                            ? 10
                            : 0;

                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        sender,
                        "HexDvergrPriceResponse",
                        next,
                        sap
                    );

                    Plugin.Log.LogInfo(
                        $"[Dvergr Trade] Extractor purchase finalized: WorldPurchaseCount={_purchaseCount}"
                    );
                }
                else
                {
                    Plugin.Log.LogInfo(
                        "[Dvergr Trade] Flametal purchase finalized. Extractor counter unchanged."
                    );
                }
            }
            else
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Purchase failed: Type={(DvergrPurchaseType)purchaseType}, Request={requestId}"
                );
            }

            // The order matters: FinishPurchase clears the slot first, because ProcessNextPurchase
            // returns at once while a purchase is pending.
            FinishPurchase(success);
            ProcessNextPurchase();
        }

        /// <summary>
        /// Client, final step: releases the local transaction only if the id matches the one in
        /// flight, which allows a new RequestPurchase.
        /// </summary>
        internal static void OnBuyResult(
            long sender,
            long requestId,
            bool success)
        {
            if (sender != GetServerPeerID(ZRoutedRpc.instance))
            {
                return;
            }

            if (!DvergrTradeTransaction.TryComplete(requestId))
            {
                Plugin.Log.LogWarning(
                    $"[Dvergr Trade] Ignored stale purchase result: Request={requestId}"
                );
                return;
            }

            _requestedPurchaseType = 0;

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Transaction finalized: Request={requestId}, Success={success}. Client unlocked."
            );
        }

        /// <summary>
        /// Only the two DvergrPurchaseType values, Extractor and Flametal, are accepted; any other
        /// int from the network fails.
        /// </summary>
        private static bool IsValidPurchaseType(int purchaseType)
        {
            return purchaseType
                       == (int)DvergrPurchaseType.Extractor
                   || purchaseType
                       == (int)DvergrPurchaseType.Flametal;
        }

        /// <summary>
        /// Server rule for what a trader may sell. The trader's prefab must have a Humanoid of the
        /// Dverger faction; extractors sell only in the Mistlands and flametal only in the
        /// Ashlands, judged by the biome at the trader's stored position.
        /// </summary>
        private static bool IsValidTraderPurchase(ZDO traderZdo, int purchaseType)
        {
            if (traderZdo == null || !IsValidPurchaseType(purchaseType))
            {
                return false;
            }

            GameObject traderPrefab =
                ZNetScene.instance.GetPrefab(traderZdo.GetPrefab());
            Humanoid humanoid =
                traderPrefab ? traderPrefab.GetComponent<Humanoid>() : null;

            if (!humanoid ||
                humanoid.GetFaction() != Character.Faction.Dverger)
            {
                return false;
            }

            Heightmap.Biome biome =
                Heightmap.FindBiome(traderZdo.GetPosition());

            if (purchaseType
                == (int)DvergrPurchaseType.Extractor)
            {
                return biome == Heightmap.Biome.Mistlands;
            }

            return biome == Heightmap.Biome.AshLands;
        }

        /// <summary>
        /// Server: dequeues until one request passes every check or the queue is empty. The first
        /// that passes becomes the pending purchase and its peer gets HexDvergrBuyResponse; every
        /// other failed request, except those from disconnected peers, gets a false result.
        /// </summary>
        private static void ProcessNextPurchase()
        {
            if (_hasPendingPurchase)
            {
                return;
            }

            // The count must be loaded before it sets the purchase number and sap cost.
            InitializePurchaseCount();

            while (_purchaseQueue.Count > 0)
            {
                var request = _purchaseQueue.Dequeue();

                long peer = request.Peer;

                ZNetPeer currentPeer =
                    ZNet.instance.GetPeer(peer);
                // A disconnected peer is dropped without a result, as there is no one to send it
                // to.
                if (peer != ZNet.GetUID() && currentPeer == null)
                {
                    Plugin.Log.LogWarning(
                        $"[Dvergr Trade] Queued purchase skipped: Peer disconnected={peer}"
                    );

                    continue;
                }

                ZDO traderZdo =
                    ZDOMan.instance.GetZDO(request.TraderZdoId);
                if (!IsValidTraderPurchase(traderZdo, request.PurchaseType))
                {
                    RejectQueuedPurchase(request, "Item unavailable from this biome");
                    continue;
                }

                if (!DvergrTradeSessionManager.HasAccess(
                        peer,
                        request.TraderZdoId))
                {
                    RejectQueuedPurchase(request, "Trading session expired");
                    continue;
                }

                // The host uses its own character; any other peer uses the character id its
                // connection reports.
                ZDOID playerZdoId =
                    peer == ZNet.GetUID()
                        ? ZNet.instance.LocalPlayerCharacterID
                        : currentPeer.m_characterID;

                ZDO playerZdo = ZDOMan.instance.GetZDO(playerZdoId);

                // The buyer must be within 4 units of the trader, measured between the positions
                // stored in their ZDOs.
                if (playerZdo == null ||
                    Vector3.Distance(
                        playerZdo.GetPosition(),
                        traderZdo.GetPosition()
                    ) > 4f)
                {
                    RejectQueuedPurchase(request, "Player out of range");
                    continue;
                }

                // Flametal carries purchase number 0 and no sap; OnBuyComplete still compares the
                // number, so the client must echo 0 back.
                int purchaseNumber =
                    request.PurchaseType == (int)DvergrPurchaseType.Extractor
                        ? _purchaseCount + 1
                        : 0;

                int sapCost =
                    request.PurchaseType == (int)DvergrPurchaseType.Extractor &&
                    _purchaseCount >= 2
                        ? 10
                        : 0;

                _pendingPeer = peer;
                _pendingTrader = request.TraderZdoId;
                _pendingPurchaseType = request.PurchaseType;
                _pendingPurchaseNumber = purchaseNumber;
                // Each authorization gets a fresh id, so a report for an older, finished purchase
                // can't match this one.
                _pendingTransactionId = ++_nextTransactionId;
                _pendingRequestId = request.RequestId;

                _pendingStartTime = Time.time;

                // Set last, after every field is filled, since this flag is what Update and
                // OnBuyComplete test.
                _hasPendingPurchase = true;

                Plugin.Log.LogInfo(
                    $"[Dvergr Trade] Purchase authorized: Peer={peer}, Type={(DvergrPurchaseType)request.PurchaseType}, Request={request.RequestId}, Transaction={_pendingTransactionId}, Sap={sapCost}"
                );

                ZRoutedRpc.instance.InvokeRoutedRPC(
                    peer,
                    "HexDvergrBuyResponse",
                    request.TraderZdoId,
                    request.PurchaseType,
                    purchaseNumber,
                    sapCost,
                    _pendingTransactionId,
                    request.RequestId
                );

                // Only one purchase is authorized per call; the rest stay queued.
                return;
            }
        }

        /// <summary>
        /// Logs the reason and sends a false result so the requesting client unlocks.
        /// </summary>
        private static void RejectQueuedPurchase(
            (long Peer, ZDOID TraderZdoId, int PurchaseType, long RequestId) request,
            string reason)
        {
            Plugin.Log.LogWarning(
                $"[Dvergr Trade] Queued purchase rejected: Peer={request.Peer}, Type={request.PurchaseType}, Request={request.RequestId}, Reason={reason}"
            );

            SendPurchaseResult(
                request.Peer,
                request.RequestId,
                false
            );
        }

        /// <summary>
        /// Client: re-checks that the trader is a loaded Dvergr trader in the right biome for the
        /// type, then applies the trade to the local player's inventory. Any failed check returns
        /// false, which becomes the success flag sent to the server.
        /// </summary>
        private static bool ExecutePurchase(
            ZDOID traderZdoId,
            DvergrPurchaseType purchaseType,
            int sapCost
        )
        {
            Player player = Player.m_localPlayer;
            if (!player || ZNetScene.instance == null)
            {
                return false;
            }

            GameObject traderObject = ZNetScene.instance.FindInstance(traderZdoId);
            Trader trader = traderObject
                ? traderObject.GetComponent<Trader>()
                : null;
            if (!trader || !DvergrTraderManager.IsDvergrTrader(trader))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Client purchase failed: Trader unavailable."
                );
                return false;
            }

            Heightmap.Biome traderBiome =
                Heightmap.FindBiome(trader.transform.position);

            if (purchaseType == DvergrPurchaseType.Flametal)
            {
                return traderBiome == Heightmap.Biome.AshLands
                    && ExecuteFlametalPurchase(player);
            }

            // Any type other than the two also returns false here.
            return purchaseType == DvergrPurchaseType.Extractor
                && traderBiome == Heightmap.Biome.Mistlands
                && ExecuteExtractorPurchase(player, sapCost);
        }

        /// <summary>
        /// Trades one Ashlands payment item for 10 FlametalNew. Items are added before the payment
        /// is taken, so a failed add leaves the inventory unchanged.
        /// </summary>
        private static bool ExecuteFlametalPurchase(Player player)
        {
            Inventory inventory = player.GetInventory();
            GameObject flametalPrefab =
                ObjectDB.instance.GetItemPrefab("FlametalNew");
            string ashlandsItemName =
                DvergrTraderManager.GetAshlandsPaymentName();

            if (!flametalPrefab || string.IsNullOrEmpty(ashlandsItemName))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Required prefab unavailable."
                );

                return false;
            }

            const int flametalAmount = 10;
            const int requiredCoreAmount = 1;

            // Counted by the name from GetAshlandsPaymentName, which is also the name removed
            // below.
            if (inventory.CountItems(ashlandsItemName) < requiredCoreAmount)
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Insufficient Molten Cores."
                );

                return false;
            }

            if (!inventory.CanAddItem(flametalPrefab, flametalAmount))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Inventory full."
                );

                return false;
            }

            if (!inventory.AddItem(flametalPrefab, flametalAmount))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Unable to add Flametal."
                );

                return false;
            }

            inventory.RemoveItem(
                ashlandsItemName,
                requiredCoreAmount
            );

            ItemDrop itemDrop =
                flametalPrefab.GetComponent<ItemDrop>();

            if (itemDrop)
            {
                player.ShowPickupMessage(
                    itemDrop.m_itemData,
                    flametalAmount
                );
            }

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Flametal purchase complete: FlametalAdded={flametalAmount}, MoltenCoreRemoved={requiredCoreAmount}"
            );

            return true;
        }

        /// <summary>
        /// Trades one payment trophy, plus sapCost sap when it is above 0, for one DvergrNeedle;
        /// the needle is added first and the payment is removed afterwards.
        /// </summary>
        private static bool ExecuteExtractorPurchase(
            Player player,
            int sapCost
        )
        {
            Inventory inventory =
                player.GetInventory();

            // GetPaymentTrophy picks the trophy from this inventory; a null from it ends the
            // purchase below.
            string trophyName =
                DvergrTraderManager.GetPaymentTrophy(
                    inventory
                );

            GameObject sapPrefab =
                ObjectDB.instance.GetItemPrefab("Sap");

            GameObject needlePrefab =
                ObjectDB.instance.GetItemPrefab("DvergrNeedle");

            if (trophyName == null || !sapPrefab || !needlePrefab)
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Required item unavailable."
                );

                return false;
            }

            ItemDrop sapDrop =
                sapPrefab.GetComponent<ItemDrop>();

            ItemDrop needleDrop =
                needlePrefab.GetComponent<ItemDrop>();

            if (!sapDrop || !needleDrop)
            {
                return false;
            }

            // Sap is counted and removed by its shared item name, not by its prefab name.
            string sapName =
                sapDrop.m_itemData.m_shared.m_name;

            int availableSap =
                inventory.CountItems(sapName);

            // With sapCost 0, as for the first two purchases, this check always passes.
            if (availableSap < sapCost)
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Insufficient Sap."
                );

                return false;
            }

            if (!inventory.CanAddItem(needlePrefab, 1))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Inventory full."
                );

                return false;
            }

            if (!inventory.AddItem(needlePrefab, 1))
            {
                Plugin.Log.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Could not add DvergrNeedle."
                );

                return false;
            }

            inventory.RemoveItem(
                trophyName,
                1
            );

            if (sapCost > 0)
            {
                inventory.RemoveItem(
                    sapName,
                    sapCost
                );
            }

            player.ShowPickupMessage(
                needleDrop.m_itemData,
                1
            );

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Extractor purchase complete: NeedleAdded=1, TrophyRemoved=1, SapRemoved={sapCost}"
            );

            return true;
        }

        /// <summary>
        /// Frees the server slot and tells the peer the outcome. The peer and request id are copied
        /// first because they are cleared before the result is sent.
        /// </summary>
        private static void FinishPurchase(bool success)
        {
            long peer = _pendingPeer;
            long requestId = _pendingRequestId;

            _hasPendingPurchase = false;
            _pendingPeer = 0;
            _pendingRequestId = 0;
            _pendingTransactionId = 0;
            _pendingPurchaseType = 0;
            _pendingPurchaseNumber = 0;

            SendPurchaseResult(
                peer,
                requestId,
                success
            );
        }

        /// <summary>
        /// Sends the final result to one peer; the client's OnBuyResult matches it against its own
        /// in-flight request id.
        /// </summary>
        private static void SendPurchaseResult(
            long peer,
            long requestId,
            bool success)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                peer,
                "HexDvergrBuyResult",
                requestId,
                success
            );
        }

        /// <summary>
        /// Loads the world count once per Initialize or reset. A missing key or unparsable value
        /// leaves it at 0, since TryParse writes 0 on failure.
        /// </summary>
        private static void InitializePurchaseCount()
        {
            if (_initialized)
            {
                return;
            }

            _purchaseCount = 0;

            if (ZoneSystem.instance.GetGlobalKey(
                PurchaseCountKey,
                out string value))
            {
                int.TryParse(
                    value,
                    out _purchaseCount
                );
            }

            _initialized = true;

            Plugin.Log.LogInfo(
                $"[Dvergr Trade] Loaded world purchase counter: {_purchaseCount}"
            );
        }
    }
}
