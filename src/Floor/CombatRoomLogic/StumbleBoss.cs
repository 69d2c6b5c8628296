/*
 * Two-stage boss group: Room_LavaStumble starts inactive and becomes drawable only after
 * Room_Stumble is entered. Entered rooms are switched off with no reset, so once both are visited
 * no room remains active.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class StumbleBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Stumble";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Stumble", 1F, true),
            new RoomData("Room_LavaStumble", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            if (roomData == RoomStumble)
                RoomLavaStumble.IsActive = true;
        }

        public RoomData RoomStumble => Rooms["Room_Stumble"];
        public RoomData RoomLavaStumble => Rooms["Room_LavaStumble"];
    }
}
