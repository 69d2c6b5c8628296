/*
 * Runs a boss attack that circles the arena while spraying bullets. Skill builds four corner
 * points inset from the world bounds and moves to the nearest one with JustMove. The boss then
 * faces the arena center, and for _attackCount legs it moves to the next corner in list order. On
 * each leg it calls Shot, which sweeps the watch between two angles and fires bullets spaced
 * evenly in time. The speed of each leg is interpolated from _minSpeed toward _maxSpeed, and
 * SkillProgress is updated after each leg. The skill cannot be picked while the boss reports
 * IsHot.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using ZLinq;

public class MrFist_RampageShot : BossSkillHolder
{
    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");
    [SerializeField]
    private int _bulletByDistance = 8;

    [SerializeField]
    private float _minSpeed = 10f;

    [SerializeField]
    private float _maxSpeed = 20f;

    [SerializeField]
    private int _attackCount = 2;

    [SerializeField]
    private float _boundDistance = 3f;

    private MrFistWatch _mrFistWatch;

    private MrFistBoss _mrFistBoss;

    private const float ShotTime = 0.1f;

    /// <summary>
    /// Reads _mrFistBoss without a null check, so the boss must be a MrFistBoss.
    /// </summary>
    public override bool IsAttackable => !_mrFistBoss.IsHot;
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
    }


    /// <summary>
    /// The corners are in the order bottom-left, top-left, top-right, bottom-right, each moved
    /// _boundDistance inward. Stepping index + 1 mod 4 therefore walks the rectangle's edges in
    /// sequence.
    /// </summary>
    private List<Vector2> GetRectangleOutsideWorldBound()
    {
        Bounds bound = WorldBound.Collider2D.bounds;
        var moveDis = _boundDistance;
        var poses = new List<Vector2>()
        {
            new Vector2(bound.min.x + moveDis, bound.min.y + moveDis),
            new Vector2(bound.min.x + moveDis, bound.max.y - moveDis),
            new Vector2(bound.max.x - moveDis, bound.max.y - moveDis),
            new Vector2(bound.max.x - moveDis, bound.min.y + moveDis)
        };

        return poses;
    }

    private async UniTask JustMove(Vector2 targetPos)
    {
        BossAnimator.SetTrigger(IdleHash);

        var dis = Vector2.Distance(targetPos, BossBase.transform.position);
        // Travel time is 0.2 s per unit of distance. The watch turns over half that time.
        float moveTime = dis * 0.2f;
        Direction = targetPos - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(targetPos, moveTime);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2);

        // The clamp to at least 0.2 s keeps the waits below non-negative. The waits are 0.1, then
        // moveTime - 0.2, then 0.1, which adds up to moveTime. A 10-unit move gives 2 s: 0.1 + 1.8
        // + 0.1.
        moveTime = Mathf.Max(moveTime, 0.2f);

        BossAnimator.SetBool(global::BossMove.IsMove, true);
        await UniTask.WaitForSeconds(ShotTime, cancellationToken: SkillCancellationTokenSource.Token);

        if (moveTime - 0.2f > 0)
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken: SkillCancellationTokenSource.Token);

        BossAnimator.SetBool(global::BossMove.IsMove, false);
        await UniTask.WaitForSeconds(ShotTime, cancellationToken: SkillCancellationTokenSource.Token);

    }
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        var poses = GetRectangleOutsideWorldBound();
        // Picks the index of the corner nearest the boss by sorting index pairs by distance.
        var closestIndex = poses.Select((pos, index) => (pos, index)).OrderBy(x => Vector2.Distance(x.pos, BossBase.transform.position)).First().index;

        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        await JustMove(poses[closestIndex]);

        BossAnimator.SetTrigger(TakbamHash);
        Direction = (WorldBound.Center - (Vector2)BossBase.transform.position).normalized;
        _mrFistWatch.SetWatchDir(Direction, 0.35f);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        await UniTask.WaitForSeconds(0.35f, cancellationToken: cancellationToken);

        float moveSpeed = _minSpeed;
        for (int i = 0; i < _attackCount; i++)
        {
            var nextIndex = (closestIndex + 1) % 4;
            Vector2 attackStartPos = poses[closestIndex];
            Vector2 attackEndPos = poses[nextIndex];
            float length = Vector2.Distance(attackStartPos, attackEndPos);
            // This gives the perpendicular (-y, x) of the start-minus-end direction. Going up the
            // left edge, the direction is (0,-1) and the perpendicular is (1,0), which points into
            // the arena.
            Vector2 dirToAttackEnd = (attackStartPos - attackEndPos).normalized;
            Vector2 normalizeDir = new Vector2(-dirToAttackEnd.y, dirToAttackEnd.x);
            (Vector2 minAngle, Vector2 maxAngle) = _mrFistWatch.GetMinMaxAngle(normalizeDir);

            var minPos = attackStartPos + minAngle;
            var maxPos = attackStartPos + maxAngle;
            // After the swap, minAngle is the offset whose point lies farther from the leg's end,
            // and Shot's sweep starts from that offset.
            if (Vector2.Distance(attackEndPos, minPos) < Vector2.Distance(attackEndPos, maxPos))
            {
                Swap(ref minAngle, ref maxAngle);
            }

            // The fraction is i / _attackCount, so the last leg stays below _maxSpeed. With 2 legs
            // the speeds are 10 and 15.
            moveSpeed = Mathf.Lerp(_minSpeed, _maxSpeed, (float)i / _attackCount);
            float duration = length / moveSpeed;
            // With the default of 8 bullets per unit, a 10-unit leg asks for 80 bullets.
            int bulletCount = Mathf.CeilToInt(length * _bulletByDistance);
            BossMove.MoveToTarget(attackEndPos, duration);
            await Shot(minAngle, maxAngle, duration, bulletCount);
            _mrFistBoss.SkillProgress = (float)(i + 1)/_attackCount;
            closestIndex = nextIndex;
        }

        StopSkill();

    }

    private void Swap(ref Vector2 first, ref Vector2 second)
    {
        var tempPos = first;
        first = second;
        second = tempPos;
    }

    /// <summary>
    /// The first ShotTime seconds turn the watch to min. The rest of the duration sweeps toward max
    /// while firing.
    /// </summary>
    private async UniTask Shot(Vector2 min, Vector2 max, float duration, int bulletCount)
    {
        _mrFistWatch.SetWatchDir(min, ShotTime);

        await UniTask.WaitForSeconds(ShotTime, cancellationToken: SkillCancellationTokenSource.Token);

        duration -= ShotTime;
        float startTime = Time.time;
        int shotCount = 0;
        _mrFistWatch.SetWatchDir(max, duration);

        while (Time.time - startTime < duration)
        {
            // The next bullet is due once elapsed time passes shotCount * duration / bulletCount,
            // so the first one fires on the first frame. At most one bullet leaves per frame.
            if (Time.time - startTime > duration / bulletCount * shotCount)
            {
                Transform shotTransform = _mrFistBoss.ShotTransform;

                shotCount++;
                BossAnimator.SetTrigger(ShotHash);
                NetworkSingleton<BulletManager>.Instance.CreateBullet(
                    shotTransform.position,
                    shotTransform.position + shotTransform.up, BulletType.MonsterBullet, 20f, 6f, GetAttackEvent(default).Build());

                _mrFistBoss.OnShotBullet();
            }

            await UniTask.Yield(SkillCancellationTokenSource.Token);

        }
    }

}
