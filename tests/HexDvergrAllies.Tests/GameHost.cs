using System.Linq;
using HexDvergrAllies.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HexDvergrAllies.Tests
{
    /// <summary>
    /// The plug-in is loaded once per test run, as BepInEx loads it once per game; each test then plays on a
    /// new world, as a player who logs out and starts another world would.
    /// </summary>
    internal static class GameHost
    {
        static GameHost()
        {
            StandInWorld.LoadPlugin();
        }

        internal static Plugin Plugin => StandInWorld.Plugin;

        /// <summary>Ends the current world, if any, and starts a new one; returns its local player.</summary>
        internal static Player NewWorld()
        {
            // BepInEx's own objects (the plug-in's and the main-thread helper's) outlive a world, as in the game.
            foreach (GameObject gameObject in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (gameObject && gameObject.transform.parent == null && gameObject != Plugin.gameObject
                    && !gameObject.GetComponent<BepInEx.ThreadingHelper>())
                {
                    Object.Destroy(gameObject);
                }
            }

            Player player = StandInWorld.StartWorld();
            GameLoop.RunFrames(2);
            return player;
        }

        /// <summary>Spawns a Dvergr a few steps in front of the player, in the biome that the world gives there.</summary>
        internal static Character SpawnDvergr(Vector3 position, string prefab = "Dverger")
        {
            return StandInWorld.Spawn(prefab, position).GetComponent<Character>();
        }

        /// <summary>The last centre message the HUD showed, or null.</summary>
        internal static string LastMessage()
        {
            return MessageHud.instance.m_messages.LastOrDefault()?.m_text;
        }
    }
}
