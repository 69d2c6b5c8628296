/*
 * Single-room boss group with no entry override, so its room stays active and can be drawn again
 * after each visit.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class DiceBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_DiceBoss";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_DiceBoss", 1F, true)
        };

        public RoomData RoomDiceBoss => Rooms["Room_DiceBoss"];
    }
}
