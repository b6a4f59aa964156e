/*
 * Raises starter Dvergr tiers as their player kills bosses, and grants hired non-starter Dvergr a
 * Fader bonus. The local client computes a tier from its kill stats and sends it to the server
 * with ReportRpc. The server checks the reporter and routes ApplyRpc to the owner of each hired
 * companion that would gain from it. That owner checks again, then either raises the stored tier
 * and reapplies balance, or records the Fader owner. The health and damage-taken multipliers are
 * derived from those ZDO values, and the label helpers show tier + 1 as the level.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Core.Features.Progression;

internal static class DvergrStarterProgressionService
{
    /// <summary>
    /// Order matters: index i stands for tier i + 1, so the last entry gives tier 7.
    /// </summary>
    private static readonly string[] BossNames = new[] { "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
        "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader" };
    /// <summary>
    /// ZDO key holding the player id for which a non-starter earned the Fader bonus.
    /// </summary>
    private const string FaderOwnerKey = "hex_dvergr_fader_owner";
    internal const string ReportRpc = "HexStarterBossProgress", ApplyRpc = "HexStarterApplyTier";

    /// <summary>
    /// Returns 1.5 only while the companion is hired and its current nonzero owner equals the
    /// recorded Fader owner. Handing it to another player therefore drops the bonus.
    /// </summary>
    internal static float FaderMultiplier(ZDO companion)
    {
        long owner = DvergrCompanionState.GetOwnerPlayerId(companion);
        return owner != 0 && DvergrCompanionState.IsHired(companion)
            && companion.GetLong(FaderOwnerKey) == owner ? 1.5f : 1f;
    }

    /// <summary>
    /// Starters qualify by a stored tier of DeepNorth or higher, not by the Fader owner key.
    /// </summary>
    internal static bool HasFaderBonus(ZDO companion)
    {
        if (!DvergrCompanionState.IsHired(companion)) return false;
        // Dvergrs that are not starters keep the Fader multiplier behavior.
        return !companion.GetBool(DvergrStarterCharacterState.StarterKey)
            ? FaderMultiplier(companion) > 1f
            : companion.GetInt(DvergrStarterBalanceService.TierKey) >= (int)DvergrStarterTier.DeepNorth;
    }

    internal static float HealthMultiplier(ZDO companion) => HasFaderBonus(companion)
        ? DvergrStarterBalanceConfig.FaderHealthMultiplier : 1f;

    /// <summary>
    /// Min keeps the bonus from raising damage taken above the configured value. A config of 0.5
    /// becomes 0.25, while a config of 0.1 stays 0.1.
    /// </summary>
    internal static float DamageTakenMultiplier(ZDO companion)
    {
        float configured = HexDvergrAlliesConfiguration.CompanionDamageTakenMultiplier.Value;
        return HasFaderBonus(companion)
            ? UnityEngine.Mathf.Min(configured, DvergrStarterBalanceConfig.FaderDamageTakenMultiplier)
            : configured;
    }

    /// <summary>
    /// Scans from the last boss backwards, so the result is the highest boss killed at least once,
    /// whatever the kill order. Killing only the first and third bosses gives 3, and no kills gives
    /// 0.
    /// </summary>
    internal static int TierFromKills(IDictionary<string, float> kills)
    { for (int i = BossNames.Length - 1; i >= 0; i--) if (kills.TryGetValue(BossNames[i], out float c) && c > 0) return i + 1; return 0; }

    /// <summary>
    /// Reports only for the local player whose profile is loaded, using the first enemy-stat
    /// dictionary of the first stats entry.
    /// </summary>
    internal static void Report(Player player)
    {
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        if (player != Player.m_localPlayer || profile == null || profile.GetPlayerID() != player.GetPlayerID()
            || profile.m_playerStats == null || profile.m_playerStats.Length == 0) return;
        var lifetime = profile.m_playerStats[0].m_enemyStats;
        if (lifetime == null || lifetime.Length == 0 || lifetime[0] == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance),
            ReportRpc, player.GetZDOID(), TierFromKills(lifetime[0]));
    }

    internal static void OnReport(long sender, ZDOID playerId, int tier)
    {
        // Runs only on the server and rejects tiers outside 0..DeepNorth.
        if (!ZNet.instance || !ZNet.instance.IsServer() || tier < 0 || tier > (int)DvergrStarterTier.DeepNorth) return;
        ZDO character = ZDOMan.instance?.GetZDO(playerId);
        // The player ZDOID must belong to the host's own player or to a ready peer's character,
        // and the sender must own that ZDO. Together these stop one peer from reporting for
        // another.
        bool authenticated = Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == playerId;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) authenticated |= peer.IsReady() && peer.m_characterID == playerId;
        if (!authenticated || character == null || character.GetOwner() != sender) return;
        long player = character.GetLong(ZDOVars.s_playerID);
        // Tier 0 never upgrades anything, so nothing is sent.
        if (player == 0 || tier == 0) return;

        foreach (ZDO companion in DvergrPersistentOwnership.GetHiredCompanions(player))
        {
            bool starter = companion.GetBool(DvergrStarterCharacterState.StarterKey);
            // The apply RPC goes to the companion's owner, so companions without an owner are
            // skipped.
            if (!companion.HasOwner()) continue;
            // Starters are sent only a strictly higher tier. Non-starters are sent only a
            // DeepNorth report, and only if the bonus is not yet recorded for this player. The
            // receiver repeats these checks against live state.
            if (starter ? tier <= companion.GetInt(DvergrStarterBalanceService.TierKey) : tier < (int)DvergrStarterTier.DeepNorth || companion.GetLong(FaderOwnerKey) == player) continue;
            ZRoutedRpc.instance.InvokeRoutedRPC(companion.GetOwner(), ApplyRpc, companion.m_uid, player, tier);
        }
    }

    internal static void OnApply(long sender, ZDOID companionId, long characterId, int tier)
    {
        // Only the server peer may apply tiers.
        if (!ZNetScene.instance || sender != DvergrCompanionManager.GetServerPeerID(ZRoutedRpc.instance)
            || tier < 0 || tier > (int)DvergrStarterTier.DeepNorth) return;
        UnityEngine.GameObject instance = ZNetScene.instance.FindInstance(companionId);
        Character character = instance ? instance.GetComponent<Character>() : null;
        if (!character) return;
        ZNetView view = character.GetComponent<ZNetView>(); ZDO z = view.GetZDO();
        int old = z.GetInt(DvergrStarterBalanceService.TierKey); bool starter = DvergrStarterCharacterState.IsStarter(character);
        // Rechecks on the owning client with live state: alive, hired by this player, and for
        // starters bound to this character with a strictly higher tier. This prevents downgrades
        // and repeated level-ups.
        if (!view.IsOwner() || character.IsDead() || !DvergrCompanionState.IsHired(z) || DvergrCompanionState.GetOwnerPlayerId(z) != characterId
            || (starter && (z.GetLong(DvergrStarterCharacterState.CharacterKey) != characterId || tier <= old))) return;
        if (!starter)
        {
            // Non-starters only record the Fader owner; their tier key is never written.
            if (tier == (int)DvergrStarterTier.DeepNorth && z.GetLong(FaderOwnerKey) != characterId)
            {
                z.Set(FaderOwnerKey, characterId);
                HexLog.LogInfo($"[Dvergr Progression] Fader bonus applied: Character={characterId}, Companion={companionId}, HealthMultiplier={DvergrStarterBalanceConfig.FaderHealthMultiplier}, DamageMultiplier={DvergrStarterBalanceConfig.FaderBonusMultiplier}, DamageTakenMultiplier={DamageTakenMultiplier(z)}");
            }
            return;
        }
        // The tier must be stored before Update, because Update reads the profile from this ZDO
        // key.
        z.Set(DvergrStarterBalanceService.TierKey, tier);
        DvergrStarterBalanceService.Update(character);
        if (DvergrCompanionState.IsHired(z))
        {
            PlayEffect("vfx_skilllevelup", character);
            PlayEffect("sfx_levelup", character);
        }
        HexLog.LogInfo($"[Starter Progression] Character={characterId}, Dvergr={companionId}, Tier={tier}, Level={tier + 1}");
    }

    /// <summary>
    /// Spawns the effect locally at the character's centre. A missing prefab is skipped without
    /// error.
    /// </summary>
    private static void PlayEffect(string name, Character character)
    {
        UnityEngine.GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (prefab) UnityEngine.Object.Instantiate(prefab, character.GetCenterPoint(), UnityEngine.Quaternion.identity);
    }

    internal static string LevelLabel(Character character)
    {
        // The clamp keeps odd stored values inside the localization keys
        // $hex_dvergr_tier_0..DeepNorth. The level shown is tier + 1.
        int tier = UnityEngine.Mathf.Clamp(character.GetComponent<ZNetView>().GetZDO().GetInt(DvergrStarterBalanceService.TierKey), 0, (int)DvergrStarterTier.DeepNorth);
        string tierName = HexDvergrAllies.Core.HexLocalization.HexLocalizationManager.Localize("$hex_dvergr_tier_" + tier);
        return string.Format(HexDvergrAllies.Core.HexLocalization.HexLocalizationManager.Localize("$hex_dvergr_starter_level"), tier + 1, tierName);
    }

    /// <summary>
    /// Non-starters keep their plain name. For example, a starter at tier 2 gets "Name · 3".
    /// </summary>
    internal static string AppendLevel(Character character, string name)
        => !DvergrStarterCharacterState.IsStarter(character) ? name
            : name + " · " + (UnityEngine.Mathf.Clamp(character.GetComponent<ZNetView>().GetZDO().GetInt(DvergrStarterBalanceService.TierKey), 0, (int)DvergrStarterTier.DeepNorth) + 1);
}
