/*
 * Makes qualifying melee hits critical while a melee weapon is equipped. The server side, set up
 * in OnCmdApply, raises activation events when the weapon switches between melee and non-melee.
 * Clients register their own preprocessor and flag in OnRpcApply, which returns early on the
 * server so a host does not register twice.
 */
using Data.Weapons;
using Mirror;
using UnityEngine;

namespace Traits
{
public class AlphaStrike : Trait
{
    private bool _isActivated;
    
    protected override void OnCmdApply()
    {
        Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        Player.AttackPreProcessor.AddPreProcessor(OnPreProcess, true);

        // Runs once on apply so a melee weapon already in hand activates the trait immediately.
        OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
    }

    protected override void OnRpcApply()
    {
        if (NetworkServer.active) return;
        
        if (Player == null) return;
        
        Player.WeaponHandler.OnWeaponChanged += OnWeaponChangedClient;
        Player.AttackPreProcessor.AddPreProcessor(OnPreProcess, false);
        
        OnWeaponChangedClient(Player.WeaponHandler.CurrentWeapon);
    }
    
    private void OnWeaponChanged(NetworkWeapon weapon)
    {
        var isMelee = weapon != null && weapon.Data.Type.HasFlagNonAlloc(WeaponType.Melee);
        // Acting only on a change keeps activate and deactivate events from repeating when
        // swapping between weapons of the same kind.
        if (isMelee == _isActivated)
        {
            return;
        }

        _isActivated = isMelee;
        if (isMelee)
        {
            this.TriggerActivateTraitServer(true);
        }
        else
        {
            this.TriggerDeactivateTraitServer();
        }
    }
    
    private void OnWeaponChangedClient(NetworkWeapon weapon)
    {
        _isActivated = (weapon != null && weapon.Data.Type.HasFlagNonAlloc(WeaponType.Melee));
    }

    private void OnPreProcess(AttackEvent e)
    {
        if (!_isActivated)
        {
            return;
        }
        
        // A hit must carry the Melee flag and none of Kick or the listed flags. For example, a
        // Melee hit that also carries NormalFlame stays non-critical.
        if (!e.damageType.HasAnyFlag(DamageType.Melee))
        {
            return;
        }
        if (e.damageType.HasAnyFlag(DamageType.Kick))
        {
            return;
        }

        if (e.damageType.HasAnyFlag(DamageType.NormalFlame | DamageType.Trait | DamageType.IgnoreKnockBack |
                                    DamageType.Execution | DamageType.NormalLightning | DamageType.BackBreak | 
                                    DamageType.FriendAttack | DamageType.BlueFlame | DamageType.BlueLightning | 
                                    DamageType.Shared | DamageType.Starvation | DamageType.Toxic | DamageType.NormalPoison))
        {
            return;
        }
        e.isCritical = true;
    }

    protected override void OnCmdRemove()
    {
        Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        Player.AttackPreProcessor.RemovePreProcessor(OnPreProcess);

        // Deactivates only if the trait is active, so removal never sends an unmatched
        // deactivation.
        if (_isActivated)
        {
            _isActivated = false;
            this.TriggerDeactivateTraitServer();
        }
    }

    protected override void OnRpcRemove()
    {
        if (NetworkServer.active) return;
        
        if (Player == null) return;
        
        Player.WeaponHandler.OnWeaponChanged -= OnWeaponChangedClient;
        Player.AttackPreProcessor.RemovePreProcessor(OnPreProcess);
        
        _isActivated = false;
    }
}
}
