/*
 * Gives boss skills a typed handle to their boss and a MoveTo helper that moves the boss at its
 * stat speed. MoveTo starts the move tween and the watch direction over the same duration and sets
 * the move animation flag. It then waits that long and clears the flag afterwards.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace Prototype.Boss
{
    public class BossSkill<T> : BossSkillHolder where T : BossBase
    {
        /// <summary>
        /// An explicit cast, so a BossBase of another type throws InvalidCastException.
        /// </summary>
        protected T Boss => BossBase != null ? (T)BossBase : throw new System.NullReferenceException($"{nameof(BossBase)} is not assigned.");

        protected async UniTask MoveTo(Vector2 position, CancellationToken cancellationToken, float speedMultiplier = 1f)
        {
            BossAnimator.SetBool(BossMove.IsMove, true);

            var distance = Vector2.Distance(transform.position, position);
            // Speed multiplier shortens the trip: at multiplier 2, distance 10 and move speed 5,
            // time is 10 * 0.5 / 5 = 1 second.
            var durationMultiplier = 1f / speedMultiplier;
            // A distance of 0 gives a time of 0 and an immediate finish.
            var time = distance * durationMultiplier / CurrentEntity.Stat.MoveSpeed.Value;
            BossMove.MoveToTarget(position, time, Ease.Linear);
            // The watch vector is measured from the BossBase transform, while the distance above
            // uses this object's transform.
            BossWatch.SetWatchDir(position - (Vector2)BossBase.transform.position, time, Ease.Linear);

            try
            {
                // If the wait is cancelled, the finally block still turns the move animation off
                // before the cancellation exception propagates.
                await UniTask.WaitForSeconds(time, cancellationToken: cancellationToken);
            }
            finally
            {
                BossAnimator.SetBool(BossMove.IsMove, false);
            }
        }

        public override bool Weaved()
        {
            return true;
        }
    }
}
