/*
 * Two-stage boss group: Room_RobotRockey starts inactive and becomes drawable only after
 * Room_Rockey is entered. Entered rooms are switched off with no reset, so once both are visited
 * no room remains active.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class RockeyBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Rockey";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Rockey", 1F, true),
            new RoomData("Room_RobotRockey", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            if (roomData == RoomRockey)
                RoomRobotRockey.IsActive = true;
        }

        public RoomData RoomRockey => Rooms["Room_Rockey"];
        public RoomData RoomRobotRockey => Rooms["Room_RobotRockey"];
    }
}
