/*
 * Owns the door and room ratio controllers, initializes them door first, and disposes them in the
 * reverse order.
 */
namespace Floor
{
    public class UnderworldRatioController
    {
        public readonly DoorRatioController Door = new DoorRatioController();
        public readonly RoomRatioController Room = new RoomRatioController();

        public void Initialize()
        {
            Door.Initialize();
            Room.Initialize();
        }

        public void Dispose()
        {
            Room.Dispose();
            Door.Dispose();
        }
    }
}
