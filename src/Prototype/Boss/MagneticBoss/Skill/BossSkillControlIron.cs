/*
 * Base class for magnetic-boss skills that move the boss's iron balls. MoveIronToPosition pairs
 * balls with target points, optionally reorders them, and either starts their moves one after
 * another with a fixed gap or starts them all at once. The other helpers apply one state change to
 * every ball in Boss.IronBalls together. Before base.Skill runs, Skill picks a seed and sends it
 * to clients through a ClientRpc. GetRandomOrder reads that RandomSeed, so a Random move order
 * comes out the same on every machine that received it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.MagneticBoss.Skill
{
    /// <summary>
    /// 鉄球を全体制御するボススキルクラス
    /// MagneticBossのSkillワーカーと鉄球の制御を行う
    /// </summary>
    public class BossSkillControlIron : BossSkill<MagneticBoss>
    {
        /// <summary>
        /// Picks the order used by GetOrderedTargets. That order is only applied when
        /// delayBetweenBalls is above zero.
        /// </summary>
        [SerializeField]
        protected MoveSequenceType moveSequenceType;

        /// <summary>
        /// With Reverse, the positions are flipped before pairing, so irons [a, b, c] with
        /// positions [p1, p2, p3] move a to p3, b to p2 and c to p1.
        /// </summary>
        [SerializeField]
        protected TargetAssignType targetAssignType;

        /// <summary>
        /// Seconds. BallIntervalMilliseconds truncates this to whole milliseconds, so the default
        /// 0.05 gives 50.
        /// </summary>
        [SerializeField]
        protected float ballInterval = 0.05f;

        /// <summary>
        /// Seconds waited after starting each ball's move. Zero or less starts every move at the
        /// same moment.
        /// </summary>
        [SerializeField]
        protected float delayBetweenBalls;

        /// <summary>
        /// 鉄球同士の移動挙動を参照した間隔(ミリ秒)
        /// </summary>
        protected int BallIntervalMilliseconds => (int)(ballInterval * 1000);

        /// <summary>Ordering/Randomを効かせるためのキャッシュ済み乱数</summary>
        protected int RandomSeed { get; set; } = 0;

        /// <summary>
        /// スキルを使用可能かどうか
        /// </summary>
        public sealed override bool IsAttackable => Boss.CheckCanUseSkill(this);

        private void Awake()
        {
        }

        /// <summary>
        /// The seed is created and sent before base.Skill runs, so clients already hold it when a
        /// Random order is shuffled.
        /// </summary>
        protected override UniTask Skill(CancellationToken cancellationToken)
        {
            // クライアント同期のためにランダムシードを設定
            GenerateRandomSeed();
            RpcInitializeRandomSeed(RandomSeed);

            return base.Skill(cancellationToken);
        }

        /// <summary>
        /// ランダムになる場合に同じシードを使用するように初期化
        /// </summary>
        [ClientRpc]
        private void RpcInitializeRandomSeed(int randomSeed)
        {
            // Runs on clients and overwrites their own seed with the one chosen by the caller of
            // Skill.
            RandomSeed = randomSeed;
        }

        /// <summary>
        /// ランダムシードを生成
        /// </summary>
        protected void GenerateRandomSeed()
        {
            // With the int overload of Random.Range the upper bound is exclusive, so int.MaxValue
            // itself is never drawn.
            RandomSeed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        }

        /// <summary>
        /// 鉄球を指定した位置に移動させる
        /// </summary>
        /// <param name="irons">使用する鉄球のリスト</param>
        /// <param name="positions">移動先の位置のリスト</param>
        /// <param name="useHover">浮遊移動を使用するか(デフォルトはfalse)</param>
        /// <param name="curve">移動に使用するアニメーションカーブ(オプション)</param>
        /// <param name="speedOverride">鉄球の移動速度をオーバーライド(オプション)</param>
        /// <param name="setDangerBefore">移動開始前に危険状態に設定するか(デフォルトはtrue)</param>
        /// <param name="resetDangerAfter">移動終了後に危険状態をリセットするか(デフォルトはtrue)</param>
        /// <param name="readyDelay">移動開始前の待機時間(秒)</param>
        protected async UniTask MoveIronToPosition(
            IReadOnlyCollection<IronBallItem> irons,
            IReadOnlyCollection<Vector2> positions,
            CancellationToken cancellationToken,
            bool useHover = false,
            AnimationCurve? curve = null,
            float? speedOverride = null,
            bool setDangerBefore = true,
            bool resetDangerAfter = true,
            float readyDelay = 0f
        )
        {
            // Flags every ball of the boss, not only those passed in irons. Nothing in this method
            // sets the flag back to false.
            SetBallsMoving(true);

            var sliceReadonlyTargets = targetAssignType switch
            {
                TargetAssignType.Reverse => positions.Reverse().ToArray(),
                _ => positions,
            };

            // Zip stops at the shorter input, so extra irons or extra positions are left out.
            var targets = irons.Zip(sliceReadonlyTargets, (iron, pos) => (iron, pos)).ToList();
            // Only the staggered branch below uses this ordered list. The all-at-once branch reads
            // targets in pairing order.
            var targetLists = GetOrderedTargets(targets);

            // 覚醒時の移動速度を変更
            speedOverride = Boss.IsAwakened
                ? speedOverride != null ? speedOverride * 2 : null
                : speedOverride;

            // speedOverride has just been doubled on an awakened boss (15 becomes 30), while a
            // null override stays null. Here each move is started without being awaited, and the
            // loop then pauses. Balls that are skipped do not add a pause. For example, three
            // balls moving with a delay of 0.2 start at 0, 0.2 and 0.4 seconds, and WhenAll is
            // reached after 0.6.
            if (delayBetweenBalls > 0)
            {
                List<UniTask> moveTasks = new();
                foreach (var (iron, pos) in targetLists)
                {
                    // A missing ball, or one already within 0.1 units of its target, gets no move.
                    if (iron == null || Vector2.Distance(iron.transform.position, pos) < 0.1f)
                        continue;

                    var moveTask = useHover
                        ? iron.HoverMoveAsync(pos, cancellationToken, speedOverride)
                        : iron.MoveAsync(pos, cancellationToken, curve, speedOverride, setDangerBefore, resetDangerAfter, readyDelay);

                    moveTasks.Add(moveTask);

                    // If the token is cancelled here, this throws and the loop stops. Moves
                    // already started share the same token.
                    await UniTask.WaitForSeconds(delayBetweenBalls, cancellationToken: cancellationToken);
                }

                // Returns only once every started move has finished, including the slowest one.
                await UniTask.WhenAll(moveTasks);
            }
            else
            {
                // 各鉄球の移動タスクを作成
                await UniTask.WhenAll(
                    targets.Select(
                        target => UniTask.Create(async () =>
                        {
                            // Each ball's move is wrapped in its own task, so these checks run per
                            // ball and every move runs in parallel.
                            if (target.iron == null)
                                return;

                            // The same 0.1-unit rule as the staggered branch.
                            if (Vector2.Distance(target.iron.transform.position, target.pos) < 0.1f)
                                return;

                            if (useHover)
                            {
                                await target.iron.HoverMoveAsync(target.pos, cancellationToken, speedOverride);
                            }
                            else
                            {
                                await target.iron.MoveAsync(
                                    target.pos, cancellationToken, curve, speedOverride, setDangerBefore, resetDangerAfter, readyDelay);
                            }
                        })
                    ).ToArray()
                );
            }
        }

        /// <summary>
        /// A move up into formation (isMoveToUp) is harmless; any other move is dangerous from start to
        /// end. delay is the wait before the move starts.
        /// </summary>
        protected UniTask MoveIronToPosition(IReadOnlyCollection<IronBallItem> irons, IReadOnlyCollection<Vector2> positions,
            CancellationToken cancellationToken, bool useHover, AnimationCurve? curve, float? speedOverride,
            bool isMoveToUp, float delay) =>
            MoveIronToPosition(irons, positions, cancellationToken, useHover, curve, speedOverride,
                setDangerBefore: !isMoveToUp, resetDangerAfter: !isMoveToUp, readyDelay: delay);

        /// <summary>
        /// MoveSequenceTypeの指定に従って目標を変更して返す
        /// </summary>
        private List<(IronBallItem, Vector2)> GetOrderedTargets(List<(IronBallItem, Vector2)> targets)
        {
            // FromFirst and any unlisted value return the very list that was passed in.
            return moveSequenceType switch
            {
                MoveSequenceType.FromFirst => targets,
                MoveSequenceType.FromLast => ((IEnumerable<(IronBallItem, Vector2)>)targets).Reverse().ToList(),
                MoveSequenceType.FromOutsideIn => GetOutsideInOrder(targets),
                MoveSequenceType.FromInsideOut => GetInsideOutOrder(targets),
                MoveSequenceType.Random => GetRandomOrder(targets),
                _ => targets
            };
        }

        /// <summary>外→内に回っていく順番のターゲットリストを返す</summary>
        private List<(IronBallItem, Vector2)> GetOutsideInOrder(List<(IronBallItem, Vector2)> targets)
        {
            // Takes elements alternately from the front and the back. With five targets indexed 0
            // to 4 the result is 0, 4, 1, 3, 2, and an empty list gives an empty result.
            var outsideInTargets = new List<(IronBallItem, Vector2)>();

            int left = 0;
            int right = targets.Count - 1;
            bool isLeft = true;

            while (left <= right)
            {
                if (isLeft)
                {
                    outsideInTargets.Add(targets[left]);   // 左端要素追加
                    left++;
                }
                else
                {
                    outsideInTargets.Add(targets[right]);  // 右端要素追加
                    right--;
                }
                isLeft = !isLeft; // 左右交互
            }

            return outsideInTargets;
        }

        /// <summary>内側→外側に回っていく順番のターゲットリストを返す</summary>
        private List<(IronBallItem, Vector2)> GetInsideOutOrder(List<(IronBallItem, Vector2)> targets)
        {
            var insideOutTargets = new List<(IronBallItem, Vector2)>();
            // Starts at index Count / 2 and then takes one step left and one step right in turn,
            // skipping a side once it runs out. With five targets the result is 2, 1, 3, 0, 4.
            // With four targets it is 2, 3, 1, 0.
            int center = targets.Count / 2;
            int left = center;
            int right = center + 1;
            // 要素数が奇数の場合、中央要素を先に追加
            if (targets.Count % 2 == 1)
            {
                insideOutTargets.Add(targets[center]);
                left--;
            }

            // 中央から左右に1つずつ追加（境界をまたがないようにチェック）
            while (left >= 0 || right < targets.Count)
            {
                if (left >= 0)
                {
                    insideOutTargets.Add(targets[left]);  // 左端要素追加
                    left--;
                }

                if (right < targets.Count)
                {
                    insideOutTargets.Add(targets[right]); // 右端要素追加
                    right++;
                }
            }

            return insideOutTargets;
        }

        /// <summary>ターゲットリストをシャッフルして返す</summary>
        private List<(IronBallItem, Vector2)> GetRandomOrder(List<(IronBallItem, Vector2)> targets)
        {
            // A new generator is built from RandomSeed on each call, so the same seed and the same
            // list length give the same permutation each time.
            var random = new System.Random(RandomSeed);
            // The shuffle works on a copy, so the caller's list keeps its order.
            var shuffled = targets.ToList();

            // Fisher-Yatesアルゴリズムでシャッフル
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                // Next(i + 1) returns a value from 0 to i inclusive, so an element may stay where
                // it is.
                int randomIndex = random.Next(i + 1);
                (shuffled[i], shuffled[randomIndex]) = (shuffled[randomIndex], shuffled[i]);
            }

            return shuffled;
        }

        /// <summary>
        /// リスト内のアイテムをDangerous状態にする
        /// </summary>
        protected async UniTask SetBallsAnimatorDangerousStateAsync(CancellationToken cancellationToken)
        {
            // All balls run their animator change at once, and the method finishes when the last
            // one does.
            var tasks = new List<UniTask>();
            foreach (var ball in Boss.IronBalls)
            {
                tasks.Add(ball.SetAnimatorDangerousState(cancellationToken));
            }

            await UniTask.WhenAll(tasks);
        }

        /// <summary>
        /// リスト内のアイテムを移動中状態にする
        /// </summary>
        protected void SetBallsMoving(bool isMoving)
        {
            // Applies to every ball of the boss, whichever balls a move actually uses.
            foreach (var ball in Boss.IronBalls)
            {
                ball.IsMoving = isMoving;
            }
        }

        /// <summary>
        /// リスト内のアイテムがDangerous状態の時にResetItemDangerStateを行う
        /// </summary>
        protected async UniTask ResetItemDangerStateAsync(CancellationToken cancellationToken)
        {
            var tasks = new List<UniTask>();
            foreach (var ball in Boss.IronBalls)
            {
                // Every ball gets the call, and the ball's own ResetItemDangerState is what acts
                // on its current state.
                tasks.Add(ball.ResetItemDangerState(cancellationToken));
            }

            await UniTask.WhenAll(tasks);
        }
    }
}
