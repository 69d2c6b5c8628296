/*
 * Adds homing fire to the projectile shotgun skill: attack start launches the homing boss's homing
 * attack, and a stop ends it before the base stop runs.
 */
using UnityEngine;

public class BossSkill_HommingShotgun : BossSkill_ProjectileShotgun
{
    [SerializeField] private float _attackInterval = .3f;

    private SkrrBoss_Homing _skrrBoss_Homing;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The cast yields null for any other boss type, so both overrides then only call the base.
        _skrrBoss_Homing = bossBase as SkrrBoss_Homing;
    }

    public override void OnAttackStart()
    {
        _skrrBoss_Homing?.StartHomingAttackAsync(GetAttackDuration(), _attackInterval);
        base.OnAttackStart();
    }

    public override void StopSkill()
    {
        _skrrBoss_Homing?.ForceStopHomingAttack();
        base.StopSkill();
    }
}
