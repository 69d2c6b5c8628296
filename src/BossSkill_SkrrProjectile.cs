/*
 * Triggers the attack animation, waits _startDelay, fires the whole fan from the boss's centre in
 * one frame through BulletManager, then waits _endDelay and calls StopSkill. If the token is
 * cancelled during a wait, the await throws and StopSkill here is not reached.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Turns to the target and fires a fan of _bulletCount projectiles at it, _spreadAngle degrees
/// across, then rests before the skill ends.
/// </summary>
public class BossSkill_SkrrProjectile : BossSkillHolder
{
    [SerializeField] private string _attackHash = "Attack";
    [SerializeField] private BulletType _bulletType = BulletType.NormalBullet;
    [SerializeField] private int _bulletCount = 3;
    [SerializeField] private float _spreadAngle = 30f;
    [SerializeField] private float _bulletSpeed = 8f;
    [SerializeField] private float _startDelay = 0.5f;
    [SerializeField] private float _endDelay = 0.5f;

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (Target == null)
        {
            StopSkill();
            return;
        }
        BossWatch.SetWatchDir(Direction);
        BossAnimator.SetTrigger(Animator.StringToHash(_attackHash));
        await UniTask.WaitForSeconds(_startDelay, cancellationToken: cancellationToken);

        Vector2 start = CurrentEntity.CenterPos;
        // Target is read again because it may be gone after the delay; in that case the last
        // Direction is used.
        Vector2 aim = Target != null ? ((Vector2)Target.transform.position - start).normalized : Direction;
        if (aim == Vector2.zero) aim = Vector2.right;
        int count = Mathf.Max(1, _bulletCount);
        // Example: 3 bullets over 30 degrees give a 15-degree step, so the angles are -15, 0 and
        // 15 around the aim.
        float step = count > 1 ? _spreadAngle / (count - 1) : 0f;
        for (int i = 0; i < count; i++)
        {
            Vector2 direction = Quaternion.Euler(0f, 0f, -_spreadAngle * 0.5f + step * i) * aim;
            // Each bullet is aimed at a point one unit along its own direction and gets its own
            // attack event, with its own critical roll.
            NetworkSingleton<BulletManager>.Instance.CreateBullet(start, start + direction, _bulletType, SkillScale,
                _bulletSpeed, new AttackEventBuilder(CurrentEntity, GetDamage).CalculateCritical(CurrentEntity).Build());
        }

        await UniTask.WaitForSeconds(_endDelay, cancellationToken: cancellationToken);
        StopSkill();
    }
}
