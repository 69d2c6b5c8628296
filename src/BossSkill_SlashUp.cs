/*
 * Boss skill that lobs a large rock at the current target on each attack swing and repeats up to
 * _loopCount times. When the rock lands it damages a circle, plays a big effect and camera shake
 * on clients, then scatters smaller rocks around the impact, each with its own warning and blast.
 * SetSkillLength starts WaitOnAttack, which fires the rock and may set the attack trigger again.
 * _attackCount, reset in Skill, limits how many rocks one use of the skill fires.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_SlashUp : BossSkill_MoleDigUp
{
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private GameObject _effect;

    [SerializeField] private float _stoneDamageScale = 3f;

    [SerializeField] private float _secondStoneDamageScale = 1.5f;

    [SerializeField] private float _secondRockDistance = 5f;
    [SerializeField] private int _secondRockCount = 4;
    [SerializeField] private float _secondRockAttackTime = 1f;

    [SerializeField] private GameObject _secondRockEffectPrefab;

    [SerializeField] private int _loopCount = 3;

    private int _attackCount = 0;

    /// <summary>
    /// Ready once the cooldown reaches SkillCoolTimeField, or Data.CoolTime when that field is -1,
    /// and only while Mole.DigAble is false.
    /// </summary>
    public override bool IsCoolTime =>
        CurrentCoolTime >= (SkillCoolTimeField == -1 ? Data.CoolTime : SkillCoolTimeField) &&
        !Mole.DigAble;

    public override int PhaseCondition => Mole.CurrentPhase;

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        BossWatch.SetWatchDir(Direction);
        // The skill's cancellation token cancels both waits, so a stopped skill fires nothing
        // further.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);

        ShotBulletToTarget(BossBase.SearchTarget.TargetEntity);
        _attackCount++;
        // With _loopCount 3, the first and second calls set the attack trigger again and the third
        // returns after firing.
        if (_attackCount >= _loopCount)
            return;
        await UniTask.WaitForSeconds(0.7f, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(AttackHash);
    }


    private void ShotBulletToTarget(Entity target)
    {
        // Aims from the shot point to the target's center and stores the normalized vector in
        // Direction.
        var bulletDirection = target.Center.position - _shotTransform.position;
        Direction = bulletDirection.normalized;
        var targetPosition = target.Center.position;
        var distance = bulletDirection.magnitude;
        // Flight time grows with range: a distance of 10 gives 0.5 + 10 × 0.05 = 1 second.
        var bulletAttackTime = 0.5f + distance * 0.05f;

        var bossBullet = NetworkSingleton<BulletManager>.Instance.CreateBullet((Vector2)_shotTransform.position, targetPosition,
            BulletType.BigRockBullet, distance, bulletAttackTime,
            new AttackEventBuilder(CurrentEntity, GetDamage)
                .SetKnockBackTime(0)
                .CalculateCritical(CurrentEntity)
                .Build()) as OresterBullet;
        // A null result, or a bullet that is not an OresterBullet, throws here before any landing
        // callback is attached.
        if (!bossBullet) throw new System.NullReferenceException();
        bossBullet.BulletExplosionEvent = BulletExplosion;

        // The circle warning uses the same radius as the landing damage and stays up for the
        // bullet's flight time.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPosition,
            targetPosition, bulletAttackTime, _stoneDamageScale / 2f, true, YRatio);
    }

    private void BulletExplosion(Vector2 pos, float range)
    {
        RpcAttackInRangePosition(_stoneDamageScale / 2f, pos, YRatio);
        RpcBigRockEffect(pos);

        for (var i = 0; i < _secondRockCount; i++)
        {
            // Spreads the rocks evenly: with 4 rocks the angles are 0, 90, 180 and 270 degrees.
            var angle = 360f / _secondRockCount * i;
            // The square root of a uniform value spreads landing points evenly over the disc's
            // area rather than bunching them at the center; u = 0.25 with distance 5 gives a
            // radius of 2.5.
            var newPos = pos + new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) *
                (Mathf.Pow(Random.Range(0f, 1f), 0.5f) * _secondRockDistance);
            // Squashes the vertical offset by YRatio, matching the flattened circles used for
            // damage and warnings.
            newPos.y = pos.y + (newPos.y - pos.y) * YRatio;
            ShotSecondBulletToTarget(pos, newPos);
        }
    }

    [ClientRpc(includeOwner = true)]
    private void RpcBigRockEffect(Vector2 pos)
    {
        NetworkSingleton<EffectManager>.Instance
            .CreateEffect(_effect.gameObject, pos, Vector2.zero).SetScale(Vector3.one * _stoneDamageScale);
        MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);
    }

    private void ShotSecondBulletToTarget(Vector2 startPos, Vector2 targetPos)
    {
        var distance = Vector2.Distance(startPos, targetPos);
        var bulletAttackTime = _secondRockAttackTime + distance * 0.05f;

        var bossBullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(startPos,
            targetPos, BulletType.RollRockSplitBullet, distance,
            bulletAttackTime,
            new AttackEventBuilder(CurrentEntity, GetDamage / _secondRockCount)
                .SetKnockBackTime(0)
                .CalculateCritical(CurrentEntity)
                .Build()) as OresterBullet;
        if (!bossBullet) throw new System.NullReferenceException();
        bossBullet.BulletExplosionEvent = SecondBulletExplosion;

        // This warning lasts _secondRockAttackTime, not the distance-based flight time computed
        // above.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPos,
            targetPos, _secondRockAttackTime, _secondStoneDamageScale / 2f,
            true, YRatio, false, 0f);
    }

    private void SecondBulletExplosion(Vector2 pos, float range)
    {
        RpcAttackInRangePosition(_secondStoneDamageScale / 2f, pos, YRatio);

        RpcRockEffect(pos);
    }

    [ClientRpc(includeOwner = true)]
    private void RpcRockEffect(Vector2 pos)
    {
        NetworkSingleton<EffectManager>.Instance
            .CreateEffect(_secondRockEffectPrefab, pos, Vector2.zero)
            .SetScale(Vector3.one * _stoneDamageScale);
        MonoSingleton<ShakeCamera>.Instance.GoShake(1f, 0.2f);
    }

    /// <summary>
    /// Resets the volley counter and starts the base skill without awaiting it, so the returned
    /// task is already complete.
    /// </summary>
    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        _attackCount = 0;
        base.Skill(cancellationToken).Forget();
        return UniTask.CompletedTask;
    }
}
