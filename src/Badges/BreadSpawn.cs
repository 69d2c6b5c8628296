/*
 * Configures a SpawnItemBadge with id "Badge_BreadSpawn" and the single spawnable "Spawner_Bread".
 */
namespace Badges
{
    public class BreadSpawn : SpawnItemBadge
    {
        protected override string UpgradeId => "Badge_BreadSpawn";
        protected override string[] SpawnableIds => new[] { "Spawner_Bread" };

        public override bool Weaved() => true;

    }
}
