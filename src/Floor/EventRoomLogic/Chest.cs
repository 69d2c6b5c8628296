/*
 * Event group with two rooms drawn by ratio. Each is deactivated on entry, and both return once
 * both have been entered.
 */
using Floor.Logic;

namespace Floor.EventRoomLogic
{
    public class Chest : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Chest";
        /// <summary>
        /// The ratios total 0.7, so Treasure is drawn first with a chance of 0.5/0.7, about 71%.
        /// </summary>
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Treasure", 0.5F, true),
            new RoomData("Room_Treasure_Gamble", 0.2F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            ResetIfAllUnactive();
        }

        public RoomData RoomTreasure => Rooms["Room_Treasure"];
        public RoomData RoomTreasureGamble => Rooms["Room_Treasure_Gamble"];
    }
}
