// Stand-in for the game (Valheim): holds only what this project uses.
// A creature spawner placed in the world (e.g. the Ashlands charred stone spawners).
using UnityEngine;

public class SpawnArea : MonoBehaviour
{
}
