/*
 * Sets enemies on fire as the player rolls through them. Every peer shows the roll effect, while
 * the server runs RollAsync for the roll's duration. It polls an overlap circle each frame and
 * adds one burn stack effect per entity per roll. _targets records which entities were already
 * handled and is cleared when the roll ends.
 */
using UnityEngine;
using CyvaVan;
using Mirror;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using Data.Weapons;
using CyvaVan.Util;

namespace Traits
{
    // 플레이어 캐릭터가 구르기하면 경로 상의 모든 몬스터가 매개변수 1초동안 화염에 중첩되는 방식으로 노출
    public class Charge : Trait
    {
        /// <summary>
        /// Shared overlap buffer; at most 50 colliders are seen per frame.
        /// </summary>
        private readonly Collider2D[] _results = new Collider2D[50];
        private readonly HashSet<LivingEntity> _targets = new();
        
        /// <summary>
        /// 화염 효과 지속시간
        /// </summary>
        private float BurnDuration => Data.Params[1];
        
        private static readonly LazyResource<Effect> ChargeParticle = new("Prefab/TraitEffect/Charge/FX_Charge");
        private static readonly LazyResource<Effect> BlueChargeParticle = new("Prefab/TraitEffect/Charge/FX_BlueCharge");
        
        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRpcRoll;
        }
        
        private void OnRpcRoll(Vector3 direction)
        {
            var duration = Player.PlayerStat.RollDuration.Value;
            // Points the effect opposite the roll direction; rolling right, (1,0), gives
            // atan2(0,-1) = 180 degrees.
            var rotation = Quaternion.Euler(0, 0, Mathf.Atan2(-direction.y, -direction.x) * Mathf.Rad2Deg);
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(Owner.IsBlueFlame ? BlueChargeParticle.Value.gameObject : ChargeParticle.Value.gameObject, Player.transform.position, rotation, default, -1f, Player.Center.gameObject);
            effect.transform.localScale = new Vector3(Player.PlayerScaleController.PlayerScaleRatio * .29f, Player.PlayerScaleController.PlayerScaleRatio * .29f, 1f);
            // Matching the roll duration makes the effect end with the roll.
            effect.SetDuration(duration);
            
            if (NetworkServer.active)
            {
                this.TriggerActivateTraitServer();
                RollAsync(duration).Forget();
            }
        }
        
        private async UniTask RollAsync(float duration)
        {
            float elapsed = 0f;
            var token = TraitCancellationToken;
            while (true)
            {
                // The trait's cancellation token stops the polling by cancelling this yield.
                await UniTask.Yield(token);
                // Elapsed time does not advance while Player is null, so the loop waits until the
                // player is back or the token is cancelled.
                if (Player == null) continue;
                elapsed += Time.deltaTime;
                if (elapsed >= duration) break;
                
                var filter = new ContactFilter2D
                {
                    layerMask = ~((1 << 10) | (1 << 11)),
                    useLayerMask = true,
                };
                int count = Physics2D.OverlapCircle(Player.Center.position, 0.5f * Player.PlayerScaleController.PlayerScaleRatio, filter, _results);
                // With Trait_RollingWeapon and a melee weapon, the radius becomes the weapon's
                // attack range instead of half the scaled player size.
                if (Player.TraitHolder.IsHaveTrait("Trait_RollingWeapon", true) && Player.WeaponHandler.CurrentWeapon.Data.Type == WeaponType.Melee)
                    count = Physics2D.OverlapCircle(Player.Center.position, Player.WeaponHandler.CurrentWeapon.Data.Stat.AttackRange, filter, _results);
        
                for (int i = 0; i < count; ++i)
                {
                    var target = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(_results[i]);
                    if (target is not LivingEntity livingEntity) continue;
                    if (livingEntity == null || livingEntity == Player) continue;
                    // Each entity is handled once per roll, even if it stays in the circle for
                    // many frames.
                    if (_targets.Contains(livingEntity)) continue;
                    // The entity the player is carrying is never burned.
                    if (Player.ItemHolder.IsHoldingItem && 
                        livingEntity.gameObject == Player.ItemHolder.HoldingItem.gameObject) continue;
        
                    if (Player.CanAttack(livingEntity))
                    {
                        livingEntity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(Player, BurnDuration));
                    }
                    // Recorded even when it cannot be attacked, so it is not checked again on
                    // later frames.
                    _targets.Add(livingEntity);
                }
            }
            
            // Cleared so the next roll can burn the same entities again.
            _targets.Clear();
        }
        
        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRpcRoll;
        }
    }
}
