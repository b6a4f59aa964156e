// Stand-in for the game (Valheim): holds only what this project uses.
// Hashes of the ZDO keys the game itself writes.
public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
}
