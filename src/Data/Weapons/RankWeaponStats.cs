using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Weapons
{
    // One table of RankWeaponStat rows per weapon rank, keyed by weapon id.
    public class NoneWeaponStat : RankWeaponStat { }
    public class CommonWeaponStat : RankWeaponStat { }
    public class UncommonWeaponStat : RankWeaponStat { }
    public class RareWeaponStat : RankWeaponStat { }
    public class EpicWeaponStat : RankWeaponStat { }
    public class LegendaryWeaponStat : RankWeaponStat { }
    public class MysticWeaponStat : RankWeaponStat { }
    public class DarkLegendWeaponStat : RankWeaponStat { }

    /// <summary>How much a rank reinforces a weapon, keyed by the rank's name.</summary>
    public class RankReinforcePercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Percent;
    }

    /// <summary>The chance of each rank for a weapon found in the field, keyed by weapon id.</summary>
    public class WeaponFieldRankPercent : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<WeaponRank, float> Percents = new();
    }
}
