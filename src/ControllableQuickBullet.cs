/*
 * Plays a fist's rapid-fire move. Skill sets the Rock fist type, starts a fire-and-forget back-off
 * of 4 units away from the target and fires the Takbam trigger. For each of _attackCount volleys,
 * it waits for the boss to expose a ShotTransform and aims below the target's predicted position.
 * It then turns the watch to the sweep's start angle and sweeps to the end angle over _attackTime,
 * firing bullets from the shot transform. SkillProgress rises with the shots, and StopSkill halts
 * movement.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
public class ControllableQuickBullet : ControllableSkillHolder
{
    [SerializeField] private int _bulletCount = 8;
    [SerializeField] private float _attackTime = 2f;
    [SerializeField] private float _height = 1.5f;
    [SerializeField] private int _attackCount = 2;
    [SerializeField] private float _boundDistance = 3f;

    MrFistWatch _mrFistWatch;
    MrFistBoss _mrFistBoss;
    static readonly int ShotHash = Animator.StringToHash("Shot");
    static readonly int TakbamHash = Animator.StringToHash("Takbam");

    // Idle 상태 이름을 저장할 필드
    static readonly int IdleHash = Animator.StringToHash("Idle");


    public override bool IsAttackable => !_mrFistBoss.IsHot && false;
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
    /// Finds the world-bound vertex closest to the current entity's centre and steps _boundDistance
    /// toward the world centre from it, giving a point just inside that corner.
    /// </summary>
    private Vector2 GetAttackStartPos()
    {
        Vector2 targetPos = WorldBound.FindClosestVertexPoint(BossBase.CurrentEntity.Center.position);
        Vector2 cornerToCenter = WorldBound.Center - targetPos;
        targetPos += cornerToCenter.normalized * _boundDistance;
        return targetPos;
    }

    async UniTask JustMoveBackWord(Vector2 targetPos)
    {
        float moveTime = 0.15f + _attackTime;
        Direction = (targetPos - (Vector2)BossBase.transform.position);
        // Direction ends up pointing from the destination back to the fist, so the watch faces
        // away from the way the fist moves.
        Direction = -Direction;
        BossMove.MoveToTarget(targetPos, moveTime);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f);

        // The waits below total 0.1 + (moveTime - 0.2) + 0.1 = moveTime. The 0.2 floor keeps the
        // middle wait from going negative, so with _attackTime 2 the wait lasts 2.15 s.
        moveTime = Mathf.Max(moveTime, 0.2f);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);
        if (moveTime - 0.2f > 0)
        {
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken: SkillCancellationTokenSource.Token);
        }
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);
    }

    /// <summary>
    /// Volleys wait on this until the boss exposes a shot transform.
    /// </summary>
    private bool IsAnyShotTransformActive()
    {
        return _mrFistBoss.ShotTransform != null;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        Direction = (Vector2)Target.transform.position - (Vector2)BossBase.transform.position;
        // A point 4 units behind the fist, on the side away from the target.
        Vector3 targetPos = transform.position - (Vector3)(Direction.normalized * 4f);
        JustMoveBackWord(targetPos).Forget();
        BossAnimator.SetTrigger(TakbamHash);
        for (int i = 0; i < _attackCount; i++)
        {
            await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cancellationToken);
            Vector3 pos = Target.Center.position;
            if (Target is Player player)
            {
                // Players are aimed at their position 0.15 s ahead, the same time the watch takes
                // to reach the sweep's start angle.
                pos = player.GetFuturePosition(0.15f);
            }
            // The aim point is lowered by _height, 1.5 units by default.
            Direction = (pos - Vector3.up * _height - transform.position).normalized;
            (Vector2 min, Vector2 max) = _mrFistWatch.GetMinMaxAngle(Direction);
            _mrFistWatch.SetWatchDir(min, 0.15f);

            await UniTask.WaitForSeconds(0.15f, cancellationToken: cancellationToken);
            _mrFistWatch.SetWatchDir(max, _attackTime);

            float startTime = Time.time;
            int shotCount = 0;
            while (Time.time - startTime < _attackTime)
            {
                await UniTask.Yield(cancellationToken);
                // Shot n fires once the elapsed time passes n * _attackTime / _bulletCount: every
                // 0.25 s for 2 s and 8 bullets, with the first on the first frame. shotCount grows
                // only when a shot fires, so frames without a ShotTransform delay shots rather
                // than drop them.
                if (Time.time - startTime > _attackTime / _bulletCount * shotCount)
                {
                    Transform shotTransform = _mrFistBoss.ShotTransform;
                    if (shotTransform == null)
                    {
                        continue;
                    }
                    shotCount++;
                    BossAnimator.SetTrigger(ShotHash);
                    NetworkSingleton<BulletManager>.Instance.CreateBullet(shotTransform.position, shotTransform.position + shotTransform.up, BulletType.MrFistFast, 20f, 6f, GetAttackEvent().Build());
                }
                // Progress is measured against twice _bulletCount, so a full volley of 8 gives
                // 0.5. shotCount resets each volley, so the value starts again from 0 in the next
                // one.
                _mrFistBoss.SkillProgress = Mathf.Lerp(0, 1, shotCount / (_bulletCount * 2f));
            }
        }

        StopSkill();
    }
}
