/*
 * A spawn handler that puts every entity at grid slot 18, which the spawner turns into a position.
 */
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.Corner
{
    public class BottomRight : SpawnHandler
    {
        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, 18);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
