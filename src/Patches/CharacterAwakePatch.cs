/*
 * On the Awake of every Dverger-faction character, turns off attacks on player objects, sets up
 * trader and companion handling, and applies the SE_DvergrAlly status effect.
 */
using HarmonyLib;
using HexDvergrAllies.Core;
using HexDvergrAllies.Core.Companions;
using HexDvergrAllies.Core.StatusEffects;
using HexDvergrAllies.Core.Trading;
using UnityEngine;

namespace HexDvergrAllies.Patches;

[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class CharacterAwakePatch
{
    private static void Postfix(Character __instance)
    {
        if (__instance.GetFaction() != Character.Faction.Dverger)
        {
            return;
        }

        MonsterAI monsterAI = __instance.GetComponent<MonsterAI>();
        if (monsterAI != null)
        {
            monsterAI.m_attackPlayerObjects = false;
        }

        if (__instance is Humanoid humanoid)
        {
            DvergrTraderManager.Initialize(humanoid);
        }

        DvergrCompanionManager.Initialize(__instance);

        // A fresh instance is created and named before it is added, and this temporary is
        // destroyed as soon as AddStatusEffect returns.
        SE_DvergrAlly statusEffect = ScriptableObject.CreateInstance<SE_DvergrAlly>();
        statusEffect.name = "SE_DvergrAlly";
        __instance.GetSEMan().AddStatusEffect(statusEffect);
        ScriptableObject.Destroy(statusEffect);

        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value)
        {
            // monsterAI?. prints an empty value when the character has no MonsterAI.
            HexLog.LogInfo("[Dvergr Init] Name=" + __instance.name + ", " + $"AttackPlayerObjects={monsterAI?.m_attackPlayerObjects}");
        }
    }
}
