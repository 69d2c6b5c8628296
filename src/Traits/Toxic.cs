/*
 * Signals the trait as activated whenever a poison stack effect cast by this trait's player is
 * applied to any living entity. It listens to the global lasting-effect event only while the trait
 * is applied.
 */
namespace Traits
{
    using LastingEffects;

    public class Toxic : Trait
    {
        protected override void OnRpcApply()
        {
            base.OnRpcApply();
            GlobalEvent.OnApplyLastingEffectEvent += OnApplyLastingEffectEventHandler;
        }

        private void OnApplyLastingEffectEventHandler(LivingEntity target, LastingEffect lastingEffect)
        {
            if (lastingEffect.Caster != Player)
                return;
            if (lastingEffect is not PoisonStackEffect)
                return;
            this.TriggerActivateTrait();
        }

        protected override void OnRpcRemove()
        {
            base.OnRpcRemove();
            GlobalEvent.OnApplyLastingEffectEvent -= OnApplyLastingEffectEventHandler;
        }
    }
}
