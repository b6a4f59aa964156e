/*
 * Drives a hired Dvergr through whole game frames and checks what it does beside its owner:
 * following, stat scaling, ranged volleys, damage rules, fire immunity, its combat leash, dungeon
 * recovery, ship boarding, teleports and release on death. Each test starts a fresh world with
 * GameHost.NewWorld and hires through the Hire helper, the same way a player buys the pact in the
 * store. It then advances time with GameLoop and asserts on positions, health and the ZDO-backed
 * hire state. Settings changed through Set are put back by Dispose, so one test's values never
 * reach the next.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HexDvergrAllies.Core.Companions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Tests
{
    /// <summary>What a hired Dvergr does beside its owner: follow, stats, damage, combat, dungeons, ships, portals.</summary>
    public class CompanionBehaviourTests : IDisposable
    {
        /// <summary>
        /// Undo actions, one per Set call. xUnit builds a new instance for every test, so this list
        /// only ever holds the current test's changes.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();

        public void Dispose()
        {
            // Runs the undo actions after the test, whether it passed or failed, putting each
            // configuration entry back to the value it had before Set changed it.
            _restore.ForEach(restore => restore());
        }

        [Fact]
        public void HiredCompanionFollowsItsOwnerAtTheConfiguredDistance()
        {
            Player player = GameHost.NewWorld();
            // With a follow distance of 6, the companion is expected to stop between 5.5 and 6 m
            // from the player once it has caught up.
            Set(HexDvergrAlliesConfiguration.CompanionFollowDistance, 6f);
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            // Hiring makes the two capsules ignore each other, so the companion cannot shove or
            // block its owner.
            Assert.True(Physics.GetIgnoreCollision(player.GetComponent<CapsuleCollider>(), companion.GetComponent<CapsuleCollider>()));

            // The owner walks 20 m away, and 300 frames give the companion time to close the gap.
            player.transform.position = new Vector3(0f, 36f, 20f);
            GameLoop.RunFrames(300);
            Assert.InRange(Vector3.Distance(companion.transform.position, player.transform.position), 5.5f, 6f);

            // On a ledge 4 m up, inside the follow distance, it still steps off toward its owner.
            companion.transform.position = player.transform.position + new Vector3(4f, 4f, 0f);
            GameLoop.RunFrames(10);
            // It started at x = 4 beside an owner at x = 0. A value under 3.5 shows it moved
            // toward the owner instead of waiting on the ledge.
            Assert.True(companion.transform.position.x < 3.5f);

            // An 80 m jump is far past walking range. Within a single frame the companion is
            // expected 2 m to the owner's right, the same offset a teleport uses.
            player.transform.position = new Vector3(0f, 36f, 80f);
            GameLoop.RunFrame();
            Assert.True(Vector3.Distance(companion.transform.position, player.transform.position + Vector3.right * 2f) < 0.2f);
        }

        [Fact]
        public void HiredCompanionTakesItsStatsFromTheSettingsUntilUnhired()
        {
            Player player = GameHost.NewWorld();
            // Worked numbers from a base Dvergr with 100 health and speeds of 4/2/7: health ×3
            // gives 300, movement ×1.5 gives 6/3/10.5, and attack speed ×2 halves the 3 s attack
            // interval to 1.5 s.
            Set(HexDvergrAlliesConfiguration.CompanionHealthMultiplier, 3f);
            Set(HexDvergrAlliesConfiguration.CompanionMovementSpeedMultiplier, 1.5f);
            Set(HexDvergrAlliesConfiguration.CompanionAttackSpeedMultiplier, 2f);
            Set(HexDvergrAlliesConfiguration.CompanionTargetScanInterval, 0.5f);
            Set(HexDvergrAlliesConfiguration.CompanionEnableCombatCircling, false);
            Character companion = GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f));
            MonsterAI ai = companion.GetComponent<MonsterAI>();
            // The values set here before hiring are the baseline that unhiring must bring back (3
            // and 8).
            ai.m_minAttackInterval = 3f;
            ai.m_circleTargetInterval = 8f;
            Hire(player, companion);
            GameLoop.RunFrames(100);

            Assert.Equal(300f, companion.GetMaxHealth());
            Assert.Equal(new[] { 6f, 3f, 10.5f }, new[] { companion.m_speed, companion.m_walkSpeed, companion.m_runSpeed });
            // With combat circling off, the circle interval is forced to 0.
            Assert.Equal(new[] { 1.5f, 0f }, new[] { ai.m_minAttackInterval, ai.m_circleTargetInterval });
            // A 0.5 s scan interval keeps the target timer from counting past 0.5.
            Assert.InRange(ai.m_updateTargetTimer, 0f, 0.5f);
            // A hired companion dropped to 60 health is expected back at its full 300 within one
            // frame.
            companion.SetHealth(60f);
            GameLoop.RunFrame();
            Assert.Equal(300f, companion.GetHealth());

            // Unhiring takes effect over the following frames, so two frames run before the stats
            // are checked.
            DvergrCompanionUnhireManager.RequestUnhire(player, companion);
            GameLoop.RunFrames(2);
            Assert.False(DvergrCompanionState.IsHired(companion));
            // Every scaled value returns to its unhired base: 100 health, speeds of 4/2/7, and AI
            // intervals of 3 s and 8 s.
            Assert.Equal(100f, companion.GetMaxHealth());
            Assert.Equal(new[] { 4f, 2f, 7f }, new[] { companion.m_speed, companion.m_walkSpeed, companion.m_runSpeed });
            Assert.Equal(new[] { 3f, 8f }, new[] { ai.m_minAttackInterval, ai.m_circleTargetInterval });
        }

        [Fact]
        public void ArmedCompanionShootsTwoBoltsAtTheConfiguredPace()
        {
            Player player = GameHost.NewWorld();
            // Attack speed ×3 turns the weapon's 6 s AI attack interval into 2 s between volleys,
            // and it also sets the animator to 3× speed.
            Set(HexDvergrAlliesConfiguration.CompanionAttackSpeedMultiplier, 3f);
            Humanoid companion = (Humanoid)Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            companion.GetCurrentWeapon().m_shared.m_aiAttackInterval = 6f;
            // A forest monster 8.5 m away gives the armed companion something to shoot at.
            Creature("Greyling", Character.Faction.ForestMonsters, new Vector3(10f, 36f, 0f));
            // Counts every live projectile in the scene. Each volley adds two.
            Func<int> bolts = () => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Length;

            // Waits up to 3 s of game time for the first volley.
            RunUntil(() => bolts() > 0, 3f);
            float firstShot = Time.time;
            Assert.Equal(2, bolts());
            Assert.Equal(3f, companion.GetComponentInChildren<Animator>().speed);
            RunUntil(() => bolts() > 2, 3f);
            // The second volley must land about 2 s (6 / 3) after the first one.
            Assert.InRange(Time.time - firstShot, 1.9f, 2.1f);
            Assert.Equal(4, bolts());
        }

        [Fact]
        public void CompanionDamageFollowsTheFriendlyFireRulesAndMultipliers()
        {
            Player player = GameHost.NewWorld();
            // Worked numbers: a 40 hit on the companion with taken ×0.25 costs 10 health, and the
            // companion's 10 hit with dealt ×2 costs the Greyling 20, leaving 80.
            Set(HexDvergrAlliesConfiguration.CompanionDamageTakenMultiplier, 0.25f);
            Set(HexDvergrAlliesConfiguration.CompanionDamageDealtMultiplier, 2f);
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            Character enemy = Creature("Greyling", Character.Faction.ForestMonsters, new Vector3(60f, 36f, 60f));
            // A tentaroot counts as player spawned and a seal pup as an animal. By default, the
            // companion's hits must not hurt either of them.
            Character tentaroot = Creature("staff_greenroots_tentaroot", Character.Faction.PlayerSpawned, new Vector3(60f, 36f, 62f));
            Character pup = Creature("Seal_Pup", Character.Faction.AnimalsVeg, new Vector3(60f, 36f, 64f));

            Hit(companion, enemy, 40f);
            Assert.Equal(companion.GetMaxHealth() - 10f, companion.GetHealth());
            Hit(enemy, companion, 10f);
            Assert.Equal(80f, enemy.GetHealth());
            // The owner's BloodMagic skill is expected at level 1 once the companion has dealt
            // damage.
            Assert.Equal(1f, player.GetSkillLevel(Skills.SkillType.BloodMagic));

            Hit(tentaroot, companion, 10f);
            Hit(pup, companion, 10f);
            // Both protected targets keep their full 100 health.
            Assert.Equal(new[] { 100f, 100f }, new[] { tentaroot.GetHealth(), pup.GetHealth() });
            Set(HexDvergrAlliesConfiguration.CompanionProtectSealPups, false);
            // With seal-pup protection switched off, the pup takes the doubled 20 damage like any
            // other target.
            Hit(pup, companion, 10f);
            Assert.Equal(80f, pup.GetHealth());
        }

        [Fact]
        public void AshlandsCompanionTakesNoFireOrLavaDamage()
        {
            Player player = GameHost.NewWorld();
            // A taken multiplier of 1 makes the final plain hit show its raw 10 damage.
            Set(HexDvergrAlliesConfiguration.CompanionDamageTakenMultiplier, 1f);
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f), "DvergerAshlands"));
            float health = companion.GetHealth();

            // Pure fire damage, the Lava hit type and hit type 21 must all leave health unchanged.
            Hit(companion, null, 0f, fire: 50f);
            Assert.Equal(health, companion.GetHealth());
            Hit(companion, null, 50f, type: HitData.HitType.Lava);
            Assert.Equal(health, companion.GetHealth());
            Hit(companion, null, 50f, type: (HitData.HitType)21);
            Assert.Equal(health, companion.GetHealth());
            // Hit type 21 is refused even when the damage is pierce, so the check goes by hit type
            // rather than by damage kind.
            companion.Damage(new HitData { m_hitType = (HitData.HitType)21, m_damage = new HitData.DamageTypes { m_pierce = 50f } });
            Assert.Equal(health, companion.GetHealth());
            // An ordinary hit still hurts, which shows the companion is not immune to everything.
            Hit(companion, null, 10f);
            Assert.Equal(health - 10f, companion.GetHealth());
        }

        [Fact]
        public void HiredCompanionStandsByItsOwnerInCombat()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            MonsterAI ai = companion.GetComponent<MonsterAI>();
            // Flee reports false, so a hired companion holds its ground instead of running away.
            Assert.False(ai.Flee(0.02f, player.transform.position));
            // Bosses count as enemies, so the companion will fight Eikthyr.
            Assert.True(BaseAI.IsEnemy(companion, Creature("Eikthyr", Character.Faction.Boss, new Vector3(0f, 36f, -300f))));

            Character attacker = Creature("Greyling", Character.Faction.ForestMonsters, new Vector3(0f, 36f, 45f));
            // Hitting the owner makes the attacker the companion's target straight away.
            Hit(player, attacker, 5f);
            Assert.Same(attacker, ai.GetTargetCreature());
            float farthest = 0f;
            // Tracks the farthest the companion strays from its owner while it fights over 200
            // frames.
            for (int frame = 0; frame < 200; frame++)
            {
                GameLoop.RunFrame();
                farthest = Mathf.Max(farthest, Vector3.Distance(companion.transform.position, player.transform.position));
            }

            Assert.Same(attacker, ai.GetTargetCreature());
            // The attacker is 45 m off, yet the companion stops 14 to 15 m from its owner, a leash
            // that keeps it close.
            Assert.InRange(farthest, 14f, 15f);
            // Moving the owner 10 m back drags the leash along, and the companion keeps to 14 to
            // 15.5 m.
            player.transform.position += new Vector3(0f, 0f, -10f);
            GameLoop.RunFrames(50);
            Assert.InRange(Vector3.Distance(companion.transform.position, player.transform.position), 14f, 15.5f);

            // A staff_shield_aoe area effect owned by the player must give the companion the
            // Staff_shield status effect within one frame.
            GameObject shield = new GameObject("staff_shield_aoe", typeof(Aoe));
            shield.GetComponent<Aoe>().m_owner = player;
            GameLoop.RunFrame();
            Assert.True(companion.GetSEMan().HaveStatusEffect("Staff_shield".GetStableHashCode()));
        }

        [Fact]
        public void InADungeonALostCompanionIsBroughtBackAndSkipsSleepingTargets()
        {
            Player player = GameHost.NewWorld();
            // A 3 s recovery delay means the companion stays stuck for a while before it is lifted
            // to its owner.
            Set(HexDvergrAlliesConfiguration.CompanionDungeonFollowRecoveryDelay, 3f);
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            // The owner stands on a platform, the companion 3 m below it, where walking does not help.
            Box(new Vector3(0f, 5002.5f, 20f), new Vector3(10f, 1f, 10f));
            player.transform.position = new Vector3(0f, 5003f, 20f);
            companion.transform.position = new Vector3(0.3f, 5000f, 20f);

            // After 125 frames it is still below. By 200 frames it has been lifted to 5003.1, just
            // above the platform top.
            GameLoop.RunFrames(125);
            Assert.Equal(5000f, companion.transform.position.y);
            GameLoop.RunFrames(75);
            Assert.Equal(5003.1f, companion.transform.position.y, 0.01f);

            // The sleeping Draugr is about 1.7 m from the companion and the awake one about 4.7 m.
            // Picking the awake one shows that sleepers are skipped, not that the nearest target
            // is taken.
            Character sleeper = Creature("Draugr", Character.Faction.Undead, new Vector3(2f, 5003f, 20f));
            MonsterAI sleeperAI = sleeper.gameObject.AddComponent<MonsterAI>();
            sleeperAI.m_sleeping = true;
            sleeperAI.enabled = false; // asleep, it does nothing
            Character awake = Creature("Draugr", Character.Faction.Undead, new Vector3(-4f, 5003f, 22f));
            GameLoop.RunFrames(60);
            Assert.Same(awake, companion.GetComponent<MonsterAI>().GetTargetCreature());
        }

        [Fact]
        public void CompanionsRideThePlayersShipAndGoAshoreWithThePlayer()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            // The top of this box is at 36, the height the shore positions below rely on.
            Box(new Vector3(0f, 35.5f, 0f), new Vector3(20f, 1f, 20f)); // solid shore ground
            GameObject ship = new GameObject("Karve", typeof(Ship));
            ship.transform.position = new Vector3(0f, 36f, 10f);
            // A 4 × 4 × 12 m trigger box parented to the ship, so it moves with the hull.
            Box(ship.transform.position, new Vector3(4f, 4f, 12f), ship.transform).isTrigger = true;
            player.transform.position = new Vector3(0f, 36.5f, 10f);

            // Boarding is not instant: the companion is not yet a passenger after 25 frames, but
            // it is after 65.
            GameLoop.RunFrames(25);
            Assert.False(DvergrCompanionShipManager.IsPassenger(companion));
            GameLoop.RunFrames(40);
            Assert.True(DvergrCompanionShipManager.IsPassenger(companion));
            ship.transform.position += new Vector3(0f, 0f, 20f);
            player.transform.position += new Vector3(0f, 0f, 20f);
            GameLoop.RunFrames(50);
            // With the ship at z = 30, the companion rides at an offset of (-0.75, 0.6, 5) from
            // it, carried along with the hull.
            Assert.True(Vector3.Distance(new Vector3(-0.75f, 36.6f, 35f), companion.transform.position) < 0.2f);

            // Stepping ashore at the origin releases the companion in one frame. It lands at
            // (-0.75, 36.1, -2) and follows the player again.
            player.transform.position = new Vector3(0f, 36f, 0f);
            GameLoop.RunFrame();
            Assert.False(DvergrCompanionShipManager.IsPassenger(companion));
            Assert.True(Vector3.Distance(new Vector3(-0.75f, 36.1f, -2f), companion.transform.position) < 0.2f);
            Assert.Same(player.gameObject, companion.GetComponent<MonsterAI>().GetFollowTarget());

            // A ship that sinks under them lets its passengers go to follow their owner again.
            ship.transform.position = new Vector3(0f, 36f, 10f);
            player.transform.position = new Vector3(0f, 36.5f, 10f);
            GameLoop.RunFrames(65);
            Assert.True(DvergrCompanionShipManager.IsPassenger(companion));
            Object.Destroy(ship);
            GameLoop.RunFrame();
            Assert.False(DvergrCompanionShipManager.IsPassenger(companion));
            Assert.Same(player.gameObject, companion.GetComponent<MonsterAI>().GetFollowTarget());
        }

        [Fact]
        public void TeleportingPlayerBringsItsCompanionAlongLoadedOrNot()
        {
            Player player = GameHost.NewWorld();
            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            // Teleporting 100 m away brings a loaded companion along within one frame, placing it
            // 2 m to the +x side of the landing point.
            player.TeleportTo(new Vector3(100f, 31f, 100f), Quaternion.identity, true);
            GameLoop.RunFrame();
            Assert.True(Vector3.Distance(new Vector3(102f, 31f, 100f), companion.transform.position) < 0.2f);

            // The companion's area unloads, as ZNetScene unloads it: the object goes, its ZDO stays.
            ZNetView view = companion.GetComponent<ZNetView>();
            // The ZDO is kept because it is all that remains once the object is gone.
            ZDO zdo = view.GetZDO();
            ZNetScene.instance.RemoveInstance(zdo, view);
            view.ResetZDO();
            Object.Destroy(companion.gameObject);
            player.TeleportTo(new Vector3(-100f, 41f, 50f), Quaternion.identity, true);
            GameLoop.RunFrame();
            // Even with no object loaded, the companion's ZDO is moved to 2 m on the +x side of
            // the new landing point.
            Assert.Equal(new Vector3(-98f, 41f, 50f), zdo.GetPosition());
        }

        [Fact]
        public void ALoadedSceneForgetsTheSessionAndADeadCompanionIsReleased()
        {
            Player player = GameHost.NewWorld();
            Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            // A new world must drop the hire remembered from the previous one.
            Assert.True(DvergrCompanionManager.HasHiredCompanion(player));
            player = GameHost.NewWorld();
            Assert.False(DvergrCompanionManager.HasHiredCompanion(player));

            Character companion = Hire(player, GameHost.SpawnDvergr(new Vector3(1.5f, 36f, 0f)));
            ZDO zdo = companion.GetComponent<ZNetView>().GetZDO();
            // While hired, the companion reports an auto-heal cooldown of at least 0.
            Assert.True(DvergrCompanionBehaviorManager.GetAutoHealCooldownRemaining(companion) >= 0f);
            // A 100000 hit kills it outright, and a destroyed Unity object compares as false.
            Hit(companion, null, 100000f);
            Assert.False(companion);
            // Death releases the pact on the kept ZDO and clears the owner's hire. The cooldown
            // query then answers -1 for a companion that is gone.
            Assert.False(DvergrCompanionState.IsHired(zdo));
            Assert.False(DvergrCompanionManager.HasHiredCompanion(player));
            Assert.Equal(-1f, DvergrCompanionBehaviorManager.GetAutoHealCooldownRemaining(companion));
        }

        /// <summary>Hires the Dvergr as a player does: opens its store, buys the Forge Pact with 2 MeadTasty.</summary>
        private static Character Hire(Player player, Character dvergr)
        {
            // Two frames before and after the interaction let the spawn and the store window come
            // up.
            GameLoop.RunFrames(2);
            player.Interact(dvergr.gameObject, false, false);
            GameLoop.RunFrames(2);
            // The pact is sold as the MeadTasty row of the store, and StoreGui selects it by its
            // index.
            int row = dvergr.GetComponent<Trader>().GetAvailableItems().FindIndex(item => item.m_prefab.name == "MeadTasty");
            StoreGui.instance.SelectItem(row, false);
            // Two meads are given after the row is selected but before buying, enough for one
            // pact.
            player.GetInventory().AddItem("MeadTasty", 2, 1, 0, 0, string.Empty);
            StoreGui.instance.BuySelectedItem();
            GameLoop.RunFrames(10);
            // The last game message becomes the failure text, showing why the hire did not happen.
            Assert.True(DvergrCompanionState.IsHired(dvergr), GameHost.LastMessage());
            return dvergr;
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            // Remembers the old value first so Dispose can restore it.
            T previous = entry.Value;
            _restore.Add(() => entry.Value = previous);
            entry.Value = value;
        }

        /// <summary>A networked creature with 100 health, named as its prefab.</summary>
        private static Character Creature(string prefab, Character.Faction faction, Vector3 position)
        {
            // The creature has no AI, so it stands still and only takes hits.
            GameObject creature = new GameObject(prefab, typeof(CapsuleCollider), typeof(ZNetView), typeof(Character));
            creature.transform.position = position;
            Character character = creature.GetComponent<Character>();
            character.m_faction = faction;
            character.m_health = 100f;
            return character;
        }

        private static BoxCollider Box(Vector3 center, Vector3 size, Transform parent = null)
        {
            BoxCollider box = new GameObject("box", typeof(BoxCollider)).GetComponent<BoxCollider>();
            // Parenting with worldPositionStays false and then setting the world position keeps
            // the box at the given centre, whatever the parent's transform.
            box.transform.SetParent(parent, false);
            box.transform.position = center;
            box.size = size;
            return box;
        }

        private static void Hit(Character target, Character attacker, float damage, float fire = 0f,
            HitData.HitType type = HitData.HitType.EnemyHit)
        {
            HitData hit = new HitData { m_hitType = type };
            hit.m_damage.m_damage = damage;
            hit.m_damage.m_fire = fire;
            // The attacker may be null for damage with no source.
            hit.SetAttacker(attacker);
            target.Damage(hit);
        }

        private static void RunUntil(Func<bool> condition, float seconds)
        {
            // The time limit is in game seconds, not frames. The condition is checked again at the
            // end, so a timeout fails the test.
            float end = Time.time + seconds;
            while (!condition() && Time.time < end)
            {
                GameLoop.RunFrame();
            }

            Assert.True(condition());
        }
    }
}
