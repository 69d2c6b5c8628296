/*
 * Drives the boss's look direction as an angle in degrees and feeds it to an animator blend
 * parameter. SetTargetAngle sets a goal that Update approaches at rotationSpeed degrees per
 * second, while ClientSetWatchDir tweens a 0–1 progress value and SetDir moves the current angle
 * toward targetRotate, keeping the goal equal to the current angle so Update adds no motion of its
 * own. After every frame's change, UpdateWatchAnimation folds the angle into a left/right side and
 * a quarter-step blend value, and the side drives the sprite flip through ScaleController.
 * WaitForRotation polls IsRotating once per frame.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using VUtils;

namespace Prototype.Boss.MagneticBoss
{
    public class LookAngleBossWatch : BossWatch
    {
        private float _currentWatchAngle = 0f;

        private float _targetWatchAngle = 0f;

        [SerializeField] private float rotationSpeed = 360f;

        private static readonly int LookAngleHash = Animator.StringToHash("LookAngle");

        /// <summary>
        /// Uses the shortest signed gap, so 359 against 1 counts as a gap of 2 degrees; within 0.1
        /// degrees the boss counts as settled.
        /// </summary>
        public bool IsRotating => Mathf.Abs(Mathf.DeltaAngle(_currentWatchAngle, _targetWatchAngle)) > 0.1f;
        public override bool IsWatchingLeft
        {
            get => isWatchingLeft;
            set
            {
                // The flip is reapplied only on an actual change; ResetWatch writes the backing
                // field directly and applies the flip itself.
                if (isWatchingLeft == value)
                    return;
                isWatchingLeft = value;
                ScaleController.IsFlipped = isWatchingLeft ^ isInvert;
            }
        }

        protected override void Flip()
        {
        }

        public void SetTargetAngle(float angle)
        {
            _targetWatchAngle = angle;
        }

        private void Update()
        {
            // Takes the shortest way around and never overshoots; at 360 degrees per second and a
            // 0.02 s frame, the angle moves at most 7.2 degrees.
            _currentWatchAngle = Mathf.MoveTowardsAngle(_currentWatchAngle, _targetWatchAngle,
                rotationSpeed * Time.deltaTime);

            UpdateWatchAnimation();
        }

        private void UpdateWatchAnimation()
        {
            // 현재 각도를 0-360 범위로 정규화
            int currentAngle = Mathf.RoundToInt(_currentWatchAngle) % 360;
            // C# remainder keeps the sign, so -30 stays -30 and is shifted to 330.
            if (currentAngle < 0) currentAngle += 360;

            // Skips the animator update when the rounded angle is unchanged; ResetWatch sets -1 so
            // the next call always writes.
            if (_previousAnimationAngle == currentAngle)
                return;

            _previousAnimationAngle = currentAngle;

            // -90도를 더해서 기준 각도를 조정 (-90도가 바라보는 방향 0도가 되도록)
            int adjustedAngle = (currentAngle - 90 + 360) % 360;

            // 좌우 판단: 180-360도는 왼쪽(true), 0-180도는 오른쪽(false)
            IsWatchingLeft = (adjustedAngle > 180);

            // 애니메이션용 각도는 해당 방향에서의 거리로 계산 (0-180도)
            int animAngle = IsWatchingLeft ? (360 - adjustedAngle) : adjustedAngle;

            // 리니어 블렌드 트리에서 0~1 사이로 매핑 (4개만 표현)
            float normalizedAngle = Mathf.Round(((animAngle / 180f) * 4)) * 0.25f;

            // Worked cases: angle 0 gives adjusted 270, left, distance 90, blend 0.5; angle 90
            // gives adjusted 0, right, blend 0; angle 270 gives adjusted 180, which is not above
            // 180, so right with blend 1.
            BossBase?.BossAnimator.Animator.SetFloat(LookAngleHash, normalizedAngle);
        }

        public override void ClientSetWatchDir(Vector2 dir, float time, int ease)
        {
            WatchCancellationTokenSource?.Cancel();
            // The previous tween's token is cancelled first, and the new source is linked to the
            // destroy token so the tween also stops when the object is destroyed.
            WatchCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            
            float targetAngle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            
            float currentAngle = _currentWatchAngle;
            
            float deltaAngle = Mathf.DeltaAngle(currentAngle, targetAngle);
            
            // A direction longer than 1 adds whole turns in the direction of travel: from 0 toward
            // (0, 2.5), delta is 90 and one extra turn gives a targetRotate of 450.
            int extraRotations = (dir.magnitude > 1f) ? Mathf.FloorToInt(dir.magnitude - 1f) : 0;
            
            targetRotate = currentAngle + deltaAngle + (360f * extraRotations * Mathf.Sign(deltaAngle));
            
            progress = 0;
            // A zero duration jumps straight to the target without starting a tween.
            if (time == 0)
            {
                SetDir(1);
                return;
            }

            DOTween.To(() => progress, x => { progress = x; }, 1, time)
                .SetEase((Ease)ease)
                .OnUpdate(() => SetDir(progress))
                .OnComplete(() => WatchCancellationTokenSource?.Cancel())
                .WithCancellation(WatchCancellationTokenSource.Token);
        }

        protected override void SetDir(float time)
        {
            // Interpolates from the already moved angle on each step, so every tween update closes
            // a fraction of the remaining gap and progress 1 lands on targetRotate.
            _currentWatchAngle = Mathf.LerpAngle(_currentWatchAngle, targetRotate, time);
            _targetWatchAngle = _currentWatchAngle;
        }

        public override void ResetWatch()
        {
            WatchCancellationTokenSource?.Cancel();
            _currentWatchAngle = 0;
            _targetWatchAngle = 0;
            _previousAnimationAngle = -1;
            // Restarts facing left with the goal and current angle at 0, then forces an animator
            // write.
            isWatchingLeft = true;
            ScaleController.IsFlipped = isWatchingLeft ^ isInvert;
            UpdateWatchAnimation();
        }

        public override bool Weaved() => true;

        private int _previousAnimationAngle = -1;

        public async UniTask WaitForRotation(System.Threading.CancellationToken cancellationToken)
        {
            while (IsRotating)
            {
                // Returns only after the frame in which the gap falls to 0.1 degrees or less.
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.green;
            // Draws a unit line from the boss in the current look direction, where 0 degrees
            // points along +x.
            Vector3 forward = Quaternion.Euler(0, 0, _currentWatchAngle) * Vector3.right;
            Gizmos.DrawLine(transform.position, transform.position + forward);
        }
    }
}
