/*
 * Drives a homing-missile skill for a MoldyBoss. Skill only fires the animation trigger;
 * SetSkillLength then starts WaitOnAttack, which faces the target, waits until the attack moment
 * and fires _bulletCount bullets in pairs, each toward a random point in a rotating sector. All
 * waits use SkillCancellationTokenSource, so cancelling it stops the volley, and OnAttackEnd stops
 * the skill after half a second.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_HomingMissile : BossSkillHolder
{
    protected static readonly int HomingMissileHash = Animator.StringToHash("HomingMissile");

    [SerializeField] private int _bulletCount = 15;
    [SerializeField] private int _spinCount = 3;
    [SerializeField] private float _maxRandomDistance = 2;
    private MoldyBoss _moldyBoss;

    /// <summary>
    /// The skill is usable only while the boss cannot spin-attack and still has its mace head.
    /// </summary>
    public override bool IsAttackable => !_moldyBoss.CanSpinAttack && _moldyBoss.HasMaceHead;

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime, length).Forget();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        WaitForEnd().Forget();
    }

    private async UniTask WaitForEnd()
    {
        await UniTask.WaitForSeconds(0.5f,cancellationToken: SkillCancellationTokenSource.Token);
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss = bossBase as MoldyBoss;
    }

    private async UniTask WaitOnAttack(float attackTime, float length)
    {
        BossWatch.SetWatchDir((BossBase.SearchTarget.TargetEntity.CenterPos - (Vector2)BossBase.CurrentEntity.Center.position).normalized);
        await UniTask.WaitForSeconds(attackTime,cancellationToken:SkillCancellationTokenSource.Token);
        
        // Consecutive bullets advance by this angle: with 15 bullets and 3 spins, 360/15*3 = 72
        // degrees, so the volley sweeps 1080 degrees, which is three full turns.
        float angleStep = 360f / _bulletCount * _spinCount;
        for (int i = 0; i < _bulletCount; i++)
        {
            // Waits only before even indices, so bullets leave in pairs. For 15 bullets there are
            // 8 waits over length minus attackTime, divided by 8.5; for example, 2 seconds gives
            // about 0.235 seconds each.
            if (i % 2 == 0)
                await UniTask.WaitForSeconds((length - attackTime) / (_bulletCount / 2f + 1f),cancellationToken:SkillCancellationTokenSource.Token);
            // A dead target is replaced by a fresh search, and if none is found the skill stops
            // and the remaining bullets are dropped.
            if (Target is LivingEntity { IsDead: true })
            { 
                Target = BossBase.SearchTarget.Search(false);
                if (Target == null)
                {
                    StopSkill();
                    return;
                }
            }
            float rot = i * angleStep;
            float distance = Random.Range(2, _maxRandomDistance / 2);
            Vector2 endPos = GetPosition(distance, rot, angleStep);
            _moldyBoss.ShotBulletToTarget(Target.transform.position,endPos);
        }
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(HomingMissileHash);
        return UniTask.CompletedTask;
    }
    
    private Vector2 GetPosition(float distance, float startRot, float angleStep)
    {
        Vector2 randomPos = GetRandomPositionInSector(startRot, angleStep);
        return distance * randomPos;
    }

    private Vector2 GetRandomPositionInSector(float startAngle, float angleStep)
    {
        float angle = Random.Range(startAngle, startAngle + angleStep);
        // The square root of a uniform value spreads points evenly over the sector's area rather
        // than clustering them near the centre.
        float normalizedDistance = Mathf.Pow(Random.Range(0f, 1f), 0.5f);
        float xPos = normalizedDistance * Mathf.Cos(angle * Mathf.Deg2Rad);
        float yPos = normalizedDistance * Mathf.Sin(angle * Mathf.Deg2Rad);
        return new Vector2(xPos, yPos);
    }

    public override bool Weaved() => true;
}
