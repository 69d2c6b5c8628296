/*
 * Single-room ending group whose room is never deactivated, so it can be drawn on every request.
 * GetAll wraps one new instance that still needs Initialize.
 */
using Floor.Logic;

namespace Floor.EndingRoomLogic
{
    public class EndingRoom : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Ending";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Ending", 1F, true)
        };

        public RoomData RoomEnding => Rooms["Room_Ending"];
    }

    public static class GetAllEndingRoomLogic
    {
        public static RoomLogicBase[] GetAll()
        {
            return new RoomLogicBase[]
            {
                new EndingRoom()
            };
        }
    }
}
