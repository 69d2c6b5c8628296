/*
 * Runs a boss fist's quick laser skill on both server and clients. The server backs the boss away
 * and waits for a shot transform. It then aims at the target's predicted position, warns, fires,
 * and sweeps the watch from a minimum to a maximum angle for duration seconds. A client RPC makes
 * each non-host client play its own copy of the laser, and a cancellation source tracks each copy
 * so a stop RPC can end it. Every laser follows the shot transform each frame until its follow
 * token is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using Prototype.Boss.LaserBoss;
using Prototype.Boss.LaserBoss.Skill;
using UnityEngine;

public class ControllableQuickLaser : ControllableSkillHolder
{
    #region 애니메이션 해시

    private static readonly int ShotHash = Animator.StringToHash("Shot");
    private static readonly int TakbamHash = Animator.StringToHash("Takbam");
    private static readonly int IdleHash = Animator.StringToHash("Idle");

    #endregion

    [Header("Prefab")] [SerializeField] private LaserOrigin laserOriginPrefab;

    [SerializeField] private float width = 1f;
    [SerializeField] private float duration = 5f;
    [SerializeField] private float warningTime = 0.5f;
    [SerializeField] private float _height = 1.5f;

    /// <summary>
    /// Typed views of the base boss and watch, set in Init; later methods use them without null
    /// checks, so Init must run first.
    /// </summary>
    private MrFistBoss _mrFistBoss;
    private MrFistWatch _mrFistWatch;
    /// <summary>
    /// Lasers the server currently holds; StopSkill disposes and clears them, so Skill's finally
    /// only disposes one that is still listed.
    /// </summary>
    private List<LaserHandle> _activeLasers = new List<LaserHandle>();
    /// <summary>
    /// One source per running client laser, which lets RpcStopLaser cancel them all at once.
    /// </summary>
    private List<CancellationTokenSource> _clientLaserCancellationTokenSources = new List<CancellationTokenSource>();

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Fails fast when the skill is attached to a boss or watch of another kind.
        _mrFistWatch = bossWatch as MrFistWatch ?? throw new InvalidOperationException();
        _mrFistBoss = bossBase as MrFistBoss ?? throw new InvalidOperationException();
    }

    /// <summary>
    /// Lasers start only once the boss exposes a shot transform; both Skill and LaserAsync poll
    /// this.
    /// </summary>
    private bool IsAnyShotTransformActive()
    {
        return _mrFistBoss.ShotTransform != null;
    }

    /// <summary>
    /// Returns the available player with the greatest 2D distance from position. Starting from
    /// float.MinValue means the first player always wins the first comparison; with no players, the
    /// current Target is returned unchanged.
    /// </summary>
    public Entity GetFarthestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        Entity currentFarthest = Target;
        var currentDistance = float.MinValue;

        foreach (var player in players)
        {
            var distance = Vector2.Distance(player.transform.position, position);
            if (distance > currentDistance)
            {
                currentDistance = distance;
                currentFarthest = player;
            }
        }

        return currentFarthest;
    }

    /// <summary>
    /// Moves the boss toward targetPos over duration plus 0.15 seconds and turns the watch over
    /// half that time, then waits out the move in three steps: with duration 5, moveTime is 5.15,
    /// giving waits of 0.1, 4.95 and 0.1 seconds. It returns at once if no skill token source
    /// exists.
    /// </summary>
    private async UniTask JustMoveBackWord(Vector2 targetPos)
    {
        var moveTime = 0.15f + duration;
        Direction = targetPos - (Vector2)BossBase.transform.position;
        Direction = -Direction; // 뒤쪽으로 물러섬
        BossMove.MoveToTarget(targetPos, moveTime, Ease.Linear);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f);

        moveTime = Mathf.Max(moveTime, 0.2f);
        if (SkillCancellationTokenSource == null) return;
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);
        if (moveTime - 0.2f > 0)
            await UniTask.WaitForSeconds(moveTime - 0.2f,
                cancellationToken: SkillCancellationTokenSource.Token);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: SkillCancellationTokenSource.Token);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        BossAnimator.SetTrigger(TakbamHash);
        var targetPos = transform.position - (Vector3)(Direction.normalized * 4f);
        // The retreat is not awaited, so it overlaps the laser.
        JustMoveBackWord(targetPos).Forget();
        if (Target == null)
        {
            StopSkill();
            return;
        }

        // Non-host clients start their own visual laser here, while the server builds its copy
        // next.
        RpcLaser();
        var laser = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width);
        // Registered so StopSkill can dispose it if the skill is stopped early.
        _activeLasers.Add(laser);
        var followTokenSource = new CancellationTokenSource();
        try
        {
            await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cancellationToken);
            LaserFollowAsync(followTokenSource, laser.Origin.transform).Forget();

            // For players, aims where they are predicted to be when the warning ends, lowered by
            // _height.
            var targetPosition = Target.Center.position;
            if (Target is Player player) targetPosition = player.GetFuturePosition(warningTime);
            Direction = (targetPosition - Vector3.up * _height - transform.position).normalized;

            // The watch turns to the minimum angle during the warning, then sweeps to the maximum
            // while the laser is on.
            var (minDirection, maxDirection) = _mrFistWatch.GetMinMaxAngle(Direction);
            _mrFistWatch.SetWatchDir(minDirection, warningTime / 2f);

            await laser.WarningAsync(cancellationToken);

            await laser.TurnOnAsync(cancellationToken);

            _mrFistWatch.SetWatchDir(maxDirection, duration);
            await UniTask.WaitForSeconds(duration, cancellationToken: cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Runs on completion or cancellation: the follow loop stops, the laser turns off, and
            // it is disposed only if StopSkill has not already removed it.
            followTokenSource.Cancel();

            await laser.TurnOffAsync();
            if (_activeLasers.Contains(laser))
            {
                laser.Dispose();
                _activeLasers.Remove(laser);
            }
        }

        // Retargets to the farthest player when the current target has died.
        if (Target is LivingEntity { IsDead: true })
            Target = GetFarthestTarget(BossBase.transform.position);

        StopSkill();
    }

    [ClientRpc]
    private void RpcLaser()
    {
        // The host already runs the server path, so only pure clients spawn a copy.
        if (NetworkServer.active) return;
        LaserAsync().Forget();
    }

    public override void StopSkill()
    {
        base.StopSkill();

        // Only the server disposes its lasers and tells clients to stop theirs.
        if (!NetworkServer.active) return;
        RpcStopLaser();

        _activeLasers.ForEach(laser =>
        {
            laser.Dispose();
        });
        _activeLasers.Clear();
    }

    [ClientRpc]
    private void RpcStopLaser()
    {
        if (NetworkServer.active) return;
        // Copies before cancelling so that removals made while the lasers unwind cannot change the
        // list being iterated.
        var cancellationTokenSources = new List<CancellationTokenSource>(_clientLaserCancellationTokenSources);
        _clientLaserCancellationTokenSources.Clear();
        cancellationTokenSources.ForEach(cts => cts.Cancel());

        var lasers = new List<LaserHandle>(_activeLasers);
        _activeLasers.Clear();
        lasers.ForEach(laser =>
        {
            laser.Dispose();
        });
    }

    /// <summary>
    /// Client copy of the laser timing, without aiming; the using declaration disposes the handle
    /// when the method exits.
    /// </summary>
    private async UniTask LaserAsync()
    {
        var cts = new CancellationTokenSource();
        _clientLaserCancellationTokenSources.Add(cts);
        await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cts.Token);
        using var laser = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), _mrFistBoss.CurrentEntity, width);
        try
        {
            LaserFollowAsync(cts, laser.Origin.transform).Forget();
            await laser.WarningAsync(cts.Token);
            await laser.TurnOnAsync(cts.Token);
            await UniTask.WaitForSeconds(duration, cancellationToken: cts.Token);
        }
        finally
        {
            cts.Cancel();
            _clientLaserCancellationTokenSources.Remove(cts);
            await laser.TurnOffAsync();
            if (_activeLasers.Contains(laser))
            {
                _activeLasers.Remove(laser);
                laser.Dispose();
            }
        }
    }

    /// <summary>
    /// Each frame copies the shot transform's position and maps its up axis onto the laser's right
    /// axis; while no shot transform exists it only yields.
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
}
