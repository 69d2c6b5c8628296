/*
 * Grants a fixed bonus of 100 to critical percent through FistTraitHelper, which is given
 * ApplyEffect and RemoveEffect as its callbacks. The bonus is keyed to this trait, so RemoveEffect
 * takes away only this trait's modifier.
 */
using Cysharp.Threading.Tasks;
using Data.Trait;
using DG.Tweening;
using Helpers;

namespace Traits
{
    public partial class RealMan : Trait
    {
        private FistTraitHelper _fistTraitHelper;

        protected override void OnRpcApply()
        {
            if (Player == null) return;
            
            // The helper decides when ApplyEffect and RemoveEffect run.
            _fistTraitHelper = FistTraitHelper.Create(this, Player, ApplyEffect, RemoveEffect);
            _fistTraitHelper.RpcApply();
        }

        protected override void OnRpcRemove()
        {
            _fistTraitHelper?.Dispose();
        }

        public void ApplyEffect()
        {
            this.TriggerActivateTrait(true);

            if (!Player) return;
            // A fixed modifier of 100 on the base order; its source is this trait, so it can be
            // removed by source.
            Player.Stat.CriticalPercent.AddStatModifier(new StatModifierFix(this, 100, StatOrderType.Base));
        }

        public void RemoveEffect()
        {
            this.TriggerDeactivateTrait();
            if (!Player) return;
            
            Player.Stat.CriticalPercent.RemoveStatModifierFromSource(this);
        }
    }
}
