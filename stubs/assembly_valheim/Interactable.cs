// Stand-in for the game (Valheim): holds only what this project uses.
// What a player can use with the interact key; Player.Interact hands the object to it.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
