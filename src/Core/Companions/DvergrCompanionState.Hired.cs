/*
 * Reads the hired flag from a character's networked ZDO, which counts as false when it is unset.
 */
using UnityEngine;

namespace HexDvergrAllies.Core.Companions
{

    internal static partial class DvergrCompanionState
    {
        internal static bool IsHired(ZDO zdo)
        {
            return zdo.GetBool(HiredKey, false);
        }

        /// <summary>
        /// Returns false for a missing character or one without a valid ZNetView, before any ZDO is
        /// read.
        /// </summary>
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

            return IsHired(netView.GetZDO());
        }
    }
}
