/*
 * Hosts the plug-in in a small world built in this process: LoadPlugin adds Plugin to a manager
 * object as BepInEx does, and StartWorld builds item, weapon, character and building prefabs, the
 * game systems on _GameMain, and the local player. StartWorld must run before SpawnPlayer, Spawn
 * or any prefab helper. The helpers parent every template under the _prefabs root that StartWorld
 * creates, and spawning looks templates up through the ZNetScene it adds. Both roots are built
 * inactive, so no component wakes before its lists and fields are filled, while spawned copies
 * land active at the scene root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HexDvergrAllies.Example
{
    /// <summary>
    /// What the game does around the plug-in: loads it as BepInEx does, then hosts a world in this process
    /// (server and its own client) with its prefabs, its systems and a local player.
    /// </summary>
    public static class StandInWorld
    {
        public const long LocalPlayerId = 1001L;

        /// <summary>
        /// Every template is a child of this inactive root, which keeps it asleep, while
        /// Instantiate copies it to the scene root as an active object.
        /// </summary>
        private static GameObject _prefabs;

        public static Plugin Plugin { get; private set; }

        /// <summary>
        /// BepInEx creates each plug-in as a component on its manager object, which runs its Awake.
        /// </summary>
        public static Plugin LoadPlugin()
        {
            // Unity's bool test is false for a destroyed plug-in as well as for null, so a plug-in
            // destroyed with its manager is built again on a new manager.
            if (!Plugin)
            {
                GameObject manager = new GameObject("BepInEx_Manager");
                // AddComponent runs the constructor, where BaseUnityPlugin reads the BepInPlugin
                // attribute and opens its config file, and then Awake, since the manager is
                // active.
                Plugin = manager.AddComponent<Plugin>();
            }

            return Plugin;
        }

        /// <summary>
        /// Starts a world whose ground slopes from meadows at the start temple down to the sea along +x,
        /// and puts the local player at the temple.
        /// </summary>
        public static Player StartWorld()
        {
            // Created before any Prefab call; Prefab reads its transform and would throw while it
            // is still null.
            _prefabs = new GameObject("Prefabs");
            _prefabs.SetActive(false);

            // Height falls 0.05 per unit of x and ignores z: 36 at x = 0, where the host spawns,
            // 11 at x = 500, and 0 at x = 720.
            WorldGenerator.Initialize().m_heightFunction = (x, z) => 36f - x * 0.05f;

            GameObject main = new GameObject("_GameMain");
            // Inactive while components are added, so each Awake waits for SetActive(true) below,
            // after the lists and fields are filled.
            main.SetActive(false);
            ObjectDB objectDb = main.AddComponent<ObjectDB>();
            foreach (string item in new[]
                     {
                         "Coins", "MeadTasty", "Sap", "DvergrNeedle", "FlametalNew", "MoltenCore", "Softtissue",
                         "JuteBlue", "TrophyDvergr", "TrophySeeker", "TrophyGjall", "TrophySeekerBrute"
                     })
            {
                objectDb.m_items.Add(ItemPrefab(item));
            }

            // The Dvergr's own weapons: an arbalest that shoots bolts and a mace.
            GameObject arbalest = WeaponPrefab("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow,
                new HitData.DamageTypes { m_pierce = 40f },
                new Attack { m_attackType = Attack.AttackType.Projectile, m_attackProjectile = Prefab("bolt", typeof(Projectile)) });
            arbalest.GetComponent<ItemDrop>().m_itemData.m_shared.m_aiAttackRange = 30f;
            GameObject mace = WeaponPrefab("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon,
                new HitData.DamageTypes { m_blunt = 15f }, new Attack());
            objectDb.m_items.Add(arbalest);
            objectDb.m_items.Add(mace);

            ZNetScene scene = main.AddComponent<ZNetScene>();
            // AddRange copies the list as it stands, so it must follow the two weapon adds or the
            // scene would lack them.
            scene.m_prefabs.AddRange(objectDb.m_items);
            scene.m_prefabs.Add(CharacterPrefab<Player>("Player", Character.Faction.Players, "Player"));
            foreach (string dvergr in new[] { "Dverger", "DvergerAshlands" })
            {
                GameObject prefab = CharacterPrefab<Humanoid>(dvergr, Character.Faction.Dverger, "$enemy_dvergr");
                // Both Dvergr variants share this one array of the same two weapon prefabs.
                prefab.GetComponent<Humanoid>().m_defaultItems = new[] { arbalest, mace };
                scene.m_prefabs.Add(prefab);
            }

            // Use at a grave reaches its TombStone, which opens the Container itself.
            scene.m_prefabs.Add(Prefab("Player_tombstone", typeof(ZNetView), typeof(TombStone), typeof(Container)));
            foreach (string piece in new[] { "wood_pole2", "wood_roof_45", "fire_pit" })
            {
                scene.m_prefabs.Add(Prefab(piece, typeof(ZNetView), typeof(Piece), typeof(WearNTear)));
            }

            scene.m_nonNetViewPrefabs.Add(Prefab("vfx_skilllevelup"));
            scene.m_nonNetViewPrefabs.Add(Prefab("sfx_levelup"));

            main.AddComponent<ZNet>();
            ZoneSystem zones = main.AddComponent<ZoneSystem>();
            ZoneSystem.ZoneLocation temple = new ZoneSystem.ZoneLocation { m_prefabName = "StartTemple", m_prefab = Prefab("StartTemple") };
            // The wreck is only listed, with a 6-unit exterior radius; unlike the temple it is not
            // registered at any position here.
            ZoneSystem.ZoneLocation wreck = new ZoneSystem.ZoneLocation { m_prefabName = "ShipWreck01", m_prefab = Prefab("ShipWreck01"), m_exteriorRadius = 6f };
            zones.m_locations.Add(temple);
            zones.m_locations.Add(wreck);
            main.AddComponent<Game>();
            main.AddComponent<Console>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Minimap>();
            main.AddComponent<StoreGui>().m_coinPrefab = objectDb.GetItemPrefab("Coins").GetComponent<ItemDrop>();
            main.AddComponent<InventoryGui>();
            main.AddComponent<TextsDialog>();
            main.AddComponent<TextInput>();
            main.AddComponent<GameCamera>();
            main.AddComponent<UnifiedPopup>();
            main.SetActive(true);
            zones.RegisterLocation(temple, Vector3.zero, true);
            zones.LocationsGenerated = true;

            return SpawnPlayer(new Vector3(0f, 36f, 0f), LocalPlayerId, "Host", true);
        }

        /// <summary>A player body as the game spawns it; the local one also becomes this client's character.</summary>
        public static Player SpawnPlayer(Vector3 position, long playerId, string name, bool local)
        {
            // The copy is made at the scene root and is active, so its components wake during this
            // call, unlike the template's.
            Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), position, Quaternion.identity).GetComponent<Player>();
            player.SetPlayerID(playerId, name);
            // Loading the character (Player.Load) restores its saved health into the body's ZDO.
            player.SetHealth(player.GetMaxHealth());
            // A remote player gets only a body; the profile, the local character and the reference
            // position stay the local player's.
            if (local)
            {
                PlayerProfile profile = new PlayerProfile();
                profile.SetPlayerID(playerId, name);
                Game.SetProfile(profile);
                player.SetLocalPlayer();
                ZNet.instance.SetCharacterID(player.GetZDOID());
                ZNet.instance.SetReferencePosition(position);
            }

            return player;
        }

        /// <summary>Spawns a network prefab at a place, as the game's spawners do.</summary>
        public static GameObject Spawn(string prefab, Vector3 position)
        {
            // Takes any name registered in StartWorld, such as "Dverger", "fire_pit" or "Coins".
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
        }

        /// <summary>
        /// Adds the components in the order given; with none, the prefab is a bare named object.
        /// </summary>
        private static GameObject Prefab(string name, params Type[] components)
        {
            GameObject prefab = new GameObject(name);
            prefab.transform.SetParent(_prefabs.transform);
            foreach (Type component in components)
            {
                prefab.AddComponent(component);
            }

            return prefab;
        }

        private static GameObject ItemPrefab(string name)
        {
            // Example: "MeadTasty" becomes "$item_meadtasty" with stacks of 50, while "Coins"
            // stacks to 999; m_dropPrefab points back at the prefab itself.
            GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            item.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_shared.m_maxStackSize = name == "Coins" ? 999 : 50;
            item.m_dropPrefab = prefab;
            return prefab;
        }

        private static GameObject WeaponPrefab(string name, ItemDrop.ItemData.ItemType type, HitData.DamageTypes damage, Attack attack)
        {
            GameObject prefab = ItemPrefab(name);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = type;
            // Overrides the 50 set by ItemPrefab, so a weapon never stacks.
            shared.m_maxStackSize = 1;
            shared.m_damages = damage;
            shared.m_attack = attack;
            return prefab;
        }

        private static GameObject CharacterPrefab<T>(string name, Character.Faction faction, string displayName) where T : Character
        {
            GameObject prefab = Prefab(name, typeof(Rigidbody), typeof(CapsuleCollider), typeof(ZNetView), typeof(T), typeof(ZSyncAnimation));
            // Raised 1 unit so the capsule's centre sits above the prefab's origin.
            prefab.GetComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
            GameObject visual = new GameObject("Visual", typeof(Animator));
            visual.transform.SetParent(prefab.transform, false);
            // Exactly one controller is added: PlayerController for Player, MonsterAI for every
            // other character type.
            if (typeof(T) != typeof(Player))
            {
                prefab.AddComponent<MonsterAI>();
            }
            else
            {
                prefab.AddComponent<PlayerController>();
            }

            T character = prefab.GetComponent<T>();
            character.m_faction = faction;
            character.m_name = displayName;
            // Every character built here starts at 100 health; both Dvergr prefabs use the display
            // token "$enemy_dvergr".
            character.m_health = 100f;
            return prefab;
        }
    }
}
