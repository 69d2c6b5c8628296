/*
 * Two-stage boss group: Room_TorchSnowman starts inactive and becomes drawable only after
 * Room_Snowman is entered. Entered rooms are switched off with no reset, so once both are visited
 * no room remains active.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class SnowmanBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Snowman";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Snowman", 1F, true),
            new RoomData("Room_TorchSnowman", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            if (roomData == RoomSnowman)
                RoomTorchSnowman.IsActive = true;
        }

        public RoomData RoomSnowman => Rooms["Room_Snowman"];
        public RoomData RoomTorchSnowman => Rooms["Room_TorchSnowman"];
    }
}
