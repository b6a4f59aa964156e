using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions
{
    /// <summary>
    /// Runs for every Humanoid after its fixed update. UpdateAttackAnimation does any filtering.
    /// </summary>
    internal static partial class HumanoidCompanionAttackAnimationPatch
    {
    }


}
