/*
 * Arms a sword-energy strike when the player rolls while holding a melee weapon, and releases it
 * on the next melee attack. A roll sets the armed flag and shows an aura, a twinkle on the weapon
 * sprite and a ready effect. The next melee attack clears these and fires a projectile forward,
 * plus one backward if the player also has MultiMelee. Changing weapons while armed cancels the
 * charge without firing.
 */
using System;
using Data.Stat;
using Data.Weapons;
using CyvaVan.Util;
using UnityEngine;

namespace Traits
{
    public class SwordAura : Trait
    {
        private readonly LazyResource<GameObject> _swordEnergy = new("Prefab/SwordEnergy");
        
        private static readonly LazyAddressable<GameObject> StrikeReadyEffect = new("StrikeReadyEffect");
        private static readonly LazyResource<SpriteRendererParticle> StrikeReadyTwinkleEffect = new("Prefab/WeaponEffect/StrikeReadyTwinkleEffect");
        
        /// <summary>
        /// Armed flag, set by OnRoll and cleared by a melee attack, a weapon change or removal. It
        /// is exposed through IsRolled.
        /// </summary>
        private bool _isRolled;

        private Effect _strikeReadyEffectInstance;
        private SpriteRendererParticle _strikeReadyTwinkleEffectInstance;

        private float DamageMultiplier
        {
            get => Data.Params[0];
        }

        public override bool Weaved() => true;

        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            Player.Attack.OnAttack += OnPreProcess;
            Player.PlayerRoll.OnRpcRoll += OnRoll;
            Player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;
        }

        private void OnWeaponChanged(NetworkWeapon weapon)
        {
            if (!_isRolled)
            {
                return;
            }
            // Cancels the charge and its visuals; no energy is fired.
            _isRolled = false;
            Player.WeaponEffectHandler.DisableAura(this);
            PoolManager.Release(_strikeReadyTwinkleEffectInstance);
        }

        private void OnPreProcess()
        {
            if (!_isRolled)
            {
                return;
            }

            // Non-melee attacks leave the charge armed for a later melee attack.
            if (!Player.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(WeaponType.Melee))
                {
                    return;
                }

            _isRolled = false;
            Player.WeaponEffectHandler.DisableAura(this);
            PoolManager.Release(_strikeReadyTwinkleEffectInstance);
            FireSwordEnergy();

            // MultiMelee 기본 검기 발사
            if(Player.TraitHolder.TryGetTrait<MultiMelee>(out var multiMelee))
            {
                // Second projectile, fired opposite to where the player is watching.
                FireSwordEnergyInDirection(-Player.Watching.direction.normalized);
            }

        }

        private void OnRoll(Vector3 direction)
        {
            if (!Player.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(WeaponType.Melee))
            {
                return;
            }

            // Rolling again while armed only keeps the flag set, so the effects are not created
            // twice.
            if (!_isRolled)
            {
                Player.WeaponEffectHandler.EnableAura(this, new Color(1f, 0.5f, 0.5f, 1f));
                _strikeReadyTwinkleEffectInstance = PoolManager.Get(StrikeReadyTwinkleEffect.Value);
                _strikeReadyTwinkleEffectInstance.SetShapeSpriteRenderer(Player.WeaponEffectHandler.TargetSpriteRenderer);
                // Kept so OnRpcRemove can release it.
                _strikeReadyEffectInstance = NetworkSingleton<EffectManager>.Instance.CreateEffect(StrikeReadyEffect.Value, Player.CenterPos, Quaternion.identity);
                _strikeReadyEffectInstance.SetTarget(Player.Center);
            }
            
            _isRolled = true;
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            _isRolled = false;
            Player.Attack.OnAttack -= OnPreProcess;
            Player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
            Player.PlayerRoll.OnRpcRoll -= OnRoll;
            Player.WeaponEffectHandler.DisableAura(this);
            if (_strikeReadyEffectInstance != null)
            {
                PoolManager.Release(_strikeReadyEffectInstance);
            }
        }

        public bool IsRolled => _isRolled;

        private void FireSwordEnergy()
        {
            FireSwordEnergyInDirection(Player.Watching.direction.normalized);
        }

        private void FireSwordEnergyInDirection(Vector2 direction)
        {
            var currentWeapon = Player.WeaponHandler.CurrentWeapon;
            // Reach is the player's attack range stat times the weapon's, so 1.5 and 2 give 3
            // units.
            var range = Player.Stat.AttackRange.Value * currentWeapon.Data.Stat.AttackRange;

            var damage = Player.GetWeaponDamage();
            // The projectile spawns at the end of that reach along the direction, not at the
            // player.
            var spawnPosition = Player.CenterPos + direction * (range);
            // Rotated so its right axis points along the direction; (0, 1) gives 90°.
            var rotation = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);
            var energyObject = PoolManager.Get(_swordEnergy.Value, spawnPosition, rotation);
        
            var swordEnergy = energyObject.GetComponent<SwordEnergy>();
            swordEnergy.Initialize(Player, damage, range, currentWeapon.Data.Stat.AttackArc, Player.PlayerStat.GetMaxHitMultiplier(currentWeapon.RankController.RankData.AttackableTarget));

            TriggerActivateTrait();
            
            // Botting 특성 체크
            if(Player.TraitHolder.TryGetTrait<Botting>(out var botting))
            {
                // If the player has Botting and its Brain is present, the Brain fires too.
                botting.Brain?.FireSwordEnergy();
            }
        }
    }
}
