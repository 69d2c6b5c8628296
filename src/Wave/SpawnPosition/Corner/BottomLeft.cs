/*
 * A spawn handler that puts every entity at grid slot 27, which the spawner turns into a position.
 */
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.Corner
{
    public class BottomLeft : SpawnHandler
    {
        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, 27);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
