/*
 * Gives melee weapons a mirrored extra attack. While the held weapon is a melee weapon
 * implementing IAddableDirectionWeapon, a hologram hand is shown, and each attack-direction event
 * triggers an additional attack rotated 180 degrees. OnWeaponChanged runs at apply and on every
 * weapon switch, unhooking the old weapon and hand before hooking the new ones. OnRpcRemove does
 * the same teardown and unhooks the switch event.
 */
using System.Collections.Generic;
using Data.Weapons;
using Helpers;
using UnityEngine;

namespace Traits
{
    public class MultiMelee : Trait
    {
        /// <summary>
        /// Holds only the hands this trait added, so teardown removes just those.
        /// </summary>
        private List<HologramHandController> _hologramHandControllers = new List<HologramHandController>();
        private IAddableDirectionWeapon _addableDirectionWeapon;
        private bool _isApplied;
        protected override void OnRpcApply()
        {
            OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            
        }

        private void ActiveHologramHandControllers(bool active)
        {
            // Repeated calls with the same value return here, so a second hand is never added and
            // teardown never runs twice.
            if (_isApplied == active) return;
            _isApplied = active;
            if (active)
            {
                _hologramHandControllers.Add(Player.HologramHandControllerController.AddHologramHandController(180f, new Vector2(1f, -1f)));
            }
            else
            {
                if (Player.HologramHandControllerController != null)
                {
                    foreach (var controller in _hologramHandControllers)
                    {
                        Player.HologramHandControllerController.RemoveHologramHandController(controller);
                    }
                }
                // Cleared even when the controller is gone, so a later activation starts from an
                // empty list.
                _hologramHandControllers.Clear();
            }
        }
        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            // 조건 검사 후 이벤트 해제
            if (_addableDirectionWeapon != null)
            {
                _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
                _addableDirectionWeapon = null;
                ActiveHologramHandControllers(false);
            }

            // Both checks are needed: a non-melee weapon that implements the interface gets no
            // extra attack.
            if (weapon is IAddableDirectionWeapon addableDirectionWeapon &&
                weapon.Data.Type.HasAnyFlag(global::Data.Weapons.WeaponType.Melee))
            {
                _addableDirectionWeapon = addableDirectionWeapon;
                // 중복 등록 방지를 위해 이벤트 먼저 해제 후 등록
                _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
                _addableDirectionWeapon.OnAttackDirection += OnAttackDirection;
                ActiveHologramHandControllers(true);
            }
            else
            {
                ActiveHologramHandControllers(false );
            }
        }

        protected override void OnRpcRemove()
        {
            if(_addableDirectionWeapon != null)
            {
                _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
                _addableDirectionWeapon = null;
            }
            ActiveHologramHandControllers(false);

            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        }

        private void OnAttackDirection()
        {
            // Ignores an event raised after the weapon has been unhooked.
            if (_addableDirectionWeapon == null) return;
            this.TriggerActivateTrait();
            _addableDirectionWeapon.AdditionalAttack(180f);
        }
    }
}
