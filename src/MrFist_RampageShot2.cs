/*
 * Runs a boss attack that spins in place and fires bullets. Skill moves the boss to the world
 * center with JustMove and switches fist types. For _duration seconds it then turns Direction at a
 * rate interpolated from _attackSpeed to _maxAttackSpeed, and calls Shot each time the turned
 * angle crosses another 1/_rotateBulletCount of a full circle. SkillProgress follows the elapsed
 * fraction. Each bullet starts from a point offset along Direction, and the y part of that offset
 * is flattened by the watch's YRatio.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class MrFist_RampageShot2 : BossSkillHolder
{
    [SerializeField]
    private int _rotateBulletCount = 50;

    [SerializeField]
    private float _attackSpeed = 2;

    [SerializeField]
    private float _maxAttackSpeed = 1f;

    [SerializeField]
    private float _duration = 2f;

    [SerializeField]
    private float _attackRange = 3f;
    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");
    private MrFistWatch _mrFistWatch;

    private MrFistBoss _mrFistBoss;

    private float YRatio => _mrFistWatch.YRatio;

    public override bool IsAttackable => !_mrFistBoss.IsHot;

    /// <summary>
    /// Returns the boss's current phase rather than a fixed value.
    /// </summary>
    public override int PhaseCondition => BossBase.CurrentPhase;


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

    private async UniTask JustMove(Vector2 targetPos)
    {
        BossAnimator.SetTrigger(IdleHash);

        var dis = Vector2.Distance(targetPos, BossBase.transform.position);
        // Travel time is 0.2 s per unit of distance. The clamp below keeps the three waits, 0.1,
        // moveTime - 0.2 and 0.1, non-negative.
        float moveTime = dis * 0.2f;
        Direction = targetPos - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(targetPos, moveTime);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2);

        moveTime = Mathf.Max(moveTime, 0.2f);

        BossAnimator.SetBool(global::BossMove.IsMove, true);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);

        if (moveTime - 0.2f > 0)
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken: SkillCancellationTokenSource.Token);

        BossAnimator.SetBool(global::BossMove.IsMove, false);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);

    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        await JustMove(WorldBound.Center);

        BossAnimator.SetTrigger(TakbamHash);
        Direction = (WorldBound.Center - (Vector2)BossBase.transform.position).normalized;
        _mrFistWatch.SetWatchDir(Direction, 0.35f);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        await UniTask.WaitForSeconds(0.35f, cancellationToken: cancellationToken);

        // The angle is in degrees, measured from the x axis. It grows by the interpolated speed
        // times the frame time, so the speeds are in degrees per second.
        float startAngle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        float currentAngle = startAngle;
        float startTime = Time.time;
        int shotCount = 0;
        float startSpeed = _attackSpeed;
        float endSpeed = _maxAttackSpeed;

        Direction = (Vector2)(Quaternion.Euler(0, 0, currentAngle) * Vector2.right);

        while (Time.time - startTime < _duration)
        {
            float time = (Time.time - startTime) / _duration;
            float currentSpeed = Mathf.Lerp(startSpeed, endSpeed, time);
            currentAngle += currentSpeed * Time.deltaTime;

            Direction = (Vector2)(Quaternion.Euler(0, 0, currentAngle) * Vector2.right);
            _mrFistWatch.SetWatchDir(Direction);
            _mrFistBoss.SkillProgress = time;

            // Bullets owed so far = floor(_rotateBulletCount * turned / 360). The default of 50
            // gives one bullet per 7.2 degrees. At most one fires per frame, and none fire while
            // the turned angle is not positive.
            int bulletCount = Mathf.FloorToInt(_rotateBulletCount * ((currentAngle - startAngle) / 360));

            if (shotCount < bulletCount)
            {
                Shot();
                shotCount++;
            }


            await UniTask.Yield(SkillCancellationTokenSource.Token);
        }

        StopSkill();
    }

    private void Shot()
    {
        BossAnimator.SetTrigger(ShotHash);
        // The shot trigger is still set when ShotTransform is missing, but no bullet is made. Its
        // position is not used for the spawn point.
        if (_mrFistBoss.ShotTransform == null)
            return;

        // The spawn point is _attackRange units out along Direction, with y scaled by YRatio, and
        // then raised by 1.5 units. The bullet heads along the same flattened direction.
        Vector3 pos = BossBase.transform.position + new Vector3(Direction.x, Direction.y * YRatio) * _attackRange +
                      Vector3.up * 1.5f;
        NetworkSingleton<BulletManager>.Instance.CreateBullet(
            pos,
            pos + new Vector3(Direction.x, Direction.y * YRatio), BulletType.MonsterBullet, 20f, 6f, GetAttackEvent(default).Build());
        _mrFistBoss.OnShotBullet();
    }


    private void Swap(ref Vector2 first, ref Vector2 second)
    {
        var tempPos = first;
        first = second;
        second = tempPos;
    }
}
