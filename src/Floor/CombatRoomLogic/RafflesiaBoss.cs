/*
 * Single-room boss group with no entry override, so its room stays active and can be drawn
 * repeatedly.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class RafflesiaBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Rafflesia";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Rafflesia", 1F, true)
        };

        public RoomData RoomRafflesia => Rooms["Room_Rafflesia"];
    }
}
