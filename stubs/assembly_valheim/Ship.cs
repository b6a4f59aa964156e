// Stand-in for the game (Valheim): holds only what this project uses.
// A ship: it keeps the players aboard (those inside its trigger volume); the local ship is the
// one the local player is aboard. The engine stand-in sends no trigger events, so each physics step the ship
// checks which players stand inside its trigger colliders' bounds.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_currentShips = new List<Ship>();

    public readonly List<Player> m_players = new List<Player>();

    private void Awake()
    {
        s_currentShips.Add(this);
    }

    private void OnDestroy()
    {
        s_currentShips.Remove(this);
    }

    private void FixedUpdate()
    {
        foreach (Player player in Player.GetAllPlayers())
        {
            bool inside = false;
            foreach (Collider trigger in GetComponentsInChildren<Collider>(false))
                inside |= trigger.enabled && trigger.isTrigger && trigger.bounds.Contains(player.transform.position);
            if (inside != m_players.Contains(player))
            {
                if (inside)
                    OnTriggerEnter(player.GetComponent<Collider>());
                else
                    OnTriggerExit(player.GetComponent<Collider>());
            }
        }
    }

    private void OnTriggerEnter(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player && !m_players.Contains(player))
            m_players.Add(player);
    }

    private void OnTriggerExit(Collider collider)
    {
        Player player = collider.GetComponent<Player>();
        if (player)
            m_players.Remove(player);
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    public static Ship GetLocalShip()
    {
        if (!Player.m_localPlayer)
            return null;

        foreach (Ship ship in s_currentShips)
        {
            if (ship && ship.IsPlayerInBoat(Player.m_localPlayer))
                return ship;
        }

        return null;
    }
}
