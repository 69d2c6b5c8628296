/// <summary>The shared health bar of the players' common body, shown on the HUD for as long as it lives.</summary>
public class SharedHpSliderElement : HpSlider
{
    public void InitializePlayer(LivingEntity livingEntity) => Initialize(livingEntity);

    public override void RemoveHpBar(AttackEvent attackEvent)
    {
        base.RemoveHpBar(attackEvent);
        PoolManager.Release(gameObject);
    }
}
