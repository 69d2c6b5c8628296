/*
 * Two-stage boss group: Room_Bomber starts active and Room_MovingBombBomber starts inactive.
 * Entering the first switches the second on, and each room is deactivated on entry with no reset.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class BomberBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Bomber";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Bomber", 1F, true),
            new RoomData("Room_MovingBombBomber", 1F, false)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            // The reference comparison holds because Rooms stores the same instances that the
            // properties return.
            if (roomData == RoomBomber)
                RoomMovingBombBomber.IsActive = true;
        }

        public RoomData RoomBomber => Rooms["Room_Bomber"];
        public RoomData RoomMovingBombBomber => Rooms["Room_MovingBombBomber"];
    }
}
