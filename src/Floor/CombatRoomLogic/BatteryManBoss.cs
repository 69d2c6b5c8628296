/*
 * Boss group with one room that is deactivated on entry and never reset, so once it is entered,
 * GetRoom on this group finds no active room and throws.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class BatteryManBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_BatteryMan";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_BatteryMan", 1F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
        }

        public RoomData RoomBatteryMan => Rooms["Room_BatteryMan"];
    }
}
