/*
 * Runs the wall boss's wall-pushing phase. Skill turns the push animation on, turns the boss to
 * face down and subscribes to the WallBossController events. It then starts the push with an
 * attack event that uses DamageType.IgnoreRolling and a ratio taken from health. While a wall is
 * being pushed, the boss is invincible and hidden, and Update holds it just above that wall. The
 * server sets _currentWall itself and sends it to clients by RPC. A completed mission makes the
 * boss groggy and stops the skill after the controller's wait time. A failed mission sets the
 * after-fail state and stops the skill at once.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using R3;
using UnityEngine;

public class BossSkill_PushBossWall : BossSkillHolder
{
    public static readonly int PushWallHash = Animator.StringToHash("PushWall");
    private WallBoss _wallBoss;
    private WallBossWall _currentWall;

    /// <summary>
    /// This is current health over max health, clamped to 0–1. For example, 300 of 1000 gives 0.3,
    /// and health above max gives 1.
    /// </summary>
    private float WallPushRatio => Mathf.Clamp01(CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value);

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _wallBoss = bossBase as WallBoss;
    }

    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetBool(PushWallHash, true);
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return UniTask.CompletedTask;
        }

        _wallBoss.ForceChangeDirection(Vector2.down);

        // The start and end handlers unsubscribe themselves on their first call. The complete and
        // fail handlers are removed in StopSkill.
        _wallBoss.WallBossController.OnWallPushStart += OnStartWallPush;
        _wallBoss.WallBossController.OnWallPushEnd += OnStopWallPush;
        _wallBoss.WallBossController.OnMissionComplete += OnMissionComplete;
        _wallBoss.WallBossController.OnMissionFail += OnMissionFail;

        _wallBoss.WallBossController.OnWallMoveSpeedChanged += OnWallMoveSpeedChanged;

        var attackEventBuilder = GetAttackEvent(Vector3.zero)
                .SetDamageType(DamageType.IgnoreRolling)
            ;
        _wallBoss.WallBossController.StartWallPush(attackEventBuilder.Build(), WallPushRatio, true,
            WallPushRatio, _wallBoss.IsAwakened);
        return UniTask.CompletedTask;
    }

    private void OnWallMoveSpeedChanged(float speed)
    {
        // The old modifier from this skill is removed first, so repeated speed changes replace the
        // fixed move speed instead of stacking modifiers.
        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);

        CurrentEntity.Stat.MoveSpeed.AddStatModifier(new StatModifierFix(this, speed));
    }

    private void OnMissionFail()
    {
        if (_wallBoss == null)
        {
            return;
        }

        _wallBoss.SetStateAfterFailMission();
        StopSkill();
    }

    private void OnMissionComplete()
    {
        BossBase.GoGoGroggy();
        BossMove.StopMove();
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        // One Update pass right away snaps the boss onto the current wall before the delayed stop
        // begins.
        Update();
        DelayedStop(_wallBoss.WallBossController.StopPushAndWaitDuration).Forget();
    }

    protected override void Update()
    {
        base.Update();
        if (_currentWall != null)
        {
            // This runs each frame on the server and on clients, because each of them holds its
            // own _currentWall.
            CurrentEntity.transform.position = _currentWall.transform.position + Vector3.up * 0.2f;
        }
    }

    [ClientRpc]
    private void RpcSetWall(WallBossWall wallBossWall)
    {
        // The server, including a host, has already set _currentWall in OnStartWallPush, so only
        // remote clients take the value here.
        if (NetworkServer.active)
        {
            return;
        }

        _currentWall = wallBossWall;
    }

    [ClientRpc]
    private void RpcSetWallNull()
    {
        if (NetworkServer.active)
        {
            return;
        }

        _currentWall = null;
    }

    private void OnStartWallPush(WallBossWall wallBossWall)
    {
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        _wallBoss.WallBossController.OnWallPushStart -= OnStartWallPush;

        _currentWall = wallBossWall;
        // Invincibility and hiding are cleared again in OnStopWallPush. The IsHide activation is
        // tied to this skill as its source.
        CurrentEntity.IsInvincible = true;

        CurrentEntity.IsHide.Active(this);
        RpcSetWall(wallBossWall);
    }

    private void OnStopWallPush(WallBossWall wallBossWall)
    {
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        _wallBoss.WallBossController.OnWallPushEnd -= OnStopWallPush;

        _currentWall = null;

        // This also drops the speed modifier added by OnWallMoveSpeedChanged.
        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
        CurrentEntity.IsInvincible = false;
        CurrentEntity.IsHide.DeActive(this);

        RpcSetWallNull();
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossAnimator.SetBool(PushWallHash, false);
        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            return;
        }

        _wallBoss.WallBossController.OnMissionComplete -= OnMissionComplete;
        _wallBoss.WallBossController.OnMissionFail -= OnMissionFail;
    }

    private async UniTask DelayedStop(float delay)
    {
        // The animation is turned off right away. The skill itself stops only after the delay.
        BossAnimator.SetBool(PushWallHash, false);
        if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        // Cancelling the skill token ends this wait before StopSkill runs.
        await UniTask.Delay(System.TimeSpan.FromSeconds(delay), cancellationToken: SkillCancellationTokenSource.Token);
        StopSkill();
    }
}
