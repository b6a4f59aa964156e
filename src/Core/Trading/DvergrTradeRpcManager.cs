/*
 * Runs a server-arbitrated purchase protocol for dvergr traders over routed RPCs. A client asks
 * the server for a price or a purchase, and the server checks the peer and its trade session. Buy
 * requests are queued one per peer, and the server authorizes them one at a time, each with a
 * fresh transaction id. The client moves items in its own inventory and reports back, and the
 * server matches that report against its single pending record. On success the server advances the
 * world extractor counter kept in a global key, then sends a final result that unlocks the client.
 * A timeout checked in Update releases a stalled purchase so the queue keeps moving.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Core.Trading
{
    internal static class DvergrTradeRpcManager
    {
        /// <summary>
        /// Global key name for the world extractor counter; it is written as "key count" through
        /// SetGlobalKey and read back in InitializePurchaseCount.
        /// </summary>
        private const string PurchaseCountKey = "hex_dvergr_purchases";
        /// <summary>
        /// Seconds, measured with Time.time from the moment a purchase is authorized.
        /// </summary>
        private const float PurchaseTimeout = 15f;

        /// <summary>
        /// Calls ZRoutedRpc.GetServerPeerID on the given instance through a delegate built by
        /// AccessTools. Clients use it both to address the server and to check that a response
        /// really came from the server.
        /// </summary>
        private static readonly Func<ZRoutedRpc, long> GetServerPeerID = AccessTools
            .MethodDelegate<Func<ZRoutedRpc, long>>(
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

        /// <summary>
        /// Seeded from UtcNow ticks in Initialize and pre-incremented for each authorization, so
        /// transaction ids within a run strictly increase.
        /// </summary>
        private static long _nextTransactionId;
        /// <summary>
        /// The _pending* fields describe the one authorized purchase. OnBuyComplete accepts a
        /// report only when every one of them matches.
        /// </summary>
        private static long _pendingTransactionId;
        /// <summary>
        /// FIFO of server-side buy requests. OnBuyRequest keeps at most one entry per peer and
        /// refuses a peer that already holds the pending slot.
        /// </summary>
        private static readonly Queue<(long Peer,
                                       ZDOID Trader,
                                       int PurchaseType,
                                       long RequestId)> _purchaseQueue
            = new Queue<(long,
                         ZDOID,
                         int,
                         long)>();
        /// <summary>
        /// Client-side record of transaction ids already executed. OnBuyResponse adds an id before
        /// granting items, so a repeated authorization cannot grant items twice. The set is cleared
        /// only by Initialize.
        /// </summary>
        private static readonly HashSet<long> _processedTransactionIds = new HashSet<long>();
        private static long _pendingRequestId;
        private static long _pendingPeer;
        private static ZDOID _pendingTrader;
        private static int _pendingPurchaseNumber;
        private static int _pendingPurchaseType;
        /// <summary>
        /// Time.time at authorization; Update and OnBuyComplete compare it with PurchaseTimeout.
        /// </summary>
        private static float _pendingStartTime;
        private static bool _hasPendingPurchase;
        /// <summary>
        /// Server cache of completed world extractor purchases; it is valid only once _initialized
        /// is true.
        /// </summary>
        private static int _purchaseCount;
        /// <summary>
        /// False means the counter must be reloaded from the global key before it is next used.
        /// </summary>
        private static bool _initialized;

        /// <summary>
        /// Client side: the type sent with the outstanding request. An authorization of any other
        /// type is refused, and the field is reset to 0 when the result arrives.
        /// </summary>
        private static int _requestedPurchaseType;

        /// <summary>
        /// CurrentPurchaseNumber, CurrentSapCost and HasCurrentPrice are client-side price data,
        /// set together by OnPriceResponse.
        /// </summary>
        internal static int CurrentPurchaseNumber { get; private set; }

        internal static int CurrentSapCost { get; private set; }

        internal static bool HasCurrentPrice { get; private set; }

        /// <summary>
        /// Resets client and server state alike. Clearing _initialized forces the extractor counter
        /// to be reread from the global key on next use, and the transaction seed restarts from the
        /// current UTC ticks.
        /// </summary>
        internal static void Initialize()
        {
            _initialized = false;
            _hasPendingPurchase = false;
            _purchaseQueue.Clear();
            _processedTransactionIds.Clear();
            _nextTransactionId = DateTime.UtcNow.Ticks;
            _requestedPurchaseType = 0;
            HasCurrentPrice = false;
            DvergrTradeTransaction.Reset();

            HexLog.LogInfo(
                "[Dvergr Trade] RPC handlers registered.");
        }

        /// <summary>
        /// Server only. The timeout is checked first so that a freed slot can be refilled from the
        /// queue in the same call. For example, a purchase authorized at Time.time 100 times out at
        /// 115.
        /// </summary>
        internal static void Update()
        {
            if (!ZNet.instance.IsServer())
                return;

            if (_hasPendingPurchase &&
                Time.time - _pendingStartTime >= PurchaseTimeout)
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Purchase timed out: " +
                    $"Peer={_pendingPeer}, Request={_pendingRequestId}");

                FinishPurchase(false);
            }

            if (!_hasPendingPurchase &&
                _purchaseQueue.Count > 0)
            {
                ProcessNextPurchase();
            }
        }

        /// <summary>
        /// Client side: the flag stays false until the server's answer reaches OnPriceResponse.
        /// </summary>
        internal static void RequestPrice(ZDOID traderZdoId)
        {
            HasCurrentPrice = false;
            HexLog.LogInfo(
                $"[Dvergr Trade] Requesting price: Trader={traderZdoId}");

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrPriceRequest",
                traderZdoId);
        }

        /// <summary>
        /// Client side: DvergrTradeTransaction allows one outstanding purchase. Its request id
        /// travels with the RPC and must come back unchanged in both the authorization and the
        /// final result.
        /// </summary>
        internal static void RequestPurchase(
            ZDOID traderZdoId,
            DvergrPurchaseType purchaseType)
        {
            if (!IsValidPurchaseType((int)purchaseType))
                return;

            if (!DvergrTradeTransaction.TryBegin(
                    out long requestId))
            {
                HexLog.LogInfo(
                    "[Dvergr Trade] Purchase blocked: Transaction already pending.");
                return;
            }

            // Remembered so that OnBuyResponse can refuse an authorization for a different item.
            _requestedPurchaseType = (int)purchaseType;

            HexLog.LogInfo(
                $"[Dvergr Trade] Purchase requested: " +
                $"Trader={traderZdoId}, Type={purchaseType}, Request={requestId}");

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrBuyRequest",
                traderZdoId,
                (int)purchaseType,
                requestId);
        }

        /// <summary>
        /// Server only. Fails the pending purchase and every queued request before zeroing the
        /// counter. No authorized extractor purchase can then increment the count after the reset,
        /// and every waiting client gets a result.
        /// </summary>
        internal static void ResetPurchaseCount()
        {
            if (!ZNet.instance.IsServer())
                return;

            if (_hasPendingPurchase)
                FinishPurchase(false);

            while (_purchaseQueue.Count > 0)
            {
                var request = _purchaseQueue.Dequeue();
                SendPurchaseResult(
                    request.Peer,
                    request.RequestId,
                    false);
            }

            // Persists the zero; setting _initialized afterwards keeps the cached value from being
            // reloaded over it.
            ZoneSystem.instance.SetGlobalKey(
                $"{PurchaseCountKey} 0");

            _purchaseCount = 0;
            _initialized = true;

            HexLog.LogInfo(
                "[Dvergr Trade] World purchase counter reset to 0.");
        }

        /// <summary>
        /// Server handler that answers with the next purchase number and its sap cost. For example,
        /// with FreeExtractorPurchases 3 and a count of 2, the reply is number 3 at cost 0; with a
        /// count of 3, the reply is number 4 at ExtractorSapCost.
        /// </summary>
        internal static void OnPriceRequest(
            long sender,
            ZDOID traderZdoId)
        {
            if (!ZNet.instance.IsServer())
                return;

            // The host's own uid is accepted without a peer lookup. Any other sender must be a
            // connected peer.
            if (sender != ZNet.GetUID() &&
                ZNet.instance.GetPeer(sender) == null)
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Price rejected: Unknown peer={sender}");

                return;
            }

            if (!DvergrTradeSessionManager.HasAccess(
                    sender,
                    traderZdoId))
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Price rejected: No trading session for peer={sender}");

                return;
            }

            // Loads the counter on first use so the price reflects the persisted world count.
            InitializePurchaseCount();

            int nextPurchase =
                _purchaseCount + 1;

            int sapCost =
                _purchaseCount >= DvergrPricingConfig.FreeExtractorPurchases ? DvergrPricingConfig.ExtractorSapCost : 0;

            ZRoutedRpc.instance.InvokeRoutedRPC(
                sender,
                "HexDvergrPriceResponse",
                nextPurchase,
                sapCost);
        }

        /// <summary>
        /// Client handler; only a message from the server peer may change the displayed price.
        /// </summary>
        internal static void OnPriceResponse(
            long sender,
            int  purchaseNumber,
            int  sapCost)
        {
            if (sender != GetServerPeerID(
                    ZRoutedRpc.instance))
            {
                return;
            }

            CurrentPurchaseNumber =
                purchaseNumber;

            CurrentSapCost =
                sapCost;

            HasCurrentPrice = true;

            HexLog.LogInfo(
                $"[Dvergr Trade] Price received: " +
                $"Purchase={purchaseNumber}, Sap={sapCost}");
        }

        /// <summary>
        /// Server handler. It checks in order: a valid type with a positive request id, an active
        /// session, no pending purchase for this peer, and no queued request for this peer. Each
        /// refusal sends a failure result. A request that passes is queued and starts at once if
        /// the slot is free.
        /// </summary>
        internal static void OnBuyRequest(
            long sender,
            ZDOID traderZdoId,
            int purchaseType,
            long requestId)
        {
            if (!ZNet.instance.IsServer())
                return;

            if (sender != ZNet.GetUID() &&
                ZNet.instance.GetPeer(sender) == null)
            {
                return;
            }

            // A request id of zero or below is refused with a failure sent back under that same
            // id.
            if (!IsValidPurchaseType(purchaseType) ||
                requestId <= 0L)
            {
                SendPurchaseResult(
                    sender,
                    requestId,
                    false);

                return;
            }

            if (!DvergrTradeSessionManager.HasAccess(
                    sender,
                    traderZdoId))
            {
                SendPurchaseResult(
                    sender,
                    requestId,
                    false);

                return;
            }

            // One outstanding purchase per peer: the pending slot and the queue are both checked.
            if (_hasPendingPurchase &&
                _pendingPeer == sender)
            {
                SendPurchaseResult(
                    sender,
                    requestId,
                    false);

                return;
            }

            foreach (var queued in _purchaseQueue)
            {
                if (queued.Peer == sender)
                {
                    SendPurchaseResult(
                        sender,
                        requestId,
                        false);

                    return;
                }
            }

            _purchaseQueue.Enqueue(
                (
                    sender,
                    traderZdoId,
                    purchaseType,
                    requestId
                ));

            HexLog.LogInfo(
                $"[Dvergr Trade] Purchase queued: " +
                $"Peer={sender}, Type={(DvergrPurchaseType)purchaseType}, " +
                $"Request={requestId}, Position={_purchaseQueue.Count}");

            // If another purchase holds the slot, this request waits for Update or OnBuyComplete
            // to call ProcessNextPurchase.
            if (!_hasPendingPurchase)
                ProcessNextPurchase();
        }

        /// <summary>
        /// Client handler for the server's authorization. It requires the server as sender, an open
        /// local transaction with the same request id, and the requested type. It then drops a
        /// repeated transaction id, performs the exchange locally, and reports the outcome. The
        /// report echoes each field the server compares in OnBuyComplete.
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
            if (sender != GetServerPeerID(
                    ZRoutedRpc.instance))
            {
                return;
            }

            if (!DvergrTradeTransaction.IsPending ||
                DvergrTradeTransaction.RequestId != requestId ||
                purchaseType != _requestedPurchaseType)
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Authorization rejected: Request={requestId}, Type={purchaseType}");

                return;
            }

            if (!IsValidPurchaseType(purchaseType))
                return;

            // HashSet.Add returns false for an id already seen, so a duplicate authorization is
            // dropped without a reply.
            if (!_processedTransactionIds.Add(
                    transactionId))
            {
                return;
            }

            // Uses the sap cost the server authorized, not the displayed CurrentSapCost.
            bool success = ExecutePurchase(
                traderZdoId,
                (DvergrPurchaseType)purchaseType,
                sapCost);

            HexLog.LogInfo(
                $"[Dvergr Trade] Client transaction result: " +
                $"Type={(DvergrPurchaseType)purchaseType}, " +
                $"Request={requestId}, Success={success}");

            ZRoutedRpc.instance.InvokeRoutedRPC(
                GetServerPeerID(ZRoutedRpc.instance),
                "HexDvergrBuyComplete",
                traderZdoId,
                purchaseType,
                purchaseNumber,
                success,
                transactionId,
                requestId);
        }

        /// <summary>
        /// Server handler for the client's report. Anything that does not match the pending record
        /// on every field is ignored, leaving the slot to finish normally or time out.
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
                return;

            if (!_hasPendingPurchase ||
                sender != _pendingPeer ||
                traderZdoId != _pendingTrader ||
                purchaseType != _pendingPurchaseType ||
                purchaseNumber != _pendingPurchaseNumber ||
                transactionId != _pendingTransactionId ||
                requestId != _pendingRequestId)
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Completion rejected: No matching pending transaction.");

                return;
            }

            // A report arriving after the timeout window is treated as a failure, so the counter
            // is not advanced.
            if (Time.time - _pendingStartTime >= PurchaseTimeout)
            {
                FinishPurchase(false);
                ProcessNextPurchase();
                return;
            }

            if (success)
            {
                // Only extractor purchases advance the world counter. For example, a count of 0
                // becomes 1, the key is stored as "hex_dvergr_purchases 1", and the buyer is sent
                // number 2 with the updated cost.
                if (purchaseType == (int)DvergrPurchaseType.Extractor)
                {
                    _purchaseCount++;

                    ZoneSystem.instance.SetGlobalKey(
                        $"{PurchaseCountKey} {_purchaseCount}");

                    int nextPurchase =
                        _purchaseCount + 1;

                    int nextSapCost =
                        _purchaseCount >= DvergrPricingConfig.FreeExtractorPurchases ? DvergrPricingConfig.ExtractorSapCost : 0;

                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        sender,
                        "HexDvergrPriceResponse",
                        nextPurchase,
                        nextSapCost);

                    HexLog.LogInfo(
                        $"[Dvergr Trade] Extractor purchase finalized: " +
                        $"WorldPurchaseCount={_purchaseCount}");
                }
                else
                {
                    HexLog.LogInfo(
                        $"[Dvergr Trade] {(DvergrPurchaseType)purchaseType} purchase finalized. " +
                        "Extractor counter unchanged.");
                }
            }
            else
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Purchase failed: " +
                    $"Type={(DvergrPurchaseType)purchaseType}, Request={requestId}");
            }

            // FinishPurchase sends the final result and frees the slot, so the next queued request
            // can be authorized.
            FinishPurchase(success);
            ProcessNextPurchase();
        }

        /// <summary>
        /// Client handler for the final result. TryComplete succeeds only for the outstanding
        /// request id; results for earlier or unknown ids are logged and ignored.
        /// </summary>
        internal static void OnBuyResult(
            long sender,
            long requestId,
            bool success)
        {
            if (sender != GetServerPeerID(
                    ZRoutedRpc.instance))
            {
                return;
            }

            if (!DvergrTradeTransaction.TryComplete(
                requestId))
            {
                HexLog.LogWarning(
                    $"[Dvergr Trade] Ignored stale purchase result: Request={requestId}");

                return;
            }

            _requestedPurchaseType = 0;

            HexLog.LogInfo(
                $"[Dvergr Trade] Transaction finalized: " +
                $"Request={requestId}, Success={success}. Client unlocked.");
        }

        /// <summary>
        /// Accepts exactly the three listed enum values; any other integer is rejected.
        /// </summary>
        private static bool IsValidPurchaseType(
            int purchaseType)
        {
            return purchaseType == (int)DvergrPurchaseType.Extractor ||
                   purchaseType == (int)DvergrPurchaseType.Flametal ||
                   purchaseType == (int)DvergrPurchaseType.FallenBrother;
        }

        /// <summary>
        /// Server-side trader checks: the ZDO exists and is not flagged hex_starter_dvergr, and its
        /// prefab is a Humanoid of the Dverger faction. The item must also suit the biome at the
        /// trader's position.
        /// </summary>
        private static bool IsValidTraderPurchase(
            ZDO traderZdo,
            int purchaseType)
        {
            if (traderZdo == null ||
                traderZdo.GetBool(
                    "hex_starter_dvergr",
                    false) ||
                !IsValidPurchaseType(purchaseType))
            {
                return false;
            }

            var traderPrefab = ZNetScene.instance
                .GetPrefab(traderZdo.GetPrefab());

            var humanoid = traderPrefab
                ? traderPrefab.GetComponent<Humanoid>()
                : null;

            if (!humanoid ||
                humanoid.GetFaction() != Character.Faction.Dverger)
            {
                return false;
            }

            var biome = Heightmap.FindBiome(
                traderZdo.GetPosition());

            // The || binds tighter than ?:, so Extractor and FallenBrother require Mistlands and
            // every other valid type (Flametal) requires AshLands.
            return purchaseType == (int)DvergrPurchaseType.Extractor ||
                   purchaseType == (int)DvergrPurchaseType.FallenBrother
                ? biome == Heightmap.Biome.Mistlands
                : biome == Heightmap.Biome.AshLands;
        }

        /// <summary>
        /// Dequeues until a request passes every check, then authorizes it and returns, leaving
        /// later requests queued. A request from a disconnected peer is skipped silently. Any other
        /// failing request gets a failure result and the loop tries the next.
        /// </summary>
        private static void ProcessNextPurchase()
        {
            if (_hasPendingPurchase)
                return;

            // Makes sure the counter is loaded before it is used to price the purchase.
            InitializePurchaseCount();

            while (_purchaseQueue.Count > 0)
            {
                var request =
                    _purchaseQueue.Dequeue();

                long peer = request.Peer;

                var currentPeer =
                    ZNet.instance.GetPeer(peer);

                if (peer != ZNet.GetUID() &&
                    currentPeer == null)
                {
                    HexLog.LogWarning(
                        $"[Dvergr Trade] Queued purchase skipped: Peer disconnected={peer}");

                    continue;
                }

                var trader = ZDOMan.instance
                    .GetZDO(request.Trader);

                if (!IsValidTraderPurchase(
                        trader,
                        request.PurchaseType))
                {
                    RejectQueuedPurchase(
                        request,
                        "Item unavailable from this biome");

                    continue;
                }

                if (!DvergrTradeSessionManager.HasAccess(
                        peer,
                        request.Trader))
                {
                    RejectQueuedPurchase(
                        request,
                        "Trading session expired");

                    continue;
                }

                // The host's character comes from LocalPlayerCharacterID. For anyone else
                // currentPeer is non-null here, because a null peer was skipped above.
                var player = ZDOMan.instance
                    .GetZDO(peer == ZNet.GetUID()
                        ? ZNet.instance.LocalPlayerCharacterID
                        : currentPeer.m_characterID);

                // The player must stand within 4 units of the trader, measured between ZDO
                // positions.
                if (player == null ||
                    Vector3.Distance(
                        player.GetPosition(),
                        trader.GetPosition()) > 4f)
                {
                    RejectQueuedPurchase(
                        request,
                        "Player out of range");

                    continue;
                }

                // Non-extractor purchases carry purchase number 0 and sap cost 0. The number must
                // still match in OnBuyComplete, so it is stored in the pending record.
                int nextPurchaseNumber =
                    request.PurchaseType ==
                        (int)DvergrPurchaseType.Extractor
                    ? _purchaseCount + 1
                    : 0;

                int sapCost =
                    request.PurchaseType ==
                    (int)DvergrPurchaseType.Extractor &&
                    _purchaseCount >= DvergrPricingConfig.FreeExtractorPurchases
                    ? DvergrPricingConfig.ExtractorSapCost
                    : 0;

                _pendingPeer = peer;
                _pendingTrader = request.Trader;
                _pendingPurchaseType = request.PurchaseType;
                _pendingPurchaseNumber = nextPurchaseNumber;
                // A fresh id per authorization lets the client's deduplication and the server's
                // completion match tell attempts apart.
                _pendingTransactionId =
                    ++_nextTransactionId;

                _pendingRequestId = request.RequestId;
                _pendingStartTime = Time.time;
                _hasPendingPurchase = true;

                HexLog.LogInfo(
                    $"[Dvergr Trade] Purchase authorized: " +
                    $"Peer={peer}, Type={(DvergrPurchaseType)request.PurchaseType}, " +
                    $"Request={request.RequestId}, Transaction={_pendingTransactionId}, Sap={sapCost}");

                ZRoutedRpc.instance.InvokeRoutedRPC(
                    peer,
                    "HexDvergrBuyResponse",
                    request.Trader,
                    request.PurchaseType,
                    nextPurchaseNumber,
                    sapCost,
                    _pendingTransactionId,
                    request.RequestId);

                return;
            }
        }

        /// <summary>
        /// Logs why a queued request was dropped and tells its peer it failed.
        /// </summary>
        private static void RejectQueuedPurchase(
            (
                long Peer,
                ZDOID Trader,
                int PurchaseType,
                long RequestId
            ) request,
            string reason)
        {
            HexLog.LogWarning(
                $"[Dvergr Trade] Queued purchase rejected: Peer={request.Peer}, " +
                $"Type={request.PurchaseType}, Request={request.RequestId}, Reason={reason}");

            SendPurchaseResult(
                request.Peer,
                request.RequestId,
                false);
        }

        /// <summary>
        /// Client side: re-checks the live trader object (a dvergr trader, not the starter vendor)
        /// and its biome, then dispatches by purchase type. Any mismatch returns false.
        /// </summary>
        private static bool ExecutePurchase(
            ZDOID traderZdoId,
            DvergrPurchaseType purchaseType,
            int sapCost)
        {
            var player = Player.m_localPlayer;

            if (!player ||
                ZNetScene.instance == null)
            {
                return false;
            }

            var traderGo = ZNetScene.instance
                .FindInstance(traderZdoId);

            var trader = traderGo
                ? traderGo.GetComponent<Trader>()
                : null;

            if (!trader ||
                !DvergrTraderManager.IsDvergrTrader(
                    trader) ||
                DvergrStarterVendorService.IsStarter(
                    trader))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Client purchase failed: Trader unavailable.");

                return false;
            }

            var biome = Heightmap.FindBiome(
                trader.transform.position);

            if (purchaseType ==
                DvergrPurchaseType.Flametal)
            {
                return biome == Heightmap.Biome.AshLands
                    ? ExecuteFlametalPurchase(player)
                    : false;
            }

            if (purchaseType ==
                    DvergrPurchaseType.FallenBrother &&
                biome == Heightmap.Biome.Mistlands)
            {
                return DvergrMistlandsStoreManager
                    .PurchaseFallenBrother(player);
            }

            // Short-circuit evaluation means ExecuteExtractorPurchase runs only when both the type
            // and the biome match.
            return purchaseType ==
                       DvergrPurchaseType.Extractor &&
                   biome == Heightmap.Biome.Mistlands &&
                   ExecuteExtractorPurchase(
                       player,
                       sapCost);
        }

        /// <summary>
        /// Checks the payment count and free space first, then adds the Flametal before removing
        /// the Molten Cores, so a failed add leaves the payment untouched.
        /// </summary>
        private static bool ExecuteFlametalPurchase(
            Player player)
        {
            var inventory =
                player.GetInventory();

            var outputPrefab =
                ObjectDB.instance.GetItemPrefab(
                    "FlametalNew");

            string paymentName =
                DvergrTraderManager
                    .GetAshlandsPaymentName();

            if (!outputPrefab ||
                string.IsNullOrEmpty(paymentName))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Required prefab unavailable.");

                return false;
            }

            // Quantities come from DvergrPricingConfig when the purchase runs, not from the
            // server's message.
            int outputAmount = DvergrPricingConfig.AshlandsFlametalQuantity;

            int paymentAmount = DvergrPricingConfig.AshlandsMoltenCoreCost;

            if (inventory.CountItems(
                    paymentName,
                    -1,
                    true) < paymentAmount)
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Insufficient Molten Cores.");

                return false;
            }

            if (!inventory.CanAddItem(
                    outputPrefab,
                    outputAmount))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Inventory full.");

                return false;
            }

            if (!inventory.AddItem(
                    outputPrefab,
                    outputAmount))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Flametal purchase failed: Unable to add Flametal.");

                return false;
            }

            // The payment is removed only after the item has been added.
            inventory.RemoveItem(
                paymentName,
                paymentAmount,
                -1,
                true);

            var itemDrop =
                outputPrefab.GetComponent<ItemDrop>();

            if (itemDrop)
            {
                player.ShowPickupMessage(
                    itemDrop.m_itemData,
                    outputAmount);
            }

            HexLog.LogInfo(
                $"[Dvergr Trade] Flametal purchase complete: " +
                $"FlametalAdded={outputAmount}, MoltenCoreRemoved={paymentAmount}");

            return true;
        }

        /// <summary>
        /// Exchanges one payment trophy plus sapCost Sap for one DvergrNeedle. With sapCost 0, the
        /// sap check passes trivially and no Sap is removed.
        /// </summary>
        private static bool ExecuteExtractorPurchase(
            Player player,
            int sapCost)
        {
            var inventory = player.GetInventory();

            // The trophy name is chosen by DvergrTraderManager from this inventory; null means no
            // usable trophy.
            string paymentName =
                DvergrTraderManager
                    .GetPaymentTrophy(inventory);

            var sapPrefab = ObjectDB.instance
                .GetItemPrefab("Sap");

            var needlePrefab = ObjectDB.instance
                .GetItemPrefab(
                    "DvergrNeedle");

            if (paymentName == null ||
                !sapPrefab || !needlePrefab)
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Required item unavailable.");

                return false;
            }

            var sapDrop = sapPrefab
                .GetComponent<ItemDrop>();

            var needleDrop = needlePrefab
                .GetComponent<ItemDrop>();

            if (!sapDrop || !needleDrop)
                return false;

            // Sap is counted and removed by its shared item name, so the check and the removal use
            // the same string.
            string sapName =
                sapDrop.m_itemData.m_shared.m_name;

            if (inventory.CountItems(
                    sapName, -1, true) < sapCost)
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Insufficient Sap.");

                return false;
            }

            if (!inventory.CanAddItem(
                    needlePrefab, 1))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Inventory full.");

                return false;
            }

            // The needle is added before any payment is taken, so a failed add costs nothing.
            if (!inventory.AddItem(
                    needlePrefab, 1))
            {
                HexLog.LogWarning(
                    "[Dvergr Trade] Extractor purchase failed: Could not add DvergrNeedle.");

                return false;
            }

            inventory.RemoveItem(
                paymentName, 1, -1, true);

            if (sapCost > 0)
            {
                inventory.RemoveItem(
                    sapName, sapCost, -1, true);
            }

            player.ShowPickupMessage(
                needleDrop.m_itemData, 1);

            HexLog.LogInfo(
                $"[Dvergr Trade] Extractor purchase complete: " +
                $"NeedleAdded=1, TrophyRemoved=1, SapRemoved={sapCost}");

            return true;
        }

        /// <summary>
        /// Copies the peer and request id before clearing the pending record, because the result
        /// message still needs them.
        /// </summary>
        private static void FinishPurchase(
            bool success)
        {
            long peer = _pendingPeer;
            long requestId = _pendingRequestId;

            _hasPendingPurchase = false;
            _pendingPeer = 0L;
            _pendingRequestId = 0L;
            _pendingTransactionId = 0L;
            _pendingPurchaseType = 0;
            _pendingPurchaseNumber = 0;

            SendPurchaseResult(
                peer,
                requestId,
                success);
        }

        /// <summary>
        /// Delivered to the requesting peer's OnBuyResult.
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
                success);
        }

        /// <summary>
        /// Loads the counter once. If the key is missing, or its value does not parse, the count is
        /// 0, since int.TryParse writes 0 on failure. A stored "hex_dvergr_purchases 5" loads as 5.
        /// </summary>
        private static void InitializePurchaseCount()
        {
            if (_initialized)
                return;

            _purchaseCount = 0;

            if (ZoneSystem.instance.GetGlobalKey(
                    PurchaseCountKey,
                    out var value))
            {
                int.TryParse(
                    value,
                    out _purchaseCount);
            }

            _initialized = true;

            HexLog.LogInfo(
                $"[Dvergr Trade] Loaded world purchase counter: {_purchaseCount}");
        }
    }
}
