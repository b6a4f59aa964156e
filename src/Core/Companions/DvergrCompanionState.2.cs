using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{
    /// <summary>
    /// Stored as an int in the ZDO, so existing values must not be renumbered.
    /// </summary>
    internal enum DvergrCompanionMode
    {
        Companion = 0,
        Sentry = 1
    }

    /// <summary>
    /// Reads companion state from ZDO fields. Other classes copy these key strings, so renaming a
    /// key breaks them.
    /// </summary>
    internal static class DvergrCompanionState
    {
        internal const string HiredKey = "HexDvergr_IsHired";
        internal const string OwnerKey = "HexDvergr_HiredBy";
        internal const string HomeKey = "HexDvergr_HomePosition";
        internal const string HasHomeKeyBeenSaved = "HexDvergr_HomeSaved";
        internal const string NameKey = "HexDvergr_Name";
        internal const string ModeKey = "HexDvergr_Mode";
        internal const string PendingModeTeleportKey = "HexDvergr_PendingModeTeleport";
        internal const string PendingUnhireKey = "HexDvergr_PendingUnhire";
        internal const string RecallPositionKey = "HexDvergr_RecallPosition";

        /// <summary>
        /// The ZDO must not be null.
        /// </summary>
        internal static bool IsHired(ZDO zdo)
        {
            return zdo.GetBool(HiredKey, false);
        }

        internal static bool IsHired(Character character)
        {
            if (!character)
            {
                return false;
            }

            ZNetView netView = character.GetComponent<ZNetView>();
            if (!netView || !netView.IsValid())
            {
                return false;
            }

            // Unlike the ship manager's check, this does not require network ownership.
            return IsHired(netView.GetZDO());
        }

        internal static long GetOwnerPlayerId(ZDO zdo)
        {
            // Returns 0 when no hirer has been stored.
            return zdo.GetLong(OwnerKey, 0L);
        }

        internal static bool HasHome(ZDO zdo)
        {
            return zdo.GetBool(HasHomeKeyBeenSaved, false);
        }

        internal static Vector3 GetHomePosition(ZDO zdo)
        {
            // With no saved home, this returns the current position. Use HasHome to tell the two
            // cases apart.
            return zdo.GetVec3(HomeKey, zdo.GetPosition());
        }

        internal static DvergrCompanionMode GetMode(ZDO zdo)
        {
            // Any stored int outside the defined values casts to an undefined mode.
            return (DvergrCompanionMode)zdo.GetInt(ModeKey, (int)DvergrCompanionMode.Companion);
        }

        internal static bool IsUnhirePending(ZDO zdo)
        {
            return zdo.GetBool(PendingUnhireKey, false);
        }

        internal static string GetSnapshot(ZDO zdo)
        {
            return
                string.Format("ZDO={0}, ", zdo.m_uid) +
                string.Format("ZDOOwner={0}, ", zdo.GetOwner()) +
                string.Format("IsHired={0}, ", IsHired(zdo)) +
                string.Format("OwnerPlayerID={0}, ", GetOwnerPlayerId(zdo)) +
                string.Format("HomeSaved={0}, ", HasHome(zdo)) +
                string.Format("Home={0}, ", GetHomePosition(zdo)) +
                string.Format("Position={0}, ", zdo.GetPosition()) +
                string.Format("Mode={0}, ", GetMode(zdo)) +
                string.Format("PendingModeTeleport={0}, ", zdo.GetBool(PendingModeTeleportKey, false)) +
                string.Format("PendingUnhire={0}, ", IsUnhirePending(zdo)) +
                "Name=" + zdo.GetString(NameKey, string.Empty);
        }
    }
}
