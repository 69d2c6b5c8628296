/*
 * Runs a boss attack as a chain of stages that uses a Vine from the object's children. Execute
 * starts at stage 0, or at stage 2 when the vine needs a pull. Each end of an animation moves
 * CurrentAttackIndex forward, picks a playback speed, replays the animation and passes the new
 * index to RpcAttackTask. AttackTask sends indexes 0 to 2 to aiming, shooting the vine and
 * pulling. The pull stage ends itself by calling EndAttackAniAction. _attackSpeed is shared by the
 * stages and sets how long the pull lasts.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Debug = UnityEngine.Debug;
using static Cysharp.Threading.Tasks.UniTask;
using System;

namespace Attacks
{
    public class RafflesiaAttack : EnemyMasterAttack
    {
        /// <summary>
        /// Taken from the children in Awake. Its NeedPull, IsHolding and IsPulling flags choose the
        /// stages and end the loops in Attack3.
        /// </summary>
        private Vine _vine;

        /// <summary>
        /// Sets the animation playback speed for the current stage. Attack3 also uses it to get the
        /// pull duration, which is 1 / _attackSpeed.
        /// </summary>
        private float _attackSpeed = 1f;

        protected override void Awake()
        {
            base.Awake();
            _vine = GetComponentInChildren<Vine>();
            _vine.OnPullComplete += OnPullComplete;
        }

        private void OnPullComplete(Player player)
        {
        }

        public override void EndAttackAniAction()
        {
            CurrentAttackIndex++;
            // With AttackLength 3 and index 2, the index becomes 3 and the chain ends without
            // replaying the animation.
            if (AttackLength <= CurrentAttackIndex)
            {
                OnAttackEnd();
                return;
            }

            // Slows to 0.4 while the vine is holding, which stretches the next pull to 1 / 0.4 =
            // 2.5 seconds.
            _attackSpeed = _vine.IsHolding ? 0.4f : 1f;
            if (NetworkServer.active)
                SetAttackSpeed(_attackSpeed);

            GoAttackAnimation(_attackSpeed);

            RpcAttackTask(CurrentAttackIndex);
        }

        /// <summary>
        /// A Mirror ClientRpc: the server calls it to push its speed to the clients.
        /// </summary>
        [ClientRpc]
        private void SetAttackSpeed(float speed)
        {
            _attackSpeed = speed;
        }

        /// <summary>
        /// Only indexes 0 to 2 are handled. Index 3, which Attack3 sets for the hold animation,
        /// runs nothing here.
        /// </summary>
        protected override async UniTask AttackTask(int index)
        {
            switch (index)
            {
                case 0:
                    await Attack1();
                    break;
                case 1:
                    await Attack2();
                    break;
                case 2:
                    await Attack3();
                    break;
            }
        }

        public override void Execute(Vector2 direction)
        {
            IsAttacking = true;
            MonsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
            ResetCoolTime();
            Status = AttackStatus.Attacking;
            // A zero input becomes right, so the synced direction is never a zero vector.
            // FlipByAgent still receives the raw input.
            NetworkDirection = direction == Vector2.zero ? Vector2.right : direction;
            FlipByAgent.WatchAttackDirection(direction);
            OnStartAttack();
            // Skips the aim and shot and goes straight to the pull when the vine already needs
            // one.
            CurrentAttackIndex = _vine.NeedPull ? 2 : 0;
            // Reset at every start, so a slow speed left over from an earlier hold does not carry
            // into the new chain.
            _attackSpeed = 1f;
            if (NetworkServer.active)
                SetAttackSpeed(_attackSpeed);
            GoAttackAnimation(1f);
            if (NetworkServer.active)
                RpcAttackTask(CurrentAttackIndex);
        }

        private async UniTask Attack1()
        {
            // Clients return at once. Aiming runs only on the server and reaches clients through
            // NetworkDirection.
            if (!NetworkServer.active) return;
            // A 0.4 s wind-up that is cut short if the attack's token is cancelled.
            await WaitForSeconds(0.4f, false, PlayerLoopTiming.Update, AttackCancellationTokenSource.Token);
            // With no target left, the whole chain ends and the synced direction falls back to
            // right.
            if (SearchTarget.TargetEntity == null)
            {
                Debug.LogWarning("Target entity is null");
                NetworkDirection = Vector2.right;
                OnAttackEnd();
                return;
            }

            // Aims from the vine's position rather than the body's, so the shot lines up with the
            // vine.
            NetworkDirection = (Vector2)(SearchTarget.TargetEntity.Center.position - _vine.transform.position)
                .normalized;
            await WaitForSeconds(0.1f, false, PlayerLoopTiming.Update, AttackCancellationTokenSource.Token);
        }

        private UniTask Attack2()
        {
            // The vine shoots at a point AttackValue units along Direction from the body, so
            // AttackValue 5 facing right targets 5 units to the right. The shot is not awaited, so
            // this stage finishes at once.
            _vine.ShotTask((Vector2)transform.position + Direction * Data.AttackValue, 1f,
                AttackCancellationTokenSource).Forget();
            return UniTask.CompletedTask;
        }

        private async UniTask Attack3()
        {
            // At speed 1 the pull lasts 1 s, and at 0.4 it lasts 2.5 s.
            var duration = 1f / _attackSpeed;
            // Recreates the source, linked to object destruction, when it is missing or already
            // cancelled, so the pull can still run after an earlier cancel.
            if (AttackCancellationTokenSource == null || AttackCancellationTokenSource.IsCancellationRequested)
            {
                AttackCancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            }

            // The pull starts on every peer. Everything after the server check runs only on the
            // server.
            _vine.PullTask(duration, true, AttackCancellationTokenSource).Forget();
            if (!NetworkServer.active) return;
            StopCurrentAttack();
            if (_vine.IsHolding)
            {
                // This wait does not use the attack's token, so cancelling the attack does not cut
                // it short.
                await WaitForSeconds(duration * 0.2f, false, PlayerLoopTiming.Update);
                // Plays the remaining 80% of the pull with animation index 3. For a 1 s pull the
                // speed is 2.5 / 0.8 = 3.125.
                _attackSpeed = 2.5f / (duration * 0.8f);
                CurrentAttackIndex = 3;
                GoAttackAnimation(_attackSpeed);
                StopCurrentAttack();
                // While the vine holds, the body moves at 0.5 units per second along the vector
                // from the vine hand to its own centre, and the facing follows the x sign.
                while (!AttackCancellationTokenSource.Token.IsCancellationRequested && _vine.IsHolding)
                {
                    await Yield(PlayerLoopTiming.Update, AttackCancellationTokenSource.Token);
                    var direction = CurrentEntity.Center.position - _vine.RopePhysics.HandTransform.position;
                    transform.position += direction.normalized * (0.5f * Time.deltaTime);
                    FlipByAgent.SetIsWatchingLeft(direction.x > 0);
                }

                // After the hold, and while the pull continues, the body moves at 1.5 units per
                // second along the vector from the target to itself. It stops once the target is
                // gone.
                while (!AttackCancellationTokenSource.Token.IsCancellationRequested && !IsNotPulling())
                {
                    await Yield(PlayerLoopTiming.Update, AttackCancellationTokenSource.Token);
                    if (SearchTarget.TargetEntity == null)
                        break;
                    var direction = CurrentEntity.Center.position - SearchTarget.TargetEntity.Center.position;
                    transform.position += direction.normalized * (1.5f * Time.deltaTime);
                    FlipByAgent.SetIsWatchingLeft(direction.x > 0);
                }
            }

            await WaitUntil(IsNotPulling, PlayerLoopTiming.Update, AttackCancellationTokenSource.Token);
            // Moves the chain on as an animation end would, from index 2 to 3, or from 3 to 4
            // after a hold.
            EndAttackAniAction();
        }

        private bool IsNotPulling()
        {
            return !_vine.IsPulling;
        }
    }
}
