// Stand-in for the game (Valheim): holds only what this project uses.
// The pause menu: shown or hidden.
using UnityEngine;

public class Menu : MonoBehaviour
{
    private static Menu m_instance;

    private bool m_visible;

    public static Menu instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    public static bool IsVisible() => m_instance && m_instance.m_visible;

    public void Show()
    {
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
    }
}
