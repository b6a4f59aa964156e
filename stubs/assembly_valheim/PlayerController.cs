// Stand-in for the game (Valheim): holds only what this project uses.
// Turns input into the local player's controls; no input reaches the player while a menu, the
// console or a text field has it.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    /// <summary>Whether the last physics step let the player take input.</summary>
    private bool m_inputTaken;

    private void Awake()
    {
        m_character = GetComponent<Player>();
    }

    private void FixedUpdate()
    {
        if (!m_character || m_character != Player.m_localPlayer)
            return;
        m_inputTaken = TakeInput();
    }

    private bool TakeInput()
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !UnifiedPopup.IsVisible();
    }
}
