/*
 * Boss skill that throws _bulletCount small rocks at random points around the target on each
 * attack swing and repeats up to _loopCount times. Each rock shows a yellow circle warning, then
 * deals area damage and plays an effect and a light camera shake on clients. SetSkillLength starts
 * WaitOnAttack, which turns the boss toward the target and fires the volley after attackTime.
 * Skill resets _attackCount and awaits the base skill.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class BossSkill_ThrowSmallRocks : BossSkill_MoleDigUp
{
    [SerializeField] private float _stoneDamageScale = 3f;
    [SerializeField] private Transform _shotTransform;
    [SerializeField] protected GameObject _effect;

    [SerializeField] private int _bulletCount = 15;
    [SerializeField] private int _loopCount = 3;

    private int _attackCount = 0;

    public override bool IsCoolTime =>
        CurrentCoolTime >= (SkillCoolTimeField == -1 ? Data.CoolTime : SkillCoolTimeField) &&
        !Mole.DigAble;

    public override void StopSkill()
    {
        base.StopSkill();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // Faces the boss from its own center toward the target's center before the attack wait.
        BossWatch.SetWatchDir((BossBase.SearchTarget.TargetEntity.CenterPos - (Vector2)BossBase.CurrentEntity.Center.position)
            .normalized);
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        foreach (var targetPos in GetTargetPositions())
        {
            ShotBulletToTarget(targetPos);
        }

        _attackCount++;
        if (_attackCount >= _loopCount)
            return;
        // Unless the volley limit is reached, the attack trigger is set again after 0.716 seconds.
        await UniTask.WaitForSeconds(0.716f, cancellationToken: SkillCancellationTokenSource.Token);
        BossAnimator.SetTrigger(AttackHash);
    }

    private IEnumerable<Vector2> GetTargetPositions()
    {
        var target = BossBase.SearchTarget.TargetEntity;
        var targetPositions = new List<Vector2>();

        // Bullet i gets the angular sector starting at i × sep. With MaxDigCount 4, sep is 90, so
        // bullet 5 covers 450 to 540 degrees, the same directions as 90 to 180. The sectors
        // therefore repeat when _bulletCount exceeds MaxDigCount.
        var sep = 360f / Mole.CurrentPhaserInfo.MaxDigCount;


        for (var i = 0; i < _bulletCount; i++)
        {
            var sectorStart = i * sep;

            // The final offset is this distance times a random radius of at most 1, so a rock can
            // land closer than 2 units to the target.
            var distance = Random.Range(2f, SkillScale / 2);
            targetPositions.Add(target.CenterPos + GetPosition(distance, sectorStart, sep));
        }


        return targetPositions;
    }

    private Vector2 GetPosition(float distance, float startRot, float angleStep)
    {
        return distance * GetRandomPositionInSector(startRot, angleStep);
    }

    private Vector2 GetRandomPositionInSector(float startAngle, float angleStep)
    {
        // Returns a point in the unit disc inside the given angular sector. The square root of the
        // random radius spreads points evenly over the sector's area.
        var angle = Random.Range(startAngle, startAngle + angleStep);

        var randomRad = Mathf.Pow(Random.Range(0f, 1f), 0.5f);

        var x = randomRad * Mathf.Cos(angle * Mathf.Deg2Rad);
        var y = randomRad * Mathf.Sin(angle * Mathf.Deg2Rad);

        return new Vector2(x, y);
    }

    private void ShotBulletToTarget(Vector2 targetPos)
    {
        var distance = Vector2.Distance(_shotTransform.position, targetPos);
        // Flight time is 1 second plus 0.05 per unit of distance, and the warning below lasts
        // exactly that long.
        var bulletAttackTime = 1f + distance * 0.05f;

        var bossBullet = NetworkSingleton<BulletManager>.Instance.CreateBullet((Vector2)_shotTransform.position,
            targetPos, BulletType.SmallRockBullet, distance,
            bulletAttackTime,
            new AttackEventBuilder(CurrentEntity, GetDamage).SetKnockBackTime(0).CalculateCritical(CurrentEntity).Build()) as OresterBullet;
        bossBullet.BulletExplosionEvent = BulletExplosion;

        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.CircleYellow, targetPos,
            targetPos, bulletAttackTime, _stoneDamageScale / 2f,
            true, YRatio);
    }

    private void BulletExplosion(Vector2 pos, float range)
    {
        RpcAttackInRangePosition(_stoneDamageScale / 2f, pos, YRatio);

        RpcRockEffect(pos);
    }

    [ClientRpc(includeOwner = true)]
    private void RpcRockEffect(Vector2 pos)
    {
        NetworkSingleton<EffectManager>.Instance
            .CreateEffect(_effect.gameObject, pos, Vector2.zero).SetScale(Vector3.one * _stoneDamageScale);
        MonoSingleton<ShakeCamera>.Instance.GoShake(1f, 0.2f);
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        _attackCount = 0;
        await base.Skill(cancellationToken);
    }
}
