namespace HexDvergrAllies.Core.StatusEffects;

internal class SE_DvergrAlly : StatusEffect
{
    public override void OnDamaged(HitData hit, Character attacker)
    {
        if (attacker == null || !attacker.IsPlayer())
        {
            return;
        }

        if (!HexDvergrAlliesConfiguration.EnablePlayerDamageImmunity.Value)
        {
            return;
        }

        // Only player hits are zeroed, and only while the config option is on. Null and non-player
        // attackers deal normal damage.
        hit.ApplyModifier(0f);
    }
}
