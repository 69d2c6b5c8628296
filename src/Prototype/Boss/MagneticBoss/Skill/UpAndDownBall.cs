/*
 * Lines up the magnetic boss's iron balls in a horizontal row and then sweeps them vertically. The
 * server picks a starting direction and a gap slot, sends both to clients by RPC, and then runs
 * the base skill. RpcSkill raises the attack state, creates a local cancellation source on
 * non-server clients, increments the boss's skill index and runs the sequence. The sequence
 * spreads the balls evenly across the width, optionally leaving one gap. It then moves all balls
 * past the top or bottom edge, alternating direction on each loop, and the server stops the skill
 * at the end.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using System.Linq;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class UpAndDownBall : BossSkillControlIron
    {
        [SerializeField] AnimationCurve curve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] float speedOverride = 15f;
        [SerializeField] float additionalDelay = 0.5f;
        [SerializeField] int loopCount = 2;
        [SerializeField] float lastLoopDelay = 0f;

        int _initialRandom;
        int _blank;
        [SerializeField] int targetPhaseField = 1;
        [SerializeField] bool hasBlank = true;

        /// <summary>
        /// The phase target is 0 once the boss is awakened; otherwise it is the serialized value.
        /// </summary>
        public override int SkillTargetPhase => Boss.IsAwakened ? 0 : targetPhaseField;

        public override bool Weaved()
        {
            return true;
        }

        protected override UniTask Skill(CancellationToken cancellationToken)
        {
            // Integer Random.Range excludes its maximum, so the direction is 0 or 1. The gap falls
            // in 1 to Count - 1, which is never the first slot (0) or the last slot (Count) of the
            // Count + 1 slots.
            RpcInitialize(Random.Range(0, 2), Random.Range(1, Boss.IronBalls.Count));
            return base.Skill(cancellationToken);
        }

        [ClientRpc]
        private void RpcInitialize(int random, int blank)
        {
            _initialRandom = random;
            _blank = blank;
        }
        
        protected override async UniTask RpcSkill(CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                if (!NetworkServer.active)
                {
                    SkillCancellationTokenSource?.Cancel();
                    SkillCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
                    UsingSkill = true;
                }
                Boss.SkillIndex++;
                // Without a cancellation source the sequence is skipped, and the finally block
                // still clears the attack state.
                if (SkillCancellationTokenSource == null)
                {
                    return;
                }
                await DoSkillAsync(SkillCancellationTokenSource.Token);
            }
            finally
            {
                Boss.SetAttackState(false);
            }
        }

        async UniTask DoSkillAsync(CancellationToken cancellationToken)
        {
            SetIgnorePush();
            await UniTask.WaitForSeconds(additionalDelay, cancellationToken: cancellationToken);

            using var _ = CollectionPool<List<Vector2>, Vector2>.Get(out var targetPositions);

            // When a gap is used, the row extends half a unit past each side of the bounds.
            float edgeOffset = hasBlank ? 0.5f : 0f;
            float leftStart = WorldBound.GetBounds(1).min.x - edgeOffset;
            float rightEnd = WorldBound.GetBounds(1).max.x + edgeOffset;

            int count = hasBlank ? Boss.IronBalls.Count + 1 : Boss.IronBalls.Count;
            for (int i = 0; i < count; i++)
            {
                if (i == _blank && hasBlank)
                {
                    continue;
                }
                // Slots are spaced evenly. For 3 balls with a gap there are 4 slots at 0, 1/3, 2/3
                // and 1; if the gap is 2, the balls go to 0, 1/3 and 1.
                float normalized = (float)i / (count - 1);
                float x = Mathf.Lerp(leftStart, rightEnd, normalized);
                targetPositions.Add(new Vector2(x, 0));
            }

            await MoveIronToPosition(Boss.IronBalls, targetPositions, cancellationToken,
                true, curve,
                speedOverride, isMoveToUp: true, delay: 0f);

            float yTop = WorldBound.GetBounds(2).max.y;
            float yBottom = WorldBound.GetBounds(2).min.y;
            for (int loopIndex = 0; loopIndex < loopCount; loopIndex++)
            {
                for (int j = 0; j < Boss.IronBalls.Count; j++)
                {
                    IronBallItem ironBall = Boss.IronBalls.ElementAt(j);
                    // The parity of _initialRandom picks the direction, and it is incremented
                    // after each loop. Starting at 0, the first loop sends the balls one unit
                    // above the top and the second loop sends them one unit below the bottom.
                    float targetY = _initialRandom % 2 == 0 ? yTop + 1f : yBottom - 1f;
                    // The list holds exactly one entry per ball, because the gap slot was skipped,
                    // so each ball keeps its x and only its y is replaced.
                    targetPositions[j] = new Vector2(ironBall.transform.position.x, targetY);
                }

                // The extra delay applies to the loop at index loopCount - 2; with 2 loops, that
                // is the first loop.
                float delay = lastLoopDelay > 0 && loopIndex == loopCount - 2 ? lastLoopDelay : 0f;

                await MoveIronToPosition(Boss.IronBalls, targetPositions, cancellationToken,
                    false, curve,
                    speedOverride, isMoveToUp: false, delay: delay);
                _initialRandom += 1;
            }

            // Only the server ends the skill, and clients finish their sequence without calling
            // StopSkill.
            if (NetworkServer.active)
            {
                StopSkill();
            }
        }

        /// <summary>
        /// Every ball is set to ignore push and marked as not grounded before the balls are moved.
        /// </summary>
        void SetIgnorePush()
        {
            foreach (var ball in Boss.IronBalls)
            {
                ball.Item.IgnorePush = true;
                ball.Item.IsGrounded = false;
            }
        }
    }
}
