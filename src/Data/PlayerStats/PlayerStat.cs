/*
 * Holds the player's base numbers as one sheet row keyed by Id; the class has no logic and only
 * carries the values.
 */
using CyvaVan.Data;

namespace Data.PlayerStats
{
    /// <summary>
    /// The player's base numbers (one row, the first, is read).
    /// </summary>
    public class PlayerStat : ISheetData
    {
        [PrimaryKey] public string Id;
        public float MaxMoveSpeed;
        public float RollDistance;
        public float MaxRollDistance;
        public float RollDuration;
        public float RollCoolTime;
        public float RollChance;
        /// <summary>
        /// RollAnimationMultiplier, EatSpeed, HealMultiplier, ShieldMultiplier, MaxHitMulitplier
        /// and TickEffectDurationMultiplier start at 1 rather than 0, so a row without those cells
        /// leaves them at 1.
        /// </summary>
        public float RollAnimationMultiplier = 1;
        public float EatSpeed = 1;
        public float MinThrowRange;
        public float MaxThrowRange;
        public float ThrowCoolTime;
        public float KickCoolTime;
        public float KickPower;
        public float KickDamage;
        /// <summary>
        /// Counts such as MaxKickAttackableCount and MaxSlotCount are stored as float, as is every
        /// number in this row.
        /// </summary>
        public float MaxKickAttackableCount;
        public float PunchDamage;
        public float MinCriticalDamage;
        public float MaxCriticalDamage;
        public float ExpEarnRange;
        public float HealMultiplier = 1;
        public float ShieldMultiplier = 1;
        public float MaxShieldAmount;
        public float MaxHitMulitplier = 1;
        public float HealAmountOnLevelUp;
        public float HealRatioOnRevive;
        public float HealAmountOnReviveAllie;
        public float MaxSlotCount;
        public float AddSlotLevel;
        public float FlinchPercent;
        public float MagazineSizeAdditive;
        public float TickEffectDurationMultiplier = 1;
    }
}
