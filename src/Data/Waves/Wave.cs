using System.Collections.Generic;
using CyvaVan.Data;

namespace Data.Waves
{
    /// <summary>A wave and its kind.</summary>
    public class Wave : ISheetData
    {
        [PrimaryKey] public string Id;
        public WaveType Type;
        /// <summary>Boss health multiplier by the room's player count.</summary>
        public Dictionary<int, float> BossMaxHealthMultiplier = new();
        public float BossAttackDamageMultiplier = 1;
        public float AttackDamageMultiplier = 1;
    }
}
