/*
 * Cross-fire skill for the magnetic boss. The balls are split by index parity into two groups,
 * which hover to opposite stage walls at staggered heights. The groups are then shot straight
 * across the stage loopCount times in opposite directions, so they cross each time. Skill runs the
 * sequence and fires RpcSkill, so clients that are not the server run the same DoSkillAsync
 * locally. Both paths hold the boss's attack state for the whole sequence and release it in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using ObservableCollections;
using R3;
using Shared.Interfaces.StreamingData;
using Shared.Interfaces.StreamingData.Sub;
using Stage.Objects;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace Prototype.Boss.MagneticBoss.Skill
{
    public class BossSkillCrossIronBall : BossSkillControlIron
    {
        [SerializeField]
        private AnimationCurve toWallCurve = AnimationCurve.Linear(0, 0, 1, 1);

        [SerializeField]
        private float toWallSpeed = 15f;

        [SerializeField]
        private AnimationCurve fireCurve = AnimationCurve.Linear(0, 0, 1, 1);

        [SerializeField]
        private float fireSpeed = 15f;

        /// <summary>
        /// Number of crossings after the balls reach the walls. An odd count leaves each group on
        /// the wall opposite where it started.
        /// </summary>
        [SerializeField]
        private int loopCount = 1;

        /// <summary>
        /// Seconds of readyDelay passed to the moves of the last crossing only.
        /// </summary>
        [SerializeField]
        private float lastLoopDelay = 0f;

        /// <summary>
        /// Returned as SkillTargetPhase.
        /// </summary>
        [SerializeField]
        private int targetPhaseField = 1;

        /// <summary>
        /// base.Skill is not called, so the base class seed exchange does not run for this skill.
        /// </summary>
        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                RpcSkill();
                await DoSkillAsync(cancellationToken);
            }
            finally
            {
                Boss.SetAttackState(false);
            }

            // Reached only when DoSkillAsync completes. A cancellation or exception leaves through
            // finally and skips StopSkill.
            StopSkill();
        }

        public override int SkillTargetPhase => targetPhaseField;

        [ClientRpc]
        private void RpcSkill()
        {
            // The index goes up on every client, including a host, before the server check.
            Boss.SkillIndex++;

            // A host's server side already runs DoSkillAsync inside Skill, so returning here keeps
            // it from running twice.
            if (NetworkServer.active)
                return;

            // Started without awaiting, tied to the skill's cancellation source so that stopping
            // the skill also stops the client copy.
            InternalRpcSkill(SkillCancellationTokenSource.Token).Forget();
        }

        /// <summary>
        /// クライアント側での攻撃処理
        /// </summary>
        private async UniTask InternalRpcSkill(CancellationToken cancellationToken)
        {
            Boss.SetAttackState(true);
            try
            {
                await DoSkillAsync(cancellationToken);
            }
            finally
            {
                Boss.SetAttackState(false);
            }
        }

        private async UniTask DoSkillAsync(CancellationToken cancellationToken)
        {
            for (int i = 0; i < Boss.IronBalls.Count; i++)
            {
                // Set on every ball before any movement starts.
                Boss.IronBalls.ElementAt(i).Item.IgnorePush = true;
                Boss.IronBalls.ElementAt(i).Item.IsGrounded = false;
            }

            // 奇数と偶数で分ける
            var odd = new List<IronBallItem>();
            var even = new List<IronBallItem>();
            for (int i = 0; i < Boss.IronBalls.Count; i++)
            {
                // A null entry is skipped but still uses up its index. odd receives indices 0, 2,
                // 4 and even receives 1, 3, 5.
                if (Boss.IronBalls.ElementAt(i) == null)
                    continue;
                if (i % 2 == 0)
                    odd.Add(Boss.IronBalls.ElementAt(i));
                else
                    even.Add(Boss.IronBalls.ElementAt(i));
            }

            // 移動範囲計算
            var stageBounds = WorldBound.GetBounds(1);
            // The left and right edges of these bounds are the two walls the balls travel between.
            var moveX1 = stageBounds.min.x;
            var moveX2 = stageBounds.max.x;

            List<Vector2> destsA = new();
            List<Vector2> destsB = new();
            // One row is reserved per ball so that no two balls share a height.
            int totalBalls = odd.Count + even.Count;
            float centerY = stageBounds.center.y;
            float height = stageBounds.size.y;
            for (int i = 0; i < totalBalls; i++)
            {
                // With height 10, centerY 0 and four balls, the rows are -5, -2.5, 0 and 2.5. Rows
                // -5 and 0 go on the left wall for odd, and -2.5 and 2.5 go on the right wall for
                // even.
                float y = centerY + i * (height / totalBalls * 1f) - height / 2f;
                if (i % 2 == 0)
                    destsA.Add(new Vector2(moveX1, y));
                else
                    destsB.Add(new Vector2(moveX2, y));
            }

            // The pooled list goes back to the pool when the method exits.
            using var _ = CollectionPool<List<UniTask>, UniTask>.Get(out var toWallTasks);
            // Hover moves to the walls, run for both groups at once.
            if (odd.Count > 0)
            {
                // 1. 左右の壁に移動（予備移動）
                toWallTasks.Add(
                   MoveIronToPosition(odd.ToArray(),
                        destsA.ToArray(),
                        cancellationToken,
                        useHover: true,
                        curve: toWallCurve,
                        speedOverride: toWallSpeed
                   )
                );
            }
            if (even.Count > 0)
            {
                toWallTasks.Add(
                   MoveIronToPosition(even.ToArray(),
                        destsB.ToArray(),
                        cancellationToken,
                        useHover: true,
                        curve: toWallCurve,
                        speedOverride: toWallSpeed
                   )
                );
            }
            await UniTask.WhenAll(toWallTasks);

            // 2. ループ移動
            List<Vector2> destsAEx = new();
            List<Vector2> destsBEx = new();
            // On pass 0 odd heads to moveX2 and even heads to moveX1. Each later pass swaps the
            // direction, and every ball keeps its own row height.
            for (int loop = 0; loop < loopCount; loop++)
            {
                destsAEx.Clear();
                destsBEx.Clear();
                for (var i = 0; i < odd.Count; i++)
                {
                    var y = destsA[i].y;
                    destsAEx.Add(new Vector2(loop % 2 == 0 ? moveX2 : moveX1, y));
                }

                for (var i = 0; i < even.Count; i++)
                {
                    var y = destsB[i].y;
                    destsBEx.Add(new Vector2(loop % 2 == 0 ? moveX1 : moveX2, y));
                }

                List<UniTask> tasks = new();

                // ラスト周かつlastLoopDelay指定あり時のみ遅延移動を適用
                var loopDelay = (lastLoopDelay > 0f && loop == loopCount - 1) ? lastLoopDelay : 0f;

                // Every crossing is dangerous from its start to its end. When the boss is
                // awakened, fireSpeed is doubled inside MoveIronToPosition.
                if (odd.Count > 0)
                {
                    // 鉄球の位置に合わせた移動予定地点を作る
                    tasks.Add(
                        MoveIronToPosition(odd,
                            destsAEx,
                            cancellationToken,
                            useHover: false,
                            curve: fireCurve,
                            speedOverride: fireSpeed,
                            setDangerBefore: true,
                            resetDangerAfter: true,
                            readyDelay: loopDelay
                        )
                    );
                }

                if (even.Count > 0)
                {
                    tasks.Add(
                        MoveIronToPosition(even,
                            destsBEx,
                            cancellationToken,
                            useHover: false,
                            curve: fireCurve,
                            speedOverride: fireSpeed,
                            setDangerBefore: true,
                            resetDangerAfter: true,
                            readyDelay: loopDelay
                        )
                    );
                }

                // The next pass starts only after both groups have arrived, because its targets
                // assume the balls sit on the walls.
                await UniTask.WhenAll(tasks);
            }
        }
    }
}
