/*
 * A spawn handler that puts every entity at grid slot 0, which the spawner turns into a position.
 */
using Wave.SpawnPosition.Grid;

namespace Wave.SpawnPosition.Corner
{
    public class TopLeft : SpawnHandler
    {
        public override void Spawn(SpawnData data)
        {
            var newPos = GridHelper.GetPosition(data, 0);
            data.Spawner.SpawnObject(data, newPos);
        }
    }
}
