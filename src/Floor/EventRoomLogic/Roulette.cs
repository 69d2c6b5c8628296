/*
 * Event group with three variants weighted 0.3, 0.4 and 0.3. Each is removed from the draw once
 * entered until all three are gone, and then the set resets.
 */
using Floor.Logic;

namespace Floor.EventRoomLogic
{
    public class Roulette : RoomLogicBase
    {
        public override string LogicId => "RoomGroup_Roulette";
        protected override RoomData[] InitialRooms => new[]
        {
            new RoomData("Room_Roulette", 0.3F, true),
            new RoomData("Room_Roulette_PotionAndBomb", 0.4F, true),
            new RoomData("Room_Roulette_Selection", 0.3F, true)
        };

        public override void OnRoomEntered(RoomData roomData)
        {
            base.OnRoomEntered(roomData);
            roomData.IsActive = false;
            // Example: after PotionAndBomb is entered, the other two each have a 50% chance.
            ResetIfAllUnactive();
        }

        public RoomData RoomRoulette => Rooms["Room_Roulette"];
        public RoomData RoomRoulettePotionAndBomb => Rooms["Room_Roulette_PotionAndBomb"];
        public RoomData RoomRouletteSelection => Rooms["Room_Roulette_Selection"];
    }
}
