/*
 * Boss skill that fires every metal barrel along a line toward the target. It raises the light and
 * takes the target's centre once. For each barrel it spawns a square warning along the line from
 * that barrel toward the target, then waits 1.2 seconds. Next, each barrel is tweened toward dir *
 * _attackScale, hitting each entity it passes at most once. After the flight time, the barrels are
 * stopped, reset and returned to the pool, and the shared list is emptied. StopSkill is called
 * only when the skill was not cancelled.
 */
using FenveRel.EagleShooter.Monster;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using KBNetwork.Pooling;
using KBNetwork.SingletonObject;
using UnityEngine;

public class Wizard_DragonBall : BossSkillHolder, IWizard_Barrel_Condition
{
    [field: SerializeField]
    public int MinBallelCount { get; set; } = 15;

    [field: SerializeField]
    public int MaxBallelCount { get; set; } = 100;

    [SerializeField]
    private float _barrelScale = 0.7f;

    [SerializeField]
    private float _barrelSpeed = 5f;

    [SerializeField]
    private float _attackScale = 30f;

    private Wizard_Move _Wizard_Move;
    private Wizard_Boss _Wizard_Boss;
    private static readonly int OneGiOakHash = Animator.StringToHash("OneGiOak");


    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _Wizard_Boss = bossBase as Wizard_Boss;
        _Wizard_Move = bossMove as Wizard_Move;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        float duration = 1.2f;
        _Wizard_Boss.SetLightIntensity(4f, duration);
        BossAnimator.SetTrigger(OneGiOakHash);

        // Sampled once, so the warnings and the flight both aim at where the target stood when the
        // skill began.
        Vector2 targetPosition = Target.CenterPos;

        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            Vector2 direction = targetPosition - (Vector2)barrel.position;
            Vector2 dir = direction.normalized;

            // The warning gets the barrel position and dir * _attackScale, lasts duration and is
            // sized by _barrelScale.
            WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Square,
                barrel.position, dir * _attackScale, duration, _barrelScale);
            NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);
        }

        await UniTask.WaitForSeconds(duration, false, PlayerLoopTiming.Update, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            Vector2 direction = targetPosition - (Vector2)barrel.position;
            Vector2 dir = direction.normalized;

            // One dictionary per barrel: each barrel hits a given entity once, but several barrels
            // can each hit it.
            var hited = new Dictionary<Entity, bool>();

            // The flight lasts _attackScale / _barrelSpeed, 30 / 5 = 6 s by default, and InQuad
            // makes the barrel speed up along the way.
            barrel.DOMove(dir * _attackScale, _attackScale / _barrelSpeed)
                .SetEase(Ease.InQuad)
                .OnUpdate(() =>
                {
                    // Runs on every tween update, testing for targets within _barrelScale of the
                    // barrel's current position.
                    foreach (Entity target in EntityManager.GetAttackTargetsInRange(
                                 Data.SkillAttackableType,
                                 _barrelScale,
                                 barrel.position, 0.64f))
                    {
                        if (!hited.ContainsKey(target))
                        {
                            hited.Add(target, true);
                            AttackTarget(target, Vector2.zero);
                        }
                    }
                });
        }

        // Waits the same time as the tweens so the barrels are released after they land; if
        // cancelled here, the tweens are stopped and the barrels released at once.
        bool cancelled = await UniTask.WaitForSeconds(_attackScale / _barrelSpeed, false, PlayerLoopTiming.Update, cancellationToken).SuppressCancellationThrow();

        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            // DOKill stops a barrel that is still flying before it is reset and released.
            barrel.DOKill();
            barrel.localScale = Vector3.one;
            barrel.GetComponent<SpriteRenderer>().color = Color.white;
            NetworkPoolManager.Release(barrel.gameObject);
        }

        _Wizard_Boss.MetalBarrelList.Clear();

        // On cancellation the barrels are already cleaned up, and the method returns without
        // calling StopSkill.
        if (cancelled || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        StopSkill();
    }
}
