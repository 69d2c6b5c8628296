/*
 * Defines the devil room group: four variants drawn by ratio 0.6, 0.2, 0.1 and 0.1. Each one is
 * removed from the draw once entered, and all four are restored after the last is entered. GetAll
 * returns one new, uninitialized instance.
 */
using Floor.Logic;

namespace Floor.DevilRoomLogic
{
    public class DevilRoom : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Devil";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Hell", 0.6F, true),
            new RoomData("Room_Hell_Grass", 0.2F, true),
            new RoomData("Room_Hell_Cloud", 0.1F, true),
            new RoomData("Room_Hell_Bomb", 0.1F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            // Example: with Hell and Grass entered, Cloud and Bomb each have a 0.1/0.2 = 50%
            // chance until one of them is entered.
            ResetIfAllUnactive();
        }

        public RoomData RoomHell => Rooms["Room_Hell"];
        public RoomData RoomHellGrass => Rooms["Room_Hell_Grass"];
        public RoomData RoomHellCloud => Rooms["Room_Hell_Cloud"];
        public RoomData RoomHellBomb => Rooms["Room_Hell_Bomb"];
    }

    public static class GetAllDevilRoomLogic
    {
        public static RoomLogicBase[] GetAll()
        {
            return new RoomLogicBase[]
            {
                new DevilRoom()
            };
        }
    }
}
