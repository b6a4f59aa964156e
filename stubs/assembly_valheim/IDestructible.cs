// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// Anything that takes hits.
public interface IDestructible
{
    void Damage(HitData hit);
}
