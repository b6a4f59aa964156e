/*
 * Tests the Dvergr trading feature end to end against a scripted game world. Each test builds a
 * fresh world with GameHost.NewWorld, fixes the biome, then spawns or loads a Dverger and drives
 * the real store screen through player interaction, routed RPCs from a second peer, and frame
 * ticks. The price, lock and purchase state checked here sits in DvergrTradeRpcManager and in the
 * "hex_dvergr_purchases" global key, so each test sets that key before interacting. Many checks
 * only hold after GameLoop.RunFrame, because the store refreshes its rows and buttons per frame.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HexDvergrAllies.Core.Trading;
using HexDvergrAllies.Example;
using TMPro;
using UnityEngine;
using Xunit;

namespace HexDvergrAllies.Tests
{
    public class TradingTests
    {
        private static readonly Vector3 Near = new Vector3(1.5f, 36f, 0f);

        [Fact]
        public void SpawnedDvergrSellsItsBiomeStock()
        {
            GameHost.NewWorld();
            SetBiome(Heightmap.Biome.Mistlands);
            Assert.Equal(new[] { "MeadTasty", "JuteBlue", "TrophyDvergr", "DvergrNeedle", "Softtissue" },
                Stock(GameHost.SpawnDvergr(Near)));

            // A Dverger loaded with the starter flag already saved stocks only the mead entry,
            // whatever the biome.
            Assert.Equal(new[] { "MeadTasty" }, Stock(Load(Near, zdo => zdo.Set("hex_starter_dvergr", true))));

            SetBiome(Heightmap.Biome.AshLands);
            // The Ashlands prefab name selects a different stock, and its second entry is sold as
            // a stack of 10 FlametalNew, which the Flametal test counts later.
            Character ashlands = GameHost.SpawnDvergr(Near, "DvergerAshlands");
            Assert.Equal(new[] { "MeadTasty", "FlametalNew" }, Stock(ashlands));
            Assert.Equal(10, ashlands.GetComponent<Trader>().m_items[1].m_stack);
        }

        [Fact]
        public void InteractWithinTwoMetresOpensTheStoreForOnePlayerAtATime()
        {
            Player player = GameHost.NewWorld();
            // At 3 m the interaction is refused and no store opens.
            player.Interact(GameHost.SpawnDvergr(new Vector3(3f, 36f, 0f)).gameObject, false, false);
            Assert.False(StoreGui.IsVisible());

            Character dvergr = GameHost.SpawnDvergr(Near);
            ZDOID traderId = dvergr.GetComponent<ZNetView>().GetZDO().m_uid;
            // The second peer's body stands about a metre away so its open request is accepted and
            // takes this Dvergr's one-player lock.
            ZNetPeer other = AddPeer(2002L, new Vector3(0f, 36f, 1f));
            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrTradeOpen", traderId);
            player.Interact(dvergr.gameObject, false, false);
            Assert.False(StoreGui.IsVisible());
            // While the other peer holds the lock, the local player gets a message instead of the
            // store.
            Assert.Equal("This Dvergr is currently trading with another player.", GameHost.LastMessage());

            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrTradeClose", traderId);
            player.Interact(dvergr.gameObject, false, false);
            Assert.True(StoreGui.IsVisible());
            // After the close RPC frees the lock, the store opens bound to this Dvergr's own
            // Trader component.
            Assert.Same(dvergr.GetComponent<Trader>(), Traverse.Create(StoreGui.instance).Field("m_trader").GetValue<Trader>());

            // Idle, it would walk back to a patrol point 8 m away.
            dvergr.transform.position += new Vector3(0f, 0f, 8f);
            // The patrol point is recorded at the shifted position, so after moving back the
            // Dvergr has an 8 m target; an unchanged position after 20 frames shows that trading
            // holds it in place.
            dvergr.GetComponent<MonsterAI>().SetPatrolPoint();
            dvergr.transform.position = Near;
            GameLoop.RunFrames(20);
            Assert.Equal(Near, dvergr.transform.position);

            StoreGui.instance.Hide();
            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrTradeOpen", traderId);
            // Hiding the store releases the lock, so the other peer's new open request is granted,
            // which the test reads as true in the reply's second parameter.
            Assert.True((bool)other.m_receivedRPCs.Last().m_parameters[1]);
        }

        [Theory]
        [InlineData(1, 0)]
        [InlineData(2, 10)]
        public void OpenStoreHoldsTheWorldExtractorPrice(int purchases, int sap)
        {
            // With the key at 1 the next purchase is number 2 and costs no sap; at 2 the next is
            // number 3 and costs 10 sap.
            Player player = GameHost.NewWorld();
            ZoneSystem.instance.SetGlobalKey("hex_dvergr_purchases " + purchases);
            SetBiome(Heightmap.Biome.Mistlands);
            player.Interact(GameHost.SpawnDvergr(Near).gameObject, false, false);

            Assert.True(DvergrTradeRpcManager.HasCurrentPrice);
            Assert.Equal(purchases + 1, DvergrTradeRpcManager.CurrentPurchaseNumber);
            Assert.Equal(sap, DvergrTradeRpcManager.CurrentSapCost);
        }

        [Fact]
        public void StoreScreenShowsDvergrPricesAndDimsWhatThePlayerCannotPay()
        {
            Player player = GameHost.NewWorld();
            SetBiome(Heightmap.Biome.Mistlands);
            Give(player, "TrophySeeker", 4);
            Character dvergr = GameHost.SpawnDvergr(Near);

            // Shown before the server's price has come, as a store opened over a slow network is.
            StoreGui.instance.Show(dvergr.GetComponent<Trader>());
            GameLoop.RunFrame();
            Assert.Equal("Loading...", Price(3));
            // Rows the player cannot pay for, including ones still loading, are drawn at half
            // alpha.
            Assert.Equal(0.5f, Row(3).GetComponent<CanvasGroup>().alpha);

            player.Interact(dvergr.gameObject, false, false);
            GameLoop.RunFrame();
            // Interacting fetches the price, and the next frame writes it into the row text.
            Assert.Equal("1 Trophy", Price(3));
            // No mead for the pact; four trophies pay for the fallen brother and the extractor.
            Assert.Equal(new[] { 0.5f, 1f, 1f }, new[] { 0, 2, 3 }.Select(row => Row(row).GetComponent<CanvasGroup>().alpha));
            Assert.Equal(new[] { "Forge Pact", "2 Tasty Mead" }, new[] { Name(0), Price(0) });
            Assert.Equal(new[] { "Fallen Brother", "4 Trophies" }, new[] { Name(2), Price(2) });
            // The coin display is hidden and a payment panel is shown in its place.
            Assert.False(StoreGui.instance.m_coinText.transform.parent.gameObject.activeSelf);
            string payment = Utils.FindChild(StoreGui.instance.transform, "HexDvergrPaymentPanel")
                .GetComponentInChildren<TMP_Text>().text;
            Assert.Contains("ACCEPTED CURRENCY", payment);
            // Any of the three listed trophies counts as one trophy of payment.
            Assert.Contains("1 Trophy = Seeker, Seeker Soldier, or Gjall", payment);
        }

        [Fact]
        public void AffordabilityFollowsEachRowAndThePactFollowsTheOneCompanionRule()
        {
            Player player = GameHost.NewWorld();
            SetBiome(Heightmap.Biome.Mistlands);
            Give(player, "TrophyGjall", 3);
            Give(player, "MeadTasty", 2);
            Character dvergr = GameHost.SpawnDvergr(Near);
            player.Interact(dvergr.gameObject, false, false);

            // Pact, jute (500 coins), fallen brother (4 trophies), extractor (a trophy, no sap yet), soft tissue.
            Assert.Equal(new[] { true, false, false, true, false },
                dvergr.GetComponent<Trader>().m_items.Select(StoreGui.instance.CanAfford));
            GameLoop.RunFrame();
            UITooltip tooltip = StoreGui.instance.m_buyButton.GetComponent<UITooltip>();
            Assert.True(StoreGui.instance.m_buyButton.interactable);
            // An affordable selection lights the buy button and leaves its tooltip empty.
            Assert.Equal("", tooltip.m_text);

            // The item is removed by its localized token name, which the Count helper also
            // compares against.
            player.GetInventory().RemoveItem("$item_meadtasty", 2);
            GameLoop.RunFrame();
            Assert.False(StoreGui.instance.m_buyButton.interactable);
            // The selected pact row is no longer affordable, so the button turns off with the
            // game's standard missing-requirement tooltip.
            Assert.Equal(Localization.instance.Localize("$msg_missingrequirement"), tooltip.m_text);

            Give(player, "MeadTasty", 2);
            // A loaded Dvergr marked as hired by the local player makes the pact unavailable even
            // though the mead is back.
            Load(new Vector3(0f, 36f, -3f), zdo =>
            {
                zdo.Set("HexDvergr_IsHired", true);
                zdo.Set("HexDvergr_HiredBy", StandInWorld.LocalPlayerId);
            });
            GameLoop.RunFrame();
            Assert.False(StoreGui.instance.m_buyButton.interactable);
            Assert.Equal("You already have a Dvergr companion.", tooltip.m_text);
        }

        [Fact]
        public void PurchaseWaitingForTheServerLocksTheBuyButtonAndFurtherBuys()
        {
            Player player = GameHost.NewWorld();
            SetBiome(Heightmap.Biome.Mistlands);
            // This second Dvergr stands 10 m away, next to the other peer, so that peer can trade
            // with it.
            ZDOID otherTrader = GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 10f)).GetComponent<ZNetView>().GetZDO().m_uid;
            ZNetPeer other = AddPeer(2002L, new Vector3(0f, 36f, 10f));
            // Another player's extractor purchase holds the server's one pending slot, so ours waits in its queue.
            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrTradeOpen", otherTrader);
            // The other peer's extractor buy is authorized at once, so it holds the server's
            // single pending slot until completed.
            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrBuyRequest", otherTrader, (int)DvergrPurchaseType.Extractor, 7L);
            ZRoutedRpc.RoutedRPCData authorized = other.m_receivedRPCs.Last();
            Assert.Equal("HexDvergrBuyResponse", authorized.m_methodName);

            Give(player, "TrophySeeker", 2);
            Give(player, "Sap", 10);
            player.Interact(GameHost.SpawnDvergr(Near).gameObject, false, false);
            // This purchase is sent, but it waits behind the other peer's in the server queue.
            Buy(3);
            GameLoop.RunFrame();
            Assert.False(StoreGui.instance.m_buyButton.interactable);
            // A second click while waiting does nothing; the counts below show that only one
            // extractor was paid for.
            StoreGui.instance.BuySelectedItem();

            object[] response = authorized.m_parameters;
            // Completing the other purchase with the values from its authorization frees the slot,
            // so the queued local purchase runs: one needle arrives and trophies drop from 2 to 1.
            other.InvokeRoutedRPC(ZNet.GetUID(), "HexDvergrBuyComplete",
                otherTrader, response[1], response[2], true, response[4], 7L);
            Assert.Equal(1, Count(player, "DvergrNeedle"));
            Assert.Equal(1, Count(player, "TrophySeeker"));
            GameLoop.RunFrame();
            Assert.True(StoreGui.instance.m_buyButton.interactable);
        }

        [Fact]
        public void BuyingMistlandsGoodsPaysWithTrophiesSapAndCoins()
        {
            Player player = GameHost.NewWorld();
            // Starting at 1 makes the next buy purchase 2 (no sap) and the one after purchase 3
            // (10 sap).
            ZoneSystem.instance.SetGlobalKey("hex_dvergr_purchases 1");
            SetBiome(Heightmap.Biome.Mistlands);
            Give(player, "TrophySeeker", 6);
            Give(player, "Sap", 10);
            Give(player, "Coins", 600);
            player.Interact(GameHost.SpawnDvergr(Near).gameObject, false, false);

            Buy(3);
            // First extractor buy: 6 trophies become 5, sap stays 10, and the price for the next
            // purchase is already 10 sap.
            Assert.Equal(new[] { 1, 5, 10 }, new[] { "DvergrNeedle", "TrophySeeker", "Sap" }.Select(item => Count(player, item)));
            Assert.Equal(10, DvergrTradeRpcManager.CurrentSapCost);
            Buy(3);
            // Second buy takes one trophy and all 10 sap, and the global counter advances to 3.
            Assert.Equal(new[] { 2, 4, 0 }, new[] { "DvergrNeedle", "TrophySeeker", "Sap" }.Select(item => Count(player, item)));
            Assert.True(ZoneSystem.instance.GetGlobalKey("hex_dvergr_purchases", out string purchases));
            Assert.Equal("3", purchases);

            Buy(2);
            // The fallen brother takes the remaining 4 trophies and gives one Dvergr trophy.
            Assert.Equal(new[] { 1, 0 }, new[] { "TrophyDvergr", "TrophySeeker" }.Select(item => Count(player, item)));
            Buy(1);
            // Jute costs 500 coins, 600 leaving 100, and gives two JuteBlue.
            Assert.Equal(new[] { 2, 100 }, new[] { "JuteBlue", "Coins" }.Select(item => Count(player, item)));
        }

        [Fact]
        public void BuyingFlametalPaysWithAMoltenCore()
        {
            Player player = GameHost.NewWorld();
            SetBiome(Heightmap.Biome.AshLands);
            Give(player, "MoltenCore", 1);
            player.Interact(GameHost.SpawnDvergr(Near, "DvergerAshlands").gameObject, false, false);

            Buy(1);
            // One molten core buys the stack of 10 flametal.
            Assert.Equal(new[] { 10, 0 }, new[] { "FlametalNew", "MoltenCore" }.Select(item => Count(player, item)));
        }

        [Fact]
        public void ResetCommandOnTheHostStartsTheExtractorCountAgain()
        {
            Player player = GameHost.NewWorld();
            // With 5 recorded purchases the next is number 6.
            ZoneSystem.instance.SetGlobalKey("hex_dvergr_purchases 5");
            SetBiome(Heightmap.Biome.Mistlands);
            Character dvergr = GameHost.SpawnDvergr(Near);
            player.Interact(dvergr.gameObject, false, false);
            Assert.Equal(6, DvergrTradeRpcManager.CurrentPurchaseNumber);

            global::Console.instance.TryRunCommand("hex_dvergr_reset");
            Assert.Equal("Dvergr purchase counter reset. Next purchase: 1.", global::Console.instance.m_chatBuffer.Last());
            // The store is closed and reopened so a fresh price is requested after the reset.
            StoreGui.instance.Hide();
            player.Interact(dvergr.gameObject, false, false);
            Assert.Equal(1, DvergrTradeRpcManager.CurrentPurchaseNumber);
            Assert.Equal(0, DvergrTradeRpcManager.CurrentSapCost);
        }

        [Fact]
        public void ResetCommandOnAClientIsRefused()
        {
            // m_isServer is static and shared by every test, so the finally block restores it even
            // when an assertion fails.
            ZNet.m_isServer = false;
            try
            {
                GameHost.NewWorld();
                global::Console.instance.TryRunCommand("hex_dvergr_reset");
                Assert.Equal("Only the server or host can reset Dvergr purchases.", global::Console.instance.m_chatBuffer.Last());
            }
            finally
            {
                ZNet.m_isServer = true;
            }
        }

        [Fact]
        public void StarterVendorOffersOnlyThePactAndBuysNothing()
        {
            Player player = GameHost.NewWorld();
            SetBiome(Heightmap.Biome.Mistlands);
            // Raising the trophy's value makes it sellable for 20 coins at a normal Dvergr.
            ObjectDB.instance.GetItemPrefab("TrophySeeker").GetComponent<ItemDrop>().m_itemData.m_shared.m_value = 20;
            Give(player, "TrophySeeker", 1);
            player.Interact(GameHost.SpawnDvergr(Near).gameObject, false, false);
            // At the normal Dvergr, selling takes the trophy and pays its 20 coins.
            StoreGui.instance.m_sellButton.onClick.Invoke();
            Assert.Equal(new[] { 0, 20 }, new[] { "TrophySeeker", "Coins" }.Select(item => Count(player, item)));
            StoreGui.instance.Hide();
            Give(player, "TrophySeeker", 1);

            Character starter = GameHost.SpawnDvergr(new Vector3(0f, 36f, 1.5f));
            // The camp marks the Dvergr as its starter once it has spawned.
            starter.GetComponent<ZNetView>().GetZDO().Set("hex_starter_dvergr", true);
            player.Interact(starter.gameObject, false, false);
            Assert.Equal(new[] { "Forge Pact" }, Enumerable.Range(0, Rows().Count).Select(Name));
            StoreGui.instance.m_sellButton.onClick.Invoke();
            // Selling to the starter changes nothing: the new trophy stays and coins remain 20.
            Assert.Equal(new[] { 1, 20 }, new[] { "TrophySeeker", "Coins" }.Select(item => Count(player, item)));
            GameLoop.RunFrame();
            // After a frame the starter's sell button is also disabled.
            Assert.False(StoreGui.instance.m_sellButton.interactable);
        }

        /// <summary>Connects a second client whose player stands at the place.</summary>
        private static ZNetPeer AddPeer(long uid, Vector3 position)
        {
            // The body's ZDO is given the new peer's uid as owner, so it is that peer's player and
            // not the local one.
            ZDO body = StandInWorld.SpawnPlayer(position, uid, "Other", false).GetComponent<ZNetView>().GetZDO();
            body.SetOwner(uid);
            ZNetPeer peer = new ZNetPeer(uid, body.m_uid);
            // Once registered with ZNet, the peer can send routed RPCs and records the replies in
            // m_receivedRPCs.
            ZNet.instance.AddPeer(peer);
            return peer;
        }

        private static void Give(Player player, string item, int amount)
        {
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);
        }

        private static List<GameObject> Rows()
        {
            // The store's row objects are private, so HarmonyLib's Traverse reads them; row
            // indices match the Trader's item order.
            return Traverse.Create(StoreGui.instance).Field("m_itemList").GetValue<List<GameObject>>();
        }

        private static GameObject Row(int index)
        {
            return Rows()[index];
        }

        private static string Name(int index)
        {
            return Row(index).transform.Find("name").GetComponent<TMP_Text>().text;
        }

        private static string Price(int index)
        {
            // The price text is found with a deep child search, since it may sit below the row's
            // direct children.
            return Utils.FindChild(Row(index).transform, "price").GetComponent<TMP_Text>().text;
        }

        /// <summary>Loads a saved Dverger, as a world does when its zone comes in.</summary>
        private static Character Load(Vector3 position, System.Action<ZDO> saved)
        {
            // The fields written by the callback are already on the ZDO when the object is built
            // from it, as with a saved Dverger.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Dverger".GetStableHashCode());
            saved(zdo);
            return ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
        }

        /// <summary>Selects a row of the open store and clicks its buy button, which the next frame has lit.</summary>
        private static void Buy(int row)
        {
            StoreGui.instance.SelectItem(row, false);
            GameLoop.RunFrame();
            // Checking the button before clicking makes a disabled button fail the test instead of
            // the click being silently ignored.
            Assert.True(StoreGui.instance.m_buyButton.interactable);
            StoreGui.instance.m_buyButton.onClick.Invoke();
        }

        private static int Count(Player player, string item)
        {
            // Inventory counts match the shared display name (a token such as $item_meadtasty),
            // not the prefab name, so the prefab is looked up first.
            string name = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            return player.GetInventory().CountItems(name);
        }

        private static void SetBiome(Heightmap.Biome biome)
        {
            // Every position then reports the given biome, until the next call replaces the
            // function.
            WorldGenerator.instance.m_biomeFunction = (x, z) => biome;
        }

        private static string[] Stock(Character dvergr)
        {
            // Stock is reported as prefab names in the Trader's own order, which is also the
            // store's row order.
            return dvergr.GetComponent<Trader>().m_items.Select(item => item.m_prefab.name).ToArray();
        }
    }
}
