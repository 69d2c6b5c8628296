/*
 * Two-stage boss group: Room_KingEater starts inactive and is switched on only by entering
 * Room_Eater. Every entered room is deactivated and nothing resets them, so after both stages no
 * room is left active.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class EaterBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Eater";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Eater", 1F, true),
            new RoomData("Room_KingEater", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            if (roomData == RoomEater)
                RoomKingEater.IsActive = true;
        }

        public RoomData RoomEater => Rooms["Room_Eater"];
        public RoomData RoomKingEater => Rooms["Room_KingEater"];
    }
}
