using HarmonyLib;
using HexDvergrAllies;

namespace HexDvergrAllies.Patches;

/// <summary>
/// Prevents player hits from damaging buildables inside Dvergr areas.
///
/// This patch preserves Valheim's generic damage and destruction machinery
/// for unrelated buildables and non-player damage.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class WearNTearRPCDamagePatch
{
    /// <summary>
    /// Decides whether a RPC damage request may continue.
    /// </summary>
    /// <param name="__instance">The buildable receiving damage.</param>
    /// <param name="hit">The damage request being processed.</param>
    /// <returns>
    /// True to allow vanilla damage handling for unrelated buildables or
    /// non-player damage sources.
    ///
    /// False to ignore player attacks against buildables inside a Dvergr
    /// faction area.
    /// </returns>
    private static bool Prefix(
        WearNTear __instance,
        HitData hit)
    {
        // With immunity off, every hit takes the vanilla path, including player hits inside Dvergr
        // areas.
        if (!HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value)
        {
            // Respect the global enable/disable configuration setting.
            return true;
        }

        // A false return skips the whole vanilla RPC_Damage for that hit.
        Character attacker =
            hit.GetAttacker();

        if (attacker == null
            || !attacker.IsPlayer())
        {
            // Vanilla behavior remains undisturbed for non-player damage.
            return true;
        }

        // Check whether the damaged buildable lies within a Dvergr faction area.
        return !PrivateArea.InsideFactionArea(
            __instance.transform.position,
            Character.Faction.Dverger
        );
    }
}
