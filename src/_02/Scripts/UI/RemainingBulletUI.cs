/*
 * Ammo counter for the weapon of the player this UI sits under. Awake hides it and listens for
 * weapon changes. An ammo weapon gets handlers for ammo count and ammo type changes, and the
 * counter is shown only for the local player; any other weapon drops the handlers and hides it.
 * The text is the bullet sprite tag followed by "current/max", red at zero or below, or the sprite
 * followed by ∞ for infinite ammo.
 */
using System;
using _02.Scripts.Data.Weapons;
using Data.Weapons;
using TMPro;
using UnityEngine;

namespace _02.Scripts.UI
{
    public class RemainingBulletUI : MonoBehaviour
    {
        [SerializeField] private TMP_Text bulletCount;

        /// <summary>
        /// TextMeshPro sprite tag placed in front of the count; ChargeBulletSprite changes it, but
        /// the text only changes on the next ammo update.
        /// </summary>
        private string _bulletSprite = "<sprite name=\"Bullet\">";
        private IAmmoWeapon _projectile;
        private global::Player _player;

        private void Awake()
        {
            // The handler is attached to the player's weapon handler, so weapon changes still
            // arrive while this object is inactive.
            gameObject.SetActive(false);
            this._player = GetComponentInParent<global::Player>();

            _player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            if (weapon is IAmmoWeapon projectile)
            {
                // The text is set up before the counter is shown, so it never appears with the
                // previous weapon's count.
                SetupUI(projectile);
                EnableUI();
                return;
            }
            DisableUI();
        }

        private void EnableUI()
        {
            // Copies under remote players still subscribe but never become visible.
            if (!_player.isLocalPlayer) return;
            gameObject.SetActive(true);
        }
        
        public void ChargeBulletSprite(string spriteName)
        {
            _bulletSprite = $"<sprite name=\"{spriteName}\">";
        }

        private void SetupUI(IAmmoWeapon projectile)
        {
            // Handlers on the previous weapon are dropped first, so only the current weapon
            // updates the text.
            UnSubscribeEvent();
            
            this._projectile = projectile;
            this._projectile.OnAmmoUpdated += ChangeRemainAmmoText;
            this._projectile.OnAmmoTypeChanged += ChangeTextByAmmoType;

            ChangeRemainAmmoText(projectile);
        }

        private void UnSubscribeEvent()
        {
            if (_projectile == null) return;
            this._projectile.OnAmmoUpdated -= ChangeRemainAmmoText;
            this._projectile.OnAmmoTypeChanged -= ChangeTextByAmmoType;
        }

        private void DisableUI()
        {
            UnSubscribeEvent();
            gameObject.SetActive(false);
        }

        private void ChangeTextByAmmoType(AmmoType ammoType)
        {
            switch (ammoType)
            {
                case AmmoType.Normal:
                    ChangeRemainAmmoText(_projectile.CurrentAmmo, _projectile.MaxAmmo);
                    break;
                case AmmoType.Infinite:
                    ChangeRemainAmmoText(_bulletSprite + "∞");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(ammoType.ToString());
            }
        }
        
        private void ChangeRemainAmmoText(IAmmoWeapon projectile)
        {
            // The type is read from the stored weapon, which SetupUI has just set to this same
            // projectile.
            AmmoType ammoType = this._projectile.AmmoType;
            switch (ammoType)
            {
                case AmmoType.Normal:
                    ChangeRemainAmmoText(projectile.CurrentAmmo, projectile.MaxAmmo);
                    break;
                case AmmoType.Infinite:
                    ChangeRemainAmmoText(_bulletSprite + "∞");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(projectile.AmmoType.ToString());
            }
        }

        /// <summary>
        /// Example: 0 of 30 gives "&lt;sprite name="Bullet"&gt;0/30" in red; color is reset to
        /// white first so the infinite case stays white.
        /// </summary>
        private void ChangeRemainAmmoText(int currentAmmo, int maxAmmo)
        {
            bulletCount.color = Color.white;
            if (_projectile.AmmoType == AmmoType.Infinite ) return;
            bulletCount.text = $"{_bulletSprite}{currentAmmo}/{_projectile.MaxAmmo}";
            bulletCount.color = currentAmmo <= 0 ? Color.red : Color.white;
        }

        private void ChangeRemainAmmoText(string text)
        {
            bulletCount.text = text;
        }
    }
}
