using System.Collections.Generic;

namespace Data
{
    /// <summary>
    /// A living entity row: its base stats, their random error range, the status effects it is
    /// immune to and its elite warning texts ("None" when it has none).
    /// </summary>
    public class LivingEntity : Entity
    {
        public Dictionary<StatType, float> Stats;
        public Dictionary<StatType, float> StatErrorRange;
        public global::StatusEffect StatusEffect;
        public string WarningTitle = "None";
        public string WarningDesc = "None";
    }
}
