// Stand-in for the game (Valheim, assembly_valheim): holds only what HexDvergrAllies uses.
// A non-character object that monsters may attack (e.g. a spawner).
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
    public Vector3 GetCenter()
    {
        return transform.position;
    }
}
