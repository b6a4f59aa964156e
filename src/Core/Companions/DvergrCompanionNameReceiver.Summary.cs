using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Text input target for renaming. The entered text is sent as a rename request from the local
    /// player.
    /// </summary>
    internal partial class DvergrCompanionNameReceiver : MonoBehaviour, TextReceiver
    {
    }
}
