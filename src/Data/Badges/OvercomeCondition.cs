/*
 * Data row that maps a condition Id to the overcome-condition object for a trial badge.
 * Constructor passes the badge and the upgrade parameters straight to the chosen type, so each Id
 * picks one implementation class.
 */
using Badges.Trial;
using Badges.Trial.OvercomeConditions;
using CyvaVan.Data;

namespace Data.Badges
{
    public class OvercomeCondition : ISearchable
    {
        [PrimaryKey] public string Id;
        public string GreatBlessingId;
        public TrialRank Rank;

        public OvercomeConditionBase Constructor(TrialBadge badge, float[] upgradeDataParams)
        {
            // Ids that are not listed here return null, so callers must handle a missing
            // condition.
            return Id switch
            {
                "Badge_ChainedTogether" => new Roll(badge, upgradeDataParams),
                "Badge_LowAmmo" => new Reload(badge, upgradeDataParams),
                "Badge_FixAttackSpeed" => new EatMeleeWeapon(badge, upgradeDataParams),
                "Badge_LockWeaponUse" => new FistDamage(badge, upgradeDataParams),
                "Badge_HighRankTraitDisable" => new KillBossWithDeadTeam(badge, upgradeDataParams),
                "Badge_KnightsRooted" => new ThrowTeam(badge, upgradeDataParams),
                _ => null,
            };
        }
    }
}
