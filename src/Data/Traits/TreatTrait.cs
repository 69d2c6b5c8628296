using CyvaVan.Data;

namespace Data.Traits
{
    /// <summary>
    /// A trait pair that the adaptation levels turn off: FirstDeactiveTrait at Level1,
    /// SecondDeactiveTrait at Level2 (Trait ids; empty for none).
    /// </summary>
    public class TreatTrait : ISheetData
    {
        [PrimaryKey] public string Id;
        public string FirstDeactiveTrait;
        public string SecondDeactiveTrait;
    }
}
