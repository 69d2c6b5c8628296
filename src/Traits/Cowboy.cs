/*
 * On each roll, refills part of the owner's current projectile weapon and ends any reload in
 * progress.
 */
using UnityEngine;

namespace Traits
{
    public class Cowboy : Trait
    {
        private float Ratio => Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;
        }

        private void OnRoll(Vector3 obj)
        {
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon weapon)
            {
                if (weapon.AmmoType == global::Data.Weapons.AmmoType.Infinite)
                {
                    return;
                }
                
                // The refill is a percentage of MaxAmmo, truncated: MaxAmmo 12 at Ratio 25 adds 3.
                weapon.AddAmmo((int) (weapon.MaxAmmo * (Ratio / 100)));
                
                this.TriggerActivateTrait(false);
                Player.PlayerReload.StopReload();
                // Reload is stopped first, and then completion is reported to the attack
                // component.
                Player.Attack.OnReloadCompleted();
            }
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRoll;
        }
    }
}
