using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.PlayerStats
{
    /// <summary>Experience given for an act ("Pay", "Mine", ...). For a counted act (healing), Amount is paid per
    /// full Factor accumulated.</summary>
    public class XpAmount : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Amount;
        public float Factor;
    }

    /// <summary>Keyed by level: the experience to reach the next one and the stats it raises.</summary>
    public class PlayerStatPerLevel : ISheetData
    {
        [PrimaryKey] public string Id;
        public int NeedExp;
        public Dictionary<StatType, float> StatIncreasers = new();
    }

    /// <summary>Keyed by the number of players in the room: how monsters scale with it.</summary>
    public class PlayerCountStat : ISheetData
    {
        [PrimaryKey] public string Id;
        public float HealthMultiplier = 1;
        public float AttackDamageMultiplier = 1;
        public float KingHealthMultiplier = 1;
    }

    /// <summary>The weight of a rank (or the luck factor) on the stat slot machine.</summary>
    public class UpgradeStatRatio : ISheetData
    {
        [PrimaryKey] public string Id;
        public float Ratio;
    }

    /// <summary>How much a stat rises on the stat slot machine, by rank; keyed by the stat's name.</summary>
    public class UpgradeStatAmount : ISheetData
    {
        [PrimaryKey] public string Id;
        public Dictionary<Rank, float> Amounts = new();
    }
}
