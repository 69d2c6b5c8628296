/*
 * Single-room boss group with no entry override, so its room stays active and can be drawn
 * repeatedly.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class WallManBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_WallMan";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_WallMan", 1F, true)
        };

        public RoomData RoomWallMan => Rooms["Room_WallMan"];
    }
}
