/*
 * Spreads the boss's iron balls into two straight arms on opposite sides of a center point and
 * rotates the formation for a set number of turns. The server picks which slot stays empty and
 * broadcasts it through RpcSkill, so every peer builds the same layout and runs the sequence
 * itself. InternalRpcSkill wraps the sequence in the boss attack state while DoSkillAsync places,
 * arms and spins the balls.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.MagneticBoss.Skill
{
    /// <summary>
    /// Windmill attack: balls spread into two arms on either side of centerTransform and spin
    /// together for spinCount turns.
    /// </summary>
    public class BossSkillWindmillIronBall : BossSkillControlIron
    {
        private struct BallSpinData
        {
            public IronBallItem Ball;
            public float Radius;
            public float StartAngle;
        }
        
        [SerializeField]
        private Transform centerTransform;
        [SerializeField]
        private float spinDuration = 1f;
        [SerializeField]
        private int spinCount = 2;
        [SerializeField]
        private float minRadius = 1.5f;
        [SerializeField]
        private float maxRadius = 4f;
        [SerializeField]
        private AnimationCurve spreadCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField]
        private AnimationCurve spinCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField]
        private float spreadSpeed = 15f;
        [SerializeField]
        private int targetPhaseField = 1;
        /// <summary>
        /// Layout slot left empty, chosen by the server and stored on every peer by RpcSkill.
        /// </summary>
        private int _blank;

        public override int SkillTargetPhase => targetPhaseField;
        
        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            // Int Random.Range excludes its upper bound, so the gap lands in slots 2 to Count - 2
            // of Count + 1 slots, never the first two or last two.
            RpcSkill(Random.Range(2, Boss.IronBalls.Count - 1));
        }
        
        [ClientRpc]
        private void RpcSkill(int blank)
        {
            // Runs on every peer, host included, so all of them start the same spin with the same
            // gap.
            _blank = blank;
            Boss.SkillIndex++;
            InternalRpcSkill(SkillCancellationTokenSource.Token).Forget();
        }
        
        private async UniTask InternalRpcSkill(CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            // finally clears the attack state and, on the server, stops the skill even when the
            // spin is cancelled or throws.
            try
            {
                await DoSkillAsync(cancellationToken);
            }
            finally
            {
                Boss.SetAttackState(false);
                if (NetworkServer.active)
                    StopSkill();
            }
        }

        private async UniTask DoSkillAsync(CancellationToken cancellationToken)
        {
            SetIgnorePush();
            var ballData = CalculateInitialPositions();
            await MoveToInitialPositions(ballData, cancellationToken);
            await SetBallsAnimatorDangerousStateAsync(cancellationToken);
            SetBallsMoving(true);
            await SpinBalls(ballData, cancellationToken);
            BossMove.StopMove();
        }

        private void SetIgnorePush()
        {
            foreach (var ball in Boss.IronBalls)
            {
                ball.Item.IgnorePush = true;
                ball.Item.IsGrounded = false;
            }
        }
        
        private List<BallSpinData> CalculateInitialPositions()
        {
            var ballData = new List<BallSpinData>();
            
            // One extra slot is added for the gap, so every ball still gets a slot; 9 balls give
            // 10 slots, 5 per arm, and an odd total puts the extra slot in the first arm.
            var totalCount = Boss.IronBalls.Count + 1;
            var topCount = (totalCount + 1) / 2;
            var bottomCount = totalCount / 2;
            var nth = 0;
            
            for (var i = 0; i < totalCount; i++)
            {
                // The gap is skipped without advancing nth, so balls are taken in IronBalls order
                // and each is used once.
                if (i == _blank)
                    continue;
                
                var ball = Boss.IronBalls.AsValueEnumerable().ElementAt(nth++);
                
                float radius;
                float startAngle;
                
                // The first arm sits at 180° with radius shrinking from maxRadius to minRadius;
                // with 5 slots and defaults the radii are 4, 3.375, 2.75, 2.125 and 1.5.
                if (i < topCount)
                {
                    var ratio = topCount > 1 ? (float)i / (topCount - 1) : 0f;
                    radius = Mathf.Lerp(maxRadius, minRadius, ratio);
                    startAngle = 180f;
                }
                else
                {
                    // The second arm sits at 0° and runs back out from minRadius to maxRadius, so
                    // slot order traces one line from the far left end, past the center, to the
                    // far right end.
                    var bottomIndex = i - topCount;
                    var ratio = bottomCount > 1 
                        ? (float)bottomIndex / (bottomCount - 1) : 0f;
                    radius = Mathf.Lerp(minRadius, maxRadius, ratio);
                    startAngle = 0f;
                }
                
                ballData.Add(new BallSpinData
                {
                    Ball = ball,
                    Radius = radius,
                    StartAngle = startAngle
                });
            }
            
            return ballData;
        }

        private async UniTask MoveToInitialPositions(
            List<BallSpinData> ballData, CancellationToken cancellationToken)
        {
            var balls = new List<IronBallItem>();
            var positions = new List<Vector2>();
            
            foreach (var data in ballData)
            {
                balls.Add(data.Ball);
                
                var angleInRadians = data.StartAngle * Mathf.Deg2Rad;
                var offset = new Vector2(
                    Mathf.Cos(angleInRadians),
                    Mathf.Sin(angleInRadians)
                ) * data.Radius;
                
                var center = (Vector2)centerTransform.position;
                var targetPosition = center + offset;
                positions.Add(targetPosition);
            }
            
            await MoveIronToPosition(
                balls.ToArray(), positions.ToArray(),
                cancellationToken, speedOverride: spreadSpeed,
                curve: spreadCurve);
        }
        
        private async UniTask SpinBalls(
            List<BallSpinData> ballData, CancellationToken cancellationToken)
        {
            var startTime = Time.time;
            var totalDuration = spinDuration;
            
            while (!cancellationToken.IsCancellationRequested)
            {
                var elapsed = Time.time - startTime;
                // Rotation is 360 × spinCount × spinCurve(progress); with the defaults, halfway
                // through the 1 s duration that is 360°, one full turn.
                var progress = Mathf.Clamp01(elapsed / spinDuration);
                var currentRotation = 360f * spinCount * spinCurve.Evaluate(progress);
                
                foreach (var data in ballData)
                {
                    // Every ball gets the same added rotation, so the arms keep their shape and
                    // radii; the center is read each frame, so the formation follows
                    // centerTransform.
                    var currentAngle = data.StartAngle + currentRotation;
                    var angleInRadians = currentAngle * Mathf.Deg2Rad;
                    var offset = new Vector3(
                        Mathf.Cos(angleInRadians),
                        Mathf.Sin(angleInRadians),
                        0
                    ) * data.Radius;
                    
                    var center = centerTransform.position;
                    data.Ball.transform.position = center + offset;
                }
                
                // Positions are written before this check, so the last frame places the balls at
                // progress 1, the end of the full rotation.
                if (elapsed >= totalDuration)
                    break;
                
                await UniTask.Yield(cancellationToken);
            }
        }
    }
}
