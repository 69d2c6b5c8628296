/*
 * A boolean stigma that starts false and counts as met only when its state is true; nothing in
 * this class changes that state.
 */
using Monster;
using ZLinq;

namespace Stigma.Implementation
{
    public class RemoveRandomTrait : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_RemoveRandomTrait";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state)
        {
            return state;
        }
        
        public override bool Weaved() => true;
    }
}
