using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Patches.Companions;

/// <summary>
/// Temporarily enables two Arbalest projectiles for Dvergr companion burst fire.
/// </summary>
[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class AttackCompanionDoubleShotPatch
{
    private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterField =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponField =
        AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");

    private static void Prefix(Attack __instance, out int __state)
    {
        // The original count is saved before any early return so Postfix restores it for every
        // attack.
        __state = __instance.m_projectiles;

        Humanoid character = CharacterField(__instance);
        ItemDrop.ItemData weapon = WeaponField(__instance);
        if (!character
            || !DvergrCompanionState.IsHired(character)
            || character.GetFaction() != Character.Faction.Dverger
            || weapon == null
            || weapon.m_dropPrefab.name != "CrossbowArbalest")
        {
            return;
        }

        // The count is raised only for this burst call; Postfix puts the saved value back
        // afterwards.
        __instance.m_projectiles = 2;
    }

    private static void Postfix(Attack __instance, int __state)
    {
        __instance.m_projectiles = __state;
    }
}
