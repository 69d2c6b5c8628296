/*
 * Row of per-upgrader-level percentages for a badge's third option, keyed by UpgraderLevel.
 */
using CyvaVan.Data;

namespace Data.Badges
{
    public class BadgeThirdOption : ISearchable
    {
        [PrimaryKey] public string UpgraderLevel;

        public float ThirdOptionPercent;
        public float TreatThirdOptionPercent1;
        public float TreatThirdOptionPercent2;
    }
}
