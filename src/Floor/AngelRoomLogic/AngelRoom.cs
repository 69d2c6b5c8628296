/*
 * Defines the angel room group: three variants drawn by ratio 0.5, 0.3 and 0.2. Each one leaves
 * the draw once entered, and all three return after the last is entered. GetAll hands out a new,
 * uninitialized instance on each call.
 */
using Floor.Logic;

namespace Floor.AngelRoomLogic
{
    public class AngelRoom : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Angel";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Haven", 0.5F, true),
            new RoomData("Room_Haven_VendingMachine", 0.3F, true),
            new RoomData("Room_Haven_Boxes", 0.2F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            // Example: after Haven and Boxes are entered, only VendingMachine can be drawn, and
            // entering it triggers the reset.
            ResetIfAllUnactive();
        }

        public RoomData RoomHaven => Rooms["Room_Haven"];
        public RoomData RoomHavenVendingMachine => Rooms["Room_Haven_VendingMachine"];
        public RoomData RoomHavenBoxes => Rooms["Room_Haven_Boxes"];
    }

    public static class GetAllAngelRoomLogic
    {
        public static RoomLogicBase[] GetAll()
        {
            return new RoomLogicBase[]
            {
                new AngelRoom()
            };
        }
    }
}
