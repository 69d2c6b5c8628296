/*
 * Gives the owner a shield when a lucky melee hit lands. On the server, OnCmdApply hooks processed
 * attacks and weapon changes. It seeds the melee flag from the current weapon at once, because the
 * change event fires only on later swaps. On each peer, the RPC side creates a ShieldTraitHelper
 * and disposes it on remove.
 */
using System;
using Mirror;

namespace Traits
{
    public class CriticalShield : Trait
    {
        private float Amount => Data.Params[0];
        private float Chance => Data.Params[1];
        private bool _isApplied;
        private Helpers.ShieldTraitHelper _shieldTraitHelper;
        private bool _isAvailable;

        protected override void OnCmdApply()
        {
            Player.AttackPreProcessor.OnServerProcessed += OnProcessed;
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            
            _isAvailable = false;
            OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
        }

        private void OnWeaponChanged(NetworkWeapon obj)
        {
            // Availability tracks the weapon's type flags, not the damage of single attacks. Both
            // this flag and the Melee damage flag must hold.
            _isAvailable = obj.Data.Type.HasFlagNonAlloc(global::Data.Weapons.WeaponType.Melee);
        }

        private void OnProcessed(AttackEvent attackEvent)
        {
            if (!_isAvailable)
            {
                return;
            }
            
            if (attackEvent.target == null)
            {
                return;
            }
            
            if (!attackEvent.damageType.HasAnyFlag(DamageType.Melee))
            {
                return;
            }
            
            // Chance is checked through the owner's IsLucky stat call, after the cheaper checks
            // have passed.
            if (!Player.Stat.IsLucky(Player, Chance))
            {
                return;
            }

            if (attackEvent.target.TryGetComponent(out LivingEntity _))
            {
                this.TriggerActivateTrait(false);

                // The activation signal is raised before the server check, while the shield itself
                // is added only on the server.
                if (!NetworkServer.active)
                {
                    return;
                }
                
                Player.AddShield(new ShieldEvent(Player, Amount, ShieldEventTypes.Trait));
            }
        }
        
        protected override void OnCmdRemove()
        {
            Player.AttackPreProcessor.OnServerProcessed -= OnProcessed;
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        }
        

        protected override void OnRpcApply()
        {
            _shieldTraitHelper = Helpers.ShieldTraitHelper.Create(this,Player);
            _shieldTraitHelper.RpcApply();
        }

        protected override void OnRpcRemove()
        {
            _shieldTraitHelper.Dispose();
        }
    }
}
