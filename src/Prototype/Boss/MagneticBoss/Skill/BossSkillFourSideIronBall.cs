/*
 * Runs a boss attack that lines the boss's iron balls up, evenly spaced, along one side wall of
 * the arena, then sweeps them across to the opposite wall one or more times. The server picks the
 * side and sends it to clients through an RPC, and both server and clients then run DoSkillAsync
 * locally with that side. DoSkillAsync flags the balls, awaits ExpandAsync to build the line, and
 * waits for the danger animation. It then calls FireAsync once per loop, reversing the direction
 * each time. Every target position is computed from the WorldBound collider's bounds at the moment
 * that step starts.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class BossSkillFourSideIronBall : BossSkillControlIron
    {
        /// <summary>
        /// Distance in world units between the balls and the wall they line up on or are fired
        /// towards.
        /// </summary>
        [SerializeField]
        private float wallPadding = 0.5f;
        /// <summary>
        /// Gap left at both ends of the line along the wall, so the first and last balls sit inside
        /// the corners rather than in them.
        /// </summary>
        [SerializeField]
        private float edgePadding = 0.5f;
        /// <summary>
        /// Number of sweeps across the arena. Each sweep runs opposite to the previous one, and
        /// zero or less skips firing entirely.
        /// </summary>
        [SerializeField]
        private int loopCount = 1;
        /// <summary>
        /// Passed as readyDelay to the final sweep only; a value of zero or less passes 0 instead.
        /// </summary>
        [SerializeField]
        private float lastLoopDelay;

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
        /// Server-side entry point that picks the side, starts the clients with it, and then runs
        /// the same attack here. The finally block clears the attack state even when the await
        /// throws or is cancelled. StopSkill is reached only when the attack completes normally.
        /// </summary>
        protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                // Unity's integer Random.Range excludes the upper bound, so this yields 0 (left
                // wall) or 1 (right wall).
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
        /// Runs on every client, including a host. SkillIndex is bumped on each of them, but a host
        /// returns early because Skill is already running the attack on that process.
        /// </summary>
        [ClientRpc]
        private void RpcSkill(int sideIndex)
        {
            Boss.SkillIndex++;
            if (NetworkServer.active)
            {
                return;
            }

            // Started without awaiting so the RPC handler returns at once. The client run uses the
            // skill's own cancellation token.
            InternalRpcSkill(sideIndex, SkillCancellationTokenSource!.Token).Forget();
        }

        /// <summary>
        /// Client-side counterpart of Skill: it brackets the attack state the same way but never
        /// calls StopSkill.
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
            // With no cancellation source present, nothing is flagged or moved.
            if (SkillCancellationTokenSource == null)
            {
                return;
            }

            // Indexes below take sideIndex as 0 or 1; any other value from the RPC would throw.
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

            // Only one candidate is ever added, so Random.Range(0, 1) returns 0 and the entry for
            // sideIndex is chosen: side 0 gives Vector2.left and side 1 gives Vector2.right.
            var selected = startCandidates[UnityEngine.Random.Range(0, startCandidates.Count)];
            var direction = selected.direction;
            // Both flags are set on every ball before the expansion begins.
            foreach (var item in Boss.IronBalls)
            {
                item.Item.IgnorePush = true;
                item.Item.IsGrounded = false;
            }
            await ExpandAsync(direction, cancellationToken);
            await SetBallsAnimatorDangerousStateAsync(cancellationToken);

            // The direction names the wall the balls gather at, and FireAsync sends them to the
            // wall opposite it. With bounds x from -10 to 10 and wallPadding 0.5, side 0 gathers
            // at x = -9.5. The first sweep ends at 9.5 and a second sweep returns to -9.5.
            var currentDirection = direction;
            for (int i = 0; i < loopCount; i++)
            {
                // With loopCount 3 and lastLoopDelay 1, the delays are 0, 0, 1.
                float readyDelay = lastLoopDelay > 0f && i == loopCount - 1 ? lastLoopDelay : 0f;
                await FireAsync(currentDirection, cancellationToken, readyDelay);
                currentDirection = -currentDirection;
            }
        }

        /// <summary>
        /// Yields count evenly spaced values from min to max inclusive, or the midpoint when count
        /// is 1, or nothing when count is zero or less. For example, (0.5, 9.5, 3) yields 0.5, 5,
        /// 9.5.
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

            // Dividing by count - 1 makes the last index land exactly on max.
            float step = count - 1f;
            for (int i = 0; i < count; i++)
            {
                yield return UnityEngine.Mathf.Lerp(min, max, i / step);
            }
        }

        private async UniTask ExpandAsync(Vector2 direction, System.Threading.CancellationToken cancellationToken)
        {
            var bounds = WorldBound.Collider2D.bounds;
            // Null entries are dropped so this list and the target list stay the same length and
            // pair up index by index.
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
                // A leftward direction puts the line near the left wall and a rightward one near
                // the right wall. A direction with no x part uses the bottom or top wall instead,
                // spreading the balls along x.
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
        /// Sends each ball straight across to the wall opposite the given direction. Each ball
        /// keeps its current y (or x for a vertical direction), so the spacing from ExpandAsync is
        /// preserved.
        /// </summary>
        private async UniTask FireAsync(Vector2 direction, System.Threading.CancellationToken cancellationToken, float readyDelay = 0f)
        {
            var bounds = WorldBound.Collider2D.bounds;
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
                float endX = direction.x < 0f ? bounds.max.x - wallPadding : bounds.min.x + wallPadding;
                foreach (var iron in orderedIrons)
                {
                    // Read after the previous move has finished, so each sweep starts where the
                    // last one ended.
                    var position = iron.transform.position;
                    targetPositions.Add(new Vector2(endX, position.y));
                }
            }
            else
            {
                float endY = direction.y < 0f ? bounds.max.y - wallPadding : bounds.min.y + wallPadding;
                foreach (var iron in orderedIrons)
                {
                    var position = iron.transform.position;
                    targetPositions.Add(new Vector2(position.x, endY));
                }
            }

            await MoveIronToPosition(orderedIrons.ToArray(), targetPositions.ToArray(), cancellationToken, false, fireCurve, fireSpeed, false, false, readyDelay);
        }
    }
}
