// Stand-in for the game (Valheim): holds only what this project uses.
// The game's console: a Terminal with one instance, shown or hidden.
public class Console : Terminal
{
    private static Console m_instance;

    public static Console instance => m_instance;

    /// <summary>Whether the console window is open.</summary>
    public bool m_visible;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void SetVisible(bool visible) => m_visible = visible;
}
