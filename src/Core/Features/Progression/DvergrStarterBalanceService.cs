/*
 * Keeps a starter Dvergr's maximum health and weapon base damage in line with a per-tier profile.
 * The tier is an integer stored on the character's ZDO and is mapped to a profile by
 * DvergrStarterBalanceConfig. Update rescales maximum health on the owning client and keeps the
 * current health fraction. It then rewrites pierce and blunt damage on inventory items, after
 * giving each item its own copy of its shared data. Each item's original damage is remembered in a
 * weak table, so repeated calls always start from the unmodified values. When debug logging is on,
 * the applied balance is logged only when its inputs change.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;

namespace HexDvergrAllies.Core.Features.Progression;

/// <summary>
/// Target values for one tier: maximum health, the pierce value written onto items that deal pierce
/// damage, and the blunt value written onto items that deal blunt damage.
/// </summary>
internal sealed class DvergrStarterTierProfile
{
    internal readonly float Health, ArbalestPierce, MeleeBlunt;
    internal DvergrStarterTierProfile(float health, float pierce, float blunt)
    { Health = health; ArbalestPierce = pierce; MeleeBlunt = blunt; }
}

internal static class DvergrStarterBalanceConfig
{
    /// <summary>
    /// FaderHealthMultiplier and FaderBonusMultiplier derive the DeepNorth profile from Ashlands.
    /// The progression service also uses them, and it uses FaderDamageTakenMultiplier as a cap on
    /// damage taken.
    /// </summary>
    internal const float FaderHealthMultiplier = 2f, FaderBonusMultiplier = 1.5f;
    internal const float FaderDamageTakenMultiplier = 0.25f;
    /// <summary>
    /// Built on the first DeepNorth request and reused by later calls.
    /// </summary>
    private static DvergrStarterTierProfile _deepNorth;
    /// <summary>
    /// DeepNorth has no entry here because Get derives it from the Ashlands row.
    /// </summary>
    private static readonly Dictionary<DvergrStarterTier, DvergrStarterTierProfile> Profiles = new()
    {
        { DvergrStarterTier.Meadows, new DvergrStarterTierProfile(200, 40, 15) },
        { DvergrStarterTier.BlackForest, new DvergrStarterTierProfile(330, 70, 25) },
        { DvergrStarterTier.Swamp, new DvergrStarterTierProfile(470, 95, 35) },
        { DvergrStarterTier.Mountains, new DvergrStarterTierProfile(600, 125, 45) },
        { DvergrStarterTier.Plains, new DvergrStarterTierProfile(730, 155, 50) },
        { DvergrStarterTier.Mistlands, new DvergrStarterTierProfile(870, 180, 60) },
        { DvergrStarterTier.Ashlands, new DvergrStarterTierProfile(1000, 210, 70) }
    };

    internal static DvergrStarterTierProfile Get(DvergrStarterTier tier)
    {
        if (tier == DvergrStarterTier.DeepNorth)
        {
            DvergrStarterTierProfile ashlands = Profiles[DvergrStarterTier.Ashlands];
            // Worked example: Ashlands (1000, 210, 70) gives DeepNorth 1000×2 = 2000 health,
            // 210×1.5 = 315 pierce and 70×1.5 = 105 blunt.
            return _deepNorth ??= new DvergrStarterTierProfile(ashlands.Health * FaderHealthMultiplier,
                ashlands.ArbalestPierce * FaderBonusMultiplier, ashlands.MeleeBlunt * FaderBonusMultiplier);
        }
        // Any other tier value without a row, such as an out-of-range integer read from a ZDO,
        // falls back to the Meadows profile.
        return Profiles.TryGetValue(tier, out DvergrStarterTierProfile profile) ? profile : Profiles[DvergrStarterTier.Meadows];
    }
}

internal static class DvergrStarterBalanceService
{
    /// <summary>
    /// The ZDO key that holds the tier integer. The revival manager copies it onto tombstones and
    /// back onto the revived Dvergr.
    /// </summary>
    internal const string TierKey = "hex_starter_tier";
    /// <summary>
    /// MemberwiseClone is protected, so it is called through reflection. The result is a shallow
    /// copy of an item's SharedData.
    /// </summary>
    private static readonly MethodInfo CloneSharedData = AccessTools.Method(typeof(object), "MemberwiseClone");
    /// <summary>
    /// Weakly keyed by item, so an entry goes away with its item. An entry also marks that the item
    /// already has its own cloned SharedData.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, WeaponState> Weapons = new();
    private static readonly ConditionalWeakTable<Character, BalanceLogState> LoggedBalance = new();

    /// <summary>
    /// Requires a ZNetView with a valid ZDO on the character. The stored integer is cast straight
    /// to the tier enum, and Get handles unknown values.
    /// </summary>
    internal static DvergrStarterTierProfile GetProfile(Character character)
        => DvergrStarterBalanceConfig.Get((DvergrStarterTier)character.GetComponent<ZNetView>().GetZDO().GetInt(TierKey));

    internal static void Update(Character character)
    {
        if (!DvergrStarterCharacterState.IsStarter(character)) return;
        ZNetView view = character.GetComponent<ZNetView>(); DvergrStarterTierProfile profile = GetProfile(character);
        // Only the owner writes health. Approximately stops the rewrite once the maximum already
        // matches. Example: 100/200 gives ratio 0.5, so a new maximum of 330 sets health to 165.
        if (view.IsOwner() && !character.IsDead() && !UnityEngine.Mathf.Approximately(character.GetMaxHealth(), profile.Health))
        {
            // The Max(1, …) guards against dividing by a zero maximum.
            float ratio = character.GetHealth() / UnityEngine.Mathf.Max(1, character.GetMaxHealth());
            character.SetMaxHealth(profile.Health);
            character.SetHealth(profile.Health * ratio);
        }
        // Non-humanoid characters get only the health adjustment.
        if (character is not Humanoid humanoid) return;
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
        {
            // Items with neither pierce nor blunt damage are skipped. Items already in the table
            // are still processed, so their values follow later tier changes.
            if (item.m_shared.m_damages.m_pierce <= 0 && item.m_shared.m_damages.m_blunt <= 0 && !Weapons.TryGetValue(item, out _)) continue;
            if (!Weapons.TryGetValue(item, out WeaponState state))
            {
                // The original damage is captured before cloning. The clone lets the damage write
                // change only this item's copy, not the SharedData object it shared until now.
                state = new WeaponState { OriginalDamage = item.m_shared.m_damages };
                item.m_shared = (ItemDrop.ItemData.SharedData)CloneSharedData.Invoke(item.m_shared, null);
                Weapons.Add(item, state);
            }
            // DamageTypes is a struct, so this is a copy. Each call therefore sets absolute values
            // from the original instead of compounding earlier changes. Only components that were
            // nonzero are replaced, so an item with both gets both.
            HitData.DamageTypes damage = state.OriginalDamage;
            if (damage.m_pierce > 0) damage.m_pierce = profile.ArbalestPierce;
            if (damage.m_blunt > 0) damage.m_blunt = profile.MeleeBlunt;
            item.m_shared.m_damages = damage;
        }
        // Logging runs only for humanoids, after their weapons have been rewritten.
        LogAppliedBalance(character, view, profile, humanoid);
    }

    private static void LogAppliedBalance(Character character, ZNetView view, DvergrStarterTierProfile profile, Humanoid humanoid)
    {
        if (!HexDvergrAlliesConfiguration.EnableDebugLogs.Value || !view.IsOwner() || character.IsDead()) return;
        ZDO zdo = view.GetZDO();
        int tier = zdo.GetInt(TierKey);
        bool hired = DvergrCompanionState.IsHired(zdo);
        float damageTaken = DvergrStarterProgressionService.DamageTakenMultiplier(zdo);
        // One log state per character, created on first use.
        BalanceLogState log = LoggedBalance.GetValue(character, _ => new BalanceLogState());
        // Exact float comparison is enough here because each logged value comes from the same
        // source on every call. A return here means nothing changed since the last log.
        if (log.Initialized && log.Tier == tier && log.Hired == hired && log.MaximumHealth == character.GetMaxHealth()
            && log.Pierce == profile.ArbalestPierce && log.Blunt == profile.MeleeBlunt && log.DamageTaken == damageTaken) return;
        log.Initialized = true; log.Tier = tier; log.Hired = hired; log.MaximumHealth = character.GetMaxHealth();
        log.Pierce = profile.ArbalestPierce; log.Blunt = profile.MeleeBlunt; log.DamageTaken = damageTaken;
        // The level shown to players is tier + 1.
        HexLog.LogInfo($"[Starter Balance] Character={zdo.GetLong(DvergrStarterCharacterState.CharacterKey)}, Dvergr={zdo.m_uid}, Tier={(DvergrStarterTier)tier}, Level={tier + 1}, Hired={hired}, Health={character.GetHealth():F1}/{character.GetMaxHealth():F1}, TargetHealth={profile.Health:F1}, ArbalestBasePierce={profile.ArbalestPierce:F1}, MeleeBaseBlunt={profile.MeleeBlunt:F1}, DamageTakenMultiplier={damageTaken:F2}, DamageReduction={(1f - damageTaken) * 100f:F0}%, PreHireImmune={DvergrStarterCharacterState.IsProtected(character)}");
        // Lists only the tracked items, showing their current rewritten damage.
        foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            if (Weapons.TryGetValue(item, out WeaponState state))
            { var d = item.m_shared.m_damages; HexLog.LogInfo($"[Starter Weapon] Dvergr={zdo.m_uid}, Item={item.m_shared.m_name}, BasePierce={d.m_pierce:F1}, BaseBlunt={d.m_blunt:F1}"); }
    }

    /// <summary>
    /// Holds an item's damage as it was before the first rewrite.
    /// </summary>
    private sealed class WeaponState { internal HitData.DamageTypes OriginalDamage; }

    /// <summary>
    /// The last logged inputs, compared on each call to suppress duplicate log lines.
    /// </summary>
    private sealed class BalanceLogState
    {
        internal bool Initialized, Hired;
        internal int Tier;
        internal float MaximumHealth, Pierce, Blunt, DamageTaken;
    }
}
