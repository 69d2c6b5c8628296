/*
 * Boss group with three variants of equal ratio, each deactivated on entry with no reset. Example:
 * after HomingSkrr is entered, TimeSkrr and DrunkenSkrr are each drawn half the time; after all
 * three are entered, GetRoom throws.
 */
using Floor.Logic;

namespace Floor.CombatRoomLogic
{
    public class SkrrBoss : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Skrr";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_HomingSkrr", 1F, true),
            new RoomData("Room_TimeSkrr", 1F, true),
            new RoomData("Room_DrunkenSkrr", 1F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
        }

        public RoomData RoomHomingSkrr => Rooms["Room_HomingSkrr"];
        public RoomData RoomTimeSkrr => Rooms["Room_TimeSkrr"];
        public RoomData RoomDrunkenSkrr => Rooms["Room_DrunkenSkrr"];
    }
}
