/*
 * Holds one boss skill row of sheet data, keyed by Id through the PrimaryKey attribute; the class
 * carries values only and has no logic of its own.
 */
using CyvaVan.Data;

namespace Data
{
    /// <summary>
    /// A boss skill row: targets, condition, timing, chaining and attack parameters.
    /// </summary>
    public class BossSkill : ISheetData
    {
        [PrimaryKey] public string Id;
        public EntityType SkillTargetType;
        public EntityType SkillAttackableType;
        public SkillCondition SkillCondition;
        public float SkillConditionValue;
        public int PhaseCondition;
        public string BeforeSkill;
        public string NextSkill;
        public int Priority;
        public float SkillRatio;
        public float CoolTime;
        public float AttackRange;
        /// <summary>
        /// AttackScale and AttackSpeed start at 1 rather than 0 like the other numbers, so a row
        /// that leaves them out keeps the value 1.
        /// </summary>
        public float AttackScale = 1;
        public float AttackSpeed = 1;
        public float AttackValue;
        public float AttackCount;
        public float AttackDamage;
        public float SecondDamage;
        public float KnockBackPower;
    }
}
