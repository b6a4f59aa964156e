// Stand-in for the game (Valheim): holds only what this project uses.
// A destructible object (bushes, stones, spawners).
using UnityEngine;

public class Destructible : MonoBehaviour
{
}
