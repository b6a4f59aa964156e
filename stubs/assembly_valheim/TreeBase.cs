// Stand-in for the game (Valheim): holds only what this project uses.
// A standing tree.
using UnityEngine;

public class TreeBase : MonoBehaviour
{
}
