/*
 * Single-room boss group with no entry override, so its room stays active and can be drawn
 * repeatedly.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class MrFistBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_MrFist";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_FistCouple", 1F, true)
        };

        public RoomData RoomFistCouple => Rooms["Room_FistCouple"];
    }
}
