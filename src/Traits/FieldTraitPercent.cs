using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Traits
{
    /// <summary>
    /// Weights of trait ids for a trait rolled on the field, by field id ("1" surface, "-1" underworld).
    /// </summary>
    public class FieldTraitPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> Percents;
    }
}
