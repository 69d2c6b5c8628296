/*
 * Follows the same weapon-tracking scheme with two directions. While the held weapon is both an
 * IAddableDirectionWeapon and a ProjectileWeapon, each OnAttackDirection fires extra attacks at 90
 * and -90 and then triggers the trait, and hologram hands at those two angles are shown. A weapon
 * change or OnRpcRemove unhooks the old weapon and removes both hands. _isApplied keeps the hands
 * from being added or removed twice.
 */
using System.Collections.Generic;
using Helpers;
using Helpers.WeaponHelper;

namespace Traits;

public class FlickShot2 : Trait
{
    private IAddableDirectionWeapon _addableDirectionWeapon;
    private bool _isApplied;

    private int AdditionalShots => (int)Data.Params[0];

    /// <summary>
    /// Holds both hands while applied, so the list has either two entries or none.
    /// </summary>
    private List<HologramHandController> _hologramHandControllers = new();

    protected override void OnRpcApply()
    {
        OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
        Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
    }
    
    private void ActiveHologramHandControllers(bool active)
    {
        // Calls that don't change the state are no-ops, which lets OnWeaponChanged request false
        // unconditionally.
        if (_isApplied == active)
        {
            return;
        }

        _isApplied = active;

        if (active)
        {
            _hologramHandControllers.Add(Player.HologramHandControllerController.AddHologramHandController(90));
            _hologramHandControllers.Add(Player.HologramHandControllerController.AddHologramHandController(-90));
            return;
        }

        if (Player.HologramHandControllerController != null)
        {
            foreach (var hologramHandController in _hologramHandControllers)
            {
                Player.HologramHandControllerController.RemoveHologramHandController(hologramHandController);
            }
        }

        _hologramHandControllers.Clear();
    }
    
    private void OnWeaponChanged(NetworkWeapon weapon)
    {
        if (_addableDirectionWeapon != null)
        {
            _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
            _addableDirectionWeapon = null;
            // Hides the hands before judging the new weapon; if it qualifies, they are added again
            // below.
            ActiveHologramHandControllers(false);
        }

        if (weapon is IAddableDirectionWeapon addableDirectionWeapon && weapon is ProjectileWeapon)
        {
            _addableDirectionWeapon = addableDirectionWeapon;
            // Removing before adding leaves a single subscription of this handler.
            _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
            _addableDirectionWeapon.OnAttackDirection += OnAttackDirection;
            ActiveHologramHandControllers(true);
            return;
        }

        ActiveHologramHandControllers(false);
    }

    protected override void OnRpcRemove()
    {
        if (_addableDirectionWeapon != null)
        {
            _addableDirectionWeapon.OnAttackDirection -= OnAttackDirection;
            _addableDirectionWeapon = null;
        }

        ActiveHologramHandControllers(false);
        Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
    }

    private void OnAttackDirection()
    {
        // Guards against the event being raised after the weapon was detached.
        if (_addableDirectionWeapon == null)
        {
            return;
        }

        _addableDirectionWeapon.AdditionalAttack(90);
        _addableDirectionWeapon.AdditionalAttack(-90);
        this.TriggerActivateTrait();
    }
}
