/*
 * Checks the peace rules between players and Dvergr under the plugin's settings: whether player
 * swings and projectiles hurt a Dvergr, whether buildings near a Dvergr ward take player damage,
 * which mining inside the ward alerts a Dvergr, and which building and portal actions the ward
 * allows. Toggled cases run inside WithSetting, which restores the shared config entry afterwards.
 * Positions are set relative to a ward at (20, 35, 0) to put objects inside its area or well
 * outside it.
 */
using System;
using BepInEx.Configuration;
using HexDvergrAllies.Example;
using UnityEngine;
using Xunit;

namespace HexDvergrAllies.Tests
{
    public class PeaceTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PlayerAttacksSpareDvergrOnlyWithImmunity(bool immunity)
        {
            Player player = GameHost.NewWorld();
            Character dvergr = GameHost.SpawnDvergr(new Vector3(0f, 36f, 1f));
            // The ally status effect zeroes a player's damage on its own; without it, only the attack checks decide.
            dvergr.GetSEMan().RemoveStatusEffect("SE_DvergrAlly".GetStableHashCode());
            // The bystander stands 0.3 units from the Dvergr, so every swing and the 3-unit blast
            // reach both of them; the bystander's health must always drop, which shows the hit
            // landed and only the Dvergr was spared.
            Player bystander = StandInWorld.SpawnPlayer(new Vector3(0.3f, 36f, 1f), 2002L, "Other", false);

            WithSetting(HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity, immunity, () =>
            {
                // The factions stay friendly in both directions whatever the setting, so the
                // damage asserts below test the attack checks rather than enemy targeting.
                Assert.False(BaseAI.IsEnemy(dvergr, player));
                Assert.False(BaseAI.IsEnemy(player, dvergr));

                foreach (Attack.AttackType type in new[] { Attack.AttackType.Horizontal, Attack.AttackType.Area })
                {
                    float dvergrHealth = dvergr.GetHealth();
                    float bystanderHealth = bystander.GetHealth();
                    Swing(player, type);
                    // The same swing must leave the Dvergr's health unchanged with immunity on and
                    // must lower it with immunity off.
                    Assert.Equal(immunity, dvergr.GetHealth() == dvergrHealth);
                    Assert.True(bystander.GetHealth() < bystanderHealth);
                }

                Projectile projectile = new GameObject("bolt").AddComponent<Projectile>();
                projectile.m_aoe = 3f;
                projectile.Setup(player, new HitData { m_damage = new HitData.DamageTypes { m_pierce = 10f } });
                Assert.Equal(!immunity, projectile.IsValidTarget(dvergr));
                float before = dvergr.GetHealth();
                float bystanderBefore = bystander.GetHealth();
                bool hitCharacter = false;
                bool didDamage = false;
                // The blast is centred on the Dvergr, so with immunity off it cannot miss the
                // Dvergr.
                projectile.DoAOE(dvergr.transform.position, ref hitCharacter, ref didDamage);
                Assert.Equal(immunity, dvergr.GetHealth() == before);
                Assert.True(bystander.GetHealth() < bystanderBefore);
            });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DvergrWardShieldsBuildingsOnlyWithImmunity(bool immunity)
        {
            Player player = GameHost.NewWorld();
            DvergrWard(new Vector3(20f, 35f, 0f));
            // The inside pole stands 2 units from the ward centre and the outside pole 20 units
            // away.
            WearNTear inside = StandInWorld.Spawn("wood_pole2", new Vector3(22f, 35f, 0f)).GetComponent<WearNTear>();
            WearNTear outside = StandInWorld.Spawn("wood_pole2", new Vector3(40f, 34f, 0f)).GetComponent<WearNTear>();

            WithSetting(HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity, immunity, () =>
            {
                inside.Damage(PlayerHit(player));
                outside.Damage(PlayerHit(player));
            });

            // The damage was dealt while the setting was applied, so these results still hold
            // after it is restored: only the inside pole keeps full health, and only with
            // immunity.
            Assert.Equal(immunity, inside.GetHealthPercentage() == 1f);
            Assert.True(outside.GetHealthPercentage() < 1f);
        }

        [Fact]
        public void GiantBonesInDvergrWardAreMinedWithoutAlarm()
        {
            Player player = GameHost.NewWorld();
            DvergrWard(new Vector3(20f, 35f, 0f));
            Character dvergr = GameHost.SpawnDvergr(new Vector3(25f, 35f, 0f));
            MineRock5 bone = Rock("$piece_giant_bone", new Vector3(22f, 35f, 0f));
            MineRock5 rock = Rock("$piece_rock", new Vector3(18f, 35f, 0f));

            // The bone is hit before the rock, so any alert seen afterwards comes from the rock
            // alone.
            bone.Damage(PlayerHit(player));
            Assert.True(bone.GetHealth() < bone.m_health);
            // Both rocks carry the same flag and health, so their names are the only thing that
            // separates mining without an alarm from mining that alerts.
            Assert.True(bone.m_triggerPrivateArea);
            Assert.False(dvergr.GetBaseAI().IsAlerted());

            rock.Damage(PlayerHit(player));
            Assert.True(dvergr.GetBaseAI().IsAlerted());
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DvergrWardAllowsHomesteadPiecesOnlyWithSetting(bool allow)
        {
            Player player = GameHost.NewWorld();
            DvergrWard(new Vector3(20f, 35f, 0f));
            GameObject workbench = new GameObject("piece_workbench");
            GameObject pole = ZNetScene.instance.GetPrefab("wood_pole2");
            player.m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>();
            // Index 0 is the workbench and index 1 the pole, which SetSelected(1) picks later.
            player.m_buildPieces.m_pieces.AddRange(new[] { workbench, pole });
            player.m_placementGhost = new GameObject("ghost");
            player.m_placementGhost.transform.position = new Vector3(22f, 35f, 0f);
            TeleportWorld portal = new GameObject("portal_wood").AddComponent<TeleportWorld>();
            portal.transform.position = new Vector3(18f, 35f, 0f);
            workbench.AddComponent<Piece>().transform.position = new Vector3(21f, 35f, 0f);
            GameObject placedPole = StandInWorld.Spawn("wood_pole2", new Vector3(19f, 35f, 0f));

            WithSetting(HexDvergrAlliesConfiguration.AllowTemporaryHomestead, allow, () =>
            {
                GameLoop.RunFrame();
                // With the ghost 2 units inside the ward, the workbench is placeable only when the
                // setting is on; the pole is refused either way.
                Assert.Equal(allow ? Player.PlacementStatus.Valid : Player.PlacementStatus.PrivateZone, player.m_placementStatus);
                player.m_buildPieces.SetSelected(1);
                GameLoop.RunFrame();
                Assert.Equal(Player.PlacementStatus.PrivateZone, player.m_placementStatus);

                // Interact succeeds in both cases, but it opens the text prompt only with the
                // setting on and otherwise shows the no-access message.
                Assert.True(portal.Interact(player, false, false));
                Assert.Equal(allow, TextInput.IsVisible());
                Assert.Equal(allow ? null : "[piece_noaccess]", GameHost.LastMessage());

                player.m_hovering = placedPole;
                // An ordinary placed piece can never be removed inside the ward; the workbench can
                // be removed only with the setting on.
                Assert.False(player.RemovePiece());
                player.m_hovering = workbench;
                Assert.Equal(allow, player.RemovePiece());
            });

            // Unity's bool conversion is false for destroyed objects, so the pole survived and the
            // workbench was destroyed exactly when removal was allowed.
            Assert.True((bool)placedPole);
            Assert.Equal(allow, !workbench);
        }

        /// <summary>
        /// Restores the previous value in finally, even when an assert throws, so the toggled
        /// setting never reaches other tests.
        /// </summary>
        private static void WithSetting(ConfigEntry<bool> setting, bool value, Action action)
        {
            bool old = setting.Value;
            setting.Value = value;
            try
            {
                action();
            }
            finally
            {
                setting.Value = old;
            }
        }

        private static void Swing(Player player, Attack.AttackType type)
        {
            ItemDrop.ItemData weapon = new ItemDrop.ItemData();
            weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            weapon.m_shared.m_damages.m_slash = 10f;
            weapon.m_shared.m_attack.m_attackType = type;
            player.EquipItem(weapon);
            // The attack must start, and after 60 frames it must be over, so its hits have
            // resolved before health is compared.
            Assert.True(player.StartAttack(null, false));
            GameLoop.RunFrames(60);
            Assert.False(player.InAttack());
        }

        /// <summary>
        /// The player is set as the attacker so that checks based on the attacker treat the hit as
        /// player damage.
        /// </summary>
        private static HitData PlayerHit(Player player)
        {
            HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 10f } };
            hit.SetAttacker(player);
            return hit;
        }

        private static void DvergrWard(Vector3 position)
        {
            GameObject ward = new GameObject("dverger_guardstone");
            ward.transform.position = position;
            // The Dverger faction owns this ward, not a player.
            ward.AddComponent<PrivateArea>().m_ownerFaction = Character.Faction.Dverger;
        }

        private static MineRock5 Rock(string name, Vector3 position)
        {
            MineRock5 rock = new GameObject(name).AddComponent<MineRock5>();
            rock.transform.position = position;
            rock.m_name = name;
            // Every rock gets 100 health and the private-area trigger, so only the name passed in
            // sets rocks apart.
            rock.m_health = 100f;
            rock.m_triggerPrivateArea = true;
            return rock;
        }
    }
}
