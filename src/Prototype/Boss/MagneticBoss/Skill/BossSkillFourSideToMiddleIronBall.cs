/*
 * Runs a boss attack that lines the boss's iron balls up along one side wall and sweeps them
 * across the arena. Each sweep stops at the arena's centre line and then continues to the far
 * wall. The server chooses the side and forwards it to clients by RPC, and each side then runs
 * DoSkillAsync with it locally. DoSkillAsync flags the balls, awaits ExpandAsync to build the
 * evenly spaced line, and waits for the danger animation. It then calls FireAsync once per loop,
 * flipping the direction between calls. FireAsync splits every sweep into two moves separated by
 * centerWaitDelay.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class BossSkillFourSideToMiddleIronBall : BossSkillControlIron
    {
        /// <summary>
        /// World-unit gap between the balls and the wall they gather at or finish a sweep on.
        /// </summary>
        [SerializeField]
        private float wallPadding = 0.5f;
        /// <summary>
        /// Inset from both corners for the first and last ball of the line.
        /// </summary>
        [SerializeField]
        private float edgePadding = 0.5f;
        /// <summary>
        /// Sweeps to perform, each opposite to the previous one; zero or less skips firing.
        /// </summary>
        [SerializeField]
        private int loopCount = 1;
        /// <summary>
        /// readyDelay for the final sweep only; zero or less gives every sweep 0.
        /// </summary>
        [SerializeField]
        private float lastLoopDelay;
        /// <summary>
        /// Pause between reaching the centre line and moving on to the far wall; zero or less skips
        /// the wait.
        /// </summary>
        [SerializeField]
        private float centerWaitDelay;

        [SerializeField]
        private AnimationCurve expandCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField]
        private float expandSpeed = 15f;

        [SerializeField]
        private AnimationCurve fireCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField]
        private float fireSpeed = 15f;

        [SerializeField]
        private int targetPhaseField = 1;

        public override int SkillTargetPhase => targetPhaseField;
        /// <summary>
        /// Server-side entry point. Attack state is cleared in finally even on cancellation, while
        /// StopSkill is reached only after a normal finish.
        /// </summary>
        protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                // Integer Random.Range excludes its upper bound, giving 0 for the left wall or 1
                // for the right wall.
                int sideIndex = UnityEngine.Random.Range(0, 2);
                RpcSkill(sideIndex);
                await DoSkillAsync(sideIndex, cancellationToken);
            }
            finally
            {
                Boss.SetAttackState(false);
            }

            StopSkill();
        }

        /// <summary>
        /// Every client bumps SkillIndex, but a host stops there because Skill is already running
        /// the attack on the same process.
        /// </summary>
        [ClientRpc]
        private void RpcSkill(int sideIndex)
        {
            Boss.SkillIndex++;
            if (NetworkServer.active)
            {
                return;
            }

            // Fire-and-forget so the RPC returns immediately; cancellation comes from the skill's
            // own token source.
            InternalRpcSkill(sideIndex, SkillCancellationTokenSource!.Token).Forget();
        }

        /// <summary>
        /// Client run of the attack: it sets and clears the attack state but never calls StopSkill.
        /// </summary>
        private async UniTask InternalRpcSkill(int sideIndex, System.Threading.CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                await DoSkillAsync(sideIndex, cancellationToken);
            }
            finally
            {
                Boss.SetAttackState(false);
            }
        }

        private async UniTask DoSkillAsync(int sideIndex, System.Threading.CancellationToken cancellationToken)
        {
            // Nothing is flagged or moved when no cancellation source exists.
            if (SkillCancellationTokenSource == null)
            {
                return;
            }

            // The indexes below require sideIndex to be 0 or 1.
            var bounds = WorldBound.Collider2D.bounds;

            Vector2[] startSidePositions =
            {
                new(bounds.min.x, bounds.center.y),
                new(bounds.max.x, bounds.center.y)
            };

            var startCandidates = new List<(Vector2 startPosition, Vector2 direction, int sideIndex)>();
            var launchDirections = new[]
            {
                Vector2.left,
                Vector2.right
            };

            startCandidates.Add((startSidePositions[sideIndex], launchDirections[sideIndex], sideIndex));

            // A single candidate means Random.Range(0, 1) is always 0, so side 0 maps to
            // Vector2.left and side 1 to Vector2.right.
            var selected = startCandidates[UnityEngine.Random.Range(0, startCandidates.Count)];
            var direction = selected.direction;
            foreach (var item in Boss.IronBalls)
            {
                item.Item.IgnorePush = true;
                item.Item.IsGrounded = false;
            }
            await ExpandAsync(direction, cancellationToken);
            await SetBallsAnimatorDangerousStateAsync(cancellationToken);

            // The direction is the wall the balls gather at; each sweep heads for the opposite
            // wall, and the flip makes the next sweep come back.
            var currentDirection = direction;
            for (int i = 0; i < loopCount; i++)
            {
                // For loopCount 2 and lastLoopDelay 0.5, the first sweep gets 0 and the second
                // gets 0.5.
                float readyDelay = lastLoopDelay > 0f && i == loopCount - 1 ? lastLoopDelay : 0f;
                await FireAsync(currentDirection, cancellationToken, readyDelay);
                currentDirection = -currentDirection;
            }
        }

        /// <summary>
        /// Even spacing from min to max inclusive: (0.5, 9.5, 3) yields 0.5, 5, 9.5, a single value
        /// is the midpoint, and a count of zero or less yields nothing.
        /// </summary>
        private static IEnumerable<float> Distribute(float min, float max, int count)
        {
            if (count <= 0)
            {
                yield break;
            }

            if (count == 1)
            {
                yield return (min + max) * 0.5f;
                yield break;
            }

            float step = count - 1f;
            for (int i = 0; i < count; i++)
            {
                yield return UnityEngine.Mathf.Lerp(min, max, i / step);
            }
        }

        private async UniTask ExpandAsync(Vector2 direction, System.Threading.CancellationToken cancellationToken)
        {
            var bounds = WorldBound.Collider2D.bounds;
            // Nulls are skipped so balls and targets pair up by index.
            var orderedIrons = new List<IronBallItem>(Boss.IronBalls.Count);

            foreach (var iron in Boss.IronBalls)
            {
                if (iron != null)
                {
                    orderedIrons.Add(iron);
                }
            }

            if (orderedIrons.Count == 0)
            {
                return;
            }

            var targetPositions = new List<Vector2>(orderedIrons.Count);
            if (UnityEngine.Mathf.Abs(direction.x) > 0f)
            {
                // Left or right picks the side wall and spreads balls along y; a direction without
                // an x part picks the bottom or top wall and spreads them along x.
                float wallX = direction.x < 0f ? bounds.min.x + wallPadding : bounds.max.x - wallPadding;
                float minY = bounds.min.y + edgePadding;
                float maxY = bounds.max.y - edgePadding;
                foreach (float y in Distribute(minY, maxY, orderedIrons.Count))
                {
                    targetPositions.Add(new Vector2(wallX, y));
                }
            }
            else
            {
                float wallY = direction.y < 0f ? bounds.min.y + wallPadding : bounds.max.y - wallPadding;
                float minX = bounds.min.x + edgePadding;
                float maxX = bounds.max.x - edgePadding;
                foreach (float x in Distribute(minX, maxX, orderedIrons.Count))
                {
                    targetPositions.Add(new Vector2(x, wallY));
                }
            }
            await MoveIronToPosition(orderedIrons.ToArray(), targetPositions.ToArray(), cancellationToken, true, expandCurve, expandSpeed, true, true, 0f);
        }

        /// <summary>
        /// Each sweep is two moves built from the same starting positions: first to the arena's
        /// centre line, then to the wall opposite the direction. Each ball keeps its own y (or x
        /// for a vertical direction). With bounds x from -10 to 10, wallPadding 0.5 and a leftward
        /// direction, a ball at y = 3 goes to (0, 3) and then to (9.5, 3).
        /// </summary>
        private async UniTask FireAsync(Vector2 direction, System.Threading.CancellationToken cancellationToken, float readyDelay = 0f)
        {
            var bounds = WorldBound.Collider2D.bounds;
            var irons = new List<IronBallItem>(Boss.IronBalls.Count);

            foreach (var iron in Boss.IronBalls)
            {
                if (iron != null)
                {
                    irons.Add(iron);
                }
            }

            if (irons.Count == 0)
            {
                return;
            }

            var centerTargets = new List<Vector2>(irons.Count);
            var targetPositions = new List<Vector2>(irons.Count);
            if (UnityEngine.Mathf.Abs(direction.x) > 0f)
            {
                float endX = direction.x < 0f ? bounds.max.x - wallPadding : bounds.min.x + wallPadding;
                foreach (var iron in irons)
                {
                    // Both targets are taken from the position before the sweep starts, which is
                    // where the previous sweep or the expansion left the ball.
                    var position = iron.transform.position;
                    centerTargets.Add(new Vector2(bounds.center.x, position.y));
                    targetPositions.Add(new Vector2(endX, position.y));
                }
            }
            else
            {
                float endY = direction.y < 0f ? bounds.max.y - wallPadding : bounds.min.y + wallPadding;
                foreach (var iron in irons)
                {
                    var position = iron.transform.position;
                    centerTargets.Add(new Vector2(position.x, bounds.center.y));
                    targetPositions.Add(new Vector2(position.x, endY));
                }
            }

            // readyDelay is passed only to this first move; the second move passes 0, so
            // lastLoopDelay affects just the first half of the final sweep.
            await MoveIronToPosition(irons.ToArray(), centerTargets.ToArray(), cancellationToken, false, fireCurve, fireSpeed, false, false, readyDelay);
            if (centerWaitDelay > 0f)
            {
                // The wait observes the skill's cancellation token, so cancelling during the pause
                // ends the sweep before the second move.
                await UniTask.WaitForSeconds(centerWaitDelay, cancellationToken: cancellationToken);
            }
            await MoveIronToPosition(irons.ToArray(), targetPositions.ToArray(), cancellationToken, false, fireCurve, fireSpeed, false, false, 0f);
        }
    }
}
