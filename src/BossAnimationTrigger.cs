// ReSharper disable once CheckNamespace
public class BossAnimationTrigger : LivingEntityAnimationTrigger
{
    /// <summary>
    /// Found on this object or a parent in Start; the forwarding methods below need it set before
    /// they are called.
    /// </summary>
    private BossBase _bossBase;

    protected override void Start()
    {
        base.Start();
        _bossBase = GetComponentInParent<BossBase>();
    }

    public void Attack()
    {
        _bossBase.OnAttack();
    }

    public void CreateEffect()
    {
        _bossBase.OnCreateEffect();
    }

    public void BossShakeCamera()
    {
        // Unlike the other methods, this one calls the camera shake directly with fixed arguments
        // instead of forwarding to BossBase.
        ShakeCamera.Instance.GoShake(2f, 0.5f);
    }

    public void BossAnimationEvent()
    {
        _bossBase.OnBossAnimationEvent();
    }

    public void AttackEnd()
    {
        _bossBase.OnAttackEnd();
    }

    public void BossIntroEnd()
    {
        _bossBase.OnBossIntroEnd();
    }
}
