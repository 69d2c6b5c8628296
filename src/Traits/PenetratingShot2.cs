/*
 * On the client, adds extra life (Params[0]) to each bullet created by the owner's projectile
 * weapon. It follows weapon swaps, moving its OnBulletCreated subscription from the old projectile
 * weapon to the new one, and drops it on removal.
 */
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using CyvaVan.Util.Singleton;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class PenetratingShot2 : Trait
    {
        private ProjectileWeapon _projectileWeapon;
        /// <summary>
        /// The cast truncates, so 2.9 becomes 2.
        /// </summary>
        private int AdditionalLife => (int)Data.Params[0];

        protected override void OnRpcApply()
        {
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            if (Player.WeaponHandler.CurrentWeapon is ProjectileWeapon projWeapon)
            {
                _projectileWeapon = projWeapon;
                SetupProjectileWeapon(projWeapon);
            }
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            // Detaches from the previous weapon first, so bullets from a weapon no longer held
            // stop gaining life.
            if (_projectileWeapon)
            {
                _projectileWeapon.OnBulletCreated -= OnBulletCreated;
                _projectileWeapon = null;
            }

            if (weapon is not ProjectileWeapon projWeapon)
                return;

            projWeapon.OnBulletCreated -= OnBulletCreated;
            _projectileWeapon = projWeapon;
            SetupProjectileWeapon(projWeapon);
        }

        private void SetupProjectileWeapon(ProjectileWeapon weapon)
        {
            // Unsubscribing before subscribing keeps exactly one handler, even when this runs
            // repeatedly for the same weapon.
            weapon.OnBulletCreated -= OnBulletCreated;
            weapon.OnBulletCreated += OnBulletCreated;
        }

        public virtual void OnBulletCreated(Bullet bullet)
        {
            // This local handler only unhooks itself once the bullet is destroyed.
            void DestroyCallback(Bullet destroyedBullet)
            {
                destroyedBullet.OnLocalBulletDestroy -= DestroyCallback;
            }

            bullet.AddLife(AdditionalLife);
            bullet.OnLocalBulletDestroy += DestroyCallback;
            // The activation notice fires only when Owner is set.
            if (Owner)
                this.TriggerActivateTrait();
        }

        protected virtual void OnLocalBulletHit(Bullet bullet, AttackEvent attackEvent)
        {
        }

        protected override void OnRpcRemove()
        {
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            if (_projectileWeapon)
                _projectileWeapon.OnBulletCreated -= OnBulletCreated;
        }
    }
}
