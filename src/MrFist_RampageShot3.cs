/*
 * Skill runs in steps that share the inherited Direction field: pick and glide to the corner, turn
 * the watch to the horizontal line, sweep the angle each frame, then StopSkill. Shot aims along
 * whatever Direction the current frame set. The sweep writes SkillProgress on the boss every frame
 * and paces bullets against it. StopSkill also halts any glide BossMove is still running.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// The fist's rampage: it moves to the arena corner farthest from the players in total, then sweeps
/// a bullet stream back and forth between the horizontal and vertical lines toward the centre for
/// _duration seconds, firing _rotateBulletCount bullets in all.
/// </summary>
public class MrFist_RampageShot3 : BossSkillHolder
{
    /// <summary>
    /// Bullets are spread over the progress, at most one per frame: over 2 s at 60 fps (about 120
    /// frames) all 50 fire, but a count above the frame count fires fewer.
    /// </summary>
    [SerializeField] private int _rotateBulletCount = 50;
    /// <summary>
    /// Degrees per second of the sweep. The two lines are 90° apart, so at 45 one leg takes 2 s and
    /// a 2 s _duration covers about one leg.
    /// </summary>
    [SerializeField] private float _attackSpeed = 45f;
    [SerializeField] private float _duration = 2f;
    /// <summary>
    /// Distance ahead of the boss, along the aim, where each bullet starts.
    /// </summary>
    [SerializeField] private float _attackRange = 3f;

    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    /// <summary>
    /// Filled on the first cast from WorldBound and reused by every later cast.
    /// </summary>
    private readonly List<Vector2> _corners = new();
    private MrFistWatch _mrFistWatch;
    private MrFistBoss _mrFistBoss;

    private float YRatio => _mrFistWatch.YRatio;

    public override bool IsAttackable => !_mrFistBoss.IsHot;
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

    private Vector2 GetFarthestCorner()
    {
        if (_corners.Count == 0)
        {
            var vertices = new Vector2[4];
            WorldBound.GetVertices(2f, vertices);
            _corners.AddRange(vertices);
        }
        // With no players, every total is 0, none beats maxDistance, and the centre is returned.
        var result = WorldBound.GetCenterPos();
        var maxDistance = 0f;
        foreach (var corner in _corners)
        {
            float total = 0f;
            foreach (var player in PlayerManager.Players)
            {
                total += Vector2.Distance(corner, player.transform.position);
            }
            // Strict comparison: on a tie the earlier corner is kept.
            if (total > maxDistance)
            {
                maxDistance = total;
                result = corner;
            }
        }
        return result;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        Vector2 corner = GetFarthestCorner();
        BossAnimator.SetTrigger(IdleHash);
        // 0.14 s per unit, at least 0.2 s: 10 units take 1.4 s, and 1 unit takes 0.2 s rather than
        // 0.14 s.
        float moveTime = Mathf.Max(Vector2.Distance(corner, BossBase.transform.position) * 0.14f, 0.2f);
        Direction = corner - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(corner, moveTime, Ease.Linear);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f, Ease.Linear);
        BossAnimator.SetBool(BossMove.IsMove, true);
        await UniTask.WaitForSeconds(moveTime, cancellationToken: cancellationToken);
        BossAnimator.SetBool(BossMove.IsMove, false);

        BossAnimator.SetTrigger(TakbamHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        Vector2 toCenter = WorldBound.GetCenterPos() - corner;
        // horizontal is 0° when the centre lies to the right and 180° when it lies to the left;
        // vertical is 90° up or -90° down. For toCenter (5, 3), the sweep runs between 0° and 90°.
        float horizontal = Mathf.Atan2(0f, toCenter.x) * Mathf.Rad2Deg;
        float vertical = Mathf.Atan2(toCenter.y, 0f) * Mathf.Rad2Deg;
        Direction = Quaternion.Euler(0f, 0f, horizontal) * Vector2.right;
        _mrFistWatch.SetWatchDir(Direction, 0.35f, Ease.Linear);
        await UniTask.WaitForSeconds(0.35f, cancellationToken: cancellationToken);

        float angle = horizontal;
        float goal = vertical;
        float startTime = Time.time;
        int shotCount = 0;
        // The loop ends after _duration even partway through a leg.
        while (Time.time - startTime < _duration)
        {
            angle = Mathf.MoveTowardsAngle(angle, goal, _attackSpeed * Time.deltaTime);
            if (Mathf.Approximately(Mathf.DeltaAngle(angle, goal), 0f))
            {
                // Once the angle reaches its goal, the goal swaps, so the stream sweeps back.
                goal = goal == vertical ? horizontal : vertical;
            }
            Direction = Quaternion.Euler(0f, 0f, angle) * Vector2.right;
            _mrFistWatch.SetWatchDir(Direction);
            _mrFistBoss.SkillProgress = (Time.time - startTime) / _duration;
            // With 50 bullets, at progress 0.5 the count climbs to 25 and no further.
            if (shotCount < _mrFistBoss.SkillProgress * _rotateBulletCount)
            {
                Shot();
                shotCount++;
            }
            await UniTask.Yield(cancellationToken);
        }
        StopSkill();
    }

    private void Shot()
    {
        BossAnimator.SetTrigger(ShotHash);
        // The vertical part is scaled by YRatio and not normalised, so bullets start nearer the
        // boss when aiming up or down.
        Vector3 aim = new Vector3(Direction.x, Direction.y * YRatio);
        Vector3 origin = BossBase.transform.position + aim * _attackRange + Vector3.up * 1.5f;
        BulletManager.Instance.CreateBullet(origin, origin + aim, BulletType.MonsterBullet, 20f, 6f, GetAttackEvent(default, 1f).Build());
        _mrFistBoss.OnShotBullet();
    }
}
