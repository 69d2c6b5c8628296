/*
 * Two-stage boss group: Room_PrismLaserBoss starts inactive and is switched on only by entering
 * Room_LaserBoss. Every entered room is deactivated and nothing resets, so after both stages
 * GetRoom finds no active room.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class LaserBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_LaserBoss";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_LaserBoss", 1F, true),
            new RoomData("Room_PrismLaserBoss", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            if (roomData == RoomLaserBoss)
                RoomPrismLaserBoss.IsActive = true;
        }

        public RoomData RoomLaserBoss => Rooms["Room_LaserBoss"];
        public RoomData RoomPrismLaserBoss => Rooms["Room_PrismLaserBoss"];
    }
}
