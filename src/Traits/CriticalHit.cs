/*
 * Adds Amount to the owner's critical chance as an additive modifier on every peer, and removes it
 * when the trait is removed.
 */
namespace Traits
{
    public class CriticalHit : Trait
    {
        private float Amount => Data.Params[0];
        private Helpers.StatHelper _statHelper;
        
        protected override void OnRpcApply()
        {
            _statHelper = Helpers.StatHelper.Create(StatType.CriticalChance, new StatModifierAdditive(this,Amount,StatOrderType.Add));
            _statHelper.ApplyTo(Player);
            // The true argument is passed to TriggerActivateTrait here, while the matching
            // TriggerDeactivateTrait runs on remove.
            this.TriggerActivateTrait(true);
        }

        protected override void OnRpcRemove()
        {
            _statHelper.RemoveFrom(Player);
            this.TriggerDeactivateTrait();
        }
    }
}
