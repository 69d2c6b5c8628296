/*
 * Turns a player holder into a flamethrower for the effect's lifetime. On the Rpc side it adds the
 * SpicyWimp visual state. Every 0.25 s it then spawns a flame visual and a flame bullet from that
 * visual's shot position along the player's aim. Bullet hits on the server add burn stacks,
 * throttled per target through a dictionary shared by all bullets. Removal drops the visual state
 * and lets the base cancel the loop.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace LastingEffects
{
    public class SpicyEffect : LastingEffect
    {
        /// <summary>
        /// Loaded lazily; the blue variant is chosen on each tick from the player's trait.
        /// </summary>
        private readonly LazyAddressable<GameObject> _flame = new("Flame");
        private readonly LazyAddressable<GameObject> _blueFlame = new("BlueFlame");

        private float _lastRangedAttackTime;

        private const float MinBurnInterval = 1.0f;
        private const float Tick = 0.25f;
        
        private float _flameDuration;
        
        /// <summary>
        /// Second parameter; the first slot is passed as 0, so Level stays 0.
        /// </summary>
        private float Distance => Parameters[1];
        
        /// <summary>
        /// Shared by every bullet this effect fires, so a target burned by one bullet is throttled
        /// for the others as well.
        /// </summary>
        private readonly Dictionary<LivingEntity, float> _lastBurnAppliedTimes = new();
        
        public SpicyEffect()
        {
        }

        public SpicyEffect(Entity attacker, float duration, float distance = 2.5F, float flameDuration = 10f)
        {
            _flameDuration = flameDuration;
            SetParameters(Database.Search<Data.StatusEffect>("StatusEffect_Spicy_33"), attacker, duration, new float[]
            {
                0, distance
            });
        }

        public override void OnRpcApply()
        {
            base.OnRpcApply();
            _lastRangedAttackTime = Time.time - 100f;
            FireFlameAsync().Forget();
        }

        private async UniTaskVoid FireFlameAsync()
        {
            // Only players carry the visual object the flames shoot from.
            if (Holder?.Entity is not Player player) return;

            player.PlayerObjectController.VisualController.AddVisualState(VisualState.SpicyWimp, this);
            
            var visualObject = player.PlayerObjectController.VisualController.GetVisualObject(VisualState.SpicyWimp) as SpicyWimpVisualObject;
            
            while (!RemoveCancelToken.IsCancellationRequested)
            {
                var aimDirection = player.Watching.direction;

                // The loop stops if the effect manager or the visual object is missing.
                if (!NetworkSingleton<EffectManager>.IsExist) break;
                
                if(visualObject == null) break;
                var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(player.TraitHolder.IsBlueFlame ? _blueFlame.Value : _flame.Value,
                    visualObject.ShotPosition.position,
                    aimDirection);
                effect.transform.Rotate(0, 0, 90);
                // Visual length follows player scale: distance 2.5 at scale ratio 1.2 gives 3.
                var distance = Distance * player.PlayerScaleController.PlayerScaleRatio;
                // Randomly mirrors the flame on x each tick.
                var xFlip = Random.value > 0.5 ? 1 : -1;
                effect.transform.localScale = new Vector3(distance * xFlip, distance, distance);
                effect.SetTarget(visualObject.ShotPosition);
                
                visualObject.SetBlueflame(player.TraitHolder.IsBlueFlame);
                
                var damageType = player.TraitHolder.IsBlueFlame ? DamageType.BlueFlame : DamageType.NormalFlame;
                // The end point uses the unscaled Distance along the aim, while the scaled value
                // is passed as a separate argument.
                var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(
                    visualObject.ShotPosition.position,
                    (Vector2)visualObject.ShotPosition.position + aimDirection * Distance,
                    BulletType.FlameThrowerBullet, distance, 10,
                    new AttackEventBuilder(player, 1).SetDamageType(DamageType.Trait | damageType).Build());
                
                // Hits are handled only on the server and only for living targets.
                bullet.OnServerBulletHit += (_, e) =>
                {
                    if (!Mirror.NetworkServer.active) return;
                    if (e.target is not LivingEntity living) return;
                    
                    float now = Time.time;
                    // A target gets a new burn stack only if none was recorded or at least
                    // MinBurnInterval (1 s) has passed. Hits at 0, 0.25 and 0.5 s give one stack,
                    // and a hit at 1.0 s gives another.
                    if (!_lastBurnAppliedTimes.TryGetValue(living, out var lastTime) || (now - lastTime) >= MinBurnInterval)
                    {
                        living.LastingEffectHolder.Add(new BurnStackEffect(player, _flameDuration));
                        _lastBurnAppliedTimes[living] = now;
                    }
                };
                
                // Waits 0.25 s in scaled time; cancellation on removal ends the loop.
                await UniTask.WaitForSeconds(Tick, false, cancellationToken: RemoveCancelToken);
            }
        }

        public override void OnRpcRemove()
        {
            // The visual state is removed before the base deletes the particle and cancels the
            // loop.
            if (Holder?.Entity is not Player player) return;
            player.PlayerObjectController.VisualController.RemoveBySource(this);
            base.OnRpcRemove();
        }
    }
}
