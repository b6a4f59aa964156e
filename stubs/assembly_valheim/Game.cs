// Stand-in for the game (Valheim): holds only what this project uses.
// The running game session: the local player's profile, the name of the start location, and the map mode
// that follows the world's "nomap" key.
using UnityEngine;

public class Game : MonoBehaviour
{
    private static Game m_instance;
    private static PlayerProfile m_profile = new PlayerProfile();

    public static Game instance => m_instance;

    public string m_StartLocation = "StartTemple";

    /// <summary>Whether the map is off, as UpdateNoMap last found it.</summary>
    public bool m_noMap;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_profile;

    public static void SetProfile(PlayerProfile profile) => m_profile = profile ?? new PlayerProfile();

    /// <summary>Turns the map off or on to match the world's "nomap" key.</summary>
    public void UpdateNoMap()
    {
        m_noMap = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey("nomap");
    }
}
