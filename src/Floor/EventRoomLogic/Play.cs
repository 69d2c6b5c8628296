/*
 * Event group with four variants weighted 0.3, 0.2, 0.25 and 0.25. An entered variant leaves the
 * draw until all four have been entered, and then the set resets. GetAllEventRoomLogic gathers new
 * instances of the four event groups.
 */
using Floor.Logic;

namespace Floor.EventRoomLogic
{
    public class Play : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Play";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Play", 0.3F, true),
            new RoomData("Room_Play_GrassMerchant", 0.2F, true),
            new RoomData("Room_Play_Weapon", 0.25F, true),
            new RoomData("Room_Play_Sandbag", 0.25F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            // Example: after Play and Weapon are entered, GrassMerchant is drawn with chance
            // 0.2/0.45, about 44%, and Sandbag about 56%.
            ResetIfAllUnactive();
        }

        public RoomData RoomPlay => Rooms["Room_Play"];
        public RoomData RoomPlayGrassMerchant => Rooms["Room_Play_GrassMerchant"];
        public RoomData RoomPlayWeapon => Rooms["Room_Play_Weapon"];
        public RoomData RoomPlaySandbag => Rooms["Room_Play_Sandbag"];
    }

    public static class GetAllEventRoomLogic
    {
        public static RoomLogicBase[] GetAll()
        {
            return new RoomLogicBase[]
            {
                new Camping(),
                new Chest(),
                new Play(),
                new Roulette()
            };
        }
    }
}
