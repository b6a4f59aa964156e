/*
 * Checks how a player controls a hired Dvergr: the ally status and damage immunity on spawn,
 * buying the Forge Pact and having it refused, the Sentry and recall shortcuts, renaming, the
 * minimap pin, breaking the pact, and the companion window. Hire state is read back from the
 * companion's ZDO keys, such as HexDvergr_IsHired and HexDvergr_Mode. Input goes through Press,
 * which holds keys for one frame, and Click, which works the window's buttons after F9 opens it.
 * Both run extra frames so their effects land before the asserts.
 */
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.HexLocalization;
using HexDvergrAllies.Core.Monoscripts;
using HexDvergrAllies.Core.UI;
using HexDvergrAllies.Example;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Tests
{
    public class CompanionControlTests
    {
        [Fact]
        public void DvergrSpawnsAsAllyAndAHiredOneIsSetUpWhenLoaded()
        {
            Player player = GameHost.NewWorld();
            Character dvergr = GameHost.SpawnDvergr(player.transform.position + Vector3.right * 3f);
            // Every spawned Dvergr carries the SE_DvergrAlly status effect.
            Assert.True(dvergr.GetSEMan().HaveStatusEffect("SE_DvergrAlly".GetStableHashCode()));

            float health = dvergr.GetHealth();
            // Player damage immunity is on, so a 10 slash hit from the player does nothing.
            dvergr.Damage(PlayerHit(player));
            Assert.Equal(health, dvergr.GetHealth());
            HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value = false;
            // Immunity is turned off for just one hit. The finally block puts it back even if the
            // hit throws, so later tests start with immunity on.
            try
            {
                dvergr.Damage(PlayerHit(player));
            }
            finally
            {
                HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value = true;
            }

            Assert.Equal(health - 10f, dvergr.GetHealth());

            // A hired companion unloaded, then loaded again in a later session.
            ZDO zdo = Hire(player).GetComponent<ZNetView>().GetZDO();
            Object.Destroy(ZNetScene.instance.FindInstance(zdo.m_uid));
            GameLoop.RunFrame();
            DvergrCompanionManager.ResetSessionState();
            Assert.False(DvergrCompanionManager.HasHiredCompanion(player));

            // Loading from the ZDO alone adds DvergrCompanionComponent and puts the companion's id
            // back into the owner's cache.
            GameObject loaded = ZNetScene.instance.CreateObject(zdo);
            Assert.NotNull(loaded.GetComponent<DvergrCompanionComponent>());
            Assert.True(DvergrCompanionManager.TryGetHiredCompanionId(player, out ZDOID cached));
            Assert.Equal(zdo.m_uid, cached);
        }

        [Fact]
        public void BuyingTheForgePactHiresTheDvergr()
        {
            Player player = GameHost.NewWorld();
            Vector3 home = player.transform.position + Vector3.right * 1.5f;
            Character dvergr = GameHost.SpawnDvergr(home);
            // Three meads at a price of two leave exactly one afterwards.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 3);

            BuyPact(player, dvergr);

            ZDO zdo = dvergr.GetComponent<ZNetView>().GetZDO();
            // CountItems matches on the item's shared name token, not on the prefab name.
            Assert.Equal(1, player.GetInventory().CountItems("$item_meadtasty"));
            // The hire is stored on the Dvergr's ZDO: the hired flag, the owner id, the mode, and
            // the spot it stood on, which becomes its home.
            Assert.True(zdo.GetBool("HexDvergr_IsHired"));
            Assert.Equal(StandInWorld.LocalPlayerId, zdo.GetLong("HexDvergr_HiredBy"));
            Assert.Equal((int)DvergrCompanionMode.Companion, zdo.GetInt("HexDvergr_Mode", -1));
            Assert.Equal(home, zdo.GetVec3("HexDvergr_HomePosition", Vector3.zero));
            Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_pact_established"), GameHost.LastMessage());
        }

        [Fact]
        public void ASecondPactIsRefusedAndRefunded()
        {
            Player player = GameHost.NewWorld();
            Character first = Hire(player);
            // In a later session the first companion is far away and not loaded here.
            Object.Destroy(first.gameObject);
            // Sixteen one-second frames outlast the 15 s hold on the last pact, so the refusal
            // below comes from the earlier pact itself.
            GameLoop.RunFrames(16, 1f);
            // Clearing the session state leaves the first companion unknown locally, as in a later
            // session.
            DvergrCompanionManager.ResetSessionState();

            Character second = GameHost.SpawnDvergr(player.transform.position + Vector3.forward * -1.5f);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 2);
            BuyPact(player, second);

            Assert.False(second.GetComponent<ZNetView>().GetZDO().GetBool("HexDvergr_IsHired"));
            // The refusal gives both meads back, leaving 2.
            Assert.Equal(2, player.GetInventory().CountItems("$item_meadtasty"));
            Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_pact_refunded"), GameHost.LastMessage());
        }

        [Fact]
        public void SentryShortcutAndModeButtonToggleTheMode()
        {
            Player player = GameHost.NewWorld();
            ZDO zdo = Hire(player).GetComponent<ZNetView>().GetZDO();

            // Ctrl+P switches the companion to Sentry mode.
            Press(KeyCode.P, KeyCode.LeftControl);
            Assert.Equal((int)DvergrCompanionMode.Sentry, zdo.GetInt("HexDvergr_Mode"));
            Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_sentry_activated"), GameHost.LastMessage());

            // F9 opens the companion window, and its mode button switches the companion back.
            Press(KeyCode.F9);
            Click("ModeButton");
            Assert.Equal((int)DvergrCompanionMode.Companion, zdo.GetInt("HexDvergr_Mode"));
        }

        [Fact]
        public void SentryDropsFarTargetsAndWalksBackToItsAnchor()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            player.transform.position += Vector3.forward * 10f;
            GameLoop.RunFrame();
            Press(KeyCode.P, KeyCode.LeftControl);
            // Using Vector3.down as the fallback makes a missing anchor fail the equality check.
            Vector3 anchor = companion.GetComponent<ZNetView>().GetZDO().GetVec3("HexDvergr_SentryPosition", Vector3.down);
            // The anchor is where the owner stood when sentry was set, not where the companion
            // was.
            Assert.Equal(player.transform.position, anchor);
            // Moving the owner away shows that the sentry does not follow.
            player.transform.position += Vector3.right * 15f;

            // The target is placed 30 m from the anchor and the companion 8 m off it. After 200
            // frames, the target is dropped and the companion is back within 2.5 m.
            Character enemy = new GameObject("Greyling", typeof(Character)).GetComponent<Character>();
            enemy.transform.position = anchor + Vector3.forward * 30f;
            MonsterAI ai = companion.GetComponent<MonsterAI>();
            ai.SetTarget(enemy);
            companion.transform.position = anchor + Vector3.right * -8f;
            GameLoop.RunFrames(200);

            Assert.Null(ai.GetTargetCreature());
            Assert.True(Vector3.Distance(anchor, companion.transform.position) <= 2.5f);
        }

        [Fact]
        public void RecallShortcutAndButtonBringTheCompanion()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            player.transform.position = new Vector3(40f, 34f, 0f);
            GameLoop.RunFrame();

            // O recalls the companion toward a point 2 m to the owner's right. Landing within 10 m
            // of that spot counts.
            Press(KeyCode.O);
            Vector3 asked = player.transform.position + player.transform.right * 2f;
            Assert.True(Vector3.Distance(asked, companion.transform.position) <= 10f);
            Assert.Equal(Localization.instance.Localize("$hex_dvergr_recall"), GameHost.LastMessage());

            // The owner moves far to the other side, so the button has to bring the companion back
            // again.
            player.transform.position = new Vector3(-40f, 38f, 0f);
            GameLoop.RunFrame();
            Press(KeyCode.F9);
            Click("RecallButton");
            asked = player.transform.position + player.transform.right * 2f;
            Assert.True(Vector3.Distance(asked, companion.transform.position) <= 10f);
        }

        /// <summary>
        /// Names are cut to 24 characters: "Brokkr Forgebeard Ironhand", 26 long, keeps its first
        /// 24. Blank names and names with &lt; or &gt; are refused, leaving no name stored and
        /// showing an invalid-name message.
        /// </summary>
        [Theory]
        [InlineData("Brokkr", "Brokkr")]
        [InlineData("Brokkr Forgebeard Ironhand", "Brokkr Forgebeard Ironha")]
        [InlineData("   ", null)]
        [InlineData("Bro<kkr", null)]
        [InlineData("Brokkr>", null)]
        public void RenameFromTheWindow(string typed, string expected)
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            Press(KeyCode.F9);
            Window("CompanionNameInput").GetComponent<TMP_InputField>().text = typed;
            Click("RenameButton");

            Assert.Equal(expected, companion.GetComponent<ZNetView>().GetZDO().GetString("HexDvergr_Name", null));
            if (expected != null)
            {
                Assert.Equal(expected, companion.GetHoverName());
            }
            else
            {
                Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_invalid_name"), GameHost.LastMessage());
            }
        }

        [Fact]
        public void CompanionPinFollowsTheCompanion()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            GameLoop.RunFrames(20);
            // The pin list is private, so Traverse reads m_pins directly. The companion's pin is
            // named Dvergr.
            Minimap.PinData pin = Traverse.Create(Minimap.instance).Field<List<Minimap.PinData>>("m_pins").Value
                .Find(p => p.m_name == "Dvergr");
            Assert.NotNull(pin);
            Assert.Equal(companion.transform.position, pin.m_pos);

            // Moving both by 12 m checks that the pin moves with the companion instead of staying
            // where it was made.
            player.transform.position += Vector3.forward * 12f;
            companion.transform.position += Vector3.forward * 12f;
            GameLoop.RunFrames(20);
            Assert.Equal(companion.transform.position, pin.m_pos);
        }

        [Fact]
        public void BreakPactFromWindowAndShortcutSendsTheCompanionHome()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            Vector3 home = companion.transform.position;
            ZDO zdo = companion.GetComponent<ZNetView>().GetZDO();

            // Pushing the companion 10 m from home shows that breaking the pact sends it back,
            // within 0.5 m after 3 frames.
            companion.transform.position = home + Vector3.forward * 10f;
            Press(KeyCode.F9);
            Click("BreakPactButton");
            ((YesNoPopup)UnifiedPopup.Peek()).OnYes();
            GameLoop.RunFrames(3);
            Assert.False(zdo.GetBool("HexDvergr_IsHired"));
            Assert.True(Vector3.Distance(home, companion.transform.position) < 0.5f);

            // Once the server's hold on the last pact lapses (15 s), hire it again, then break the
            // pact with the interaction shortcut.
            GameLoop.RunFrames(16, 1f);
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 2);
            BuyPact(player, companion);
            Assert.True(zdo.GetBool("HexDvergr_IsHired"));
            // Holding Shift+E while interacting only asks for confirmation. The pact stays in
            // force until the popup's Yes.
            GameLoop.SetKey(KeyCode.LeftShift, true);
            GameLoop.SetKey(KeyCode.E, true);
            player.Interact(companion.gameObject, false, false);
            GameLoop.SetKey(KeyCode.LeftShift, false);
            GameLoop.SetKey(KeyCode.E, false);
            Assert.True(zdo.GetBool("HexDvergr_IsHired"));
            YesNoPopup popup = (YesNoPopup)UnifiedPopup.Peek();
            Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_break_title"), popup.headerText);
            popup.OnYes();
            GameLoop.RunFrames(3);
            Assert.False(zdo.GetBool("HexDvergr_IsHired"));
        }

        [Fact]
        public void CompanionWindowShowsTheCompanionHoldsInputAndDrags()
        {
            Player player = GameHost.NewWorld();
            // Without a known companion it opens too, with only the recall button usable.
            Press(KeyCode.F9);
            Transform window = FindWindow();
            Assert.True(window.gameObject.activeSelf);
            // With nothing hired, the mode button is greyed out and recall stays usable.
            Assert.False(Window("ModeButton").GetComponent<Button>().interactable);
            Assert.True(Window("RecallButton").GetComponent<Button>().interactable);
            Press(KeyCode.F9);

            Hire(player);
            Press(KeyCode.F9);
            Assert.True(window.gameObject.activeSelf);
            Assert.True(Window("ModeButton").GetComponent<Button>().interactable);
            Assert.Contains(HexLocalizationManager.Localize("$hex_dvergr_companion_mode"),
                Window("CompanionDescription").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal(HexLocalizationManager.Localize("$hex_dvergr_default_name"),
                Window("CompanionNameInput").GetComponent<TMP_InputField>().text);
            // While open, the window takes player input away and unlocks the cursor. Closing it
            // gives both back.
            Assert.False(player.TakeInput());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);

            RectTransform panel = Window("CompanionPanel").GetComponent<RectTransform>();
            DvergrCompanionDragHandler title = Window("CompanionTitle").GetComponent<DvergrCompanionDragHandler>();
            // A drag from (10, 10) to (60, -20) moves the panel by the pointer delta, (50, -30),
            // from its starting position.
            title.OnBeginDrag(new PointerEventData { position = new Vector2(10f, 10f) });
            title.OnDrag(new PointerEventData { position = new Vector2(60f, -20f) });
            Assert.Equal(new Vector2(50f, -30f), panel.anchoredPosition);

            Click("CloseButton");
            GameLoop.RunFrame();
            Assert.False(window.gameObject.activeSelf);
            Assert.True(player.TakeInput());
            Assert.Equal(CursorLockMode.Locked, ZCursor.LockState);

            // F9 toggles the window, so a second press closes it.
            Press(KeyCode.F9);
            Assert.True(window.gameObject.activeSelf);
            Press(KeyCode.F9);
            Assert.False(window.gameObject.activeSelf);
        }

        [Fact]
        public void HoverTextIsBlankForACompanionAndPromptsNearATrader()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player);
            // A hired companion shows no hover text.
            Assert.Equal("", companion.GetHoverText());

            Character trader = GameHost.SpawnDvergr(player.transform.position + Vector3.forward * 1.8f);
            // A trader 1.8 m away prompts the player to interact. Moved to 3 m, its hover text
            // goes blank, so the prompt has a range limit between those two distances.
            Assert.Contains(Localization.instance.Localize("$raven_interact"), trader.GetHoverText());
            trader.transform.position = player.transform.position + Vector3.forward * 3f;
            Assert.Equal("", trader.GetHoverText());
        }

        /// <summary>Hires a Dvergr beside the player the way a player does: pays for the Forge Pact in its store.</summary>
        private static Character Hire(Player player)
        {
            // Spawned 1.5 m to the player's right, within reach for the interaction in BuyPact.
            Character dvergr = GameHost.SpawnDvergr(player.transform.position + Vector3.right * 1.5f);
            // Two meads pay for exactly one pact.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("MeadTasty"), 2);
            BuyPact(player, dvergr);
            Assert.True(DvergrCompanionManager.IsHiredByPlayer(dvergr, player));
            return dvergr;
        }

        private static void BuyPact(Player player, Character dvergr)
        {
            // Interacting opens the store, and three frames let it fill before the pact row is
            // looked up.
            player.Interact(dvergr.gameObject, false, false);
            GameLoop.RunFrames(3);
            List<Trader.TradeItem> items = dvergr.GetComponent<Trader>().GetAvailableItems();
            StoreGui.instance.SelectItem(items.FindIndex(item => item.m_prefab.name == "MeadTasty"), false);
            StoreGui.instance.BuySelectedItem();
            GameLoop.RunFrames(3);
        }

        private static HitData PlayerHit(Player player)
        {
            HitData hit = new HitData();
            // A 10 slash hit credited to the player.
            hit.m_damage.m_slash = 10f;
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>Presses the keys together for one frame, then lets go.</summary>
        private static void Press(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys)
            {
                GameLoop.SetKey(key, true);
            }

            GameLoop.RunFrame();
            foreach (KeyCode key in keys)
            {
                GameLoop.SetKey(key, false);
            }

            // Three more frames let the window and mode changes settle before the asserts.
            GameLoop.RunFrames(3);
        }

        private static Transform FindWindow()
        {
            return InventoryGui.instance.transform.Find("HexDvergrCompanionWindow");
        }

        private static GameObject Window(string name)
        {
            // Utils.FindChild searches the window's whole hierarchy by name.
            return Utils.FindChild(FindWindow(), name).gameObject;
        }

        /// <summary>A click on a button of the shown window; a greyed-out button takes none.</summary>
        private static void Click(string button)
        {
            Assert.True(FindWindow().gameObject.activeSelf);
            Button target = Window(button).GetComponent<Button>();
            // onClick.Invoke fires even on a disabled button, so interactability is asserted first
            // to keep a greyed-out button from counting as clicked.
            Assert.True(target.interactable);
            target.onClick.Invoke();
            GameLoop.RunFrames(3);
        }
    }
}
