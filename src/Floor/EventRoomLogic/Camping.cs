/*
 * Event group with one room that stays active after visits, so it can be drawn repeatedly.
 */
using Floor.Logic;

namespace Floor.EventRoomLogic
{
    public class Camping : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Camping";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Camp", 1F, true)
        };

        public RoomData RoomCamp => Rooms["Room_Camp"];
    }
}
