// Stand-in for the game (Valheim): holds only what this project uses.
// A felled tree log.
using UnityEngine;

public class TreeLog : MonoBehaviour
{
}
