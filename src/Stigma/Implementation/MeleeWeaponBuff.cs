/*
 * Gives every listed player a melee buff while applied: a tinted weapon aura and twinkle effect
 * whenever a melee weapon is held, plus a sword-energy projectile on each attack. OnRpcApply
 * builds a per-player closure that tracks that player's twinkle instance. It runs the closure once
 * for the current weapon and again on every weapon change, and registers teardown and the attack
 * subscription in DisposableBag. Each attack re-checks the weapon, spawns energy forward and, with
 * the MultiMelee trait, backward as well.
 */
using Data.Weapons;
using CyvaVan.Util;
using R3;
using Traits;
using UnityEngine;

namespace Stigma.Implementation
{
    public class MeleeWeaponBuff : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_MeleeWeaponBuff";
        
        private static readonly LazyResource<SpriteRendererParticle> StrikeReadyTwinkleEffect =
            new("Prefab/WeaponEffect/StrikeReadyTwinkleEffect");

        private readonly LazyResource<GameObject> _swordEnergy = new("Prefab/SwordEnergy");

        protected override bool InitialState => false;
        protected override bool ConditionObjective(bool state) => state;
        
        protected override void OnRpcApply()
        {
            foreach (var playerObjectController in PlayerManager.Players)
            {
                var player = playerObjectController.Player;
                SpriteRendererParticle twinkleEffectInstance = null;

                // The local function captures player and twinkleEffectInstance, so each player
                // gets a separate instance and handler. The null check keeps repeated melee
                // switches from spawning a second twinkle.
                void OnWeaponChanged(NetworkWeapon weapon)
                {
                    if (weapon != null && weapon.Data.Type == WeaponType.Melee)
                    {
                        player.WeaponEffectHandler.EnableAura(this, new Color(1f, 0.5f, 0.5f, 1f));

                        if (twinkleEffectInstance == null)
                        {
                            twinkleEffectInstance = PoolManager.Get(StrikeReadyTwinkleEffect.Value);
                            twinkleEffectInstance.SetShapeSpriteRenderer(player.WeaponEffectHandler
                                .TargetSpriteRenderer);
                        }
                    }
                    else
                    {
                        player.WeaponEffectHandler.DisableAura(this);

                        if (twinkleEffectInstance != null)
                        {
                            PoolManager.Release(twinkleEffectInstance);
                            twinkleEffectInstance = null;
                        }
                    }
                }

                // Called once with the current weapon, so a melee weapon held at apply time gets
                // the aura without waiting for a change.
                OnWeaponChanged(player.WeaponHandler.CurrentWeapon);
                
                player.WeaponHandler.OnWeaponChanged += OnWeaponChanged;

                // Undoes this player's weapon-change subscription, aura and twinkle when the bag
                // is disposed.
                DisposableBag.Add(Disposable.Create(() =>
                {
                    player.WeaponHandler.OnWeaponChanged -= OnWeaponChanged;
                    player.WeaponEffectHandler.DisableAura(this);
                    if (twinkleEffectInstance != null)
                    {
                        PoolManager.Release(twinkleEffectInstance);
                    }
                }));

                // The attack subscription goes into DisposableBag and is also tied to the player's
                // lifetime through AddTo.
                DisposableBag.Add(Observable.FromEvent(
                        h => player.Attack.OnAttack += h,
                        h => player.Attack.OnAttack -= h)
                    .Subscribe(_ => PerformSwordAttack(player))
                    .AddTo(player));
            }
        }

        /// <summary>
        /// Disables the aura for each player currently listed.
        /// </summary>
        protected override void OnRpcRemove()
        {
            foreach (var playerObjectController in PlayerManager.Players)
            {
                playerObjectController.Player.WeaponEffectHandler.DisableAura(this);
            }
        }

        private void PerformSwordAttack(Player player)
        {
            var currentWeapon = player.WeaponHandler.CurrentWeapon;

            if (currentWeapon == null)
            {
                return;
            }

            if (currentWeapon.Data.Type != WeaponType.Melee)
            {
                return;
            }

            var direction = player.Watching.direction.normalized;

            PerformSwordDirectionAttack(player, direction);

            // With MultiMelee, a second energy is fired in the opposite direction.
            if (player.TraitHolder.TryGetTrait<MultiMelee>(out _))
            {
                PerformSwordDirectionAttack(player, -direction);
            }

            if (player.TraitHolder.TryGetTrait<Botting>(out var botting))
            {
                // A Botting trait's brain, when present, fires its own sword energy too.
                botting.Brain?.FireSwordEnergy();
            }
        }

        private void PerformSwordDirectionAttack(Player player, Vector2 direction)
        {
            var currentWeapon = player.WeaponHandler.CurrentWeapon;

            // Reach is the player's range stat times the weapon's. For example, 1.5 × 2 gives 3
            // units, and the energy spawns that far from the player's centre along direction.
            var attackRange = player.Stat.AttackRange.Value * currentWeapon.Data.Stat.AttackRange;
            var attackDamage = player.Stat.AttackDamage.Value;

            var position = player.CenterPos + direction * attackRange;
            // Rotation faces direction: (0, 1) gives atan2(1, 0) = 90° about z.
            var rotation = Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg);

            var energy = PoolManager.Get(_swordEnergy.Value, position, rotation);
            var swordEnergy = energy.GetComponent<SwordEnergy>();

            // The energy gets the weapon's arc and the player's max-hit multiplier for the weapon
            // rank's attackable target.
            swordEnergy.Initialize(player, attackDamage, attackRange, currentWeapon.Data.Stat.AttackArc,
                player.PlayerStat.GetMaxHitMultiplier(currentWeapon.RankController.RankData.AttackableTarget));
        }

        public override bool Weaved() => true;
    }
}
