/*
 * Pooled flame tile on the bomber map. While live, it writes a flame attack into the map's
 * per-cell damage grid every physics step, which the boss reads when applying damage. Show or
 * Reshow starts a life timer: damage begins after 0.1 s, and Hide runs when the lifetime ends.
 * Hide stops damage, waits half a second, removes the tile from the map and releases it to the
 * pool. Initialize must come before Show, since the timers link to the map's destroy token.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Utils;

namespace Prototype.Boss.BomberBoss
{
    public class BomberFlameFloor : MonoBehaviour, IBomberMapElement, IPoolDespawn
    {
        [SerializeField] public Animator animator;

        protected IDisposable _releaseSubscription;
        private CancellationTokenSource _lifeCts;

        private LivingEntity _attacker;
        protected BomberMap Map { get; private set; }
        public Vector2Int CurrentMapPosition => Map.GetMapPosition(transform.position);

        public void Initialize(BomberMap map)
        {
            Map = map;
        }

        public void SetAttacker(LivingEntity attacker)
        {
            _attacker = attacker;
        }

        public void Show(float lifeSeconds = 3f)
        {
            RestartLife(lifeSeconds).Forget();
        }

        public void Reshow(float lifeSeconds = 3f)
        {
            if (animator != null) animator.SetTrigger("Reshow");
            RestartLife(lifeSeconds).Forget();
        }

        public void Hide()
        {
            if (animator != null) animator.SetTrigger("Hide");
            // Uses the life token when one exists, so a restart or despawn during the half-second
            // wait cancels the removal. Falls back to the map's token otherwise.
            var hideToken = _lifeCts?.Token ?? Map.destroyCancellationToken;
            UniTask.Void(async () =>
            {
                try
                {
                    _isCanDamage = false;
                    await UniTask.Delay(TimeSpan.FromSeconds(0.5f), cancellationToken: hideToken);
                }
                catch (OperationCanceledException)
                {
                    // A restart or despawn just returns without removing. Cancellation from the
                    // map being destroyed still removes and releases the tile.
                    if (!Map.destroyCancellationToken.IsCancellationRequested) return;
                }

                Map.RemoveElementAtPosition(CurrentMapPosition);
                OnHideEnd();
            });
        }

        private bool _isCanDamage;
        private void FixedUpdate()
        {
            if (!_isCanDamage) return;
            var pos = CurrentMapPosition;
            // Overwrites whatever the cell held this step. The boss's flame scaler later replaces
            // this damage value.
            Map.DamageEventMap[pos.x, pos.y] = new AttackEvent
            {
                damage = Map.flameTickDamageMultiplier,
                damageType = DamageType.NormalFlame | DamageType.IgnoreInvincible,
                attacker = _attacker
            };
        }

        private async UniTaskVoid RestartLife(float seconds)
        {
            // 기존 타이머 취소
            _lifeCts?.Cancel();
            // Cancelling the previous source makes its RestartLife return quietly, so a reshow
            // extends the life instead of running two timers.
            _lifeCts?.Dispose();
            _lifeCts = CancellationTokenSource.CreateLinkedTokenSource(Map.destroyCancellationToken);

            try
            {
                await UniTask.Delay(TimeSpan.FromSeconds(0.1f), cancellationToken: _lifeCts.Token);
                _isCanDamage = true;
                // The remaining wait is the lifetime minus the 0.1 s already waited, so the 3 s
                // default gives 2.9 s of damage.
                await UniTask.Delay(TimeSpan.FromSeconds(seconds) - TimeSpan.FromSeconds(0.1f), cancellationToken: _lifeCts.Token);
            }
            catch (OperationCanceledException)
            {
                // 재활용되면 여기로 들어옴 (Hide 호출 X)
                return;
            }

            Hide();
        }

        public void OnHideEnd()
        {
            PoolManager.Release(this);
            _releaseSubscription?.Dispose();
            _releaseSubscription = null;
        }

        public void OnDespawned()
        {
            // Rebind resets the animator state so the pooled tile starts fresh when reused.
            animator.Rebind();

            _lifeCts?.Cancel();
            _lifeCts?.Dispose();
            _lifeCts = null;

            _releaseSubscription?.Dispose();
            _releaseSubscription = null;
            _isCanDamage = false;
        }
    }
}
