/*
 * On the server, each processed melee attack made while holding a melee weapon adds a poison stack
 * effect lasting Params[0] to the living target. _isAvailable mirrors whether the current weapon
 * is melee and is refreshed on every swap.
 */
using Data.Weapons;
using CyvaVan.Util.Event;
using Utils;

namespace Traits
{
    public class Poisoning : Trait
    {
        private bool _isAvailable;
        private float PoisonDuration => Data.Params[0];

        protected override void OnCmdApply()
        {
            Player.AttackPreProcessor.OnServerProcessed += OnProcessed;
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;

            // Resets the flag, then syncs it with the weapon already held, since the change event
            // only covers later swaps.
            _isAvailable = false;
            OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
        }

        private void OnWeaponChanged(NetworkWeapon obj)
        {
            _isAvailable = obj != null && obj.Data.Type.HasFlagNonAlloc(WeaponType.Melee);
        }

        private void OnProcessed(AttackEvent attackEvent)
        {
            if (!_isAvailable)
                return;

            if (attackEvent.target == null)
                return;

            // Both the weapon flag and the attack's Melee flag are required, so non-melee damage
            // dealt while holding a melee weapon is ignored.
            if (!attackEvent.damageType.HasAnyFlag(DamageType.Melee))
                return;

            if (attackEvent.target.TryGetComponent<LivingEntity>(out var entity))
            {
                this.TriggerActivateTrait();
                // A new stack effect is added on every qualifying hit.
                entity.LastingEffectHolder.Add(new LastingEffects.PoisonStackEffect(Player, PoisonDuration));
            }
        }

        protected override void OnCmdRemove()
        {
            Player.AttackPreProcessor.OnServerProcessed -= OnProcessed;
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
        }
    }
}
