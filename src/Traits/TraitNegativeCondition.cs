/*
 * Trait condition that matches any trait data whose Rank is Dark.
 */
namespace Traits
{
    public struct TraitNegativeCondition : ITraitCondition
    {
        public bool IsConditionMet(Data.Traits.Trait trait) =>  trait.Rank == Data.Rank.Dark;
    }
}
