/*
 * Per-companion tables keyed by ZDOID holding float times: the last follow log and since when the
 * follow owner went missing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    internal static partial class DvergrCompanionFollowManager
    {
        private static readonly Dictionary<ZDOID, float> _lastFollowLogTimes =
            new Dictionary<ZDOID, float>();
        private static readonly Dictionary<ZDOID, float> _followOwnerMissingSince =
            new Dictionary<ZDOID, float>();
    }
}
