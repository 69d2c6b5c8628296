/*
 * Puts the player into a timed flame state when they take damage or an item is kicked. Entering
 * the state applies speed modifiers, zeroes incoming burn damage, attaches a pooled aura and tints
 * the skin. It also hooks attack, kick and smash so that each lays a line of flame floor tiles. A
 * tick loop burns attack targets in range every 0.4 s until the duration ends or its token is
 * cancelled, then leaves the state. The _isAwakening flag makes repeated enters and leaves do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DG.Tweening;
using CyvaVan.Util;
using ZLinq;
using ZLinq.Linq;
using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Traits
{
    public class FlameAwakening : Trait
    {
        #region Client Variables

        private EntityStatHelper _moveSpeedStatHelper;
        private EntityStatHelper _attackSpeedStatHelper;
        /// <summary>
        /// Linked to destroyCancellationToken, so the tick loop and the scale update stop when the
        /// component is destroyed or the token source is cancelled.
        /// </summary>
        private CancellationTokenSource _awakeningCancellationTokenSource;
        private GameObject _flameAwakeningEffectInstance;
        private PlayerSkinColorController.TweenReference _skinColorTweenRef;
        private readonly LazyResource<GameObject> _flameAwakeningEffect = new("Prefab/FlameAwakeningEffect");
        private readonly LazyResource<GameObject> _blueFlameAwakeningEffect = new("Prefab/BlueFlameAwakeningEffect");
        /// <summary>
        /// Skin tween colors for the normal flame. The blue pair below is used when the blue flame
        /// flag is set.
        /// </summary>
        private Color _color1 = new Color(0.5234375f, 0.0703125f, 0f);
        private Color _color2 = new Color(1f, 0.376f, 0f);
        private Color _blueColor1 = new Color(0, 0.573f, 1);
        private Color _blueColor2 = new Color(0, 0.012f, 1);

        private readonly LazyResource<GameObject> _flameFloorEffect = new("Network/FlameFloor");
        private readonly LazyResource<GameObject> _blueFlameFloorEffect = new("Network/BlueFlameFloor");

        private FloorEffectHelper _floorEffectHelper;
        /// <summary>
        /// True from EnableAwakening until DisableAwakening. Both methods return early otherwise,
        /// so handlers and modifiers are never added or removed twice.
        /// </summary>
        private bool _isAwakening;

        #endregion
        
        #region Properties

        /// <summary>
        /// Seconds the state lasts, counted in 0.4 s steps by AwakeningTick.
        /// </summary>
        private float AwakeningDuration => Data.Params[0];
        private float SpeedMultiplier => Data.Params[1];
        private float FlameRange => Data.Params[2];
        private float FlameDuration => Data.Params[3];
        private float AttackSpeedMultiplier => Data.Params[4];
        /// <summary>
        /// Used as a float loop bound, so a fractional count spawns one extra tile.
        /// </summary>
        private float FlameCount => Data.Params[5];
        private float FlameHoldingTime => Data.Params[6];
        #endregion

        #region Initialization

        protected override void OnRpcApply()
        {
            // Both helpers are built once. Apply and Remove toggle them when entering and leaving
            // the state, and Dispose runs on removal.
            _moveSpeedStatHelper = EntityStatHelper.Create(Player, StatType.MoveSpeed, new StatModifierMultiplicative(this, SpeedMultiplier, StatOrderType.PercentAdd));
            _attackSpeedStatHelper = EntityStatHelper.Create(Player, StatType.AttackSpeed, new StatModifierMultiplicative(this, AttackSpeedMultiplier, StatOrderType.PercentAdd));

            Player.OnClientDamageTaken += OnClientDamageTaken;
            Player.Item.OnKicked += OnKicked;
            
            var flamePrefab = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
            // Tiles tick every 0.5, are passed int.MaxValue and the player, and stop with the
            // trait token.
            _floorEffectHelper = FloorEffectHelper.Create(OnFlameTick, Player.AttackTargets, flamePrefab.GetComponent<GroupFart>(), 0.5f, int.MaxValue, TraitCancellationToken, Player);
        }

        private void OnKickPreProcess(Vector3 obj)
        {
            // Kick and smash lay flames along the horizontal facing axis. Ordinary attacks use the
            // watching direction.
            Vector3 dir = Vector3.left * Player.Watching.IsWatchingLeft.ToResult();
            SpawnFlamesAsync(dir).Forget();
        }
        
        private void OnClientSmashPreProcess()
        {
            Vector3 dir = Vector3.left * Player.Watching.IsWatchingLeft.ToResult();
            SpawnFlamesAsync(dir).Forget();
        }
        
        private void OnClientAttackPreProcess()
        {
            var dir = Player.Watching.direction.normalized;
            SpawnFlamesAsync(dir).Forget();
        }

        private async UniTask SpawnFlamesAsync(Vector2 direction)
        {
            var flamePrefab = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
            _floorEffectHelper.Effect = flamePrefab.GetComponent<GroupFart>();
            // Each tile sits one direction step past the previous one. A center of (0,0), a
            // direction of (-1,0) and a FlameCount of 3 give tiles at (-1,0), (-2,0) and (-3,0),
            // spawned 50 ms apart.
            Vector2 previousPos = Player.CenterPos;
            for (int i = 0; i < FlameCount; i++)
            {
                Vector2 nextPos = previousPos + direction;
                previousPos = nextPos;
                _floorEffectHelper.Spawn(nextPos, 0.6f, FlameHoldingTime);
                // Uses the trait token, not the awakening token. Tiles already queued keep
                // spawning after the state ends, and stop only when the trait is removed.
                await UniTask.Delay(50, false, PlayerLoopTiming.Update, TraitCancellationToken);
            }
        }
        
        private void OnFlameTick(IEnumerable<Entity> entities)
        {
            // Only the server adds burns from floor tiles.
            if (!Mirror.NetworkServer.active) return;

            foreach (var entity in entities)
            {
                if (entity is not LivingEntity livingEntity) continue;
                livingEntity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(Player, FlameDuration));
            }
        }

        #endregion

        #region Event Handlers

        private void OnUpdate()
        {
            if (_flameAwakeningEffectInstance == null) return;
            // Keeps the aura in proportion to the player's scale, every frame while the state
            // lasts.
            _flameAwakeningEffectInstance.transform.localScale = Vector3.one * Player.PlayerScaleController.PlayerScaleRatio;
        }


        private void OnClientDamageTaken(AttackEvent attackEvent)
        {
            EnableAwakening();
        }

        #endregion

        #region Effect Management

        private void EnableAwakening()
        {
            if (_isAwakening) return;
            _isAwakening = true;

            // Cancelling the old source stops any update helper or tick loop tied to it before new
            // ones start.
            _awakeningCancellationTokenSource?.Cancel();
            _awakeningCancellationTokenSource?.Dispose();
            _awakeningCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            Player.TakeDamagePreProcessor.AddPreProcessor(AwakeningTakeDamageProcessor);
            _moveSpeedStatHelper.Apply();
            _attackSpeedStatHelper.Apply();

            if (_flameAwakeningEffectInstance)
                PoolManager.Release(_flameAwakeningEffectInstance);

            _flameAwakeningEffectInstance = PoolManager.Get(Player.TraitHolder.IsBlueFlame ? _blueFlameAwakeningEffect : _flameAwakeningEffect.Value, Player.PlayerFootTransform);
            
            // The scale update and the tick loop both use this source's token, so one Cancel ends
            // both.
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, _awakeningCancellationTokenSource.Token);
            AwakeningTick(_awakeningCancellationTokenSource.Token).Forget();
            this.TriggerActivateTrait(true);

            
            // Kills any earlier tween so that two tweens do not drive the skin color at once.
            if(_skinColorTweenRef != null)
            {
                _skinColorTweenRef.Kill();
                _skinColorTweenRef = null;
            }
            
            Player.Attack.OnAttack += OnClientAttackPreProcess;
            Player.Kick.OnKickEvent += OnKickPreProcess;
            Player.Attack.OnSmashEvent += OnClientSmashPreProcess;
            _skinColorTweenRef = Player.PlayerObjectController.PlayerSkinColorController.CreateSkinColorTween(
                Player.TraitHolder.IsBlueFlame ? _blueColor1 : _color1,
                Player.TraitHolder.IsBlueFlame ? _blueColor2 : _color2,
                1f, Ease.InQuad, 2);
        }


        private void DisableAwakening()
        {
            // Leaving the state undoes every step of EnableAwakening: the preprocessor, the
            // modifiers, the tween, the hooks and the aura.
            if (!_isAwakening) return;
            _isAwakening = false;

            Player.TakeDamagePreProcessor.RemovePreProcessor(AwakeningTakeDamageProcessor);
            _moveSpeedStatHelper.Remove();
            _attackSpeedStatHelper.Remove();

            if (_skinColorTweenRef != null)
            {
                _skinColorTweenRef.Kill();
                _skinColorTweenRef = null;
            }
            
            Player.Attack.OnAttack -= OnClientAttackPreProcess;
            Player.Kick.OnKickEvent -= OnKickPreProcess;
            Player.Attack.OnSmashEvent -= OnClientSmashPreProcess;
            this.TriggerDeactivateTrait();
            PoolManager.Release(_flameAwakeningEffectInstance);
            _flameAwakeningEffectInstance = null;
        }
        #endregion



        #region Flame Effect Spawning

        private async UniTask AwakeningTick(CancellationToken cancellationToken)
        {
            float elapsedTime = 0f;

            // The first burst lands at once, then one every 0.4 s. A duration of 2 gives about
            // five bursts, possibly one more or fewer because of float rounding in elapsedTime.
            while (!cancellationToken.IsCancellationRequested && elapsedTime < AwakeningDuration)
            {
                foreach (var entity in GetTargetsInFlameRange())
                {
                    // Clients still run the search, but only the server adds burns, and only while
                    // the player is alive.
                    if (Mirror.NetworkServer.active && Player != null && !Player.IsDead)
                        entity.LastingEffectHolder.Add(new LastingEffects.BurnStackEffect(Player, FlameDuration));
                }

                // On cancellation, Delay throws OperationCanceledException, so the
                // DisableAwakening call below is skipped. OnRpcRemove therefore calls it directly.
                await UniTask.Delay(TimeSpan.FromSeconds(0.4f), cancellationToken: cancellationToken);

                elapsedTime += 0.4f;
            }

            DisableAwakening();
        }

        

        private ValueEnumerable<Cast<Where<FromEnumerable<Entity>, Entity>, Entity, LivingEntity>, LivingEntity> GetTargetsInFlameRange()
        {
            // The range scales with the player's size. A FlameRange of 3 at a scale of 1.5
            // searches 4.5 around the transform position.
            return Helpers.EntitySearcher.FindLivingEntitiesInRange(Player.transform.position, Player.AttackTargets, FlameRange * Player.PlayerScaleController.PlayerScaleRatio);
        }

        #endregion

        #region Damage & Trait Effects

        private void AwakeningTakeDamageProcessor(AttackEvent attackEvent)
        {
            if (attackEvent.damageType.HasAnyFlag(DamageType.Burn))
            {
                // While the state lasts, any burn damage is zeroed and marked as not processable.
                attackEvent.damage = 0f;
                attackEvent.isProcessable = false;
            }
        }
        
        private void OnKicked(object sender, ItemEventArgs e)
        {
            EnableAwakening();
        }
        #endregion

        #region Cleanup

        protected override void OnRpcRemove()
        {
            // Cancelling first stops the tick loop and the scale update. DisableAwakening then
            // undoes the state, or returns early if the player is not awakened.
            _awakeningCancellationTokenSource?.Cancel();
            DisableAwakening();
            _moveSpeedStatHelper.Dispose();
            _attackSpeedStatHelper.Dispose();

            // The player may already be destroyed, so unsubscribing from its events is skipped in
            // that case.
            if (Player)
            {
                Player.OnClientDamageTaken -= OnClientDamageTaken;
                Player.Item.OnKicked -= OnKicked;
            }
            
            _floorEffectHelper.Dispose();
        }
        #endregion
    }
}
