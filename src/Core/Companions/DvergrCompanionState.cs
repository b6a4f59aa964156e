/*
 * Names the ZDO keys that store a Dvergr companion's hiring, owner, home, name, mode and
 * pending-action data. The getters read these keys with defaults for companions that never had
 * them written. GetSnapshot joins those reads into one line for logging.
 */
using HexDvergrAllies.Core.Companions;
using UnityEngine;

namespace HexDvergrAllies.Core.Companions;

internal static partial class DvergrCompanionState
{
    internal const string HiredKey = "HexDvergr_IsHired";
    internal const string OwnerKey = "HexDvergr_HiredBy";
    internal const string HomeKey = "HexDvergr_HomePosition";
    internal const string HomeSavedKey = "HexDvergr_HomeSaved";
    internal const string NameKey = "HexDvergr_Name";
    internal const string ModeKey = "HexDvergr_Mode";
    internal const string PendingModeTeleportKey = "HexDvergr_PendingModeTeleport";
    internal const string PendingUnhireKey = "HexDvergr_PendingUnhire";
    internal const string RecallPositionKey = "HexDvergr_RecallPosition";

    internal static long GetOwnerPlayerId(ZDO zdo)
    {
        return zdo.GetLong(OwnerKey, 0L);
    }

    internal static bool HasHome(ZDO zdo)
    {
        return zdo.GetBool(HomeSavedKey, false);
    }

    internal static Vector3 GetHomePosition(ZDO zdo)
    {
        // Without a saved home value, the ZDO's current position is returned, so HasHome is what
        // tells a real home apart from this fallback.
        return zdo.GetVec3(HomeKey, zdo.GetPosition());
    }

    internal static DvergrCompanionMode GetMode(ZDO zdo)
    {
        // An unset mode reads as Companion (0).
        return (DvergrCompanionMode)zdo.GetInt(ModeKey, (int)DvergrCompanionMode.Companion);
    }

    internal static bool IsUnhirePending(ZDO zdo)
    {
        return zdo.GetBool(PendingUnhireKey, false);
    }

    internal static string GetSnapshot(ZDO zdo)
    {
        return
            $"ZDO={zdo.m_uid}, " +
            $"ZDOOwner={zdo.GetOwner()}, " +
            $"IsHired={IsHired(zdo)}, " +
            $"OwnerPlayerID={GetOwnerPlayerId(zdo)}, " +
            $"HomeSaved={HasHome(zdo)}, " +
            $"Home={GetHomePosition(zdo)}, " +
            $"Position={zdo.GetPosition()}, " +
            $"Mode={GetMode(zdo)}, " +
            $"PendingModeTeleport={zdo.GetBool(PendingModeTeleportKey, false)}, " +
            $"PendingUnhire={IsUnhirePending(zdo)}, " +
            $"Name={zdo.GetString(NameKey, "")}";
    }
}
