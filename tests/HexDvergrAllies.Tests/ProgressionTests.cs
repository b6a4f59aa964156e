/*
 * Runs the starter Dvergr progression in a simulated world: the camp built on registration,
 * resuming an interrupted build, the map pin, hiring through the free pact, death, graves and
 * revival, tier raises after boss kills, the host test controls and the journal. State passes
 * between steps through ZDO fields and through world global keys under the Keys prefix, and
 * RestartSession carries those keys into a new ZoneSystem to act as a second run. Time passes only
 * through GameLoop frames, so frame counts multiplied by the 0.1 s step give the delays the
 * asserts depend on.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Tests
{
    public class ProgressionTests
    {
        /// <summary>
        /// Prefix of the world global keys that record camp progress for character 1001; the tests
        /// use the suffixes built, slot_fire, pos_ and done.
        /// </summary>
        private const string Keys = "hex_starter_v2_1001_";

        [Fact]
        public void RegisteredPlayerGetsShelterFireAndUnhiredStarterOnMeadowsShore()
        {
            BuildCamp();

            Character starter = Starter();
            ZDO zdo = starter.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(StandInWorld.LocalPlayerId, zdo.GetLong("hex_starter_character"));
            Assert.False(DvergrCompanionState.IsHired(starter));
            Assert.True(zdo.Persistent);
            Assert.Equal(new[] { 8, 4, 1, 1 }, new[] { Count("wood_pole2"), Count("wood_roof_45"), Count("fire_pit"), Count("Dverger") });
            // The average of the eight pole positions is the shelter centre.
            Vector3 shelter = Pieces("wood_pole2").Aggregate(Vector3.zero, (sum, piece) => sum + piece.transform.position) / 8f;
            // Measured horizontally from the world origin, the camp lies 60 to 200 units out, and
            // the height check places it on land above water level.
            Assert.InRange(Vector3.Distance(new Vector3(shelter.x, 0f, shelter.z), Vector3.zero), 60f, 200f);
            Assert.True(WorldGenerator.instance.GetHeight(shelter) > ZoneSystem.instance.m_waterLevel);
            Assert.True(ZoneSystem.instance.GetGlobalKey(Keys + "built"));
        }

        [Fact]
        public void SecondRunResumesAnInterruptedBuildFromTheWorldKeys()
        {
            BuildCamp();
            Vector3 fire = Pieces("fire_pit").Single().transform.position;
            // Removing the fire pit together with its slot key and the built key reproduces a
            // build that stopped partway.
            ZNetScene.instance.Destroy(Pieces("fire_pit").Single());
            ZoneSystem.instance.RemoveGlobalKey(Keys + "slot_fire");
            ZoneSystem.instance.RemoveGlobalKey(Keys + "built");

            RestartSession();
            // 60 frames at 0.1 s give the resumed build six seconds.
            GameLoop.RunFrames(60, 0.1f);

            Assert.Equal(new[] { 8, 4, 1, 1 }, new[] { Count("wood_pole2"), Count("wood_roof_45"), Count("fire_pit"), Count("Dverger") });
            // The fire returns to its old position and only one pos_ key exists, so the resumed
            // build reused the stored camp location and added no second camp.
            Assert.Equal(fire, Pieces("fire_pit").Single().transform.position);
            Assert.Single(ZoneSystem.instance.GetGlobalKeys(), key => key.StartsWith(Keys + "pos_"));
            Assert.True(ZoneSystem.instance.GetGlobalKey(Keys + "built"));
        }

        [Fact]
        public void CampPinShowsUntilThePactIsMade()
        {
            Player player = BuildCamp();
            Vector3 shelter = Pieces("wood_pole2").Aggregate(Vector3.zero, (sum, piece) => sum + piece.transform.position) / 8f;

            Minimap.PinData pin = Assert.Single(Pins());
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.Equal("Dvergr Camp", pin.m_name);
            Assert.NotNull(pin.m_icon);
            // Only x and z are compared, to two decimal places.
            Assert.Equal(shelter.x, pin.m_pos.x, 2);
            Assert.Equal(shelter.z, pin.m_pos.z, 2);

            Hire(player, Starter());
            Assert.Empty(Pins());
        }

        [Fact]
        public void FreePactAtTheStarterHiresItOnceAndCompletesTheCharacter()
        {
            Player player = BuildCamp();
            Character starter = Starter();

            Trader trader = Hire(player, starter);

            // After the purchase the store lists only MeadTasty, the item Hire buys.
            Assert.Equal(new[] { "MeadTasty" }, trader.m_items.Select(item => item.m_prefab.name));
            Assert.True(DvergrCompanionState.IsHired(starter));
            Assert.Equal(StandInWorld.LocalPlayerId, DvergrCompanionState.GetOwnerPlayerId(starter.GetComponent<ZNetView>().GetZDO()));
            Assert.True(ZoneSystem.instance.GetGlobalKey(Keys + "done"));
            // The free pact is spent once it is used, so the same character gets no second free
            // hire.
            Assert.False(DvergrStarterCharacterState.HasFreePact(player, starter));
        }

        [Fact]
        public void UnhiredStarterTakesNoDamage()
        {
            BuildCamp();
            Character starter = Starter();

            starter.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 500f } });
            // Two frames let any damage or death handling run before health is checked.
            GameLoop.RunFrames(2);

            Assert.True(starter);
            Assert.Equal(starter.GetMaxHealth(), starter.GetHealth());
        }

        [Fact]
        public void LostUnhiredStarterIsBackAtItsCampAfterFiveSeconds()
        {
            BuildCamp();
            Vector3 home = Starter().transform.position;

            Starter().SetHealth(0f);
            // After 4 s (40 × 0.1) the dead starter is gone; 20 more frames bring the total to 6
            // s, past the five-second return.
            GameLoop.RunFrames(40, 0.1f);
            Assert.Null(Starter());

            GameLoop.RunFrames(20, 0.1f);
            Character starter = Starter();
            Assert.False(DvergrCompanionState.IsHired(starter));
            Assert.True(Vector3.Distance(home, starter.transform.position) < 1f);
            // The return reuses the camp, so no second shelter or fire is built.
            Assert.Equal(new[] { 8, 1 }, new[] { Count("wood_pole2"), Count("fire_pit") });
        }

        [Theory]
        [InlineData("hex_starter_consumed", "hex_starter_character")]
        [InlineData("HexDvergr_IsHired", "HexDvergr_HiredBy")]
        public void OldHiredOrConsumedStarterInTheWorldMarksItsCharacterComplete(string state, string characterKey)
        {
            GameHost.NewWorld();
            ZDO old = GameHost.SpawnDvergr(new Vector3(0f, 36f, 30f)).GetComponent<ZNetView>().GetZDO();
            // Either field pair marks this Dvergr as a starter that character 1001 already hired
            // or used up, so after the restart the encounter counts as done and no camp is built.
            old.Set("hex_starter_dvergr", true);
            old.Set(characterKey, StandInWorld.LocalPlayerId);
            old.Set(state, true);

            RestartSession();
            GameLoop.RunFrames(30, 0.1f);

            Assert.True(ZoneSystem.instance.GetGlobalKey(Keys + "done"));
            Assert.Equal(0, Count("wood_pole2"));
        }

        [Fact]
        public void HiredStarterDeathLeavesAPersistentGraveWithoutLoot()
        {
            Player player = BuildCamp();
            Character starter = Starter();
            Hire(player, starter);
            CharacterDrop drop = starter.gameObject.AddComponent<CharacterDrop>();
            // A Coins drop is added so that the later zero count shows the hired starter's death
            // drops no loot.
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = ZNetScene.instance.GetPrefab("Coins") });

            TombStone grave = KillHired(starter);

            ZDO zdo = grave.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.Persistent);
            Assert.Equal(StandInWorld.LocalPlayerId, zdo.GetLong("hex_starter_character"));
            Assert.Equal(0, Count("Coins"));
            // The grave's container refuses to open and no inventory appears; the grave still
            // exists after five more seconds.
            Assert.False(grave.GetComponent<Container>().Interact(player, false, false));
            Assert.False(InventoryGui.IsVisible());
            GameLoop.RunFrames(50, 0.1f);
            Assert.True(grave);
        }

        [Fact]
        public void UsingOwnGraveRevivesTheStarterHiredWithItsNameAndTier()
        {
            Character starter = HiredStarterPastItsPactHold(out Player player);
            starter.GetComponent<ZNetView>().GetZDO().Set("HexDvergr_Name", "Brokk");
            starter.GetComponent<ZNetView>().GetZDO().Set("hex_starter_tier", 2);
            TombStone grave = KillHired(starter);
            Vector3 gravePosition = grave.transform.position;
            // The player stands 5 units from the grave for the interaction.
            player.transform.position = gravePosition + Vector3.forward * 5f;
            GameLoop.RunFrames(1);

            player.Interact(grave.gameObject, false, false);
            GameLoop.RunFrames(2);

            Character revived = Starter();
            ZDO zdo = revived.GetComponent<ZNetView>().GetZDO();
            Assert.False(grave);
            Assert.True(DvergrCompanionState.IsHired(zdo));
            Assert.Equal(StandInWorld.LocalPlayerId, DvergrCompanionState.GetOwnerPlayerId(zdo));
            Assert.Equal("Brokk", zdo.GetString("HexDvergr_Name"));
            Assert.Equal(2, zdo.GetInt("hex_starter_tier"));
            // 470 is the tier-2 maximum health, the same value the boss-kill test expects, so the
            // starter comes back at full health for its stored tier.
            Assert.Equal(470f, revived.GetHealth());
            // The revived Dvergr appears near the grave offset by (1.5, 0.5, 0), within 2 units.
            Assert.True(Vector3.Distance(gravePosition + new Vector3(1.5f, 0.5f, 0f), revived.transform.position) < 2f);
            Assert.Equal("Your Dvergr has been revived.", GameHost.LastMessage());
        }

        [Fact]
        public void GraveIsOwnerOnlyAndBlockedWhileTheCharacterHasACompanion()
        {
            TombStone grave = KillHired(HiredStarterPastItsPactHold(out Player player));
            ZDO zdo = grave.GetComponent<ZNetView>().GetZDO();

            // When the grave names another character (2002), its hover text turns the player away.
            zdo.Set("hex_starter_character", 2002L);
            Assert.Contains("Only this Dvergr's companion can revive it.", grave.GetHoverText());

            zdo.Set("hex_starter_character", StandInWorld.LocalPlayerId);
            Character other = GameHost.SpawnDvergr(grave.transform.position + Vector3.right * 3f);
            // Two MeadTasty pay for a pact with the second Dvergr; once it is hired the grave
            // refuses to revive and stays where it is.
            player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("MeadTasty"), 2);
            Hire(player, other);
            Assert.True(DvergrCompanionState.IsHired(other));
            player.transform.position = grave.transform.position + Vector3.forward;
            GameLoop.RunFrames(1);
            player.Interact(grave.gameObject, false, false);
            GameLoop.RunFrames(2);

            Assert.Equal("You already have a Dvergr companion or a pending pact.", GameHost.LastMessage());
            Assert.True(grave);
        }

        [Fact]
        public void BossKillRaisesTheStarterTier()
        {
            Player player = BuildCamp();
            Character starter = Starter();
            Hire(player, starter);
            // These are the starter's two weapons, index 0 dealing pierce and index 1 blunt; they
            // are read again after the kill to see the raised values.
            List<ItemDrop.ItemData> weapons = ((Humanoid)starter).GetInventory().GetAllItems();

            // A $enemy_gdking kill recorded in the player profile raises the tier within the next
            // 6 s.
            Game.instance.GetPlayerProfile().IncrementEnemyStat("$enemy_gdking");
            GameLoop.RunFrames(60, 0.1f);

            Assert.Equal(2, starter.GetComponent<ZNetView>().GetZDO().GetInt("hex_starter_tier"));
            Assert.Equal(470f, starter.GetMaxHealth());
            Assert.Equal(new[] { 95f, 35f }, new[] { weapons[0].m_shared.m_damages.m_pierce, weapons[1].m_shared.m_damages.m_blunt });
            // Tier 2 is shown as level 3: the shown level is one above the stored tier, just as
            // the journal test shows tier 1 as Level 2.
            Assert.EndsWith(" · 3", starter.GetHoverName());
        }

        [Fact]
        public void FaderKillGivesOtherCompanionsTheBonus()
        {
            Player player = GameHost.NewWorld();
            Character dvergr = GameHost.SpawnDvergr(new Vector3(0f, 36f, 3f));
            player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("MeadTasty"), 2);
            Hire(player, dvergr);
            float health = dvergr.GetMaxHealth();

            Game.instance.GetPlayerProfile().IncrementEnemyStat("$enemy_fader");
            GameLoop.RunFrames(60, 0.1f);

            ZDO zdo = dvergr.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(StandInWorld.LocalPlayerId, zdo.GetLong("hex_dvergr_fader_owner"));
            // The bonus is stored on each hired Dvergr together with its owner; FaderMultiplier
            // reports 1.5 while maximum health doubles.
            Assert.Equal(1.5f, DvergrStarterProgressionService.FaderMultiplier(zdo));
            Assert.Equal(health * 2f, dvergr.GetMaxHealth());
        }

        [Fact]
        public void HostTestKillAndResetRestoreTheFreePactAtTheSameCamp()
        {
            Player player = BuildCamp();
            Character starter = Starter();
            Vector3 home = starter.transform.position;
            Hire(player, starter);

            // false requests the test kill and true the reset; each request runs over the
            // following frames.
            DvergrStarterEncounterManager.RequestTestControl(false);
            GameLoop.RunFrames(3);
            Assert.False(starter);
            Assert.Equal(1, Count("Player_tombstone"));

            DvergrStarterEncounterManager.RequestTestControl(true);
            GameLoop.RunFrames(20, 0.1f);

            Character fresh = Starter();
            // The reset removes the grave and the done key, brings a fresh starter with its free
            // pact back to the same spot, and leaves the camp as it was.
            Assert.Equal(0, Count("Player_tombstone"));
            Assert.False(ZoneSystem.instance.GetGlobalKey(Keys + "done"));
            Assert.True(Vector3.Distance(home, fresh.transform.position) < 1f);
            Assert.True(DvergrStarterCharacterState.HasFreePact(player, fresh));
            Assert.Equal(8, Count("wood_pole2"));
        }

        [Fact]
        public void MapRefreshIsSkippedForEncounterKeysOnly()
        {
            GameHost.NewWorld();
            ZoneSystem.instance.SetGlobalKey("nomap");
            // nomap is set and m_noMap is forced to false, so m_noMap turning true shows that the
            // global keys were read again.
            Game.instance.m_noMap = false;

            ZoneSystem.instance.SetGlobalKey(Keys + "slot_test");
            // An encounter key leaves the flag alone, while an ordinary key such as
            // defeated_eikthyr triggers the refresh.
            Assert.False(Game.instance.m_noMap);

            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Assert.True(Game.instance.m_noMap);
        }

        [Fact]
        public void JournalAddsCompendiumWithTheCompanionTier()
        {
            Player player = BuildCamp();
            Character starter = Starter();
            Hire(player, starter);
            starter.GetComponent<ZNetView>().GetZDO().Set("hex_starter_tier", 1);
            // The scene holds exactly one journal dialog, which may be inactive; Setup fills its
            // private m_texts, which AccessTools reads.
            TextsDialog journal = Object.FindObjectsByType<TextsDialog>(FindObjectsInactive.Include, FindObjectsSortMode.None).Single();

            journal.Setup(player);

            List<TextsDialog.TextInfo> texts = AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts")(journal);
            Assert.Equal(new[] { "Dvergr Companion", "Dvergr Types" }, texts.Select(text => text.m_topic));
            // Only the text before "Level 3" is checked, so the tier-1 figures cannot be matched
            // by a higher level's line.
            string current = texts[0].m_text.Split("Level 3")[0];
            Assert.Contains("Level 2: Black Forest", current);
            Assert.Contains("Health 330 · Arbalest 70 pierce · Melee 25 blunt", current);
        }

        /// <summary>A new world whose local player has registered and whose starter camp is built.</summary>
        private static Player BuildCamp()
        {
            Player player = GameHost.NewWorld();
            // 30 frames at 0.1 s let registration and the camp build finish.
            GameLoop.RunFrames(30, 0.1f);
            Assert.NotNull(Starter());
            return player;
        }

        /// <summary>
        /// Returns null when no living starter is loaded, which several tests rely on.
        /// </summary>
        private static Character Starter() =>
            Character.GetAllCharacters().FirstOrDefault(character => character && !character.IsDead() && DvergrStarterCharacterState.IsStarter(character));

        /// <summary>
        /// Views are matched by the stable hash of the prefab name stored in their ZDO, and invalid
        /// views are skipped before their ZDO is read.
        /// </summary>
        private static GameObject[] Pieces(string prefab) =>
            Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                .Where(view => view.IsValid() && view.GetZDO().GetPrefab() == prefab.GetStableHashCode())
                .Select(view => view.gameObject).ToArray();

        private static int Count(string prefab) => Pieces(prefab).Length;

        /// <summary>
        /// m_pins is private, so AccessTools builds a field accessor that reads the minimap's pin
        /// list.
        /// </summary>
        private static List<Minimap.PinData> Pins() =>
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins")(Minimap.instance);

        /// <summary>The player walks up to the Dvergr, opens its store and buys the Forge Pact.</summary>
        private static Trader Hire(Player player, Character dvergr)
        {
            // Standing one unit from the Dvergr puts the player within reach before the store
            // opens.
            player.transform.position = dvergr.transform.position + Vector3.right;
            GameLoop.RunFrames(1);
            Trader trader = dvergr.GetComponent<Trader>();
            StoreGui.instance.Show(trader);
            GameLoop.RunFrames(2);
            // Five frames after the purchase let the hiring finish.
            StoreGui.instance.SelectItem(trader.m_items.FindIndex(item => item.m_prefab.name == "MeadTasty"), false);
            StoreGui.instance.BuySelectedItem();
            GameLoop.RunFrames(5);
            return trader;
        }

        /// <summary>The hired starter once the accepted pact no longer holds the character (15 s).</summary>
        private static Character HiredStarterPastItsPactHold(out Player player)
        {
            player = BuildCamp();
            Character starter = Starter();
            Hire(player, starter);
            // 160 frames at 0.1 s make 16 s, one second past the hold.
            GameLoop.RunFrames(160, 0.1f);
            return starter;
        }

        private static TombStone KillHired(Character starter)
        {
            // After three frames the object must be gone, and Single requires exactly one
            // tombstone.
            starter.SetHealth(0f);
            GameLoop.RunFrames(3);
            Assert.False(starter);
            return Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Single();
        }

        /// <summary>
        /// A second run on the same world: the saved objects stay, and a new ZoneSystem loads the world's
        /// locations and global keys.
        /// </summary>
        private static void RestartSession()
        {
            ZoneSystem old = ZoneSystem.instance;
            List<string> keys = old.GetGlobalKeys();
            List<ZoneSystem.LocationInstance> locations = old.GetLocationList().ToList();
            // The new ZoneSystem goes on the same GameObject, and Object.Destroy takes effect only
            // at the end of the frame, so the old component's m_locations can still be copied.
            ZoneSystem world = old.gameObject.AddComponent<ZoneSystem>();
            Object.Destroy(old);
            world.m_locations.AddRange(old.m_locations);
            foreach (ZoneSystem.LocationInstance location in locations)
            {
                // The keys and locations copied before the destroy are replayed into the new
                // component, so it starts from the same world state.
                world.RegisterLocation(location.m_location, location.m_position, true);
            }

            world.RPC_GlobalKeys(0L, keys);
            world.LocationsGenerated = true;
        }
    }
}
