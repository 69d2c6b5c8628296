/*
 * Whenever the held weapon changes, strips this trait's attack-range and max-hit modifiers and
 * deactivates the trait. If the new weapon is melee, the server adds attack range of BaseValue ×
 * (Multiplier − 1) plus a matching max-hit bonus, and the trait shows as active. OnRpcRemove
 * unsubscribes and, on the server, removes both modifiers.
 */
using Mirror;
using Data.Weapons;

namespace Traits;

public class GiantStrike : Trait
{
    private float Multiplier => Data.Params[0];

    protected override void OnRpcApply()
    {
        Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        UpdateWeapon(Player.WeaponHandler.CurrentWeapon);
    }

    private void OnWeaponChanged(NetworkWeapon weapon)
    {
        UpdateWeapon(weapon);
    }

    private void UpdateWeapon(NetworkWeapon weapon)
    {
        if (weapon == null)
        {
            return;
        }

        Player.Stat.AttackRange.RemoveStatModifierFromSource(this);

        if (NetworkServer.active)
        {
            Player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(this);
        }

        this.TriggerDeactivateTrait();

        // A flag test on the weapon type; any non-melee weapon stops here, after the removals
        // above.
        if ((weapon.Data.Type & WeaponType.Melee) == 0)
        {
            return;
        }
        var attackRangeAmount = weapon.WeaponHolder.Stat.AttackRange.BaseValue * (Multiplier - 1);

        if (NetworkServer.active)
        {
            Player.Stat.AttackRange.AddStatModifier(new StatModifierAdditive(this, attackRangeAmount, StatOrderType.End));
        }

        this.TriggerActivateTrait();

        // Works out to Multiplier − 1: a base range of 2 with Multiplier 1.5 gives a range bonus
        // of 1, then (1 + 2) / 2 − 1 = 0.5.
        var maxHitMultiply =
            (attackRangeAmount + weapon.WeaponHolder.Stat.AttackRange.BaseValue)
            / weapon.WeaponHolder.Stat.AttackRange.BaseValue - 1;

        if (NetworkServer.active)
        {
            weapon.WeaponHolder.PlayerStat.MaxHitMultiplier.AddStatModifier(
                new StatModifierAdditive(this, maxHitMultiply, StatOrderType.End));
        }
    }

    protected override void OnRpcRemove()
    {
        Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        
        if (NetworkServer.active)
        {
            Player.Stat.AttackRange.RemoveStatModifierFromSource(this);
        }

        if (NetworkServer.active)
        {
            Player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(this);
        }
    }
}
