/*
 * Turns a roll with a melee weapon into one or more spinning area attacks. Applying the trait adds
 * a small roll-chance bonus on the server and subscribes to the roll RPC. Each roll runs
 * RollingCount spins one after another, and each spin lasts RollDuration. During a spin the server
 * checks a circle around the player every frame and damages each attackable entity once per spin.
 * Clients only show a spin effect, sized by attack range and mirrored to the roll direction.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Data.Weapons;
using DG.Tweening;
using CyvaVan.ObjectPool;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Traits
{
    public partial class RollingWeapon : Trait
    {
        private float DamageMultiplier => Data.Params[0];
        /// <summary>
        /// Spins per roll; the loop runs while the index is below this value, so 2 gives two spins
        /// and 2.5 gives three.
        /// </summary>
        private float RollingCount => Data.Params[1];

        /// <summary>
        /// Shared buffer for overlap results; each query refills it, and only its first
        /// resultsCount entries are read.
        /// </summary>
        private readonly List<Collider2D> _results = new();

        protected static LazyAddressable<GameObject> _particleSystem = new("RollingWeaponEffect");
        protected static LazyAddressable<GameObject> _particleSystem2 = new("RollingWeaponEffect2");
        protected static LazyAddressable<GameObject> _particleSystem3 = new("RollingWeaponEffect3");
        
        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;

            if (NetworkServer.active)
            {
                // Adds 0.003 to roll chance, and OnRpcRemove takes it away again by source.
                Player.PlayerStat.RollChance.AddStatModifier(new StatModifierAdditive(this, 0.003f, StatOrderType.Base));
            }
        }

        private void OnRoll(Vector3 direction)
        {
            // Rolls do nothing without a current weapon that has the Melee flag.
            if (!Player || !Player.WeaponHandler || !Player.WeaponHandler.CurrentWeapon ||
                !Player.WeaponHandler.CurrentWeapon.Data.Type.HasAnyFlag(WeaponType.Melee)) return;

            this.TriggerActivateTrait();

            var rollDuration = Player.PlayerStat.RollDuration.Value;
            SpinAttackAsync(rollDuration, direction).Forget();
        }

        protected virtual Effect GetEffect()
        {
            // With Trait_Charge, the blue-flame or second variant of the effect is used; otherwise
            // the base effect is used.
            if (Player.TraitHolder.IsHaveTrait("Trait_Charge", true))
            {
                return EffectManager.Instance.CreateEffect(Owner.IsBlueFlame ? _particleSystem3.Value : _particleSystem2.Value, Player.Center.position, Quaternion.identity, 
                    followTarget: Player.Center.gameObject);
            }

            return EffectManager.Instance.CreateEffect(_particleSystem.Value, Player.Center.position, Quaternion.identity, 
                followTarget: Player.Center.gameObject);
        }

        private async UniTask SpinAttackAsync(float rollDuration, Vector3 direction)
        {
            // The spins run one after another, because each one awaits its full duration before
            // the next starts.
            for (int i = 0; i < RollingCount; i++)
            {
                // Radius is the weapon's base range times the player's range stat; range 2 and
                // stat 1.5 give a circle of 3 units.
                var attackRange = Player.WeaponHandler.CurrentWeapon.Data.Stat.AttackRange *
                                  Player.Stat.AttackRange.Value;
                // A new set for each spin, so an entity can be hit once in every spin but only
                // once per spin.
                HashSet<LivingEntity> hitMap = new();

                var effect = this.GetEffect();
                // Negative x mirrors the effect for leftward rolls, and the whole scale grows with
                // the attack range.
                effect.transform.localScale = new Vector3(direction.x > 0 ? 1 : -1, 1, 1) * attackRange;
                await foreach (var _ in UniTaskAsyncEnumerable.EveryUpdate(PlayerLoopTiming.Update))
                {
                    // _~_~_ 데미지 _~_~_
                    var elapsedTime = 0f;

                    // Runs one pass per frame until the summed deltaTime reaches rollDuration.
                    while (elapsedTime < rollDuration)
                    {
                        // Hits are found and damage is dealt only on the server; clients just
                        // advance the timer.
                        if (NetworkServer.active)
                        {
                            var resultsCount = Physics2D.OverlapCircle(Player.Center.position,
                                attackRange, new ContactFilter2D
                                {
                                    layerMask = ~3072,
                                    useLayerMask = true
                                }, _results);

                            for (var resultIndex = 0; resultIndex < resultsCount; resultIndex++)
                            {
                                var entity =  MonoSingleton<EntityManager>.Instance.GetEntityByCollider(_results[resultIndex]) as LivingEntity;
                                if (entity == null) continue;
                                if (!Player.CanAttack(entity)) continue;
                                // Add returns false for an entity already hit during this spin, so
                                // it is skipped.
                                if (!hitMap.Add(entity)) continue;
                                if(entity == Player) continue;
                                // Damage is rank damage × DamageMultiplier plus the player's
                                // attack damage; 10 × 1.5 + 4 gives 19.
                                entity.TakeDamage(new AttackEventBuilder(Player,Player.WeaponHandler.CurrentWeapon.RankController.RankData.AttackDamage.Value * DamageMultiplier + Player.Stat.AttackDamage.Value)
                                    .SetDamageType(DamageType.Melee | DamageType.Trait)
                                    .SetIsCritical(Player.IsCritical)
                                    .SetPosition(entity.Collider2D.bounds.ClosestPoint(Player.Center.position))
                                    .SetKnockBackTime(0f).Build());
                                
                                // Raises the arc-attack hit callback with this one target, so
                                // listeners on normal melee hits react to spin hits too.
                                Player.Attack.ArcAttack.OnAttackHit?.Invoke(new()
                                {
                                    Targets = new LivingEntity[]{entity}
                                });
                            }
                        }

                        elapsedTime += Time.deltaTime;
                        
                        await UniTask.Yield();
                    }

                    // Ends the per-frame enumeration after the timed loop, so each spin goes
                    // through it once.
                    break;
                }
            }
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRoll;

            // The roll-chance modifier is added only on the server, so it is removed only there.
            if (NetworkServer.active)
            {
                Player.PlayerStat.RollChance.RemoveStatModifierFromSource(this);
            }
        }
    }
}
