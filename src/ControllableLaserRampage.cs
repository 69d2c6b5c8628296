/*
 * Runs a boss laser attack: the boss walks to the arena corner closest to all players combined,
 * then fires repeatCount lasers from its shot point. Each laser is aimed at the target's predicted
 * position and swept from a minimum to a maximum watch angle. The server drives the sequence in
 * Skill and sends RpcLaser each round, so clients spawn a matching local laser through LaserAsync.
 * Both sides track live lasers in _activeLasers, and LaserFollowAsync pins each laser origin to
 * ShotTransform every frame. StopSkill on the server disposes its lasers and uses RpcStopLaser to
 * make clients cancel and dispose theirs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Core.Util.Extensions;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Util;
using Mirror;
using Prototype.Boss.LaserBoss;
using Prototype.Boss.LaserBoss.Skill;
using UnityEngine;

public class ControllableLaserRampage : ControllableSkillHolder
{
    [SerializeField] private float width = 1f;
    [SerializeField] private float duration = 5f;
    [SerializeField] private float warningTime = 0.5f;
    [SerializeField] private float _boundDistance = 3f;
    [SerializeField] private float _height = 1.5f;
    [SerializeField] private int repeatCount = 3;

    [Header("Prefab")] [SerializeField] private LaserOrigin laserOriginPrefab;

    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    /// <summary>
    /// Candidate move positions from WorldBound.GetVertices, filled on the first Skill call that
    /// finds the list empty and reused after that.
    /// </summary>
    private List<Vector2> _rampagePosList = new();
    private MrFistBoss _mrFistBoss;
    private MrFistWatch _mrFistWatch;

    /// <summary>
    /// Lasers not yet turned off and disposed. The server loop, client LaserAsync and both stop
    /// paths all share it, which is why each finally block disposes a handle only if it is still
    /// listed.
    /// </summary>
    private List<LaserHandle> _activeLasers = new ();
    /// <summary>
    /// Used on clients only: one source per LaserAsync run, so RpcStopLaser can cancel client
    /// lasers that are still running.
    /// </summary>
    private List<CancellationTokenSource> _clientLaserCancellationTokenSources = new();

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Both casts must succeed; any other watch or boss type throws InvalidOperationException
        // here.
        _mrFistWatch = bossWatch as MrFistWatch ?? throw new InvalidOperationException();
        _mrFistBoss = bossBase as MrFistBoss ?? throw new InvalidOperationException();
    }

    private void ResetRampagePosList()
    {
        _rampagePosList.Clear();
        // ArrayPool may return an array longer than four, so the whole array is copied and entries
        // equal to Vector2.zero are removed afterwards.
        var worldBounds = System.Buffers.ArrayPool<Vector2>.Shared.Rent(4);
        WorldBound.GetVertices(2f, worldBounds);
        _rampagePosList.AddRange(worldBounds);
        System.Buffers.ArrayPool<Vector2>.Shared.Return(worldBounds);
        _rampagePosList.RemoveAll(pos => pos == Vector2.zero);
    }

    /// <summary>
    /// Picks the position with the smallest summed distance to every player; for example, corners
    /// with sums 10 and 7 yield the second. With no candidates it returns (100, 100), and with no
    /// players every sum is 0, so the first candidate wins.
    /// </summary>
    public Vector2 GetTargetMovePos()
    {
        var players = PlayerManager.Players;
        var minDistance = float.MaxValue;
        Vector2 result = new Vector2(100, 100);
        
        foreach (var pos in _rampagePosList)
        {
            float totalDistance = 0f;
            foreach (var player in players)
            {
                float distance = Vector2.Distance(pos, player.transform.position);
                totalDistance += distance;
            }

            if (totalDistance < minDistance)
            {
                minDistance = totalDistance;
                result = pos;
            }
        }
        
        return result;
    }

    private bool IsAnyShotTransformActive() => _mrFistBoss.ShotTransform != null;

    /// <summary>
    /// Returns the available player farthest from position; if no player is available, the current
    /// Target is returned.
    /// </summary>
    public Entity GetFarthestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        Entity result = Target;
        float maxDistance = float.MinValue;
        
        foreach (var player in players)
        {
            float distance = Vector2.Distance(player.transform.position, position);
            if (distance > maxDistance)
            {
                maxDistance = distance;
                result = player;
            }
        }
        
        return result;
    }

    public float GetMoveTime()
    {
        // Uses the same travel-time rule as Skill, 0.2 seconds per unit, so 10 units takes 2
        // seconds.
        return Vector2.Distance(GetTargetMovePos(), BossBase.transform.position) * 0.2f;
    }
  
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (_rampagePosList.Count == 0)
        {
            ResetRampagePosList();
        }
        BossAnimator.SetTrigger(IdleHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        Vector2 targetMovePos = GetTargetMovePos();
        var moveTime = Vector2.Distance(targetMovePos, BossBase.transform.position) * 0.2f;
        Direction = targetMovePos - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(targetMovePos, moveTime, Ease.Linear);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f, Ease.Linear);
        // Only the waits are clamped to 0.2 s; the move and watch tweens have already started with
        // the raw time. The waits add up to moveTime: for 2 s, 0.1 + 1.8 + 0.1.
        moveTime = Mathf.Max(moveTime, 0.2f);
        BossAnimator.SetBool(BossMove.IsMove, true);
        await UniTask.WaitForSeconds(0.1f, cancellationToken:cancellationToken);
        if (moveTime - 0.2f > 0f)
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken:cancellationToken);
        BossAnimator.SetBool(BossMove.IsMove, false);
        await UniTask.WaitForSeconds(0.1f, cancellationToken:cancellationToken);
        BossAnimator.SetTrigger(TakbamHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        // If there is no target after the move, the skill ends before any laser fires.
        if (Target == null)
        {
            StopSkill();
            return;
        }
        
        for (var i = 0; i < repeatCount; i++)
        {
            if (cancellationToken.IsCancellationRequested)
                break;
            // Clients mirror this round with their own laser; on the server RpcLaser returns
            // early, so LaserAsync does not run there.
            RpcLaser();
            using LaserHandle handle = new(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width, 1f);
            _activeLasers.Add(handle);
            var followTokenSource = new CancellationTokenSource();
            try
            {
                // The laser can't be placed until the boss exposes a shot point, so the round
                // waits for one before starting the follow loop.
                await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken:cancellationToken);
                LaserFollowAsync(followTokenSource, handle.Origin.transform).Forget();
                var targetPos = Target.Center.position;
                // A player is aimed at where it is predicted to be after warningTime; the
                // direction runs from this object toward that point lowered by _height.
                if (Target is Player player)
                {
                    targetPos = player.GetFuturePosition(warningTime);
                }
                Direction = (Vector2)(targetPos - Vector3.up * _height - transform.position).normalized;
                var angle = _mrFistWatch.GetMinMaxAngle(Direction);
                var min = angle.min;
                var max = angle.max;

                // The watch turns to min during the warning and then sweeps to max over the full
                // laser duration.
                _mrFistWatch.SetWatchDir(min, warningTime / 2f, Ease.Linear);
                await handle.WarningAsync(cancellationToken);
                await handle.TurnOnAsync(cancellationToken);
                _mrFistWatch.SetWatchDir(max, duration, Ease.Linear);
                await UniTask.WaitForSeconds(duration, cancellationToken:cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Runs on cancellation too: it stops the follow loop, turns the beam off, and
                // disposes the handle only if StopSkill has not already cleared the list.
                followTokenSource.Cancel();
                await handle.TurnOffAsync();
                if (_activeLasers.Contains(handle))
                {
                    handle.Dispose();
                    _activeLasers.Remove(handle);
                }
            }
            // A dead target is replaced before the next round by the available player farthest
            // from the boss.
            if (Target is LivingEntity entity)
            {
                if (entity.IsDead)
                {
                    Target = GetFarthestTarget(BossBase.transform.position);
                }
            }
        }
        StopSkill();
    }

    
    /// <summary>
    /// Client version of one server round: it waits for the shot point, then plays the warning, on
    /// and duration phases, all bound to a token that RpcStopLaser can cancel.
    /// </summary>
    private async UniTask LaserAsync()
    {
        var followTokenSource = new CancellationTokenSource();
        _clientLaserCancellationTokenSources.Add(followTokenSource);
        await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken:followTokenSource.Token);
        
        using LaserHandle handle = new(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width, 1f);
        _activeLasers.Add(handle);
        try
        {
            LaserFollowAsync(followTokenSource, handle.Origin.transform).Forget();
            await handle.WarningAsync(followTokenSource.Token);
            await handle.TurnOnAsync(followTokenSource.Token);
            await UniTask.WaitForSeconds(duration, cancellationToken:followTokenSource.Token);
        }
        finally
        {
            followTokenSource.Cancel();
            _clientLaserCancellationTokenSources.Remove(followTokenSource);
            await handle.TurnOffAsync();
            if (_activeLasers.Contains(handle))
            {
                _activeLasers.Remove(handle);
                handle.Dispose();
            }
        }
    }
    
    /// <summary>
    /// Each frame, copies the shot point's position to the laser origin and points the origin's
    /// right axis along the shot point's up axis. While no shot point exists it only yields, and it
    /// ends once followTokenSource is cancelled.
    /// </summary>
    private async UniTask LaserFollowAsync(CancellationTokenSource followTokenSource, Transform target)
    {
        while (!followTokenSource.IsCancellationRequested)
        {
            if (_mrFistBoss.ShotTransform == null)
            {
                await UniTask.Yield(followTokenSource.Token);
                continue;
            }
            target.position = _mrFistBoss.ShotTransform.position;
            target.right = _mrFistBoss.ShotTransform.up;
            await UniTask.Yield(followTokenSource.Token);
        }
    }

    [ClientRpc]
    private void RpcLaser()
    {
        // On a host the server loop has already made this laser, so only pure clients act.
        if (NetworkServer.active) return;
        LaserAsync().Forget();
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Only the server broadcasts the stop and disposes its lasers; on clients this returns
        // after the base call.
        if (!NetworkServer.active) return;
        RpcStopLaser();
        _activeLasers.ForEach(laser => laser.Dispose());
        _activeLasers.Clear();
    }
    
    [ClientRpc]
    private void RpcStopLaser()
    {
        // On a host, StopSkill has already done this cleanup.
        if (NetworkServer.active) return;
        _clientLaserCancellationTokenSources.ForEach(cts => cts.Cancel());
        _clientLaserCancellationTokenSources.Clear();
        _activeLasers.ForEach(laser => laser.Dispose());
        _activeLasers.Clear();
    }

    public override bool Weaved() => true;
}
