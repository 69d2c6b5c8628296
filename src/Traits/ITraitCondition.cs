namespace Traits
{
    /// <summary>A test a perk's data passes or fails.</summary>
    public interface ITraitCondition
    {
        bool IsConditionMet(Data.Traits.Trait trait);
    }
}
