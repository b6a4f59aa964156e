/*
 * Builds the text for two entries in the game's texts dialog: one about the player's hired
 * companion with the starter tier ladder, and one comparing the three companion types. AddEntry
 * appends both entries through a reflected reference to the dialog's text list. BuildText reads
 * the companion's networked data and branches between a starter with a stored tier and any other
 * hired companion. It then lists every tier from 0 to 7 with its unlock requirement. Weapon and
 * tier lines come from AppendWeapon and AppendTier, which read balance data and configured
 * multipliers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.Features.Progression;
using HexDvergrAllies.Core.HexLocalization;
using UnityEngine;

namespace HexDvergrAllies.Core.UI
{
    internal static class DvergrCompendiumManager
    {
        /// <summary>
        /// Reflected accessor for TextsDialog's private m_texts list, so entries can be appended to
        /// it directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextsField =
            AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

        /// <summary>
        /// Localization keys indexed by tier; entries 1 to 7 name the boss shown as that tier's
        /// unlock, and index 0 is never read because tier 0 uses the start text.
        /// </summary>
        private static readonly string[] UnlockBosses =
        {
            "", "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
            "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen",
            "$enemy_fader"
        };

        internal static void AddEntry(TextsDialog dialog)
        {
            // Both entries depend on the local player, so the dialog gets neither entry when there
            // is none.
            if (!Player.m_localPlayer) return;
            string title = HexLocalizationManager.Localize("$hex_dvergr_compendium_title");
            TextsField.Invoke(dialog).Add(new TextsDialog.TextInfo(title,
                BuildText(Player.m_localPlayer)));
            TextsField.Invoke(dialog).Add(new TextsDialog.TextInfo(
                HexLocalizationManager.Localize("$hex_dvergr_compendium_types_title"),
                BuildComparisonText()));
        }

        internal static string BuildComparisonText()
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_types_intro"));
            // Each id builds its heading, pros and cons keys by concatenation, e.g. mistlands
            // yields $hex_dvergr_compendium_types_mistlands_pros.
            foreach (string id in new[] { "starter", "mistlands", "ashlands" })
            {
                text.AppendLine();
                text.AppendLine("<color=orange>" +
                    HexLocalizationManager.Localize("$hex_dvergr_compendium_types_" + id) +
                    "</color>");
                text.AppendLine(HexLocalizationManager.Localize(
                    "$hex_dvergr_compendium_types_pros",
                    HexLocalizationManager.Localize("$hex_dvergr_compendium_types_" + id + "_pros")));
                text.AppendLine(HexLocalizationManager.Localize(
                    "$hex_dvergr_compendium_types_cons",
                    HexLocalizationManager.Localize("$hex_dvergr_compendium_types_" + id + "_cons")));
            }
            return text.ToString();
        }

        internal static string BuildText(Player player)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_intro"));
            text.AppendLine();

            // -1 means no starter tier, which keeps the next-tier section below from being
            // written.
            int currentTier = -1;
            ZDO companion;
            // The companion counts only if a hired-companion ZDO is found, that ZDO is still
            // flagged as hired, and its stored owner id equals this player's id; otherwise the
            // no-starter branch runs.
            if (DvergrCompanionManager.TryGetHiredCompanionZDO(player, out companion) && DvergrCompanionState.IsHired(companion) && DvergrCompanionState.GetOwnerPlayerId(companion) == player.GetPlayerID())
            {
                text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_current"));
                if (companion.GetBool("hex_starter_dvergr"))
                {
                    // Clamping keeps the stored tier a valid UnlockBosses index and tier value; a
                    // stored 9 becomes 7 and shows the max-level line.
                    int tier = Mathf.Clamp(companion.GetInt("hex_starter_tier"), 0, 7);
                    currentTier = tier;
                    AppendTier(text, tier);
                }
                else
                {
                    AppendNormalCompanion(text, companion);
                }
            }
            else
            {
                // Reset so that a ZDO returned before a failed ownership check does not select the
                // progression multiplier below.
                companion = null;
                text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_no_starter"));
            }

            // Shown as a percent reduction: with a companion the progression service's multiplier
            // is used, otherwise the configured default; a multiplier of 0.75 prints 25.
            float reduction = (1f - (currentTier >= 0 || companion != null
                ? DvergrStarterProgressionService.DamageTakenMultiplier(companion)
                : HexDvergrAlliesConfiguration.CompanionDamageTakenMultiplier.Value)) * 100f;
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_reduction", reduction));
            text.AppendLine();

            if (currentTier >= 0)
            {
                text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_next"));
                // Tier 7 is the top, so only tiers 0 to 6 show a next tier; e.g. tier 3 shows tier
                // 4 with UnlockBosses[4] as its unlock boss.
                if (currentTier < 7)
                {
                    int nextTier = currentTier + 1;
                    AppendTier(text, nextTier);
                    text.AppendLine(HexLocalizationManager.Localize(
                        "$hex_dvergr_compendium_unlock", Localization.instance.Localize(UnlockBosses[nextTier])));
                }
                else
                {
                    text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_max_level"));
                }
                text.AppendLine();
            }

            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_tiers"));
            // The full ladder is listed in every state, including when no companion is hired.
            for (int tier = 0; tier <= 7; tier++)
            {
                AppendTier(text, tier);
                string requirement = tier == 0
                    ? HexLocalizationManager.Localize("$hex_dvergr_compendium_start")
                    : HexLocalizationManager.Localize("$hex_dvergr_compendium_unlock",
                        Localization.instance.Localize(UnlockBosses[tier]));
                text.AppendLine(requirement);
                text.AppendLine();
            }
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_damage_note"));
            return text.ToString();
        }

        /// <summary>
        /// Describes a hired companion that is not a starter. The live instance exists only while
        /// loaded, so each value prefers the instance and falls back to ZDO or prefab data.
        /// </summary>
        private static void AppendNormalCompanion(StringBuilder text, ZDO companion)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(companion.GetPrefab());
            Humanoid prefabHumanoid = prefab ? prefab.GetComponent<Humanoid>() : null;
            GameObject instance = ZNetScene.instance.FindInstance(companion.m_uid);
            Humanoid instanceHumanoid = instance ? instance.GetComponent<Humanoid>() : null;
            // Ashlands prefabs get the tier 6 title and every other prefab gets tier 5; a missing
            // prefab also gets tier 5.
            string tierKey = prefab && prefab.name.StartsWith("DvergerAshlands")
                ? "$hex_dvergr_tier_6" : "$hex_dvergr_tier_5";
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_native_tier",
                HexLocalizationManager.Localize(tierKey)));

            float health = instanceHumanoid ? instanceHumanoid.GetMaxHealth()
                : companion.GetFloat(ZDOVars.s_maxHealth);
            // A non-positive value means there is neither live health nor stored max health, so
            // the unavailable line is printed instead of a zero.
            if (health > 0f)
                text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_health",
                    health));
            else
                text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_unavailable"));

            // The heading tells whether the list shows the loaded companion's actual inventory or
            // the prefab's default items as a reference.
            text.AppendLine(HexLocalizationManager.Localize(instanceHumanoid
                ? "$hex_dvergr_compendium_attacks"
                : "$hex_dvergr_compendium_reference_attacks"));
            if (instanceHumanoid)
            {
                foreach (ItemDrop.ItemData item in instanceHumanoid.GetInventory().GetAllItems())
                    AppendWeapon(text, item, companion);
            }
            else if (prefabHumanoid && prefabHumanoid.m_defaultItems != null)
            {
                foreach (GameObject entry in prefabHumanoid.m_defaultItems)
                {
                    ItemDrop drop = entry ? entry.GetComponent<ItemDrop>() : null;
                    if (drop) AppendWeapon(text, drop.m_itemData, companion);
                }
            }
            // The bonus line appears only when the Fader multiplier is above 1; its two numbers
            // are passed as constants and are not read from the multiplier.
            if (DvergrStarterProgressionService.FaderMultiplier(companion) > 1f)
                text.AppendLine(HexLocalizationManager.Localize(
                    "$hex_dvergr_compendium_fader_bonus", 100f, 50f));
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_native_note"));
        }

        private static void AppendWeapon(StringBuilder text, ItemDrop.ItemData item,
            ZDO companion)
        {
            // Utility items and items with no total damage are left out, so only damaging gear is
            // listed.
            if (item == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
                return;
            HitData.DamageTypes damage = item.GetDamage();
            if (damage.GetTotalDamage() <= 0f) return;
            // Scales the item's damage by the configured dealt multiplier times the Fader
            // multiplier before formatting; e.g. 1.5 and 2 show three times the base values.
            damage.Modify(HexDvergrAlliesConfiguration.CompanionDamageDealtMultiplier.Value
                * DvergrStarterProgressionService.FaderMultiplier(companion));
            text.AppendLine("<color=orange>" +
                Localization.instance.Localize(item.m_shared.m_name) + "</color>");
            text.AppendLine(Localization.instance.Localize(damage.GetTooltipString()));
        }

        /// <summary>
        /// Prints one tier from its balance profile. The heading shows tier + 1, so tiers 0 to 7
        /// appear as levels 1 to 8, followed by health, arbalest pierce and melee blunt.
        /// </summary>
        private static void AppendTier(StringBuilder text, int tier)
        {
            DvergrStarterTierProfile profile =
                DvergrStarterBalanceConfig.Get((DvergrStarterTier)tier);
            string key = "$hex_dvergr_tier_" + tier;
            string title = HexLocalizationManager.Localize(key);
            text.AppendLine("<color=orange>" + HexLocalizationManager.Localize(
                "$hex_dvergr_starter_level", tier + 1, title) + "</color>");
            text.AppendLine(HexLocalizationManager.Localize("$hex_dvergr_compendium_stats",
                profile.Health,
                profile.ArbalestPierce, profile.MeleeBlunt));
        }
    }
}
