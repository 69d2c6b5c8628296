/*
 * Raises the player's magazine size by Params[0] while the trait is held.
 */
using Data.Weapons;

namespace Traits
{
    public class Magazine : Trait
    {
        private float Amount => Data.Params[0];
        protected override void OnRpcApply()
        {
            if (Player == null) return;
            
            Player.PlayerStat.MagazineSizeAdditive.AddStatModifier(new StatModifierAdditive(this, Amount));

            // The current projectile weapon is refreshed at once, keeping its current ammo, so the
            // larger magazine takes effect without a weapon switch.
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon weapon)
            {
                weapon.UpdateMaxAmmo(weapon.CurrentAmmo, weapon.MaxAmmo);
            }
        }

        protected override void OnRpcRemove()
        {
            if (Player == null) return;
            Player.PlayerStat.MagazineSizeAdditive.RemoveStatModifierFromSource(this);
        }
    }
}
