/*
 * A spawn handler that puts every entity at grid slot 39, which the spawner turns into a position.
 */
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.Center
{
    public class Bottom : SpawnHandler
    {
        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, 39);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
