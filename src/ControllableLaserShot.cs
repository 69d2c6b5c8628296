/*
 * Moves the boss to a point set inward from the world-bound corner nearest it, then fires up to
 * repeatCount lasers at the target. Each laser waits for the boss's shot transform, follows it
 * every frame, shows a warning, turns on and stays on for duration while the watch sweeps from a
 * min to a max angle. The server drives this loop and calls RpcLaser once per laser, so each
 * non-host client plays its own copy through LaserAsync with a cancellation source it stores. On
 * the server, StopSkill sends RpcStopLaser and disposes every handle still in _activeLasers. The
 * skill loop checks that list before disposing a handle, so a handle already cleared by a stop is
 * not disposed there a second time.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Prototype.Boss.LaserBoss;
using Prototype.Boss.LaserBoss.Skill;
using UnityEngine;

public class ControllableLaserShot : ControllableSkillHolder
{
    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    [Header("Prefab")]
    [SerializeField] private LaserOrigin laserOriginPrefab;
    
    [SerializeField] private float width = 1f;
    [SerializeField] private float duration = 5f;
    [SerializeField] private float warningTime = 0.5f;

    [SerializeField] private float _boundDistance = 3f;
    [SerializeField] private float _height = 1.5f;

    [SerializeField] private int repeatCount = 3;
    
    private MrFistBoss _mrFistBoss = null;
    private MrFistWatch _mrFistWatch = null;
    
    private List<LaserHandle> _activeLasers = new List<LaserHandle>();
    
    private List<CancellationTokenSource> _clientLaserCancellationTokenSources = new List<CancellationTokenSource>();
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The skill needs the MrFist watch and boss types, and Init throws if it is given any
        // other types.
        _mrFistWatch = bossWatch as MrFistWatch ?? throw new System.InvalidOperationException();
        _mrFistBoss = bossBase as MrFistBoss ?? throw new System.InvalidOperationException();
    }
    
    public Vector2 GetAttackStartPos()
    {
        // Start from the world-bound corner nearest the boss entity's center.
        Vector2 start = WorldBound.FindClosestVertexPoint(BossBase.CurrentEntity.Center.position);

        // Only its direction is used.
        Vector2 cornerToCenter = WorldBound.Center - start;
        // Move the point _boundDistance toward the world center, e.g. corner (10,10), center
        // (0,0), distance 3 gives (7.88, 7.88).
        start += cornerToCenter.normalized * _boundDistance;
        return start;
    }

    /// <summary>
    /// Used as the wait predicate: true once the boss exposes a shot transform.
    /// </summary>
    private bool IsAnyShotTransformActive()
    {
        return _mrFistBoss.ShotTransform != null;
    }
    
    public Entity GetFarthestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        Entity target = Target;
        // Starting at float.MinValue means the first player is always taken; with no players the
        // current Target is returned.
        float targetDistance = float.MinValue;
        foreach (var player in players)
        {
            float distance = Vector2.Distance(player.transform.position, position);
            if (distance > targetDistance)
            {
                targetDistance = distance;
                target = player;
            }
        }
        return target;
    }
    
    public float GetMoveTime()
    {
        // 0.2 seconds per unit of distance, the same formula Skill uses for its move, e.g. 10
        // units takes 2 seconds.
        return (Vector2.Distance(GetAttackStartPos(), BossBase.transform.position) * 0.2f);
    }
    
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(IdleHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);

        Vector2 start = GetAttackStartPos();

        float moveTime = Vector2.Distance(start, BossBase.transform.position) * 0.2f;
        Direction = start - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(start, moveTime, Ease.OutCubic);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2, Ease.OutCubic);
        // The tween gets the raw time, but the waits below use at least 0.2. The waits add up to
        // moveTime: 0.1 + (moveTime - 0.2) + 0.1, so a 0.1 s move still waits 0.2 s.
        moveTime = Mathf.Max(moveTime, 0.2f);
        BossAnimator.SetBool(BossMove.IsMove, true);
        
        await UniTask.WaitForSeconds(0.1f, cancellationToken: cancellationToken, ignoreTimeScale: false);
        if (moveTime - 0.2f > 0)
        {
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken: cancellationToken, ignoreTimeScale: false);
        }
        BossAnimator.SetBool(BossMove.IsMove, false);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: cancellationToken, ignoreTimeScale: false);
        
        
        BossAnimator.SetTrigger(TakbamHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        
        // Target is checked only after the move, so a lost target still costs the repositioning.
        if (Target == null)
        {
            StopSkill();
            return;
        }
        
        for (int i = 0; i < repeatCount; i++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }
            
            // Clients are told to start their copy before the server builds its own handle.
            RpcLaser();
            using LaserHandle handle = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width);
            _activeLasers.Add(handle);
            // A separate source lets the finally block stop the follow loop even when the skill
            // token is not cancelled.
            CancellationTokenSource followTokenSource = new CancellationTokenSource();
            try
            {
                //shotTransform이 활성화될때까지 대기 (공격 애니메이션 종료됨)
                await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cancellationToken);
                
                //레이저 따라가게
                LaserFollowAsync(followTokenSource, handle.Origin.transform).Forget();
                
                // For players, aim at where they are predicted to be once the warning ends.
                Vector3 position = Target.Center.position;
                if(Target is Player player)
                    position = player.GetFuturePosition(warningTime);
                
                // The aim point is lowered by _height and taken relative to this holder's
                // position.
                Direction = (position - Vector3.up * _height - transform.position).normalized;
                // The watch turns to the min angle during the warning, then sweeps to max over the
                // full laser duration.
                var (min, max) = _mrFistWatch.GetMinMaxAngle(Direction);
                _mrFistWatch.SetWatchDir(min, warningTime / 2, Ease.OutCubic);
                await handle.WarningAsync(cancellationToken);
                await handle.TurnOnAsync(cancellationToken);
                _mrFistWatch.SetWatchDir(max, duration, Ease.OutCubic);
                await UniTask.WaitForSeconds(duration, cancellationToken: cancellationToken, ignoreTimeScale: false);
            }
            catch (System.OperationCanceledException)
            {
                //ignore
            }
            finally
            {
                followTokenSource.Cancel();
                await handle.TurnOffAsync();
                // StopSkill may already have disposed and cleared this handle, so only dispose it
                // if it is still listed.
                if(_activeLasers.Contains(handle))
                {
                    handle.Dispose();
                    _activeLasers.Remove(handle);
                }
            }

            // Pick the player farthest from the boss as the target for the remaining repeats.
            if (Target is LivingEntity livingEntity && livingEntity.IsDead
            ) //타겟이 사용되기 전에 사망처리됐을 때 특수패턴(총 + 레이저)시 대비
            {
                Target = GetFarthestTarget(BossBase.transform.position);
            }
        }
        
        StopSkill();
    }

    #region RPCs

    [ClientRpc]
    private void RpcLaser()
    {
        // A host is also the server, whose loop already drives the laser, so only non-host clients
        // run it.
        if (NetworkServer.active) return;
        LaserAsync().Forget();
    }

    [ClientRpc]
    private void RpcStopLaser()
    {
        if (NetworkServer.active) return;
        // Cancelling stops each client laser's waits and its follow loop.
        _clientLaserCancellationTokenSources.ForEach(cts => cts.Cancel());
        _clientLaserCancellationTokenSources.Clear();
        _activeLasers.ForEach(laser => laser.Dispose());
        _activeLasers.Clear();
    }
    

    public override void StopSkill()
    {
        base.StopSkill();
        // Only the server forwards the stop to clients and clears its own handles.
        if (!NetworkServer.active) return;
        RpcStopLaser();
        _activeLasers.ForEach(laser => laser.Dispose());
        _activeLasers.Clear();
    }
    #endregion
    
    private async UniTask LaserAsync()
    {
        // The source is stored per laser so RpcStopLaser can cancel it.
        CancellationTokenSource cts = new CancellationTokenSource();
        _clientLaserCancellationTokenSources.Add(cts);
        await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cts.Token);
        using LaserHandle handle = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width);
        try
        {
            LaserFollowAsync(cts, handle.Origin.transform).Forget();
            await handle.WarningAsync(cts.Token);
            await handle.TurnOnAsync(cts.Token);
            await UniTask.WaitForSeconds(duration, cancellationToken: cts.Token, ignoreTimeScale: false);
        }
        catch (System.Exception)
        {
            //ignore
        }
        // Reached on success or any exception, and stops the follow loop before the laser turns
        // off.
        cts.Cancel();
        _clientLaserCancellationTokenSources.Remove(cts);
        await handle.TurnOffAsync();

        if (_activeLasers.Contains(handle))
        {
            _activeLasers.Remove(handle);
            handle.Dispose();
        }
    }
    
    
    private async UniTask LaserFollowAsync(CancellationTokenSource followTokenSource, Transform target)
    {
        //shotTransform이 활성화될때까지 대기 (공격 애니메이션 종료됨)
        while (!followTokenSource.IsCancellationRequested)
        {
            // Keep yielding until the shot transform exists, then track it each frame.
            if (_mrFistBoss.ShotTransform == null)
            {
                await UniTask.Yield(followTokenSource.Token);
                continue;
            }

            target.position = _mrFistBoss.ShotTransform.position;
            // The laser's right axis follows the shot transform's up axis.
            target.right = _mrFistBoss.ShotTransform.up;
            await UniTask.Yield(followTokenSource.Token);
        }
    }
}
