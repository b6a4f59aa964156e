// Stand-in for the game (Valheim): holds only what this project uses.
// The camera: each frame it captures the mouse (cursor locked) unless a window wants the cursor.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    private static GameCamera m_instance;

    public static GameCamera instance => m_instance;

    private void Awake()
    {
        m_instance = this;
    }

    private void OnDestroy()
    {
        if (m_instance == this)
            m_instance = null;
    }

    private void LateUpdate()
    {
        UpdateMouseCapture();
    }

    public void UpdateMouseCapture()
    {
        bool cursorWanted = Menu.IsVisible() || InventoryGui.IsVisible() || StoreGui.IsVisible() ||
                            TextInput.IsVisible() || Console.IsVisible() || Minimap.IsOpen() ||
                            UnifiedPopup.IsVisible();
        if (cursorWanted)
        {
            ZCursor.LockState = CursorLockMode.None;
            ZCursor.Show();
        }
        else
        {
            ZCursor.LockState = CursorLockMode.Locked;
        }
    }
}
