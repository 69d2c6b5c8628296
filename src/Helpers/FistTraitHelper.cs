/*
 * Grants a bare-hand bonus for a trait. RpcApply adds a flat punch-damage modifier on the server.
 * It then watches weapon and held-item changes, so that an extra max-hit multiplier and the
 * optional apply or remove callbacks are active only while the hand weapon is equipped and nothing
 * is held. Dispose unsubscribes and undoes both.
 */
using System;
using Mirror;
using UnityEngine;

namespace Helpers
{
    public sealed class FistTraitHelper : IDisposable
    {
        private const int DamageFactor = 12;
        private const int MaxHitMultiplierFactor = 1;

        private readonly Player _player;
        private readonly Action _applyEvent, _removeEvent;

        private readonly Traits.Trait _trait;

        /// <summary>
        /// Guards ApplyEffect so that repeated weapon checks while bare-handed add the multiplier
        /// and fire applyEvent only once.
        /// </summary>
        private bool _isEffectApplied;

        private FistTraitHelper(Traits.Trait trait, Player player, Action applyEvent = null, Action removeEvent = null)
        {
            _player = player;
            _applyEvent = applyEvent;
            _removeEvent = removeEvent;
            _trait = trait;
        }

        public static FistTraitHelper Create(Traits.Trait trait, Player player, Action applyEvent = null,
            Action removeEvent = null)
        {
            return new FistTraitHelper(trait, player, applyEvent, removeEvent);
        }

        public void RpcApply()
        {
            _player.WeaponHandler.OnWeaponChanged += CheckWeapon;
            _player.ItemHolder.OnHoldItemChangedEvent += OnHoldItemChanged;
            // Checks the weapon equipped right now, since the subscription alone would wait for
            // the next change.
            CheckWeapon(_player.WeaponHandler.CurrentWeapon);

            // The punch-damage bonus does not depend on the weapon, so it is added once on the
            // server.
            if (NetworkServer.active)
                _player.PlayerStat.PunchDamage.AddStatModifier(
                    new StatModifierAdditive(_trait, DamageFactor, StatOrderType.BonusBase));
        }

        private void OnHoldItemChanged(object sender, HoldItemChangedEventArgs e)
        {
            // A newly held weapon item is skipped here, because the resulting weapon change
            // reaches CheckWeapon through OnWeaponChanged.
            if (e.Item?.EventBehaviour is WeaponItemEvent) return;
            CheckWeapon(_player.WeaponHandler.CurrentWeapon);
        }

        private void CheckWeapon(NetworkWeapon weapon)
        {
            if (!weapon)
                // Hp's Up을 사용하는 경우 무기가 null이 되어 문제 발생했음
                return;

            // Bare-handed means the hand weapon with no held item. Any other weapon, or holding an
            // item, removes the effect.
            if (weapon.Data.Id == "Item_Hand" && !_player.ItemHolder.IsHoldingItem)
                ApplyEffect();
            else
                RemoveEffect();
        }

        private void ApplyEffect()
        {
            if (_isEffectApplied) return;
            _isEffectApplied = true;
            if (NetworkServer.active)
                _player.PlayerStat.MaxHitMultiplier.AddStatModifier(new StatModifierAdditive(_trait,
                    MaxHitMultiplierFactor, StatOrderType.BonusBase));
            _applyEvent?.Invoke();
        }

        private void RemoveEffect()
        {
            // Removal is not guarded by the flag, so removeEvent fires on each non-hand check even
            // when nothing was applied. Removing by source leaves nothing to double-remove.
            _isEffectApplied = false;
            if (NetworkServer.active)
                _player.PlayerStat.MaxHitMultiplier.RemoveStatModifierFromSource(_trait);
            _removeEvent?.Invoke();
        }

        public void Dispose()
        {
            _player.WeaponHandler.OnWeaponChanged -= CheckWeapon;
            _player.ItemHolder.OnHoldItemChangedEvent -= OnHoldItemChanged;
            // Called after unsubscribing, so that a late event cannot re-apply the effect after
            // cleanup.
            RemoveEffect();
            if (NetworkServer.active)
                _player.PlayerStat.PunchDamage.RemoveStatModifierFromSource(_trait);
        }
    }
}
