/*
 * Builds the list of all fifteen combat boss groups. Each call creates new instances whose Rooms
 * start empty, so Initialize must run on each before GetRoom or any room property is used.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public static class GetAllCombatRoomLogic
    {
        public static RoomLogicBase[] GetAll()
        {
            return new RoomLogicBase[]
            {
                new BatteryManBoss(),
                new BomberBoss(),
                new DiceBoss(),
                new EaterBoss(),
                new LaserBoss(),
                new MagnetBoss(),
                new MrFistBoss(),
                new OresterBoss(),
                new RafflesiaBoss(),
                new RockeyBoss(),
                new SkrrBoss(),
                new SnakeBoss(),
                new SnowmanBoss(),
                new StumbleBoss(),
                new WallManBoss()
            };
        }
    }
}
