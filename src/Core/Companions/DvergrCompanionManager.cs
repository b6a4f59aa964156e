using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Monoscripts;
using HexDvergrAllies.Core.Networking;
using HexDvergrAllies.Core.Features.Progression;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Local, session-scoped cache mapping a player id to one hired companion. It is separate from
    /// the server's persistent index.
    /// </summary>
    internal static partial class DvergrCompanionManager
    {
        /// <summary>
        /// Binds a non-public instance method once as an open delegate. Callers pass the ZRoutedRpc
        /// instance as the argument.
        /// </summary>
        internal static readonly Func<ZRoutedRpc, long> GetServerPeerID =
            (Func<ZRoutedRpc, long>)Delegate.CreateDelegate(
                typeof(Func<ZRoutedRpc, long>),
                AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID"));

    }
}
