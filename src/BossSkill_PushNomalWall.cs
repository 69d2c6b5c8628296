/*
 * Starts a plain wall push for the wall boss. After yielding one frame, it moves the boss 100
 * units above the center of WorldBound in zero time and turns it to face down. It then starts the
 * push with a ratio taken from health. When the controller reports that the push has ended, the
 * handler unsubscribes itself and stops the skill after the controller's StopPushAndWaitDuration,
 * unless the skill token has been cancelled first.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class BossSkill_PushNomalWall : BossSkillHolder
{
    private WallBoss _wallBoss;

    /// <summary>
    /// Health over max health, clamped to 0–1. For example, 500 of 1000 gives 0.5.
    /// </summary>
    private float WallPushRatio => Mathf.Clamp01(CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value);

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _wallBoss = bossBase as WallBoss;
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        await UniTask.Yield(cancellationToken);

        BossMove.MoveToTarget(WorldBound.Center + Vector2.up * 100, 0, Ease.Linear);
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        _wallBoss.ForceChangeDirection(Vector2.down);

        var attackEventBuilder = GetAttackEvent(Vector3.zero);
        // Unlike the boss-wall push, this passes false, 1 and false as the other arguments.
        _wallBoss.WallBossController.StartWallPush(attackEventBuilder.Build(), WallPushRatio, false, 1, false);
        _wallBoss.WallBossController.OnWallPushEnd += OnStopWallPush;
    }

    private void OnStopWallPush(WallBossWall wallBossWall)
    {
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        _wallBoss.WallBossController.OnWallPushEnd -= OnStopWallPush;
        DelayedStop(_wallBoss.WallBossController.StopPushAndWaitDuration).Forget();
    }

    private async UniTask DelayedStop(float delay)
    {
        // This skips the delayed stop if the skill has no token or has already been cancelled.
        if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        await UniTask.Delay(System.TimeSpan.FromSeconds(delay), cancellationToken: SkillCancellationTokenSource.Token);
        StopSkill();
    }
}
