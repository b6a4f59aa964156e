// Stand-in for the game (Valheim): holds only what this project uses.
// A character's saved profile: its id, its name and its statistics. m_playerStats[0] holds the lifetime
// statistics; their m_enemyStats[0] counts kills by enemy name ("$enemy_eikthyr" ...).
using System.Collections.Generic;

public class PlayerProfile
{
    private static readonly System.Random s_random = new System.Random();

    private long m_playerID;
    private string m_playerName = "";

    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public PlayerProfile()
    {
        long id;
        lock (s_random)
            do id = ((long)s_random.Next() << 31) | (long)s_random.Next(); while (id == 0L);
        m_playerID = id;
    }

    public long GetPlayerID() => m_playerID;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
    }

    public string GetName() => m_playerName;

    /// <summary>Adds one kill of the named enemy to the lifetime statistics.</summary>
    public void IncrementEnemyStat(string enemyName, float amount = 1f)
    {
        Dictionary<string, float> kills = m_playerStats[0].m_enemyStats[0];
        kills.TryGetValue(enemyName, out float count);
        kills[enemyName] = count + amount;
    }
}

/// <summary>One set of a profile's statistics.</summary>
public class PlayerStats
{
    public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
}
