/*
 * Turns the player into a timed Lucifer form each time they eat an item. OnRpcApply prepares a
 * 1.2x move-speed modifier and hooks the eat and death events. OnEat enters the form once,
 * applying speed, skin tint, visual state and a particle effect; on the server it also replaces
 * the damaging LuciferRange and asks the local client for a camera vignette. Each eat restarts
 * DisappearTask, whose timer ends the form through CancelLucifer. Death, removal and disabling
 * also call CancelLucifer, and its _isLucifer guard turns any repeated call into a no-op.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using DG.Tweening;
using Helpers;
using CyvaVan.Util;
using ZLinq;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class Lucifer : Trait
    {
        private readonly LazyResource<GameObject> _luciferRange = new("Network/LuciferRange");
        private readonly LazyAddressable<GameObject> _particleSystem = new("LuciferEffect");
        private readonly LazyAddressable<GameObject> _luciferCameraVignette = new("LuciferVignette");
        private Color32 _color = new Color32(254, 0, 209, 255);
        
        private float Damage => Data.Params[0];
        private float Range => Data.Params[1];
        private float Delay => Data.Params[2];
        /// <summary>
        /// Passed to LuciferRange together with Delay, which is the tick interval; Delay also sets
        /// how long the face tint fades on each tick.
        /// </summary>
        private float MaxTargets => Data.Params[3];
        private float Duration => Data.Params[4];
        /// <summary>
        /// Final part of Duration during which the vignette warns that the form is ending; Duration
        /// 10 and WarnSeconds 3 give 7 s of plain form, then 3 s of warning.
        /// </summary>
        private float WarnSeconds => Data.Params[5];
        
        // DisappearTask와 데이터 동기화를 위한 변수
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// True while the form is active; it keeps OnEat from stacking the stat, tint and visuals,
        /// and lets CancelLucifer do its cleanup only once.
        /// </summary>
        private bool _isLucifer;
        
        private Effect _effect;
        private LuciferRange _luciferRangeInstance;
        private EntityStatHelper _moveSpeedStatHelper;
        
        private PlayerSkinColorController.TweenReference _skinColorTweenRef;
        private LuciferVignette _luciferVignette;
        private VisualLuciferFace _luciferFace;
        
        protected override void OnRpcApply()
        {
            // Created here but only applied in OnEat, so the 1.2x speed lasts only while the form
            // is active.
            _moveSpeedStatHelper = EntityStatHelper.Create(Player, StatType.MoveSpeed,
                new StatModifierMultiplicative(this, 1.2f, StatOrderType.VeryLate));
            Player.ItemHolder.OnEatEvent += OnEat;
            Player.OnClientDeadEvent += OnDead;
            _luciferFace = Player.PlayerObjectController.VisualController.GetVisualObject(VisualState.Lucifer) as VisualLuciferFace;
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            // Stops the running timer so the new one below restarts the full Duration, which
            // extends the form on every eat.
            SafelyCancelPreviousTask();
            if (!_isLucifer)
            {
                this.TriggerActivateTraitServer(true);
                _isLucifer = true;
                _moveSpeedStatHelper.Apply();
                if (_skinColorTweenRef != null)
                {
                    _skinColorTweenRef.Kill();
                    _skinColorTweenRef = null;
                }
                _skinColorTweenRef = Player.PlayerObjectController.PlayerSkinColorController.CreateSkinColorTween(
                    Color.black, _color, 0.6f, Ease.InQuad, 3);
                Player.PlayerObjectController.VisualController.AddVisualState(VisualState.Lucifer, this);
                CleanupEffect();
                _effect = EffectManager.Instance.CreateEffect(_particleSystem.Value, Player.CenterPos, Quaternion.identity, followTarget: Player.Center.gameObject);
            }
            // The range is a pooled network object, so only the server respawns it; releasing it
            // first keeps one range per player across repeated eats.
            if (NetworkServer.active)
            {
                ReleaseLuciferRange();
                SpawnLuciferRange();
                RpcCreateViggnette();
            }
            // Linked to destroyCancellationToken so that destroying this component also stops the
            // timer.
            _cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            DisappearTask(_cancellationTokenSource.Token).Forget();
        }

        private void SafelyCancelPreviousTask()
        {
            if (_cancellationTokenSource != null)
            {
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
                // Disposed and nulled here so a later call finds nothing to cancel.
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private void SpawnLuciferRange()
        {
            var range = NetworkPoolManager.Get(_luciferRange.Value, Player.PlayerFootTransform.position, Quaternion.identity);
            _luciferRangeInstance = range.GetComponent<LuciferRange>();
            _luciferRangeInstance.OnDamageTick += OnLuciferDamageTick;
            // Damage scales with base attack damage and radius with player scale: Range 4 at ratio
            // 1 gives 4 × 1.2 = 4.8.
            _luciferRangeInstance.RpcInitialize(Damage * Player.Stat.AttackDamage.BaseValue,
                Range * (1f+ Player.PlayerScaleController.PlayerScaleRatio / 5f), Player, MaxTargets, Delay);
        }

        private void ReleaseLuciferRange()
        {
            if (_luciferRangeInstance != null)
            {
                // Unsubscribed before the instance goes back to the pool, so a reused instance
                // does not call back into this trait.
                _luciferRangeInstance.OnDamageTick -= OnLuciferDamageTick;
                if(NetworkServer.active)
                    NetworkPoolManager.Release(_luciferRangeInstance.gameObject);
                _luciferRangeInstance = null;
            }
        }

        private void OnLuciferDamageTick()
        {
            // Each damage tick flashes the face from red to white over one tick interval.
            _luciferFace.RpcSetTweenAlpha(Color.red, Color.white, Delay);
        }

        [ClientRpc]
        private void RpcCreateViggnette()
        {
            // Only the owning client creates the vignette, once, parented to the main camera, and
            // reuses it on later eats.
            if (!Player || !Player.isLocalPlayer) return;
            if (_luciferVignette == null)
            {
                _luciferVignette = PoolManager.Get(_luciferCameraVignette.Value, Camera.main.transform).GetComponent<LuciferVignette>();
                MonoSingleton<VignetteController>.Instance.RegisterVignetteObject(_luciferVignette);
            }
        }

        private void Viggnette()
        {
            if(!Player.isLocalPlayer) return;
            if (_luciferVignette != null)
            {
                _luciferVignette.DoLuciferCameraEffect(WarnSeconds);
            }
        }

        // 지속시간을 체크하는 함수
        private async UniTask DisappearTask(CancellationToken cancellationToken)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(Duration - WarnSeconds), cancellationToken: cancellationToken);
            // Starts the warning camera effect for the final WarnSeconds; it shows only for the
            // local player.
            Viggnette();
            await UniTask.Delay(TimeSpan.FromSeconds(WarnSeconds), cancellationToken: cancellationToken);
            if (cancellationToken.IsCancellationRequested) return;

            CancelLucifer();
        }

        private void CleanupEffect()
        {
            if (_effect != null)
            {
                _effect.Dispose();
                _effect = null;
            }
        }

        private void CancelLucifer()
        {
            // Lets the timer, death, removal and OnDisable all call this without repeating the
            // cleanup.
            if (!_isLucifer) return;

            _isLucifer = false;
            // Also cancels the timer when the form ends early, for example on death.
            SafelyCancelPreviousTask();
            ReleaseLuciferRange();
            _moveSpeedStatHelper.Remove();
            Player.PlayerObjectController.VisualController.RemoveBySource(this);
            this.TriggerDeactivateTraitServer();
            if (_skinColorTweenRef != null)
            {
                _skinColorTweenRef.Kill();
                _skinColorTweenRef = null;
            }
            CleanupEffect();
        }

        protected override void OnRpcRemove()
        {
            CancelLucifer();
            // The form ends before the events are unhooked, so removing the trait while the form
            // is active still restores speed and visuals.
            Player.ItemHolder.OnEatEvent -= OnEat;
            Player.OnClientDeadEvent -= OnDead;
        }

        private void OnDead(AttackEvent attackEvent)
        {
            CancelLucifer();
        }

        
        private void OnDisable()
        {
            CancelLucifer();            
        }
    }
}
