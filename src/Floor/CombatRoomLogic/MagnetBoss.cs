/*
 * Boss group with a single room that is deactivated when entered and never restored, so later
 * GetRoom calls on this group throw.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class MagnetBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Magnet";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Magnet", 1F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
        }

        public RoomData RoomMagnet => Rooms["Room_Magnet"];
    }
}
