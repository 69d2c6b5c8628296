/*
 * Makes the player's lightning strikes jump from the struck enemy to nearby enemies. Every
 * instance subscribes to the global strike event, so each peer draws a pooled line renderer, while
 * only the server deals damage. ChainLightingAsync walks the chain, calling NextTarget from the
 * entity just reached and recording hits so no entity is struck twice. Then it holds and fades the
 * line before returning it to the pool.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Traits
{
    public class ChainLightning : Trait
    {
        private readonly LazyResource<LineRenderer> _blueChainLightningLine = new("Prefab/BlueChainLightningLine");
        private static readonly LazyResource<LineRenderer> ChainLightingLineRenderer = new("Prefab/ChainLightningLine");
        
        private float Damage => Data.Params[0];
        private float Range => Data.Params[1];
        /// <summary>
        /// The cast truncates toward zero; the value caps the number of hops, counting the first
        /// target.
        /// </summary>
        private int ChainCount => (int)Data.Params[2];
        private float DamageMultiplyPerChain => Data.Params[3];
        
        protected override void OnRpcApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.LightningStrikeEvent>(OnLightningStrike);
        }

        private void OnLightningStrike(InGameEvent.LivingEntity.LightningStrikeEvent e)
        {
            // Only strikes by this trait's player that dealt positive damage start a chain.
            if (e.Attacker != Player) return;
            if (e.Damage <= 0) return;
            
            ChainLightingAsync(e.Target).Forget();
        }

        private async UniTask ChainLightingAsync(Entity target)
        {
            var renderer = Owner.IsBlueLightning ? _blueChainLightningLine.Value : ChainLightingLineRenderer.Value;
            var line = PoolManager.Get(renderer, Player.Center.position, Quaternion.identity);
            line.positionCount = 0;
            // Resets alpha to opaque, since a pooled line was last released after fading to zero.
            line.material.DOFade(1f, 0f);

            // 기본 데미지 계산
            float damage = Damage * Player.Stat.AttackDamage.BaseValue;
            int chainCount = ChainCount;
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                { SoundEnum = SoundEnum.ChainLightningZap, Volume = 1f, MinDistance = 1f, MaxDistance = 8f });
            var hitMap = new HashSet<Entity>();
            var current = target;
            this.TriggerActivateTrait();

            int hitIndex = 0;
            while (hitIndex < chainCount)
            {
                if (current.TryGetComponent<LivingEntity>(out var livingTarget))
                {
                    // Damage and its falloff happen on the server only; clients just draw the
                    // path. For example, a starting damage of 10 with a multiplier of 0.7 deals
                    // 10, then 7, then 4.9.
                    if (NetworkServer.active)
                    {
                        livingTarget.TakeDamage(new AttackEvent
                        {
                            attacker = Player,
                            damage = damage,
                            damageType = Owner.IsBlueLightning ? DamageType.God 
                                : DamageType.Area  | DamageType.Lightning | DamageType.Trait,
                        });
                        damage *= DamageMultiplyPerChain;
                    }

                    // From the second hit on, a bend point is added first. The midpoint between
                    // the previous point and the new one is pushed sideways by the half-segment
                    // vector rotated plus or minus 90 degrees and scaled by 0 to 2, which makes
                    // the line zigzag.
                    if (hitIndex !=  0)
                    {
                        line.positionCount++;
                        var prev = line.GetPosition(line.positionCount - 2);
                        var center = Vector2.Lerp(current.Center.position - line.transform.position, prev, 0.5f);
                        var perpendicular = center - (Vector2)prev;
                        center += perpendicular.RotateZ(UnityEngine.Random.Range(0, 2) == 0 ? 90f : -90f) * UnityEngine.Random.Range(0f, 2f);
                        line.SetPosition(line.positionCount - 1, center);
                    }
                    
                    line.positionCount++;
                    // Positions are relative to the line's transform, which was spawned at the
                    // player's center.
                    line.SetPosition(line.positionCount - 1, current.Center.position - line.transform.position);
                }
                
                // An entity without LivingEntity gets no damage and no line point, but it is still
                // recorded and still serves as the origin of the next search.
                hitMap.Add(current);
                current = NextTarget(target, hitMap);
                if (current == null)
                    break;
                // The next search starts from the entity just reached, not from the first target.
                target = current;
                await UniTask.Delay(TimeSpan.FromSeconds(0.05f)); // 연출용 딜레이
                hitIndex++;
            }

            // The finished line stays for 0.3 seconds, fades to zero alpha over 1 second, and only
            // then goes back to the pool.
            await UniTask.Delay(TimeSpan.FromSeconds(0.3f));
            await DOTween.To(() => line.material.color.a, v =>
            {
                var color = line.material.color;
                color.a = v;
                line.material.color = color;
            }, 0, 1f);
            PoolManager.Release(line);
        }
        
        private Entity NextTarget(Entity target, ICollection<Entity> hitMap)
        {
            // Candidates are sorted nearest first to the given origin. The first one that is not
            // the origin, is a living, non-dead enemy the player's team can attack, is not yet
            // hit, and lies within Range becomes the next link. Null ends the chain.
            return MonoSingleton<EntityManager>.Instance.GetEntitiesByType(Player.AttackTargets)
                .OrderBy(x => Vector2.SqrMagnitude(x.Center.position - target.Center.position))
                .FirstOrDefault(e => e != target && Player.Team.IsCanAttack(e.Team) && !hitMap.Contains(e) &&
                                     e is LivingEntity { IsDead: false } le && EntityType.Enemy.HasFlagNonAlloc(le.EntityType) &&
                                     !(Vector3.Distance(target.Center.position, e.Center.position) > Range));
        }
        
        protected override void OnRpcRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.LightningStrikeEvent>(OnLightningStrike);
        }
    }
}
