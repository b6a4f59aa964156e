using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    internal static partial class MonsterAICompanionShipPatch
    {
    }


}
