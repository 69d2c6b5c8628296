/*
 * Gives the player a passive storm that, every Delay seconds, strikes one random nearby enemy with
 * lightning. OnRpcApply starts a cancellable loop, builds the storm visuals and registers a
 * per-frame callback. After each strike, the loop calls UpdatePassiveEffect, which rebuilds the
 * VFX and the skin-color tween when the VFX is gone or when the owner's blue-lightning flag has
 * changed. OnUpdate keeps the VFX scale in step with the player's scale ratio, and OnRpcRemove
 * kills the tween and disposes the VFX.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Data.Weapons;
using DG.Tweening;
using Helpers;
using CyvaVan.Util;
using ZLinq;
using UnityEngine;

namespace Traits
{
    public class LightningStorm : Trait
    {
        private readonly LazyAddressable<GameObject> _lightningHitEffect = new("LightningHitEffect");
        private readonly LazyResource<GameObject> _blueLightningEffect = "Prefab/TraitEffect/Mjolnir/GroundedBlueLightningEffect";
        private readonly LazyResource<GameObject> _lightningStormVFX = new("Prefab/LightningStormVFX");
        private readonly LazyResource<GameObject> _blueLightningStormVFX = new("Prefab/BlueLightningStormVFX");
        
        private Color _lightningColor1 = new Color(1.0f, 0.93f, 0.81f);
        private Color _lightningColor2 = new Color(0.94f, 0.94f, 0.74f);
        private Color _blueLightningColor1 = new Color(0.91f, 1.0f, 0.97f);
        private Color _blueLightningColor2 = new Color(0.56f, 0.64f, 0.67f);

        /// <summary>
        /// Current storm VFX; null means the next UpdatePassiveEffect call must create a new one.
        /// </summary>
        private Effect _lightningStormVFXInstance;
        /// <summary>
        /// Blue-lightning flag the current VFX and tint were built with, compared against
        /// Owner.IsBlueLightning to detect a color switch.
        /// </summary>
        private bool _isBlueLightning;
        private PlayerSkinColorController.TweenReference _skinColorTweenRef;
        
        /// <summary>
        /// Seconds between strikes; LoopAsync converts it to milliseconds, so 1.5 waits 1500 ms.
        /// </summary>
        private float Delay => Data.Params[0];
        private float Range => Data.Params[1];

        protected override void OnRpcApply()
        {
            // Fire-and-forget; cancelling TraitCancellationToken also cancels the pending delay
            // inside the loop.
            LoopAsync(TraitCancellationToken).Forget();
            UpdatePassiveEffect();
            this.TriggerActivateTrait(true);
            // 플레이어가 줄어듬에 따라 효과도 줄어들게 조정
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, TraitCancellationToken);
        }

        private void OnUpdate()
        {
            // The VFX is null between disposal and re-creation, and after removal.
            if(_lightningStormVFXInstance == null) return;
            _lightningStormVFXInstance.transform.localScale = Vector3.one * Player.PlayerScaleController.PlayerScaleRatio;
        }

        private async UniTask LoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await UniTask.Delay((int)(Delay * 1000f), cancellationToken: cancellationToken);

                // Strikes are skipped while the player is null or in the Production state, but the
                // delay keeps running, so timing resumes unchanged.
                if (Player != null && !Player.State.HasState(PlayerState.Production))
                {
                    // Search radius grows with the player's scale, so Range 5 at ratio 1.4
                    // searches 7 units around the center. Candidates must be living,
                    // non-player-team entities, must not have the Entity_Dice_197 id, and, if they
                    // carry an Item, must not be a potion or an explosive.
                    var lightningTarget = Player.AttackTargets.FindClosestLivingEntityAndPosition(Range * Player.PlayerScaleController.PlayerScaleRatio,Player.CenterPos)
                                                                   .Where(x => x.Key is LivingEntity { IsDead: false, Team: not TeamType.Player })
                                                                   .Where(x => x.Key.Data.Id != "Entity_Dice_197")
                                                                   .Where(x => ((Component)x.Key).GetComponent<Item>() == null || (!((Component)x.Key).GetComponent<Item>().Type.HasAnyFlag(ItemType.Potion) && !((Component)x.Key).GetComponent<Item>().Type.HasAnyFlag(ItemType.Explosive))).ToList();
                    if (lightningTarget.Any()) // 효과를 받을 대상이 존재하는 경우에만
                    {
                        // The target is a random candidate, not the closest one; its paired
                        // position is passed on as the strike point.
                        var pair = lightningTarget.RandomPick();
                        if(pair.Key is LivingEntity le)
                            LightningHelper.SummonLightning(Player, le, pair.Value, 0, 1f, 0f);
                    }
                    // Runs after every tick, so a disposed VFX or a changed lightning color is
                    // rebuilt within one Delay.
                    UpdatePassiveEffect();
                }
            }
        }

        private void UpdatePassiveEffect()
        {
            if (_lightningStormVFXInstance != null)
            {
                if (_lightningStormVFXInstance.IsDisposed || Owner.IsBlueLightning != _isBlueLightning)
                {
                    _lightningStormVFXInstance.Dispose();
                    _lightningStormVFXInstance = null;
                }
            }

            // While the VFX is still live and its color matches, the running tint tween is kept as
            // well.
            if (_lightningStormVFXInstance != null) return;
            
            // The old tween is killed first so two tints never run at once.
            if (_skinColorTweenRef != null)
            {
                _skinColorTweenRef.Kill();
                _skinColorTweenRef = null;
            }
            
            _isBlueLightning = Owner.IsBlueLightning;
            _skinColorTweenRef = Player.PlayerObjectController.PlayerSkinColorController.CreateSkinColorTween(
                _isBlueLightning ? _blueLightningColor1 : _lightningColor1, 
                _isBlueLightning ?_blueLightningColor2 : _lightningColor2, 0.3f, Ease.InQuad, 1);
            _lightningStormVFXInstance = EffectManager.Instance.CreateEffect(Owner.IsBlueLightning ? _blueLightningStormVFX.Value : _lightningStormVFX.Value, Player.CenterPos);
            _lightningStormVFXInstance.SetTarget(Player.Center);
        }


        protected override void OnRpcRemove()
        {
            if (_skinColorTweenRef != null)
            {
                _skinColorTweenRef.Kill();
                _skinColorTweenRef = null;
            }
            
            _lightningStormVFXInstance?.Dispose();
            _lightningStormVFXInstance = null;
            this.TriggerDeactivateTrait();
        }
    }
}
