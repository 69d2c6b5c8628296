using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Traits
{
    /// <summary>
    /// Chances of trait ids, by the id of what rolls them.
    /// </summary>
    public class IndependentTraitPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> Percents;
    }

    /// <summary>Chances of the second trait of a king (Daddy) player.</summary>
    public class DaddyTraitPercent : IndependentTraitPercent
    {
    }

    /// <summary>Chances of the second trait of any other player.</summary>
    public class ConditionalTraitPercent : IndependentTraitPercent
    {
    }
}
