/*
 * Runs the snake boss's jump-smash attack: the boss leaps to where its target is predicted to be
 * and slams a squashed circle around the landing point, repeating for a set number of jumps. Skill
 * computes and clamps the landing point, shows the warning, moves the boss and asks clients to
 * check hits. Server-side state (the wait list, the hit list, the protect snapshot and the loop
 * counter) ties the hit reports and per-client WaitCmd answers back to OnAttackEnd. OnAttackEnd
 * then schedules the next jump or stops the skill. Init must run first so _snakeBoss is set.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_SnakeJumpSmash : BossSkillHolder
{
    private static readonly int JumpHash = Animator.StringToHash("Jump");

    /// <summary>
    /// Warning and jump times are divided by AttackSpeed in Skill; AttackSpeed 2 turns a 1 s jump
    /// into 0.5 s.
    /// </summary>
    [SerializeField] private float _jumpTime = 1f;
    [SerializeField] private float _jumpEndDelay;
    [SerializeField] private float _jumpDistance = 5f;
    [SerializeField] private float _warningTime = .5f;
    /// <summary>
    /// Feeds YRatio: at 45 degrees the hit circle is |cos 45°| ≈ 0.707 as tall as it is wide.
    /// </summary>
    [SerializeField] private float _floorAngle = 45;
    [SerializeField] private int _skillLoopCount = 1;
    /// <summary>
    /// Extra jumps added to _skillLoopCount while the boss has a NaedanItem; with both at 1 the
    /// skill makes 2 jumps.
    /// </summary>
    [SerializeField] private int _protectAddAttackCount = 1;
    [SerializeField] private float _nextJumpDelay = 1f;
    /// <summary>
    /// Chance of waiting _nextJumpDelay before the next jump, compared against Random.value; 0
    /// never waits.
    /// </summary>
    [SerializeField] private float _nextJumpDelayRatio = 1f;

    /// <summary>
    /// Random.Range on ints excludes its max, so ResetEscapeCount adds 1 to make this range 4 to 6
    /// inclusive.
    /// </summary>
    [SerializeField] private int _minMaceEscapeCount = 4;
    [SerializeField] private int _maxMaceEscapeCount = 6;

    [SerializeField] private float _chainKnockBackDistance = 2;
    [SerializeField] private float _chainKnockBackDuration = 0.2f;

    /// <summary>
    /// Ids of human players whose client has not yet answered WaitCmd for the current smash.
    /// </summary>
    private List<int> _playerWaitList = new();
    /// <summary>
    /// Players already counted for this smash, so repeated hit reports count once.
    /// </summary>
    private List<Player> _attackedPlayers = new();

    /// <summary>
    /// Whether a NaedanItem existed when the skill started; OnAttackEnd ends the skill when this no
    /// longer matches.
    /// </summary>
    private bool _isProtecting;

    private int _currentLoopCount = 0;

    /// <summary>
    /// The landing point, reused by WaitCmd for the item-detection check.
    /// </summary>
    private Vector3 _targetPosition;
    private bool _isAttackPlayer;

    public override bool IsAttackable => _snakeBoss != null && _snakeBoss.CanUseSkill();
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    [SerializeField] private int _dropCount = 2;

    [SerializeField] private GameObject _smashEffectPrefab;

    private SnakeBoss _snakeBoss;

    private int _tryEscapeCount;
    private int _maceEscapeCount;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        // Fails fast with an exception when the boss is not a SnakeBoss, since every step relies
        // on its members.
        _snakeBoss = bossBase as SnakeBoss ?? throw new System.Exception("BossSkill_SnakeJumpSmash can only be used with SnakeBoss.");

        _currentLoopCount = 0;
        _isProtecting = false;

        ResetEscapeCount();
    }

    public override void SkillReset()
    {
        base.SkillReset();
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    private void ResetEscapeCount()
    {
        _tryEscapeCount = 0;
        _maceEscapeCount = Random.Range(_minMaceEscapeCount, _maxMaceEscapeCount + 1);
    }

    private async UniTask WaitForNextJump()
    {
        // With no live token there is nothing to chain the next jump to, so the skill stops
        // instead.
        if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
        {
            StopSkill();
            return;
        }

        if (Random.value < _nextJumpDelayRatio)
        {
            await UniTask.WaitForSeconds(_nextJumpDelay, cancellationToken: SkillCancellationTokenSource.Token);
        }

        // The next jump runs as its own task under the same token, so cancelling the skill also
        // cancels pending jumps.
        Skill(SkillCancellationTokenSource.Token).Forget();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();

        _currentLoopCount++;

        // With _skillLoopCount 1 and a NaedanItem present, the skill ends once the counter reaches
        // 2.
        bool attackEnd = (_currentLoopCount >= _skillLoopCount + (_snakeBoss.NaedanItem != null ? _protectAddAttackCount : 0));

        // 보호 모드 상태가 바뀐 타이밍일 경우 스킬 종료
        if (_isProtecting != (_snakeBoss.NaedanItem != null))
            attackEnd = true;

        // Skill fetches its own target again on start, so this assignment only matters before
        // that.
        if (!attackEnd && SkillCancellationTokenSource != null && !SkillCancellationTokenSource.IsCancellationRequested)
        {
            Target = BossBase.SearchTarget.TargetEntity;
            WaitForNextJump().Forget();
        }

        if (attackEnd)
        {
            // Cleared here; GoSkill takes a new snapshot on the next cast.
            _isProtecting = false;
            StopSkill();
        }
    }

    // Skill 시작
    public override void GoSkill(Entity target)
    {
        _isProtecting = (_snakeBoss.NaedanItem != null);
        _currentLoopCount = 0;

        base.GoSkill(target);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        Target = _snakeBoss.GetTarget();

        if (Target == null)
        {
            StopSkill();
            return;
        }

        // Turns attack speed into a time multiplier; speed 0.5 doubles every wait.
        float attackTimeScale = 1 / CurrentEntity.Stat.AttackSpeed.Value;

        float warningTime = _warningTime * attackTimeScale;
        float jumpTime = _jumpTime * attackTimeScale;

        var player = Target as Player;
        _targetPosition = Target.transform.position;

        if (player != null && !player.IsDead)
        {
            // Predicts 80% of the total airtime ahead: 0.5 s warning plus 1 s jump gives a 1.2 s
            // prediction.
            _targetPosition = player.GetFuturePosition((warningTime + jumpTime) * .8f);
        }

        // Distance is measured in 2D; a point 8 units away with _jumpDistance 5 is pulled back to
        // 5 units along the same direction.
        if (Vector2.Distance(_targetPosition, transform.position) > _jumpDistance)
            _targetPosition = transform.position + (_targetPosition - transform.position).normalized * _jumpDistance;

        // Bounds are applied after the distance clamp, so the final point may be shorter than
        // _jumpDistance.
        _targetPosition = WorldBound.Clamp(_targetPosition);

        Direction = (_targetPosition - transform.position).normalized;

        BossAnimator.SetTrigger(JumpHash);

        RpcSmashStartSoundEffect();

        // The warning lasts the whole warning plus airtime and uses the same radius and YRatio as
        // the later hit check.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle,
        _targetPosition, _targetPosition, warningTime + jumpTime, SkillScale / 2f, true, YRatio, false, 0, CurrentEntity);

        BossWatch.SetWatchDir(Direction);
        await UniTask.WaitForSeconds(warningTime, cancellationToken: cancellationToken);

        // The root collider is off only during the leap and comes back on after landing.
        RpcActiveRootCollider(false);
        BossMove.MoveToTarget(_targetPosition, jumpTime, Ease.OutQuad);
        
        await UniTask.WaitForSeconds(jumpTime, cancellationToken: cancellationToken);
        RpcSmashEffect();
        RpcSmashSoundEffect();

        RpcActiveRootCollider(true);

        // Per-smash state is reset before any hit report for this landing can arrive.
        _isAttackPlayer = false;
        _playerWaitList.Clear();
        _attackedPlayers.Clear();

        // AI players are left out so the list can empty once every human client has answered.
        foreach (var playerController in PlayerManager.Players)
        {
            if (!playerController.Player.IsAI)
                _playerWaitList.Add(playerController.PlayerId);
        }

        // Sent before WaitRpc so each client runs its hit check before reporting in.
        RpcAttackInRangePosition(SkillScale / 2, _targetPosition, YRatio);
        WaitRpc();
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        var targetPlayer = target as Player;
        if (targetPlayer != null)
        {
            // Knockback points away from the given position, or from the boss when no position is
            // passed.
            var knockBackDir = ((Vector2)target.Center.position - (pos == default ? (Vector2)BossBase.transform.position : pos)).normalized;
            _snakeBoss.TryChainKnockBack(pos == default ? BossBase.transform.position : (Vector3)pos, targetPlayer, knockBackDir, _chainKnockBackDistance, _chainKnockBackDuration);

            // The server is told of the hit only when the base attack reports success.
            if (base.AttackTarget(target, pos))
            {
                CmdOnAttackPlayer(targetPlayer);
            }
        }

        // Returns true whether or not the target was a player or was hit.
        return true;
    }

    [Command(requiresAuthority = false)]
    private void CmdOnAttackPlayer(Player player)
    {
        if (_attackedPlayers.Contains(player))
        {
            return;
        }

        _attackedPlayers.Add(player);

        if (_snakeBoss == null)
        {
            return;
        }

        // 체인 넉백을 구현하며 공격하였으므로, 다나단을 먹였는지 알 수 있음
        if (player.ItemHolder.HoldingItem != null && player.ItemHolder.HoldingItem == _snakeBoss.NaedanItem)
        {
            _snakeBoss.OnEatNaedanItem();
        }

        // Marks that this smash hit at least one player.
        _isAttackPlayer = true;
    }

    [ClientRpc]
    private void WaitRpc()
    {
        // Each client answers with its own local player's id.
        WaitCmd(LocalPlayer.Player.Id);
    }

    [Command(requiresAuthority = false)]
    void WaitCmd(int id)
    {
        // Removing an id that is absent or already removed does nothing.
        _playerWaitList.Remove(id);

        if (_playerWaitList.Count == 0)
        {
            // Escape attempts are counted only while no NaedanItem is on the field.
            if (_snakeBoss.NaedanItem == null)
            {
                _tryEscapeCount++;
            }

            // With _maceEscapeCount 5, the fifth counted smash spawns an item (unless protecting),
            // then the target is rolled again.
            if (_tryEscapeCount >= _maceEscapeCount)
            {
                if (!_isProtecting)
                {
                    _snakeBoss.SpawnItem();
                }

                ResetEscapeCount();
            }

            if (_isProtecting)
            {
                _snakeBoss.CheckNaedanItemIsDetected(_targetPosition, SkillScale / 2f, YRatio);
            }

            // Runs once per smash, after the last human client has answered.
            OnAttackEnd();
        }
    }

    #region Effect
    [ClientRpc]
    private void RpcSmashEffect()
    {
        // Placed at the boss's position, which is the landing point at this moment.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_smashEffectPrefab, BossBase.transform.position);
        MonoSingleton<ShakeCamera>.Instance.GoShake(1.5f, .5f);
    }

    [ClientRpc]
    private void RpcSmashStartSoundEffect()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(
            new SoundData()
            {
                SoundEnum = SoundEnum.SnakeBoss_EatStomp,
                Position = BossBase.transform.position,
                Volume = 1f,
                MinDistance = 3
            });
    }

    [ClientRpc]
    private void RpcSmashSoundEffect()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(
            new SoundData()
            {
                SoundEnum = SoundEnum.SnakeBoss_Smash,
                Position = BossBase.transform.position,
                Volume = 1f,
                MinDistance = 3
            });
    }
    #endregion

    [ClientRpc]
    void RpcActiveRootCollider(bool active)
    {
        // Entities without a root collider are skipped.
        if (CurrentEntity.RootCollider != null)
        {
            CurrentEntity.RootCollider.gameObject.SetActive(active);
        }
    }
}
