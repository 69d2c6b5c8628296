/*
 * Strikes the nearest enemies with lightning after each roll. Because it hooks the roll RPC, every
 * peer waits for the roll to end, gathers living enemies around the player's feet, keeps the
 * MaxCount closest and summons lightning at each target's hit point. Only the local player is
 * shown the range indicator.
 */
using System;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using ZLinq;
using UnityEngine;

namespace Traits
{
    public class ThunderSpin : Trait
    {
        private float Range => Data.Params[0];
        /// <summary>
        /// Truncated toward zero, so a parameter of 3.9 allows three targets.
        /// </summary>
        private int MaxCount => (int) Data.Params[1];
        private readonly LazyResource<GameObject> _blueLightningSkillRange =
            new ("SkillRange/BlueLightningSkillRange");

        private readonly LazyResource<GameObject> _lightningSkillRange =
            new ("SkillRange/LightningSkillRange");
        
        protected override void OnRpcApply()
        {
            Player.PlayerRoll.OnRpcRoll += OnRoll;
        }

        
        private void OnRoll(Vector3 direction)
        {
            OnRollAsync(direction).Forget();
        }

        private async UniTask OnRollAsync(Vector3 direction)
        {
            // Stops here if TraitCancellationToken is cancelled before the roll ends.
            await UniTask.WaitUntil(Player, 
                player => !player.PlayerRoll.IsRolling,
                cancellationToken: TraitCancellationToken);

            this.TriggerActivateTrait();
            
            // The radius grows by a fifth of the scale ratio, e.g. Range 3 with ratio 1 gives 3 *
            // 1.2 = 3.6.
            var targetInfos = EntityManager.GetAttackTargetsAndPointInRange(Player.AttackTargets, Range * (1 + Player.PlayerScaleController.PlayerScaleRatio / 5), Player.PlayerFootTransform.position);
            // Keeps living enemies other than the player, then orders them by squared distance
            // from the feet so that Take keeps the closest MaxCount.
            var targets = targetInfos
                .Where(target =>
                {
                    if (target.Key is not LivingEntity livingEntity)
                        return false;

                    if (Player == livingEntity)
                        return false;
                    
                    if (!EntityType.Enemy.HasFlagNonAlloc(livingEntity.EntityType))
                        return false;

                    return !livingEntity.IsDead;
                })
                .Select(tp => tp.Key)
                .OrderBy(target => Vector2.SqrMagnitude((Vector2)Player.PlayerFootTransform.position - target.CenterPos))
                .Take(MaxCount)
                .ToList();
            
            if (Player.isLocalPlayer && Player.isLocalPlayer)
            {
                // The indicator uses the same scaled radius and follows the foot transform, and
                // the blue prefab is used when the trait holder reports blue lightning.
                PoolManager.Get<GameObject>(Player.TraitHolder.IsBlueLightning ? _blueLightningSkillRange.Value : _lightningSkillRange.Value,
                    Player.PlayerFootTransform.position, Quaternion.identity)
                    .GetComponent<SkillRange>().Initalize(Range * (1 + Player.PlayerScaleController.PlayerScaleRatio / 5), Player.PlayerFootTransform);
            }
            
            foreach (var target in targets)
            {
                // Finds the point stored for this target by the range query, and the lightning
                // uses that point as its position.
                var point = targetInfos.FirstOrDefault(tp => tp.Key == target).Value;
                
                // Unity's null check skips targets destroyed before their turn.
                if (target is LivingEntity livingEntity && livingEntity != null)
                {
                    Helpers.LightningHelper.SummonLightning(Player, livingEntity, point);
                }
            }
        }

        protected override void OnRpcRemove()
        {
            Player.PlayerRoll.OnRpcRoll -= OnRoll;
        }

        private static readonly LazyResource<LineRenderer> ChainLightingLineRenderer = new(
            "Prefab/ChainLightningLine"
        );
        
        private static readonly LazyResource<LineRenderer> BlueChainLightningLine = new(
            "Prefab/BlueChainLightningLine"
        );

        public override bool Weaved()
        {
            return true;
        }
    }
}
