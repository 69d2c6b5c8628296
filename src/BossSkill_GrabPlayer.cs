/*
 * Runs a grab attack of up to four rounds that first carries the boss from its current hole to a
 * spot beside a chosen player. Each round picks a random living player who is not held, predicts
 * where they will be, shows a warning circle there and starts the grab animation. When the base
 * class reports the skill timing, WaitOnAttack strikes that position and asks every human client
 * to answer through WaitRpc and WaitCmd. Once all have answered, the grab ends at once, or one
 * second later if a player was hit or the mole holds items. OnAttackEnd then starts the next round
 * until the count runs out.
 */
using System.Collections.Generic;
using System.Linq;
using CyvaVan;

using Mirror;

using UnityEngine;
using UnityEngine.AI;

using Cysharp.Threading.Tasks;
public class BossSkill_GrabPlayer : BossSkillHolder
{
    private static readonly int GrabHash = Animator.StringToHash("Grab");
    private static readonly int GrabEndHash = Animator.StringToHash("GrabEnd");

    private Mole _mole;
    [SerializeField] private float _handAttackScale = 4f;
    [SerializeField] private List<ParticleSystem> _groundEffect;
    /// <summary>
    /// Ids of human players whose clients have not yet answered the post-strike round trip; drained
    /// by WaitCmd on the server.
    /// </summary>
    private List<int> _playerWaitList = new List<int>();
    /// <summary>
    /// Set by CmdOnAttackPlayer when a strike lands on a player who is not already held; reset
    /// before each strike.
    /// </summary>
    private bool _isAttackPlayer;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private float _warningTime = 0.3f, _attackDelayTime = 0.5f, _attackEndDelayTime = 0.5f;
    /// <summary>
    /// Target of the previous round, used to add the end delay only when the same player is picked
    /// twice in a row.
    /// </summary>
    private Entity _beforeTarget;
    /// <summary>
    /// Vertical squash applied to the circular hit and warning areas; the default of 45 degrees
    /// gives about 0.707, so a circle of radius 2 reaches about 1.41 up and down.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    private Vector2 _targetPos;
    private int _attackCount;
    private const int MaxAttackCount = 4;

    private SearchTarget SearchTarget => BossBase.SearchTarget;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mole = (Mole)bossBase;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        // Fire-and-forget, so the strike waits on its own timer while the base class carries on.
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        _isAttackPlayer = false;
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        // The strike uses the position predicted in Attack, not where the target stands now.
        RpcAttackInRangePosition(_handAttackScale / 2f, _targetPos, YRatio);
        ShakeCamera.Instance.GoShake(2f, 0.5f);
        _playerWaitList.Clear();
        // AI players are left out because only human clients run WaitRpc and report back.
        foreach (var player in PlayerManager.Players)
        {
            if (!player.Player.IsAI)
                _playerWaitList.Add(player.PlayerId);
        }

        WaitRpc();
    }

    [ClientRpc]
    private void WaitRpc()
    {
        // Runs on each client and sends back that client's own player id, so the server's list
        // empties only after every human client has received the RPC.
        WaitCmd(LocalPlayer.Player.Id);
    }

    [Command(requiresAuthority = false)]
    private void WaitCmd(int id)
    {
        _playerWaitList.Remove(id);
        if (_playerWaitList.Count == 0)
        {
            // No player caught and nothing held means the grab ends at once; otherwise
            // MaceHeadEscape adds a one-second hold first.
            if (!_isAttackPlayer && _mole.ItemHolderEntitySpawner.GetHoldingItems().Count == 0)
            {
                BossAnimator.SetTrigger(GrabEndHash);
            }
            else
            {
                MaceHeadEscape().Forget();
            }
        }
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        _mole.SetState(Mole.MoleState.Digging);
        _mole.StickInTheGround();
        // Chains the next round; Attack itself decides whether the round limit has been reached.
        Attack(_attackEndDelayTime).Forget();
    }

    public override void StopSkill()
    {
        RpcEffectOnOff(false);
        base.StopSkill();
    }

    private async UniTask MaceHeadEscape()
    {
        await UniTask.WaitForSeconds(1f, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(GrabEndHash);
    }

    /// <summary>
    /// Always returns true, even when the base hit test fails, so callers cannot tell whether the
    /// hit landed.
    /// </summary>
    public override bool AttackTarget(Entity target, Vector2 pos = new Vector2())
    {
        if (base.AttackTarget(target, pos))
        {
            if (target is Player player)
            {
                _mole.CmdOnAttackPlayer(player);
                // A player who is already held is still passed to the mole but does not count as a
                // new grab.
                if (player.Item.IsHeld) return true;
                CmdOnAttackPlayer();
            }
        }

        return true;
    }
    [Command(requiresAuthority = false)]
    private void CmdOnAttackPlayer()
    {
        _isAttackPlayer = true;
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        // A duration of 0 snaps the boss to its current hole before it travels toward the target.
        BossMove.MoveToTarget(_mole.CurrentHole.transform.position, 0f);
        _attackCount = 0;
        RpcEffectOnOff(true);
        await MoveNearTarget(1.5f);
        await Attack();
    }

    [ClientRpc]
    private void RpcEffectOnOff(bool isOn)
    {
        foreach (var effect in _groundEffect)
        {
            var emission = effect.emission;
            emission.enabled = isOn;
        }
    }

    private async UniTask MoveNearTarget(float time)
    {
        var axis = _mole.CurrentHole.transform.position - SearchTarget.TargetEntity.transform.position;
        // Places the boss 2 units from the target on the side facing the hole; with the hole at
        // (10,0) and the target at (0,0) this is (2,0).
        var target = SearchTarget.TargetEntity.transform.position + axis.normalized * 2;
        BossMove.MoveToTarget(target, time);
        await UniTask.WaitForSeconds(time, cancellationToken: SkillCancellationTokenSource.Token);
    }

    private void CheckTarget()
    {
        // Dead or held players are skipped; if the pick comes back null, the previous target stays
        // in place.
        var player = PlayerManager.Players.Where(p => !p.Player.IsDead && !p.Player.Item.IsHeld).ToList()
            .RandomPick();
        if (player == null || player.Player.IsDead)
        {
            return;
        }

        SearchTarget.SetTarget(player.Player);
        Target = SearchTarget.TargetEntity;
    }

    private async UniTask Attack(float delay = 0f)
    {
        // After four rounds, or on cancellation, the effects are switched off and the skill stops
        // after one second.
        if (_attackCount >= MaxAttackCount || SkillCancellationTokenSource.IsCancellationRequested)
        {
            RpcEffectOnOff(false);
            await UniTask.WaitForSeconds(1f, cancellationToken: SkillCancellationTokenSource.Token);
            StopSkill();
            return;
        }

        _attackCount++;
        _mole.SetState(Mole.MoleState.Digging);

        CheckTarget();
        // The delay only applies when the same player is chosen again, which gives that player a
        // short breather.
        if (_beforeTarget == SearchTarget.TargetEntity)
        {
            await UniTask.WaitForSeconds(delay, cancellationToken: SkillCancellationTokenSource.Token);
        }

        _beforeTarget = SearchTarget.TargetEntity;

        // Leads the target by the warning time plus the attack delay, so with the defaults 0.3 +
        // 0.5 = 0.8 seconds, a player at (0,0) moving at (2,0) is aimed at (1.6,0).
        _targetPos = ReadTargetBrain(_warningTime + _attackDelayTime);

        BossMove.MoveToTarget(_targetPos, _warningTime);
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, _targetPos,
            _targetPos, _warningTime, _handAttackScale / 2f, true, YRatio, false, alphaRatio: 0, CurrentEntity);
        await UniTask.WaitForSeconds(_warningTime, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(GrabHash);
        _mole.SetState(Mole.MoleState.Hand);
        Direction = (Vector2)(BossBase.SearchTarget.TargetEntity.transform.position -
                              BossBase.CurrentEntity.Center.position).normalized;
    }

    private Vector2 ReadTargetBrain(float duration)
    {
        var myPos = (Vector2)transform.position;
        var targetPos = (Vector2)SearchTarget.TargetEntity.transform.position;

        // Linear prediction only; turns or stops made by the target during that time are not taken
        // into account.
        targetPos = GetTargetVelocity() * duration + targetPos;
        var axis = targetPos - myPos;
        Direction = axis.normalized;
        Debug.DrawLine(myPos, targetPos, Color.red, 5f);

        return targetPos;
    }

    /// <summary>
    /// Reads velocity from a Rigidbody2D first, then from a NavMeshAgent; returns zero when there
    /// is no target or neither component is present.
    /// </summary>
    public Vector2 GetTargetVelocity()
    {
        if (SearchTarget.TargetEntity == null)
        {
            return Vector2.zero;
        }

        if (SearchTarget.TargetEntity.TryGetComponent(out Rigidbody2D rigidbody2D))
        {
            return rigidbody2D.linearVelocity;
        }

        if (SearchTarget.TargetEntity.TryGetComponent(out NavMeshAgent agent))
        {
            return agent.velocity;
        }

        return Vector2.zero;
    }
}
