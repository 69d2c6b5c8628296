/*
 * Single-room boss group with no entry override, so its room stays active and can be drawn
 * repeatedly.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class SnakeBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_SnakeBoss";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_SnakeBoss", 1F, true)
        };

        public RoomData RoomSnakeBoss => Rooms["Room_SnakeBoss"];
    }
}
