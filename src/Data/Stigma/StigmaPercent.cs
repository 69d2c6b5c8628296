using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Stigma
{
    /// <summary>
    /// Weights of stigma ids for one day of a roulette; the angel and devil tables are its kinds.
    /// </summary>
    public class StigmaPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> Percents = new();
    }

    public class AngelStigmaPercent : StigmaPercent
    {
    }

    public class DevilStigmaPercent : StigmaPercent
    {
    }
}
