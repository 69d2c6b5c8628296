/*
 * Burrowed chase attack: for a random time between MinMoveTime and MaxMoveTime the boss steers
 * each frame toward the search target, then surfaces with an area hit. When the remaining time
 * drops to WarningTime, the target position is frozen and a warning circle attached to the boss
 * transform is spawned, so the hit lands near where the warning was shown. DigUp is launched
 * without being awaited, and the loop ends.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using R3;
using System.Collections.Generic;
using System.Threading;
using ObservableCollections;
using UnityEngine;

public class OresterSkill_DigAttack : BossSkillHolder
{
    [SerializeField] protected float MinMoveTime = 3f;
    [SerializeField] protected float MaxMoveTime = 5f;
    [SerializeField] string _spinHash = "DigUp";
    [SerializeField] protected float WarningTime = 1f;
    [SerializeField]protected float ChargeAttackRange;
    protected float CurrentDigTime;
    protected OresterBoss OresterBoss;
    protected int DigUpHash;
    [SerializeField]private List<ParticleSystem> _upParticleSystems;
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        OresterBoss = bossBase as OresterBoss;
        DigUpHash = Animator.StringToHash(_spinHash);
    }


    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        bool willAttack = false;
        CurrentDigTime = Random.Range(MinMoveTime, MaxMoveTime);
        Vector3 realVelocity = new Vector3(0, 0, 0);

        Vector3 targetPos = BossBase.SearchTarget.TargetEntity.transform.position;
        while(!cancellationToken.IsCancellationRequested)
        {
            if (willAttack == false)
            {
                targetPos = BossBase.SearchTarget.TargetEntity.transform.position;
            }

            Vector3 direction = (targetPos - BossBase.transform.position);
            direction.Normalize();

            CurrentDigTime -= Time.deltaTime;
            // Accelerates toward the target at 7 units/s² with speed capped at 3, so from rest it
            // takes about 0.43 s of steady steering to reach the cap; the step is also scaled by
            // Data.AttackSpeed.
            realVelocity += direction * Time.deltaTime * 7;
            realVelocity = Vector3.ClampMagnitude(realVelocity, 3f);
            BossBase.transform.Translate(realVelocity * Time.deltaTime * Data.AttackSpeed);

            // With a rolled dig time of 4 and WarningTime 1, the warning appears after about 3 s
            // of chasing and covers the final 1 s.
            if (willAttack == false && CurrentDigTime <= WarningTime)
            {
                willAttack = true;
                WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, BossBase.transform.position, BossBase.transform.position, WarningTime, BossBase.transform, ChargeAttackRange, 0.5f, false, 0f);
                NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);
            }

            if (CurrentDigTime <= 0)
            {
                BossWatch.SetWatchDir(realVelocity, ease: Ease.Linear);
                // DigUp runs on the skill's own token source instead of the token passed to this
                // loop.
                DigUp(SkillCancellationTokenSource.Token).Forget();
                break;
            }
            await UniTask.Yield(cancellationToken: cancellationToken);
        }
    }

    protected virtual async UniTask DigUp(CancellationToken cancellationToken)
    {
        OresterBoss.SetState(OresterBoss.OresterState.Normal);
        BossAnimator.SetTrigger(DigUpHash);
        foreach (var particle in _upParticleSystems)
        {
            particle.Play();
        }
        await UniTask.Delay(100, cancellationToken: cancellationToken);
        // The hit around the boss comes 100 ms after the animation trigger and the particles.
        RpcAttackInRange(ChargeAttackRange, default, 0.766f);
    }
}
