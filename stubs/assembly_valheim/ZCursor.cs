// Stand-in for the game (Valheim): holds only what this project uses.
// The game's cursor wrapper over Unity's Cursor.
using UnityEngine;

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static bool Visible
    {
        get => Cursor.visible;
        set => Cursor.visible = value;
    }

    public static void Show() => Cursor.visible = true;

    public static void Hide() => Cursor.visible = false;
}
