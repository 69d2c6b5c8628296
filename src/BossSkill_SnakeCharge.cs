/*
 * Runs a snake boss charge on the server. It aims at the player's predicted position and holds the
 * boss still behind a rectangular warning for _warningTime, then dashes _dashDistance through
 * BossMove with range hits enabled. Each dash frame checks the nearest world edge, and one ahead
 * within 2 units cancels the charge with a camera shake. After _dashEndDelay, range attacks end,
 * the target is cleared and StopSkill detaches the particle effect, while hits on players try a
 * chain knockback on a SnakeBoss.
 */
using UnityEngine;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;

public class BossSkill_SnakeCharge : BossSkillHolder
{
    /// <summary>
    /// Cached animator parameter ids for the charge and its wall cancel.
    /// </summary>
    private static readonly int ChargeHash = Animator.StringToHash("Charge");
    private static readonly int ChargeCancelHash = Animator.StringToHash("ChargeCancel");

    [SerializeField] private float _dashTime = 1f;
    [SerializeField] private float _dashDistance = 5f;
    [SerializeField] private float _warningTime = .5f;
    [SerializeField] private float _chainKnockBackDistance = 2f;
    [SerializeField] private float _chainKnockBackDuration = .2f;
    [SerializeField] private ParticleSystem _skillParticle;
    [SerializeField] private float _dashEndDelay;

    public override int SkillTargetPhase => BossBase.CurrentPhase;

    /// <summary>
    /// Where the charge began; pinned during the warning and used as the dash origin.
    /// </summary>
    Vector3 _chargeStartPos;
    
    public override void SkillReset()
    {
        base.SkillReset();
    }

    public override void StopSkill()
    {
        base.StopSkill();

        // A parent means the effect is still attached from SpawnSkillEffect1, so it is detached
        // and stopped on clients.
        if(_skillParticle.transform.parent != null )
            SpawnSkillEffect2();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _chargeStartPos = BossBase.transform.position;

        // No target ends the skill before any warning or movement.
        if (Target == null)
        {
            StopSkill();
            return;
        }
        
        // Aims at where the player is predicted to be when the warning ends; other targets keep
        // the existing Direction.
        if(Target is Player player)
            Direction = (player.GetFuturePosition(_warningTime) - (Vector2)_chargeStartPos).normalized;
        
        // With a positive SkillScale the offset keeps Direction's heading, so the next normalize
        // yields a unit vector along it.
        var viewOffset = (Vector3)Direction * SkillScale * .1f;
        var finalChargeTarget = _chargeStartPos + viewOffset;
        
        Direction = (finalChargeTarget - _chargeStartPos).normalized;
        
        BossAnimator.SetTrigger(ChargeHash);
        
        // Rectangle from the start to the dash end, SkillScale / 2 wide, lasting the warning time.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Square, _chargeStartPos, (Vector2)_chargeStartPos + Direction * _dashDistance, _warningTime, SkillScale / 2);

        BossWatch.SetWatchDir(Direction);

        float warningStartTime = Time.time;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (Time.time >= _warningTime + warningStartTime)
                break;

            // Re-pinned every frame so nothing moves the boss before the dash.
            BossBase.transform.position = _chargeStartPos;

            await UniTask.Yield(cancellationToken);
        }
        
        RpcChargeSoundEffect();
        
        // Dash time is scaled by AttackSpeed Value over BaseValue, so 1.2 over 1 makes a 1 s dash
        // take 1.2 s; the edge check below still loops for the unscaled _dashTime.
        BossMove.MoveToTarget((Vector2)_chargeStartPos + Direction * _dashDistance , _dashTime * (CurrentEntity.Stat.AttackSpeed.Value / CurrentEntity.Stat.AttackSpeed.BaseValue));
        
        RpcAttackInRangeUpdate(SkillScale / 2);

        SpawnSkillEffect1(Direction);

        await UniTask.Yield(cancellationToken);

        float dashStartTime = Time.time;

        while (dashStartTime + _dashTime > Time.time)
        {
            var npcPosition = BossBase.transform.position;

            var contactPoint = WorldBound.FindClosestEdgePoint(npcPosition);
            
            var dirToContactPoint = contactPoint - (Vector2)npcPosition;

            // A positive dot means the nearest edge point lies ahead, and within 2 units the dash
            // stops before the wall.
            if (Vector2.Dot(Direction, dirToContactPoint.normalized) > 0f && Vector2.Distance(npcPosition, contactPoint) < 2f)
            {
                BossAnimator.SetTrigger(ChargeCancelHash);

                BossMove.StopMove();
                ShakeCamera.Instance.GoShake(2, .5f);
                break;
            }

            await UniTask.Yield(cancellationToken);
        }

        await UniTask.WaitForSeconds(_dashEndDelay, cancellationToken: cancellationToken);

        RpcAttackInRangeUpdate(SkillScale / 2, false);

        BossBase.SearchTarget.InternalTargetEntity = null;
        StopSkill();
    }

    [ClientRpc]
    private void RpcChargeSoundEffect()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.SnakeBoss_Charge,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 3,
            FollowTarget = BossBase.transform,
            IsFollowTarget = true
        });
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        if(target is Player player)
        {
            if(BossBase is SnakeBoss snakeBoss)
            {
                // Knockback runs from the hit point, or from the boss when pos is default, to the
                // player's center; a pos of exactly (0,0) counts as not given.
                var dir = ((Vector2)target.Center.position - (pos == default ? (Vector2)BossBase.transform.position : pos)).normalized;
                snakeBoss.TryChainKnockBack(pos == default ? BossBase.transform.position : (Vector3)pos, player, dir, _chainKnockBackDistance, _chainKnockBackDuration);
            }
        }

        return base.AttackTarget(target, pos);
    }

    [ClientRpc]
    private void SpawnSkillEffect1(Vector2 dir)
    {
        _skillParticle.transform.SetParent(CurrentEntity.Center);
        _skillParticle.transform.localPosition = Vector3.zero;
        _skillParticle.transform.localScale = Vector3.one;
        // Points the effect's left axis along the dash, so a rightward dash turns it 180°.
        _skillParticle.transform.rotation = Quaternion.FromToRotation(Vector2.left, dir);
        _skillParticle.Play();
    }

    [ClientRpc]
    private void SpawnSkillEffect2()
    {
        // Unparented so it no longer follows the boss.
        _skillParticle.transform.SetParent(null);
        _skillParticle.Stop();
    }
}
