using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Temporarily enables two Arbalest projectiles for Dvergr companion burst fire.
/// </summary>
internal static partial class AttackCompanionDoubleShotPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterField =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponField =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
}
