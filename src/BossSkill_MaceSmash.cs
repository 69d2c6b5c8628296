/*
 * Runs the MoldyBoss mace smash and the networked hand-off that follows it. Skill aims, decides
 * whether the target is close and triggers the animation, and SetSkillLength then starts
 * WaitOnAttack, which shows a warning circle, waits until the impact moment, hurts players held by
 * the item holder and calls OnSmashed. OnSmashed plays effects, attacks the circle and collects
 * the ids of human players. WaitRpc asks every client to answer through WaitCmd, and once all have
 * answered the server either triggers the next swing or, after enough smashes that hit no player
 * while nothing is held, releases the mace head. _isAttackPlayer is cleared at each smash and set
 * when AttackTarget hits a player.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_MaceSmash : BossSkillHolder
{
    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int CloseHash = Animator.StringToHash("Close");
    private static readonly int AttackAngleHash = Animator.StringToHash("AttackAngle");
    private static readonly int EscapeHash = Animator.StringToHash("Escape");
    private static readonly int GoHash = Animator.StringToHash("Go");
    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    
    [SerializeField] private float _shortSkillScaleField = 2;
    [SerializeField] private float _maceAttackScale2 = 4;
    [SerializeField] private GameObject _groundEffectPrefab;
    [SerializeField] private GameObject _groundEffectPrefab2;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private int _minMaceEscapeCount = 4;
    [SerializeField] private int _maxMaceEscapeCount = 6;

    [Header("Speed")] 
    [SerializeField] private float _speedMultiplier = 1;

    
    [SerializeField] private float HoldedTargetAttackDamageRatioField = 0.5f;
    
    
    private int _maceEscapeCount;
    private List<int> _playerWaitList = new();
    private bool _isAttackPlayer = false;
    private MoldyBoss _moldyBoss;
    /// <summary>
    /// Vertical floor distances are flattened by this factor; at the default 45 degrees it is about
    /// 0.707.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    private bool _isClose = false;
    private int _tryEscapeCount = 0;
    /// <summary>
    /// Besides the mace-head checks, this also needs the boss to be idle or running the chase
    /// skill.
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

    /// <summary>
    /// A SkillRangeField of -1 selects Data.AttackRange, and either base value is scaled by
    /// GoodgoodMagnitude.
    /// </summary>
    public override float SkillRange => SkillRangeField == -1
        ? Data.AttackRange * GoodgoodMagnitude
        : SkillRangeField * GoodgoodMagnitude;
    public override float SkillScale => _isClose ? _shortSkillScaleField : SkillScaleField;

    /// <summary>
    /// The target direction is normalised and its y part flattened by YRatio, so the result runs
    /// from 1 for a level target down to YRatio for one straight above or below, and the range
    /// shrinks accordingly.
    /// </summary>
    public float GoodgoodMagnitude
    {
        get
        {
            // Without a target there is no direction, so the range stays unscaled.
            if (BossBase.SearchTarget.TargetEntity == null)
                return 1;
            Vector3 dir = BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position;
            dir.z = 0;
            dir.Normalize();
            dir.y *= YRatio;
            return dir.magnitude;
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Undoes the animation speed that Skill sets to _speedMultiplier.
        BossAnimator.SetFloat(AttackSpeedHash, 1);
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
        WaitOnAttack(attackTime).Forget();
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        // Draws the far and the close reach as half arcs flattened the same way as the floor.
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0, 0), 180, SkillScaleField, 8, YRatio);
        GizmosExtensions.DrawWireArc2(transform.position, new Vector3(-1, 0, 0), 180, _shortSkillScaleField, 8, YRatio);
    }

    /// <summary>
    /// Returns true whatever the base result. A landed hit on a player is reported both to the boss
    /// and to the server so that this smash counts as hitting a player.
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

    private float _angle;


    private async UniTask WaitOnAttack(float attackTime)
    {
        _isAttackPlayer = false;
        // _angle is measured from straight down, so the vertical part is flattened: 0 degrees
        // gives YRatio and 90 degrees gives 1, which shortens the reach toward vertical targets.
        float floorMul = new Vector2(Mathf.Cos(_angle * Mathf.Deg2Rad) * YRatio, Mathf.Sin(_angle *Mathf.Deg2Rad)).magnitude;
        Vector3 attackPos = BossBase.CurrentEntity.Center.position + (Vector3)Direction * SkillScale * floorMul;
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleMiddle,attackPos, attackPos, attackTime, _maceAttackScale2 / 2, true, YRatio,false,0,CurrentEntity);
        await UniTask.WaitForSeconds(attackTime,cancellationToken:SkillCancellationTokenSource.Token);
        // Only items flagged as players are hurt, at HoldedTargetAttackDamageRatioField of the
        // normal damage (0.5 by default), with knockback pointing downward.
        foreach (Item item in _moldyBoss.ItemHolderEntitySpawner.GetHoldingItems())
        {
            if (item.isPlayerItem == false)
                continue;
            Player player = item.GetComponent<Player>();
            AttackEvent attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage * HoldedTargetAttackDamageRatioField)
                .SetTarget(player)
                .SetDirection(Vector2.down)
                .SetStrength(Data.KnockBackPower)
                .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
                .CalculateCritical(BossBase.CurrentEntity)
                .Build();
            player.TakeDamage(attackEvent);
        }
        OnSmashed(attackPos);
    }

    protected virtual void OnSmashed(Vector3 attackPos)
    {
        RpcSpawnEffect(attackPos);
        RpcAttackInRangePosition(_maceAttackScale2 / 2, attackPos, YRatio, true);
        MonoSingleton<ShakeCamera>.Instance.GoShake(2);
        // The list is rebuilt on every smash, and AI players are left out, so only human players'
        // clients are waited on.
        _playerWaitList.Clear();
        foreach (var player in PlayerManager.Players)
        {
            if (player.Player.IsAI)
                continue;
            _playerWaitList.Add(player.PlayerId);
        }
        WaitRpc();
    }

    private void ResetEscapeCount()
    {
        _tryEscapeCount = 0;
        // The integer Random.Range excludes its upper bound, so the +1 makes the escape threshold
        // run from the minimum to the maximum inclusive, 4 to 6 by default.
        _maceEscapeCount = Random.Range(_minMaceEscapeCount, _maxMaceEscapeCount + 1);
    }
    
    [ClientRpc]
    private void WaitRpc()
    {
        // Each client reports the id of its own local player back to the server.
        WaitCmd(LocalPlayer.Player.Id);
    }
    
    [Command(requiresAuthority = false)]
    private void WaitCmd(int id)
    {
        _playerWaitList.Remove(id);
        // Acts only once the last awaited player has answered, and each completed round counts as
        // one smash toward the escape.
        if (_playerWaitList.Count == 0)
        {
            _tryEscapeCount++;
            // Escape needs no player hit during this smash, enough smashes in total, and nothing
            // held. Otherwise the Go trigger sends the boss onward.
            if (_isAttackPlayer == false && _tryEscapeCount >= _maceEscapeCount &&
                _moldyBoss.ItemHolderEntitySpawner.GetHoldingItems().Count == 0)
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
        await UniTask.WaitForSeconds(1,cancellationToken:SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(EscapeHash);
        _moldyBoss.MaceHeadEscape();
    }

    [ClientRpc]
    private void RpcSpawnEffect(Vector2 pos)
    {
        // The sound cycles by smash number: n = 1 gives MaceSmash1, 2 and 4 give MaceSmash2, and 3
        // and 6 give MaceSmash3, because the multiple-of-three check comes first.
        int n = _tryEscapeCount + 1;
        SoundEnum soundEnum = n % 3 == 0 ? SoundEnum.MaceSmash3 : n % 2 == 0 ? SoundEnum.MaceSmash2 : SoundEnum.MaceSmash1;
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = soundEnum, Volume = 3, MinDistance = 6, MaxDistance = 16, Position = pos,
            IsRandomPitch = false
        });
        GameObject effect = PoolManager.Get(_groundEffectPrefab2);
        effect.transform.localScale = Vector3.one * _maceAttackScale2 * 1.4f;
        effect.transform.position = pos;
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groundEffectPrefab, pos).SetScale(Vector3.one);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetFloat(AttackSpeedHash, _speedMultiplier);
        Direction = (BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position)
            .normalized;
        // Dividing y by YRatio undoes the floor flattening before the unsigned angle from straight
        // down, 0 to 180 degrees, is measured. WaitOnAttack reuses that angle.
        _angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y / YRatio));
        BossWatch.SetWatchDir(Direction);
        // With the defaults the close threshold is (2 * 0.7 + 2) = 3.4 units for a level target,
        // smaller toward vertical targets. Being close switches SkillScale to the short reach.
        _isClose = Vector2.Distance(BossBase.SearchTarget.TargetEntity.transform.position,
                       BossBase.CurrentEntity.Center.position) <
                   (_shortSkillScaleField * 0.7f + _maceAttackScale2 / 2) * GoodgoodMagnitude;
        BossAnimator.SetFloat(CloseHash, _isClose ? 1 : 0);
        BossAnimator.SetFloat(AttackAngleHash, _angle);
        BossAnimator.SetTrigger(AttackHash);

        return UniTask.CompletedTask;
    }

    public override bool Weaved() => true;
}
