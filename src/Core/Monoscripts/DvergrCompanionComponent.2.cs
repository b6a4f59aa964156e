using UnityEngine;

namespace HexDvergrAllies.Core.Monoscripts
{
    /// <summary>
    /// Holds per-character immunities. Only characters whose name starts with "DvergerAshlands" get
    /// fire and lava immunity.
    /// </summary>
    internal sealed partial class DvergrCompanionComponent : MonoBehaviour
    {
    }
}
