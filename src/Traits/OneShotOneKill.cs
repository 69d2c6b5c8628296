/*
 * Makes ranged attacks critical while the owner holds a ranged weapon. The server path tracks
 * weapon swaps, sends activate or deactivate notices only when the state flips, and registers the
 * attack preprocessor. The client path mirrors the ranged flag without notices and is skipped on
 * the host, so handlers are not registered twice. OnPreProcess reads _isActivated, so both apply
 * paths set it at once from the weapon already held.
 */
using CyvaVan.Util;
using CyvaVan.Util.Event;
using Data.Weapons;
using Mirror;
using Utils;

namespace Traits
{
    public class OneShotOneKill : Trait
    {
        private bool _isActivated;

        protected override void OnCmdApply()
        {
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
            Player.AttackPreProcessor.AddPreProcessor(OnPreProcess, true);
            // Syncs the flag with the current weapon, since the change event only covers later
            // swaps.
            OnWeaponChanged(Player.WeaponHandler.CurrentWeapon);
        }

        protected override void OnRpcApply()
        {
            // On a host the server path has already registered both handlers, and returning keeps
            // them from running twice.
            if (NetworkServer.active) return;
            if (Player == null) return;
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChangedClient;
            Player.AttackPreProcessor.AddPreProcessor(OnPreProcess, false);
            OnWeaponChangedClient(Player.WeaponHandler.CurrentWeapon);
        }

        protected override void OnCmdRemove()
        {
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            Player.AttackPreProcessor.RemovePreProcessor(OnPreProcess);
            // Deactivation is only sent if activation had been announced, which keeps notices
            // paired.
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

        private void OnWeaponChangedClient(NetworkWeapon weapon)
        {
            _isActivated = weapon != null && weapon.Data.Type.HasFlagNonAlloc(WeaponType.Ranged);
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            var shouldActivate = weapon != null && weapon.Data.Type.HasFlagNonAlloc(WeaponType.Ranged);

            // Compares with the previous state so notices go out only on real transitions;
            // swapping one ranged weapon for another sends nothing.
            if (shouldActivate == _isActivated) return;

            _isActivated = shouldActivate;

            if (shouldActivate)
            {
                this.TriggerActivateTraitServer(true);
            }
            else
            {
                this.TriggerDeactivateTraitServer();
            }
        }

        private void OnPreProcess(AttackEvent e)
        {
            if (!_isActivated) return;
            // The attack needs the Ranged flag and none of the excluded kinds below. A ranged hit
            // that also carries NormalFlame, for example, stays non-critical.
            if (!e.damageType.HasAnyFlag(DamageType.Ranged)) return;
            if (e.damageType.HasAnyFlag(DamageType.NormalFlame | DamageType.Trait | DamageType.IgnoreKnockBack |
                                        DamageType.Execution | DamageType.NormalLightning | DamageType.BackBreak |
                                        DamageType.FriendAttack | DamageType.BlueFlame | DamageType.BlueLightning |
                                        DamageType.Shared | DamageType.Starvation | DamageType.Toxic | DamageType.NormalPoison))
                return;
            e.isCritical = true;
        }
    }
}
