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

    /// <summary>Badge weights per day of a trial room.</summary>
    public class TrialBadgePercent : BadgePercent
    {
    }

    /// <summary>Badge weights per day of a blessing room.</summary>
    public class BlessingBadgePercent : BadgePercent
    {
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
