/*
 * Drives a friend's attacks from an async loop started in Start. Each pass yields a frame and
 * waits until the state controller allows attacking. It then attacks the current search target if
 * it is within the attack-range stat, and pauses half a second. The attack's start and end events
 * toggle the attacking animation flag on the server only. The loop exits when the entity is found
 * dead at the top of a pass or when its token is cancelled.
 */
using System;
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Friends
{
    [RequireComponent(typeof(Attack))]
    [RequireComponent(typeof(IMonsterAttack))]
    public class AttackFriend : Friend
    {
        protected Attack Attack;
        protected IMonsterAttack _monsterAttack;

        private CancellationTokenSource _attackCancellationTokenSource;

        protected override void Start()
        {
            base.Start();
            
            _monsterAttack = GetComponent<IMonsterAttack>();
            Attack = GetComponent<Attack>();
            Attack.OnStartAttackEvent += OnStartAttack;
            Attack.OnAttackEndEvent += OnEndAttack;
            
            // The linked token ends the loop either on the component's destruction or on the
            // explicit Cancel in OnDestroy.
            _attackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            AttackLoop(_attackCancellationTokenSource.Token).Forget();
        }

        private void OnStartAttack(Vector2 direction)
        {
            if (NetworkServer.active)
            {
                MovementAnimation.OnIsAttackingChanged(true);
            }
        }

        private void OnEndAttack(Vector2 direction)
        {
            if (NetworkServer.active)
            {
                MovementAnimation.OnIsAttackingChanged(false);
            }
        }

        private async UniTask AttackLoop(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && !CurrentEntity.IsDead)
            {
                await UniTask.Yield();

                await UniTask.WaitUntil(
                    () => MonsterStateController.CanAttack,
                    cancellationToken: cancellationToken);
                
                // NOTE: 공격 가능한 타겟이 있을 때 공격
                if (SearchTarget.TargetEntity != null)
                    AttackTarget(SearchTarget.TargetEntity);

                // The half-second pause caps the attempts at about two per second, on top of the
                // attack's own checks.
                await UniTask.WaitForSeconds(0.5f, cancellationToken: cancellationToken);
            }
        }

        protected virtual void AttackTarget(Entity target)
        {
            // Distance and direction use SearchTarget's current target, which the loop also passes
            // as target.
            var distance = Vector2.Distance(transform.position, SearchTarget.TargetEntity.transform.position);
            var attackRange = CurrentEntity.Stat.AttackRange.Value;

            if (distance > attackRange)
                return;

            // NOTE: 타겟 방향으로 공격 실행
            var direction = (SearchTarget.TargetEntity.transform.position - transform.position).normalized;
            // The monster-specific action runs before Attack.Execute; a missing IMonsterAttack is
            // skipped.
            _monsterAttack?.ExecuteAttackAction();
            Attack.Execute(direction);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _attackCancellationTokenSource?.Cancel();
        }
    }
}
