/*
 * Trait condition that matches trait data whose Id exactly equals the given identifier.
 */
namespace Traits
{
    public readonly struct TraitIdCondition : ITraitCondition
    {
        readonly string _traitId;

        public TraitIdCondition(string traitId)
        {
            _traitId = traitId;
        }

        public bool IsConditionMet(Data.Traits.Trait trait) => trait.Id == _traitId;
    }
}
