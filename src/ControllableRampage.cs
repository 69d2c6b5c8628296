/*
 * Runs a bullet rampage: the boss walks to the arena corner farthest from all players combined,
 * then faces along one of two axis directions toward the arena center. It then swings its aim
 * between the horizontal and vertical heading for _duration seconds while firing
 * _rotateBulletCount bullets spread over that time. Skill drives the sequence, JustMove handles
 * the walk and its animator flags, and Shot spawns each bullet along the current Direction. The
 * boss's SkillProgress is updated every frame of the sweep.
 */
using System.Collections.Generic;
using System.Threading;
using Core.Util.Extensions;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class ControllableRampage : ControllableSkillHolder
{
    [SerializeField] private int _rotateBulletCount = 50;
    [SerializeField] private float _attackSpeed = 2f;
    [SerializeField] private float _duration = 2f;
    [SerializeField] private float _attackRange = 3f;
    
    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    private List<Vector2> _rampagePosList = new();
    private MrFistWatch _mrFistWatch;
    private MrFistBoss _mrFistBoss;

    private float YRatio => _mrFistWatch.YRatio;
    
    /// <summary>
    /// Not usable while the boss is hot.
    /// </summary>
    public override bool IsAttackable => !_mrFistBoss.IsHot;
    public override int PhaseCondition => BossBase.CurrentPhase;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }
    private void ResetRampagePosList()
    {
        _rampagePosList.Clear();
        var worldBounds = System.Buffers.ArrayPool<Vector2>.Shared.Rent(4);
        WorldBound.GetVertices(2f, worldBounds);
        _rampagePosList.AddRange(worldBounds);
        System.Buffers.ArrayPool<Vector2>.Shared.Return(worldBounds);
        _rampagePosList.RemoveAll(pos => pos == Vector2.zero);
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Also halts any walk still in progress from JustMove.
        BossMove.StopMove();
    }

    private async UniTask JustMove(Vector2 targetPos)
    {
        BossAnimator.SetTrigger(IdleHash);
        // Takes 0.14 seconds per unit, so 10 units takes 1.4 s; the waits are clamped to at least
        // 0.2 s, while the move tween uses the raw time.
        var moveTime = Vector2.Distance(targetPos, BossBase.transform.position) * 0.14f;
        Direction = targetPos - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(targetPos, moveTime, Ease.Linear);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f, Ease.Linear);
        moveTime = Mathf.Max(moveTime, 0.2f);
        BossAnimator.SetBool(BossMove.IsMove, true);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);
        if (moveTime - 0.2f > 0f)
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken:SkillCancellationTokenSource.Token);
        BossAnimator.SetBool(BossMove.IsMove, false);
        await UniTask.WaitForSeconds(0.1f, cancellationToken:SkillCancellationTokenSource.Token);
    }
    
    /// <summary>
    /// Unlike the laser variant, picks the position with the largest summed distance to all
    /// players. If no candidate beats 0, for example with no players or no positions, it returns
    /// Vector2.zero.
    /// </summary>
    public Vector2 GetTargetMovePos()
    {
        var players = PlayerManager.Players;
        var maxDistance = 0f;
        var result = Vector2.zero;
        
        foreach (var pos in _rampagePosList)
        {
            float totalDistance = 0f;
            foreach (var player in players)
            {
                float distance = Vector2.Distance(pos, player.transform.position);
                totalDistance += distance;
            }

            if (totalDistance > maxDistance)
            {
                maxDistance = totalDistance;
                result = pos;
            }
        }
        return result;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (_rampagePosList.Count == 0)
        {
            ResetRampagePosList();
        }
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        Vector2 targetMovePos = GetTargetMovePos();
        Direction = (targetMovePos - (Vector2)BossBase.transform.position).normalized;
        await JustMove(targetMovePos);
        BossAnimator.SetTrigger(TakbamHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);

        // Heading of the approach walk, used to choose which axis to face first.
        float angle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        Vector2 centerPos = WorldBound.GetCenterPos();
        Direction = centerPos - targetMovePos;
        
        // Zeroing one Atan2 component snaps to an axis: targetAngle1 becomes 0 or 180 (horizontal
        // toward the center) and targetAngle2 becomes 90 or -90 (vertical). For example, a center
        // up and to the left of the corner gives 180 and 90.
        float targetAngle1 = Mathf.Atan2(0f, Direction.x) * Mathf.Rad2Deg;
        float targetAngle2 = Mathf.Atan2(Direction.y, 0f) * Mathf.Rad2Deg;
        // Swaps so that targetAngle1 is the angle with the smaller signed DeltaAngle from the
        // approach heading.
        if (Mathf.DeltaAngle(angle, targetAngle1) > Mathf.DeltaAngle(angle, targetAngle2))
        {
            (targetAngle1, targetAngle2) = (targetAngle2, targetAngle1);
        }
        Direction = Quaternion.Euler(0f, 0f, targetAngle1) * Vector2.right;
        _mrFistWatch.SetWatchDir(Direction, 0.35f, Ease.Linear);
        await UniTask.WaitForSeconds(0.35f, cancellationToken:cancellationToken);
        angle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        float currentAngle = angle;
        bool isMovingToTarget1 = true;

        // Runs on Time.time for _duration seconds, moving currentAngle toward one axis at speed
        // degrees per second and switching targets once it arrives.
        float startTime = Time.time;
        int shotCount = 0;
        float speed = _attackSpeed;
        Direction = Quaternion.Euler(0f, 0f, currentAngle) * Vector2.right;
        while (Time.time - startTime < _duration)
        {
            if (isMovingToTarget1)
            {
                currentAngle = Mathf.MoveTowardsAngle(currentAngle, targetAngle1, speed * Time.deltaTime);
                if (Mathf.Approximately(currentAngle, targetAngle1))
                {
                    isMovingToTarget1 = false;
                }
            }
            else
            {
                currentAngle = Mathf.MoveTowardsAngle(currentAngle, targetAngle2, speed * Time.deltaTime);
                if (Mathf.Approximately(currentAngle, targetAngle2))
                {
                    isMovingToTarget1 = true;
                }
            }

            Direction = Quaternion.Euler(0f, 0f, currentAngle) * Vector2.right;
            _mrFistWatch.SetWatchDir(Direction);
            _mrFistBoss.SkillProgress = (Time.time - startTime) / _duration;
            // Fires at most one bullet per frame, whenever the count falls behind progress times
            // _rotateBulletCount. With 50 bullets over 2 s that is one every 0.04 s, so slow
            // frames can leave the total short.
            if (shotCount < _mrFistBoss.SkillProgress * _rotateBulletCount)
            {
                Shot();
                shotCount++;
            }
            await UniTask.Yield(cancellationToken: SkillCancellationTokenSource.Token);
        }
        StopSkill();
    }

    private void Shot()
    {
        BossAnimator.SetTrigger(ShotHash);
        // The spawn point sits _attackRange along Direction, with y scaled by YRatio and lifted
        // 1.5; the bullet heads one more scaled Direction step from there.
        Vector3 origin = BossBase.transform.position + new Vector3(Direction.x, Direction.y * YRatio) * _attackRange + Vector3.up * 1.5f;
        BulletManager.Instance.CreateBullet(origin, origin + new Vector3(Direction.x, Direction.y * YRatio), BulletType.MonsterBullet, 20f, 6f, GetAttackEvent(default, 1f).Build());
        _mrFistBoss.OnShotBullet();
    }

    private void Swap(ref Vector2 first, ref Vector2 second)
    {
        (first, second) = (second, first);
    }
    
    public override bool Weaved() => true;
}
