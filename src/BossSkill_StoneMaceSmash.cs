/*
 * Drives a mace smash at the current target. Skill aims, picks a close or far swing and fires the
 * animator. When SetSkillLength reports the attack time, WaitOnAttack shows a warning, waits, hits
 * held players, then calls OnSmashed. OnSmashed hits the area, may add an aftershock, and asks
 * each human client to check in through WaitRpc and WaitCmd. Once all have answered, the server
 * either triggers Go or, after enough smashes with no player hit and nothing held, makes the mace
 * head escape. Vertical distances are scaled by YRatio, the cosine of _floorAngle.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_StoneMaceSmash : BossSkillHolder
{
    [SerializeField] private float _shortSkillScaleField = 2f;
    [SerializeField] private float _maceAttackScale2 = 4f;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private GameObject _groundEffectPrefab;
    [SerializeField] private GameObject _groundEffectPrefab2;
    [SerializeField] private int _minMaceEscapeCount = 4;
    [SerializeField] private int _maxMaceEscapeCount = 6;

    private int _maceEscapeCount;
    private List<int> _playerWaitList = new();
    [SerializeField] private StoneMoldyAftershock stoneMoldyAftershock;
    [SerializeField] BossSkill_CreateStoneMace _createStoneMaceSkill;

    private bool _isAttackPlayer;

    /// <summary>
    /// With the default 45°, this is about 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    private MoldyBoss _moldyBoss;

    /// <summary>
    /// Allowed only when no spin attack is available, the mace head is attached, and either no
    /// skill is running or the running skill has the chase skill's id.
    /// </summary>
    public override bool IsAttackable => !_moldyBoss.CanSpinAttack && _moldyBoss.HasMaceHead && IsChaseEnded();

    private bool IsChaseEnded()
    {
        if (BossBase.UsingSkill == null || BossBase.UsingSkill.Data == null)
        {
            return true;
        }

        return BossBase.UsingSkill.Data.Id == "BossSkill_ChaseTarget_118";
    }

    private bool _isClose;

    public override float SkillRange
    {
        get
        {
            // -1 means use Data.AttackRange. Either value is scaled by GoodgoodMagnitude, so range
            // shrinks for targets above or below the boss.
            if (SkillRangeField == -1)
            {
                return Data.AttackRange * GoodgoodMagnitude;
            }

            return SkillRangeField * GoodgoodMagnitude;
        }
    }

    public override float SkillScale
    {
        get
        {
            if (!_isClose)
            {
                return SkillScaleField;
            }

            return _shortSkillScaleField;
        }
    }

    public float GoodgoodMagnitude
    {
        // Length of the unit direction to the target after squashing its y by YRatio. A horizontal
        // target gives 1, a target straight below gives about 0.707, and no target gives 1.
        get
        {
            if (BossBase.SearchTarget.TargetEntity == null)
            {
                return 1f;
            }

            Vector3 targetVec = BossBase.SearchTarget.TargetEntity.transform.position -
                                BossBase.CurrentEntity.Center.position;
            targetVec.z = 0;
            targetVec.Normalize();
            targetVec.y *= YRatio;
            return targetVec.magnitude;
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossAnimator.SetFloat(AttackSpeedHash, 1f);
        BossBase.CalculateCenter = BossBase.CurrentEntity.Center;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss = bossBase as MoldyBoss;
        ResetEscapeCount();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        // Schedules the actual hit to land attackTime after the swing's timing is set.
        WaitOnAttack(attackTime).Forget();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0), 180, SkillScaleField, 8, YRatio);
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0), 180, _shortSkillScaleField, 8, YRatio);
    }

    /// <summary>
    /// Returns true even when the base hit fails. A player hit is reported to the boss and sets
    /// _isAttackPlayer on the server, which blocks escape for this smash.
    /// </summary>
    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        if (base.AttackTarget(target, pos))
        {
            if (target is Player player)
            {
                _moldyBoss.CmdOnAttackPlayer(player);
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

    private async UniTask WaitOnAttack(float attackTime)
    {
        _isAttackPlayer = false;
        float angleRad = _angle * Mathf.Deg2Rad;
        // Turns _angle, measured from straight down, into an ellipse radius. 0° gives (0.707, 0)
        // with magnitude 0.707, and 90° gives (0, 1) with magnitude 1.
        Vector2 direction = new(Mathf.Cos(angleRad) * YRatio, Mathf.Sin(angleRad));
        float magnitude = direction.magnitude;

        Vector3 attackPos = BossBase.CurrentEntity.Center.position + (Vector3)Direction * SkillScale * magnitude;
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle, attackPos, attackPos, attackTime, _maceAttackScale2 / 2, true, YRatio, false, 0f, CurrentEntity);

        // Cancelling the skill token ends the wait with an exception, so no damage or smash
        // follows.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);

        {
            foreach (Item item in _moldyBoss.ItemHolderEntitySpawner.GetHoldingItems())
            {
                if (item.isPlayerItem)
                {
                    Player player = item.GetComponent<Player>();
                    // Players held by the boss take GetDamage times
                    // HoldedTargetAttackDamageRatioField (0.5 by default), knocked downward.
                    AttackEvent attackEvent = new AttackEventBuilder(BossBase.CurrentEntity,
                            GetDamage * HoldedTargetAttackDamageRatioField).SetTarget(player)
                        .SetDirection(Vector2.down).SetStrength(Data.KnockBackPower)
                        .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
                        .CalculateCritical(BossBase.CurrentEntity)
                        .Build();
                    player.TakeDamage(attackEvent);
                }
            }

            OnSmashed(attackPos);
        }
    }

    protected virtual void OnSmashed(Vector3 attackPos)
    {
        RpcSpawnEffect(attackPos);
        RpcAttackInRangePosition(_maceAttackScale2 / 2f, attackPos, YRatio, true, DamageType.Melee);
        if (_createStoneMaceSkill != null)
        {
            if (_createStoneMaceSkill.HasCreatedStoneMaceEver)
            {
                AfterShockAsync(attackPos).Forget();
            }
        }

        MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);
        // Rebuilds the list of player ids to wait for. AI-controlled players are left out, so only
        // human players are awaited.
        _playerWaitList.Clear();
        foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
        {
            if (!playerObjectController.Player.IsAI)
            {
                _playerWaitList.Add(playerObjectController.PlayerId);
            }
        }

        // This ClientRpc makes each client send WaitCmd with its local player's id.
        WaitRpc();
    }

    private async UniTaskVoid AfterShockAsync(Vector3 attackPos)
    {
        // The pooled aftershock plays its effect. The same area is hit again one second later
        // unless the skill is cancelled first.
        Component component = PoolManager.Get(stoneMoldyAftershock, null);
        component.transform.position = attackPos;
        component.gameObject.SetActive(true);

        await UniTask.Delay(System.TimeSpan.FromSeconds(1), cancellationToken: SkillCancellationTokenSource.Token);

        RpcAttackInRangePosition(_maceAttackScale2 / 2, attackPos, YRatio, true, DamageType.Melee);
    }

    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int CloseHash = Animator.StringToHash("Close");
    private static readonly int AttackAngleHash = Animator.StringToHash("AttackAngle");
    private float _angle;

    private void ResetEscapeCount()
    {
        _tryEscapeCount = 0;
        // The int Random.Range excludes its upper bound, so the +1 makes the threshold 4 to 6
        // inclusive with the defaults.
        _maceEscapeCount = Random.Range(_minMaceEscapeCount, _maxMaceEscapeCount + 1);
    }

    [ClientRpc]
    private void WaitRpc()
    {
        WaitCmd(LocalPlayer.Player.Id);
    }

    private static readonly int EscapeHash = Animator.StringToHash("Escape");
    private static readonly int GoHash = Animator.StringToHash("Go");
    private int _tryEscapeCount = 0;

    [Command(requiresAuthority = false)]
    private void WaitCmd(int id)
    {
        // Removing an unknown or repeated id changes nothing. The round counts only when the list
        // becomes empty.
        _playerWaitList.Remove(id);
        if (_playerWaitList.Count == 0)
        {
            _tryEscapeCount++;
            // Every completed smash counts toward the threshold, including smashes that hit a
            // player. For example, with a threshold of 4, smashes 1 to 3 trigger Go, smash 4 hits
            // a player so it still triggers Go, and smash 5 with no hit and nothing held triggers
            // the escape.
            if (!_isAttackPlayer && _tryEscapeCount >= _maceEscapeCount && _moldyBoss.ItemHolderEntitySpawner.GetHoldingItems().Count == 0)
            {
                MaceHeadEscape().Forget();
                ResetEscapeCount();
            }
            else
            {
                BossAnimator.SetTrigger(GoHash);
            }
        }
    }

    private async UniTask MaceHeadEscape()
    {
        // Waits one second before the escape, cancelled together with the skill.
        await UniTask.WaitForSeconds(1, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(EscapeHash);
        _moldyBoss.MaceHeadEscape();
    }

    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    [Header("Speed")]
    [SerializeField] private float _speedMultiplier = 1f;

    [ClientRpc]
    private void RpcSpawnEffect(Vector2 pos)
    {
        GameObject effectGameObject =
            PoolManager.Get<GameObject>(_groundEffectPrefab2, null);
        // Scales the ground effect to 1.4 times the smash diameter, for example 5.6 for the
        // default 4.
        effectGameObject.transform.localScale = Vector3.one * _maceAttackScale2 * 1.4f;
        effectGameObject.transform.position = pos;
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groundEffectPrefab, pos).SetScale(Vector3.one, false);
    }

    [SerializeField] private float HoldedTargetAttackDamageRatioField = 0.5f;

    /// <summary>
    /// Only sets up the animator and returns at once. The hit itself is driven later through
    /// SetSkillLength. A target must exist here.
    /// </summary>
    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetFloat(AttackSpeedHash, _speedMultiplier);
        Direction = (BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position)
            .normalized;
        // Dividing y by YRatio undoes the floor squash before measuring the angle from straight
        // down. For example, (0.707, -0.5) becomes (0.707, -0.707), which is 45°.
        _angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y / YRatio));
        BossWatch.SetWatchDir(Direction);
        // The swing is close when the target is nearer than (short scale × 0.7 + half the smash
        // size) × GoodgoodMagnitude. With the defaults this is 3.4 for a horizontal target.
        _isClose = Vector2.Distance(BossBase.SearchTarget.TargetEntity.transform.position,
                          BossBase.CurrentEntity.Center.position) <
                   (_shortSkillScaleField * 0.7f + _maceAttackScale2 / 2) * GoodgoodMagnitude;
        BossAnimator.SetFloat(CloseHash, _isClose ? 1f : 0f);
        BossAnimator.SetFloat(AttackAngleHash, _angle);
        BossAnimator.SetTrigger(AttackHash);

        return UniTask.CompletedTask;
    }
}
