using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Badges
{
    /// <summary>
    /// Weights of root badge ids.
    /// </summary>
    public class BadgePercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> Badge;
    }

    /// <summary>
    /// Weights of badge levels (level as text), per upgrader level.
    /// </summary>
    public class BadgeLevelPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<string, float> BadgeLevel;
    }
}
