// Stand-in for the game (Valheim): holds only what this project uses.
// A mineable rock.
using UnityEngine;

public class MineRock : MonoBehaviour
{
}
