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
}
