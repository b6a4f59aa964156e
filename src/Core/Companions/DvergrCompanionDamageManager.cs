/*
 * Scales the damage of hits that involve hired companions. It can also turn hits a hired companion
 * lands on non-player targets into Blood Magic experience for the companion's owner. BeforeDamage
 * runs before damage applies: it changes the hit's multipliers and fills a DamageState snapshot.
 * AfterDamage gets that snapshot afterwards, logs the starter diagnostic, and sends a routed RPC
 * to the owning player's peer if the target lost health. RPC_BloodMagicExperience handles that RPC
 * on the receiving client and re-checks ownership before it raises the skill.
 */
namespace HexDvergrAllies.Core.Companions;

internal static class DvergrCompanionDamageManager
{
    /// <summary>
    /// Snapshot passed from BeforeDamage to AfterDamage. The default value has OwnerPlayerId 0 and
    /// a null diagnostic, and with that value AfterDamage does nothing.
    /// </summary>
    internal struct DamageState
    {
        internal float Health;
        internal ZDOID CompanionId;
        internal long OwnerPlayerId;
        internal string StarterDiagnostic;
        internal float DiagnosticHealth;
    }

    internal static void BeforeDamage(Character character, HitData hit, out DamageState state)
    {
        state = default;
        ZNetView view = character.GetComponent<ZNetView>();
        // Only the instance that owns the victim's network object changes the hit; on other peers
        // the state stays empty.
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        if (DvergrCompanionBehaviorManager.IsImmuneToDamage(character, hit))
        {
            // A zero modifier wipes out the damage. Returning here skips both the hired-victim
            // scaling and the attacker-side experience tracking.
            hit.ApplyModifier(0f);
            return;
        }
        if (DvergrCompanionState.IsHired(character))
        {
            // Incoming damage on a hired companion is scaled by a value read from the progression
            // data in its own ZDO.
            float incoming =
                Features.Progression.DvergrStarterProgressionService.DamageTakenMultiplier(view.GetZDO());
            hit.ApplyModifier(incoming);
        }
        Character attacker = hit.GetAttacker();
        if (attacker == null || !DvergrCompanionState.IsHired(attacker)) return;
        // Starter companions deal unmodified damage (factor 1). Other hired attackers use the
        // configured multiplier times the fader factor from their ZDO, so 1.5 × 2 = 3 triples the
        // hit.
        float dealt = Features.Progression.DvergrStarterCharacterState.IsStarter(attacker)
            ? 1f
            : HexDvergrAlliesConfiguration.CompanionDamageDealtMultiplier.Value *
                Features.Progression.DvergrStarterProgressionService.FaderMultiplier(
                    attacker.GetComponent<ZNetView>().GetZDO());
        hit.ApplyModifier(dealt);
        if (HexDvergrAlliesConfiguration.EnableDebugLogs.Value &&
            Features.Progression.DvergrStarterCharacterState.IsStarter(attacker))
        {
            ZDO attackerZdo = attacker.GetComponent<ZNetView>().GetZDO();
            var profile = Features.Progression.DvergrStarterBalanceService.GetProfile(attacker);
            int tier = attackerZdo.GetInt("hex_starter_tier", 0);
            // Target health is captured here, after all modifiers, so AfterDamage can report the
            // health actually lost.
            state.DiagnosticHealth = character.GetHealth();
            state.StarterDiagnostic =
                $"[Starter Damage] Dvergr={attackerZdo.m_uid}, Level={tier + 1}, " +
                $"AttackerHealth={attacker.GetHealth():F1}/{attacker.GetMaxHealth():F1}, " +
                $"ExpectedMaxHealth={profile.Health:F1}, ExpectedBasePierce={profile.ArbalestPierce:F1}, " +
                $"ExpectedBaseBlunt={profile.MeleeBlunt:F1}, Target={character.name}, " +
                $"ApplyDamagePierce={hit.m_damage.m_pierce:F2}, ApplyDamageBlunt={hit.m_damage.m_blunt:F2}, " +
                $"ApplyDamageTotal={hit.GetTotalDamage():F2}, OutgoingMultiplier={dealt:F2}";
        }
        // Health is recorded only for living non-player targets. Otherwise OwnerPlayerId stays 0,
        // which tells AfterDamage not to award experience.
        if (HexDvergrAlliesConfiguration.CompanionEnableBloodMagicExperience.Value &&
            !character.IsPlayer() && !character.IsDead() && character.GetHealth() > 0f)
        {
            ZDO attackerZdo = attacker.GetComponent<ZNetView>().GetZDO();
            state.Health = character.GetHealth();
            state.CompanionId = attackerZdo.m_uid;
            state.OwnerPlayerId = DvergrCompanionState.GetOwnerPlayerId(attackerZdo);
        }
    }

    internal static void AfterDamage(Character character, DamageState state)
    {
        if (state.StarterDiagnostic != null)
        {
            // Clamped at zero so that a hit followed by healing reports no loss instead of a
            // negative one.
            float observedLoss = System.Math.Max(0f, state.DiagnosticHealth - character.GetHealth());
            HexLog.LogInfo(
                $"{state.StarterDiagnostic}, TargetHealthBefore={state.DiagnosticHealth:F2}, " +
                $"TargetHealthAfter={character.GetHealth():F2}, ObservedHealthLost={observedLoss:F2}");
        }
        // Experience is sent only when the target's health went down, for example from 80 to 65. A
        // hit that leaves health unchanged sends nothing.
        if (state.OwnerPlayerId == 0L || character.GetHealth() >= state.Health) return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.GetPlayerID() != state.OwnerPlayerId) continue;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view && view.IsValid())
            {
                // The RPC goes to the peer that owns the player's ZDO, and
                // RPC_BloodMagicExperience runs there.
                ZRoutedRpc.instance.InvokeRoutedRPC(view.GetZDO().GetOwner(),
                    "HexDvergrBloodMagicExperience", character.GetZDOID(), state.CompanionId);
            }
            // Stops at the first matching player, whether or not the RPC could be sent.
            return;
        }
    }

    internal static void RPC_BloodMagicExperience(long sender, ZDOID targetId, ZDOID companionId)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead() || !HexDvergrAlliesConfiguration.CompanionEnableBloodMagicExperience.Value) return;
        ZDO target = ZDOMan.instance.GetZDO(targetId);
        ZDO companion = ZDOMan.instance.GetZDO(companionId);
        // The target must be owned by the sending peer, and the companion must be hired by this
        // local player. Requests about other players' companions are therefore ignored.
        if (target == null || target.GetOwner() != sender || companion == null ||
            !DvergrCompanionState.IsHired(companion) ||
            DvergrCompanionState.GetOwnerPlayerId(companion) != player.GetPlayerID()) return;
        float factor = HexDvergrAlliesConfiguration.CompanionBloodMagicExperienceFactor.Value;
        // A factor of zero or below stops the gain even while the feature is enabled.
        if (factor > 0f)
        {
            player.RaiseSkill(Skills.SkillType.BloodMagic, factor);
        }
    }
}
